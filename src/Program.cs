/*
 * Reads the saved run settings, or runs the interactive setup instead when asked to or when no
 * settings can be read, then scans the input folder for recording files and matches each name to a
 * recording by ID. Files of recordings started more than 90 minutes ago are split by start hour.
 * Night-hour ones are only moved into the Procesados subfolder. A capped batch of daytime ones is
 * uploaded round-robin over the configured FTP servers, and each file that uploads is moved into
 * Procesados. Finally, old processed files are deleted and the status report runs. The settings
 * object and the Procesados path are the state passed between these steps.
 */
using System;
using System.IO;
using System.Net;
using System.Configuration;
using System.Linq;
using libsarvmono;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace P_1003_MOVETOSARV
{
    class MainClass
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Sistema de Envio de Archivos V_4.0");

            // Replaced by the saved ArchivosEnviar once settings load.
            int cantidadXciclo = 2;

            // Passing "C" as the first argument runs interactive setup and exits without sending
            // anything.
            if (args != null && args.Length > 0)
            {
                if (args[0] == "C")
                {
                    Configuracion();
                    return;
                }
            }

            clsParamMove QueHay = clsParamMove.ReadParam();

            // Missing or unreadable settings lead to setup instead of a run, and the next start
            // then uses the file it saves.
            if (QueHay == null)
            {
                Configuracion();
                return;
            }
            cantidadXciclo = QueHay.ArchivosEnviar;
            // Every file in the folder is examined, not only .mp3 ones; names that match no
            // recording are reported and skipped.
            var listaArchivos = Directory.GetFiles(QueHay.dirArchivos);

            List<clsArchivoGrabacion> listaCumplenTiempo = new List<clsArchivoGrabacion>();
            foreach (var o in listaArchivos)
            {
                FileInfo Item = new FileInfo(o);
                // The ID is the file name with ".mp3" removed. If no recording has that ID, the
                // country ID is put in front and the lookup is tried again, so with IDPais 7 a
                // file "123.mp3" is looked up as "123" and then as "7123".
                var IDRegistro = Item.Name.Replace(".mp3", string.Empty);
                var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if (g == null)
                {
                    //Pregunto si el archivo de grabacion tiene un IDPais al comienzo
                    int IDPais = QueHay.IDPais;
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
                // Only recordings that began more than 90 minutes ago are queued; newer files stay
                // in the folder for a later run.
                TimeSpan span = DateTime.Now - g.HoraInicio;
                if (span.TotalMinutes > 90)
                {
                    listaCumplenTiempo.Add(ARG);
                }
            }

            var dirProcesados = Path.Combine(QueHay.dirArchivos, "Procesados");
            clsUtilidades.CreateDirectory(dirProcesados);
            DateTime Hoy = DateTime.Now.Date;
            DateTime FechaMinima = Hoy.AddDays(QueHay.DiasAtras * -1);
            FechaMinima = new DateTime(2017, 6, 1);//Por Capricho, esta es el tope para todos los paises.

            // Recordings starting from 23:00 through 05:59 are never uploaded. They are only moved
            // to Procesados below, with no date limit.
            var horasNoMonitor = listaCumplenTiempo.Where(o => o.g.HoraInicio.Hour <= 5 || o.g.HoraInicio.Hour >= 23)
                .OrderBy(o => o.g.HoraFinal.Date).ThenBy(o => o.g.Canal).ToList();

            // Daytime recordings (start hour 6 to 22) qualify for upload only if they began after
            // FechaMinima, which holds the fixed date set just above.
            var horasMonitor = listaCumplenTiempo.Where(o => o.g.HoraInicio >  FechaMinima)
                                                 .Where(o => o.g.HoraInicio.Hour  > 5 && o.g.HoraInicio.Hour < 23)
                                                 .OrderBy(o => o.g.HoraFinal.Date).ThenBy(o => o.g.Canal).ToList();
            
            // GroupBy keeps the HoraFinal-date-then-Canal order inside each day.
            var agrupados = horasMonitor.GroupBy(o => o.g.HoraInicio.Date);

            foreach (var a in agrupados.OrderBy(o => o.Key))
            {
                Console.WriteLine("Revisaremos archivos de {0}", a.Key.ToShortDateString());
            }

            List<clsArchivoGrabacion> agrupadosF = new List<clsArchivoGrabacion>();

            // The batch is capped at server count times files per cycle and filled oldest day
            // first. With 3 servers and 2 per cycle, at most 6 files are taken, possibly from
            // several days, and the inner break stops partway through a day once the cap is hit.
            // With no servers the cap is 0, so nothing is taken.
            foreach (var a in agrupados.OrderBy(o => o.Key))
            {
                if (agrupadosF.Count >= QueHay.Servers.Count * cantidadXciclo)
                {
                    break;
                }
                foreach (var item in a)
                {
                    agrupadosF.Add(item);
                    if (agrupadosF.Count >= QueHay.Servers.Count * cantidadXciclo)
                    {
                        break;
                    }
                }
            }

            Console.WriteLine("Moviendo archivos de horarios que no se monitorean...{0}", horasNoMonitor.Count);
            foreach (var item in horasNoMonitor)
            {
                // A failed move is logged and the loop goes on; the file stays and is examined
                // again next run.
                try
                {
                    FileInfo Item = new FileInfo(item.Archivo);
                    File.Move(item.Archivo, Path.Combine(dirProcesados, Item.Name));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No puedo mover el archivo {0} debido a {1}", item.Archivo, ex.Message);
                }
            }

            Console.WriteLine("Tenemos {0} archivos que considerar para {1} servidores", agrupadosF.Count, QueHay.Servers.Count);

            // Files are spread round-robin: with 3 servers, a batch of 6 goes to servers 0, 1, 2,
            // 0, 1, 2.
            int indStation = 0;
            foreach (var li in agrupadosF)
            {
                if (indStation >= QueHay.Servers.Count)
                {
                    indStation = 0;
                }

                string Server = QueHay.Servers[indStation];

                UploadFile(li, Server, dirProcesados);

                indStation++;
            }

            Console.WriteLine("Finalizada la transferencia de Archivos");
            // Runs after the uploads, so files moved in this run are included in the age check.
            DeleteFiles(dirProcesados,QueHay.IDPais);
            Console.WriteLine("Ahora reportaremos el status de las grabaciones");
            // Reportar reloads the settings from disk and relies on the Procesados folder created
            // above.
            paso_ReportArchivos.Reportar();
            Console.WriteLine("Bye");
        }

        /// <summary>
        /// Uploads one file under its matched recording ID, which can include the country prefix.
        /// The file is moved into Procesados only when UploadFTP returns true, so a failed upload
        /// stays in the input folder and is picked up again on a later run. Errors from the move
        /// are logged and swallowed.
        /// </summary>
        private static void UploadFile(clsArchivoGrabacion item, string Server, string dirProcesados)
        {
            try
            {
                bool resultado = UploadFTP(item.Archivo, Server, "/home/sarv/SERVER_SARV_MONO/Huellas_Programacion",
                                           ConfigurationManager.AppSettings["UsuarioFTP"], ConfigurationManager.AppSettings["PasswordFTP"],
                                           item.g.IDRegistro + ".mp3");
                if (resultado)
                {
                    FileInfo Item = new FileInfo(item.Archivo);
                    File.Move(item.Archivo, Path.Combine(dirProcesados, Item.Name));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("NO puedo ejecutar el Upload {0}", ex.Message);
            }
        }

        /// <summary>
        /// Prompts in order for country ID, days back, server list, input folder and files per
        /// cycle, then writes them as JSON to strDireccion, replacing any earlier file. Non-numeric
        /// input at a numeric prompt makes Convert.ToInt32 throw, so nothing is saved.
        /// </summary>
        private static void Configuracion()
        {
            Console.WriteLine("Coloque el IDPais");

            int idpais = Convert.ToInt32(Console.ReadLine());

            Console.WriteLine("Cuantos dias atras se procesan?");
            int diasAtras = Convert.ToInt32(Console.ReadLine());

            Console.WriteLine("Coloque la lista de Servers donde se cargaran los archivos, separados por comas");

            string Servers = Console.ReadLine();

            Console.WriteLine("Coloque la ruta donde estan los archivos");

            string DirArchivos = Console.ReadLine();

            Console.WriteLine("Cuantos archivos por ciclo debo enviar ?");

            int cantidad = Convert.ToInt32(Console.ReadLine());

            clsParamMove queMeInteresaGrabar = new clsParamMove();
            queMeInteresaGrabar.IDPais = idpais;
            queMeInteresaGrabar.DiasAtras = diasAtras;
            queMeInteresaGrabar.Servers = new List<string>();
            // Spaces and empty items are dropped, and each entry becomes a server host in the FTP URI.
            var separados = Servers.Replace(" ", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in separados)
            {
                queMeInteresaGrabar.Servers.Add(item);
            }
            queMeInteresaGrabar.dirArchivos = DirArchivos;
            queMeInteresaGrabar.ArchivosEnviar = cantidad;
            var paramEnJson = JsonConvert.SerializeObject(queMeInteresaGrabar);
            File.WriteAllText(clsParamMove.strDireccion, paramEnJson);
            Console.WriteLine("Parametros guardados");
        }

        public static bool UploadFTP(String Archivo, string Server, string Directorio, string Usuario, string pass, string NombreDestino)
        {
            FileStream fs = null;
            Stream requestStream = null;
            var respuesta = true;
            try
            {


                // Opening the local file first means a missing or locked file fails before any
                // request is made.
                fs = new FileStream(Archivo, FileMode.Open, FileAccess.Read);

                // Get the object used to communicate with the server.
                string uri = string.Format("ftp://{0}/{1}/{2}", Server, Directorio, NombreDestino);
                Console.WriteLine("Nombre final en el FTP {0}", uri);
                FtpWebRequest request = WebRequest.Create(uri) as FtpWebRequest;

                request.Method = "STOR";
                request.Credentials = new NetworkCredential(Usuario, pass);
                requestStream = request.GetRequestStream();
                byte[] buffer = new byte[8092];
                int readBytes = 0;

                while ((readBytes = fs.Read(buffer, 0, buffer.Length)) != 0)
                {
                    requestStream.Write(buffer, 0, readBytes);
                }
                requestStream.Flush();

            }
            catch (Exception ex)
            {
                Console.WriteLine("File upload/transfer Failed.\r\nError Message:\r\n" + ex.Message, "Succeeded");
                respuesta = false;
            }
            finally
            {
                //Clean up resources.
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }

                if (requestStream != null)
                {
                    requestStream.Close();
                    requestStream.Dispose();
                    requestStream = null;
                }
            }
            return respuesta;
        }

        /// <summary>
        /// Resolves each file in Procesados to its recording with the same lookup Main uses, then
        /// deletes those whose recording started more than 35 days back. Files that match no
        /// recording are kept.
        /// </summary>
        private static void DeleteFiles(string dirProcesados, int IDPais)
        {
            Console.WriteLine("Revision de Archivos por borrar...");
            var listaArchivos = Directory.GetFiles(dirProcesados);

            List<clsArchivoGrabacion> listaGrabaciones = new List<clsArchivoGrabacion>();
            foreach (var o in listaArchivos)
            {
                FileInfo Item = new FileInfo(o);
                var IDRegistro = Item.Name.Replace(".mp3", string.Empty);
                var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if (g == null)
                {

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
                listaGrabaciones.Add(ARG);
            }
            // The recording's date (at midnight) is compared with now minus 35 days including the
            // clock time, so a recording dated exactly 35 days ago is deleted once the run is past
            // midnight.
            var listadeBorrar = listaGrabaciones.Where(o => o.g.HoraInicio.Date < DateTime.Now.AddDays(-35)).ToList();
            Console.WriteLine("En la carpeta hay {0} archivos, pero solo {1} deben ser borrados", listaGrabaciones.Count, listadeBorrar.Count);
            // eliminar.
            foreach (var item in listadeBorrar)
            {
                File.Delete(item.Archivo);
            }
        }
    }
}
