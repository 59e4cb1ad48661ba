/*
 * Runs MainClass.Main end to end by feeding it scripted console answers and capturing its console
 * output. Each test gets its own temporary folder and parameter file path, and the test rows are
 * deleted both before and after it. Helpers insert recordings with matching files, write the
 * parameter JSON and start local FTP servers whose upload folders the asserts inspect. Parallel
 * runs are disabled because the tests swap Console.In and Console.Out and share the database and
 * the static parameter path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Net.Sockets;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using P_1003_MOVETOSARV;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P_1003_MOVETOSARV.Tests
{
    /// <summary>
    /// Runs MainClass.Main as a user does, against the MariaDB of setup.sh and pyftpdlib servers of
    /// its own; every recording uses IDs from 880001 up, removed afterwards.
    /// </summary>
    public class MainClassTests : IDisposable
    {
        static readonly string strConexion = ConfigurationManager.ConnectionStrings["db_sarv_radio"].ConnectionString;
        // Setup never sets IDComputadora, so the report keys the row by the machine name.
        static readonly string IDComputadora = Environment.MachineName;
        /// <summary>
        /// Both ID ranges are cleared because the tests insert plain IDs and one ID with the 506
        /// prefix. Status rows are matched by country 506 or by this machine's name, which also
        /// removes the row inserted with an empty IDComputadora.
        /// </summary>
        const string sqlLimpiar = "Delete From tbl_grabaciones Where IDRegistro Between 880001 And 880099 Or IDRegistro Between 506880001 And 506880099; " +
                                  "Delete From tbl_status_grabaciones Where IDPais=506 Or IDComputadora=@IDComputadora";
        readonly string dirTemp = Path.Combine(Path.GetTempPath(), "movetosarv_" + Guid.NewGuid().ToString("N"));
        readonly string dirArchivos;
        readonly List<Process> servidores = new List<Process>();

        public MainClassTests()
        {
            dirArchivos = Path.Combine(dirTemp, "grabaciones");
            Directory.CreateDirectory(Path.Combine(dirArchivos, "Procesados"));
            // Pointing the static path into the temporary folder keeps runs away from any real
            // parameter file. This has to be set before any Correr call.
            clsParamMove.strDireccion = Path.Combine(dirTemp, "paramMove.txt");
            Ejecutar(sqlLimpiar);
        }

        public void Dispose()
        {
            foreach (var p in servidores)
            {
                p.Kill();
                p.WaitForExit();
            }
            Ejecutar(sqlLimpiar);
            Directory.Delete(dirTemp, true);
        }

        [Fact]
        public void Configuracion_EscribeLosParametros_YSinArchivoTambienPregunta()
        {
            // The answers are read in this order: country ID, days back, comma-separated servers,
            // files folder, and files to send. Each answer ends with a newline.
            Correr(new[] { "C" }, "506\n7\nlocalhost:2121,localhost:2122\n/tmp/grabaciones\n3\n");
            var Param = clsParamMove.ReadParam();
            Assert.Equal(506, Param.IDPais);
            Assert.Equal(7, Param.DiasAtras);
            Assert.Equal(new[] { "localhost:2121", "localhost:2122" }, Param.Servers);
            Assert.Equal("/tmp/grabaciones", Param.dirArchivos);
            Assert.Equal(3, Param.ArchivosEnviar);

            // With no parameter file a plain run asks too; a non-numeric answer throws and saves nothing.
            File.Delete(clsParamMove.strDireccion);
            Assert.Throws<FormatException>(() => Correr(new string[0], "quinientos\n"));
            Assert.False(File.Exists(clsParamMove.strDireccion));
        }

        [Fact]
        public void Ejecucion_ArchivaNocturnas_SubeLasMasViejas_BorraViejas_YReporta()
        {
            var ftp1 = IniciarFTP(2131);
            var ftp2 = IniciarFTP(2132);
            GuardarParam("localhost:2131,localhost:2132");
            DateTime hoy = DateTime.Today;
            // With ArchivosEnviar at 1, the asserts expect the following. The 03:00 recording is
            // archived without upload. The two oldest daytime recordings go to the first and
            // second servers. The two newest stay in place.
            Grabacion(880001, hoy.AddDays(-3).AddHours(3), "880001.mp3");
            Grabacion(880002, hoy.AddDays(-3).AddHours(10), "880002.mp3");
            // The row carries the 506 prefix but the file name does not. The upload is expected
            // under the full ID, while the archived copy keeps the short name.
            Grabacion(506880003, hoy.AddDays(-2).AddHours(10), "880003.mp3");
            Grabacion(880004, hoy.AddDays(-1).AddHours(10), "880004.mp3");
            Grabacion(880005, DateTime.Now.AddMinutes(-30), "880005.mp3");
            // This file is already in Procesados and is forty days old, beyond the seven
            // DiasAtras, so it is expected to be deleted. 880007, at five days, is kept.
            Grabacion(880006, hoy.AddDays(-40).AddHours(10), Path.Combine("Procesados", "880006.mp3"));
            Grabacion(880007, hoy.AddDays(-5).AddHours(10), Path.Combine("Procesados", "880007.mp3"));
            File.WriteAllText(Path.Combine(dirArchivos, "junk.txt"), "x");
            // Row of another computer whose IDComputadora is unset as well.
            Ejecutar("Insert Into tbl_status_grabaciones(IDPais, IDComputadora, Archivos, IDRegistros) Values(506, '', '[]', '[]')");

            string salida = Correr(new string[0], "");

            Assert.Contains("no es valido para ser procesado por el SARV :" + Path.Combine(dirArchivos, "junk.txt"), salida);
            Assert.Equal(new[] { "880002.mp3" }, Nombres(ftp1));
            // Grabacion writes the bare name as the file content, so this checks that the uploaded
            // bytes really are 880002's.
            Assert.Equal("880002", File.ReadAllText(Path.Combine(ftp1, "880002.mp3")));
            Assert.Equal(new[] { "506880003.mp3" }, Nombres(ftp2));
            Assert.Equal(new[] { "880004.mp3", "880005.mp3", "junk.txt" }, Nombres(dirArchivos));
            Assert.Equal(new[] { "880001.mp3", "880002.mp3", "880003.mp3", "880007.mp3" }, Nombres(Path.Combine(dirArchivos, "Procesados")));

            var Registros = Consultar("Select IDRegistros From tbl_status_grabaciones Where IDComputadora=@IDComputadora");
            Assert.Single(Registros);
            var IDs = JsonConvert.DeserializeObject<List<long>>(Registros[0]);
            // The report's stored order is not checked. Ordering by ID % 1000000 places 506880003
            // (which gives 880003) between 880002 and 880004. 880006 is expected to be absent.
            Assert.Equal(new long[] { 880001, 880002, 506880003, 880004, 880005, 880007 }, IDs.OrderBy(o => o % 1000000).ToArray());
            // The other computer's row must still hold an empty list, which shows that only this
            // machine's row is updated.
            Assert.Equal(new[] { "[]" }, Consultar("Select IDRegistros From tbl_status_grabaciones Where IDPais=506 And IDComputadora=''"));
        }

        [Fact]
        public void Ejecucion_ServidorCaido_DejaElArchivoParaLaProxima()
        {
            // No server is started on port 2139, so the upload fails. The file must stay in place
            // and Procesados must stay empty.
            GuardarParam("localhost:2139");
            Grabacion(880011, DateTime.Today.AddDays(-1).AddHours(12), "880011.mp3");

            Correr(new string[0], "");

            Assert.Equal(new[] { "880011.mp3" }, Nombres(dirArchivos));
            Assert.Empty(Nombres(Path.Combine(dirArchivos, "Procesados")));
        }

        [Fact]
        public void TestSerializacion_LeeElReporteDeUnaEjecucion()
        {
            // With no servers configured, the report is expected to count both recordings: the
            // nightly one in the main folder and the one already in Procesados.
            GuardarParam("");
            Grabacion(880021, DateTime.Today.AddDays(-1).AddHours(2), "880021.mp3");
            Grabacion(880022, DateTime.Today.AddDays(-2).AddHours(4), Path.Combine("Procesados", "880022.mp3"));
            Correr(new string[0], "");

            string salida = Capturar(paso_ReportArchivos.TestSerializacion);

            Assert.Contains("Hay 2 archivos", salida);
        }

        string Correr(string[] args, string respuestas)
        {
            // Main reads the scripted answers from this reader. An empty string gives end of input
            // at the first read.
            Console.SetIn(new StringReader(respuestas));
            return Capturar(() => MainClass.Main(args));
        }

        static string Capturar(Action accion)
        {
            var anterior = Console.Out;
            var escritor = new StringWriter();
            Console.SetOut(escritor);
            try
            {
                accion();
            }
            finally
            {
                // Restoring Console.Out in finally means a throwing action, such as the
                // FormatException case, cannot leave later tests writing to a discarded writer.
                Console.SetOut(anterior);
            }
            return escritor.ToString();
        }

        void GuardarParam(string Servers)
        {
            var Param = new clsParamMove();
            Param.IDPais = 506;
            Param.DiasAtras = 7;
            // Splitting "" yields one empty element, and the filter drops it, so an empty string
            // produces an empty server list.
            Param.Servers = Servers.Split(',').Where(o => o != string.Empty).ToList();
            Param.dirArchivos = dirArchivos;
            Param.ArchivosEnviar = 1;
            File.WriteAllText(clsParamMove.strDireccion, JsonConvert.SerializeObject(Param));
        }

        /// <summary>
        /// Adds a one-hour recording to tbl_grabaciones and writes its file, holding the file name.
        /// </summary>
        void Grabacion(long IDRegistro, DateTime HoraInicio, string Archivo)
        {
            Ejecutar("Insert Into tbl_grabaciones(IDRegistro, Canal, HoraInicio, HoraFinal) Values(@IDRegistro, 1, @HoraInicio, @HoraFinal)",
                     IDRegistro, HoraInicio);
            // Archivo may include the Procesados subfolder. The content is the bare name, so
            // "Procesados/880006.mp3" holds "880006".
            File.WriteAllText(Path.Combine(dirArchivos, Archivo), Path.GetFileNameWithoutExtension(Archivo));
        }

        /// <summary>
        /// Every statement gets all of these parameters whether it uses them or not, so any SQL
        /// passed here can refer to them. The defaults are ID 0 and DateTime.MinValue.
        /// </summary>
        void Ejecutar(string sql, long IDRegistro = 0, DateTime HoraInicio = default(DateTime))
        {
            using (MySqlConnection conn = new MySqlConnection(strConexion))
            {
                MySqlCommand comando = new MySqlCommand(sql, conn);
                comando.Parameters.AddWithValue("@IDComputadora", IDComputadora);
                comando.Parameters.AddWithValue("@IDRegistro", IDRegistro);
                comando.Parameters.AddWithValue("@HoraInicio", HoraInicio);
                comando.Parameters.AddWithValue("@HoraFinal", HoraInicio.AddHours(1));
                conn.Open();
                comando.ExecuteNonQuery();
            }
        }

        List<string> Consultar(string sql)
        {
            var resultado = new List<string>();
            using (MySqlConnection conn = new MySqlConnection(strConexion))
            {
                MySqlCommand comando = new MySqlCommand(sql, conn);
                comando.Parameters.AddWithValue("@IDComputadora", IDComputadora);
                conn.Open();
                using (var lector = comando.ExecuteReader())
                {
                    while (lector.Read())
                    {
                        // Queries passed here must select a single text column first, as
                        // IDRegistros is.
                        resultado.Add(lector.GetString(0));
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Starts pyftpdlib on the port and returns the folder that receives the uploads.
        /// </summary>
        string IniciarFTP(int puerto)
        {
            string raiz = Path.Combine(dirTemp, "ftp" + puerto);
            // Uploads are expected under this path below the server root. It is created in advance
            // and returned for the asserts.
            string destino = Path.Combine(raiz, "home", "sarv", "SERVER_SARV_MONO", "Huellas_Programacion");
            Directory.CreateDirectory(destino);
            var inicio = new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u sarv -P <FTP_PASSWORD>", puerto, raiz));
            inicio.UseShellExecute = false;
            inicio.RedirectStandardError = true;
            var p = Process.Start(inicio);
            servidores.Add(p);
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart (about ten seconds), until a TCP connect
            // succeeds. The process is already in servidores, so Dispose kills it even if startup
            // times out.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", puerto).Close();
                    return destino;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("pyftpdlib no arranco en el puerto " + puerto);
        }

        static string[] Nombres(string dir)
        {
            // Sorting the names makes the Equal comparisons independent of directory enumeration
            // order.
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(o => o).ToArray();
        }
    }
}
