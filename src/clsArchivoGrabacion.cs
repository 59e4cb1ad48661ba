/*
 * Pairs a matched recording with its file path, and with its size in bytes when the report fills
 * it in.
 */
using libsarvmono;

namespace P_1003_MOVETOSARV
{
    class clsArchivoGrabacion
    {
        public clsArchivoGrabacion()
        {
        }
        public clsGrabacion g { get; set; }
        public string Archivo { get; set; }
        public double Tamano { get; set; }
    }
}
