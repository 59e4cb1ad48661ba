/*
 * Loads one row of tbl_grabaciones into a clsGrabacion, using the db_sarv_radio connection string
 * from the application configuration. GetFromIDRegistro parses the ID text first, so input such as
 * "12a" or "" returns null without opening a connection. A parsed ID is passed as a query
 * parameter, and the matching row's four columns are copied into a new object.
 */
using System;
using System.Configuration;
using MySql.Data.MySqlClient;

namespace libsarvmono
{
    /// <summary>
    /// One recording of tbl_grabaciones in db_sarv_radio.
    /// </summary>
    public class clsGrabacion
    {
        public clsGrabacion()
        {
        }
        public long IDRegistro { get; set; }
        public int Canal { get; set; }
        public DateTime HoraInicio { get; set; }
        public DateTime HoraFinal { get; set; }

        /// <summary>
        /// Returns the recording with that ID, or null when the ID is unknown or not a whole number.
        /// </summary>
        public static clsGrabacion GetFromIDRegistro(string IDRegistro)
        {
            long ID;
            if (!long.TryParse(IDRegistro, out ID))
            {
                return null;
            }
            string strConexion = ConfigurationManager.ConnectionStrings["db_sarv_radio"].ConnectionString;
            string sql = @"Select IDRegistro, Canal, HoraInicio, HoraFinal From tbl_grabaciones Where IDRegistro=@IDRegistro";
            using (MySqlConnection conn = new MySqlConnection(strConexion))
            {
                MySqlCommand comando = new MySqlCommand(sql, conn);
                comando.Parameters.AddWithValue("@IDRegistro", ID);
                conn.Open();
                using (MySqlDataReader lector = comando.ExecuteReader())
                {
                    // A missing row also returns null, so callers cannot tell an unknown ID from
                    // one that did not parse.
                    if (!lector.Read())
                    {
                        return null;
                    }
                    var g = new clsGrabacion();
                    // The ordinals 0 to 3 follow the column order of the Select, so reordering the
                    // query means changing these reads.
                    g.IDRegistro = lector.GetInt64(0);
                    g.Canal = lector.GetInt32(1);
                    g.HoraInicio = lector.GetDateTime(2);
                    g.HoraFinal = lector.GetDateTime(3);
                    return g;
                }
            }
        }
    }
}
