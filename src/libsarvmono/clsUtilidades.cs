using System.IO;

namespace libsarvmono
{
    /// <summary>
    /// File system helpers shared by the SARV programs.
    /// </summary>
    public class clsUtilidades
    {
        /// <summary>
        /// Creates the folder when it is missing.
        /// </summary>
        public static void CreateDirectory(string Directorio)
        {
            Directory.CreateDirectory(Directorio);
        }
    }
}
