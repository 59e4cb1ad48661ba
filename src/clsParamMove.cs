/*
 * Holds the run settings that setup saves as JSON to paramMove.txt in the user's personal folder.
 * ReadParam loads them afresh on each call and returns null on any read or parse failure, which
 * Main treats as the cue to run setup. The report calls it separately.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace P_1003_MOVETOSARV
{
    class clsParamMove
    {
        public clsParamMove()
        {
        }
        public int DiasAtras { get; set; }
        public int IDPais { get; set; }
        /// <summary>
        /// Its count times ArchivosEnviar caps each upload batch, and entries are used in list
        /// order.
        /// </summary>
        public List<string> Servers { get; set; }
        public string dirArchivos { get; set; }
        public int ArchivosEnviar { get; set; }

        /// <summary>
        /// Never set by setup, so it is null unless added by hand; the report then uses the machine
        /// name.
        /// </summary>
        public string IDComputadora { get; set; }
        public static string strDireccion = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "paramMove.txt");
        public static clsParamMove ReadParam()
        {
            try
            {
                var Datos = File.ReadAllText(clsParamMove.strDireccion);
                var QueHay = JsonConvert.DeserializeObject<clsParamMove>(Datos);
                return QueHay;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
