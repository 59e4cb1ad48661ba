/*
 * Builds a status snapshot of every recording file still on disk, both those waiting in the input
 * folder and those already in Procesados, and stores it in MySQL. Reportar reloads the settings,
 * resolves each file name to its recording with the same ID-then-country-prefix lookup as Main,
 * and records each file's size. InsertDataBase then replaces this computer's rows in
 * tbl_status_grabaciones with the list as JSON plus a JSON array of the IDs. TestSerializacion
 * reads one stored list back and deserializes it.
 */
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Configuration;

namespace P_1003_MOVETOSARV
{
    public class paso_ReportArchivos
    {
        public paso_ReportArchivos()
        {

        }
        static string archivoLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "log_ReporteGrabacion.txt");
        public static void Reportar()
        {

            // Settings are read again rather than passed in, so this step depends on the settings
            // file still being readable.
            var Param = clsParamMove.ReadParam();
            var dirProcesados = Path.Combine(Param.dirArchivos, "Procesados");

            var dirNORMALES = Param.dirArchivos;

            Console.WriteLine("Buscando archivos en {0} ",dirProcesados);
            Console.WriteLine("Buscando archivos en {0} ",dirNORMALES);
            var listaArchivosNORMALES = Directory.GetFiles(Param.dirArchivos);
            // Procesados must already exist. Main creates it before calling this, and a missing
            // directory makes GetFiles throw.
            var listaArchivosProcesados = Directory.GetFiles(dirProcesados);
            List<clsArchivoGrabacion> listaGrabaciones = new List<clsArchivoGrabacion>();
            foreach (var o in listaArchivosNORMALES)
            {
                FileInfo Item = new FileInfo(o);
                var IDRegistro = Item.Name.Replace(".mp3", string.Empty);
                var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if (g == null)
                {
                    //Pregunto si el archivo de grabacion tiene un IDPais al comienzo
                    int IDPais = Param.IDPais;
                    IDRegistro = IDPais + IDRegistro;
                    g = clsGrabacion.GetFromIDRegistro(IDRegistro);

                    if (g == null)
                    {
                        Console.WriteLine("Este archivo no es valido para ser procesado por el SARV :{0}", o);
                        continue;
                    }
                    
                }
                var ARG = new clsArchivoGrabacion();
                ARG.g = g;
                ARG.Archivo = o;
                // The length in bytes is stored in the double Tamano.
                ARG.Tamano = Item.Length;
                listaGrabaciones.Add(ARG);
            }

            // Processed files are appended after the waiting ones, so the stored JSON keeps that
            // order.
            foreach (var o in listaArchivosProcesados)
            {
                FileInfo Item = new FileInfo(o);
                var IDRegistro = Item.Name.Replace(".mp3", string.Empty);
                var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if (g == null)
                {
                    //Pregunto si el archivo de grabacion tiene un IDPais al comienzo
                    int IDPais = Param.IDPais;
                    IDRegistro = IDPais + IDRegistro;
                    g = clsGrabacion.GetFromIDRegistro(IDRegistro);

                    if (g == null)
                    {
                        Console.WriteLine("Este archivo no es valido para ser procesado por el SARV :{0}", o);
                        continue;
                    }
                    
                }
                var ARG = new clsArchivoGrabacion();
                ARG.g = g;
                ARG.Archivo = o;
                ARG.Tamano = Item.Length;
                listaGrabaciones.Add(ARG);
            }

            InsertDataBase(listaGrabaciones, Param.IDPais, Param.IDComputadora);
            Console.WriteLine("Finalizado el reporte");
        }
        /// <summary>
        /// Sends a delete and an insert as one command text, so earlier rows for the computer ID
        /// are replaced by the latest snapshot. The computer ID falls back to the machine name when
        /// the settings have none, and the same value is used for both statements. Any failure is
        /// only logged.
        /// </summary>
        static void InsertDataBase(List<clsArchivoGrabacion> listaGrabaciones, int IDPais, string IDComputadora)
        {
            try
            {
                string strConexion = ConfigurationManager.ConnectionStrings["db_sarv_radio"].ConnectionString;
                string sql = @"Delete From tbl_status_grabaciones Where IDComputadora=@IDComputadora;";
                var IDRegistros = listaGrabaciones.Select(o => o.g.IDRegistro).ToList();
                // Each whole object is serialized, including its nested recording, file path and
                // size. IDRegistros holds just the ID strings, for example ["123","7123"].
                var archivosEnJson = JsonConvert.SerializeObject(listaGrabaciones);
                Console.WriteLine("Metiendo el Json");
                var Registros = JsonConvert.SerializeObject(IDRegistros);
                sql += "Insert Into tbl_status_grabaciones(IDPais, IDComputadora, Archivos, IDRegistros) Values(@IDPais,@IDComputadora,@Archivos,@IDRegistros)";

                using (MySqlConnection conn = new MySqlConnection(strConexion))
                {
                    MySqlCommand comando = new MySqlCommand(sql, conn);
                    comando.Parameters.AddWithValue("@IDPais", IDPais);
                    comando.Parameters.AddWithValue("@IDComputadora", IDComputadora ?? Environment.MachineName);
                    comando.Parameters.AddWithValue("@Archivos", archivosEnJson);
                    comando.Parameters.AddWithValue("@IDRegistros", Registros);
                    conn.Open();
                    comando.ExecuteNonQuery();
                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("No puedo ingresar el detalle debido a " + ex.Message);

            }
        }

        /// <summary>
        /// Reads one stored Archivos value for a fixed IDPais and deserializes it back into the
        /// list type. It prints the count, or 0 when the JSON is null.
        /// </summary>
        public static void TestSerializacion()
        {
            string strConexion = ConfigurationManager.ConnectionStrings["db_sarv_radio"].ConnectionString;
            string sql = @"Select Archivos From tbl_status_grabaciones Where IDPais=506 Limit 1";
            var archivosEnJson = string.Empty;
            using (MySqlConnection conn = new MySqlConnection(strConexion))
            {
                MySqlCommand comando = new MySqlCommand(sql, conn);
                conn.Open();
                archivosEnJson = comando.ExecuteScalar().ToString();
                conn.Close();
            }

            var Archivos = JsonConvert.DeserializeObject<List<clsArchivoGrabacion>>(archivosEnJson);
            Console.WriteLine("Hay {0} archivos", Archivos != null ? Archivos.Count : 0);
        }
    }
}
