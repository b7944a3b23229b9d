/*
 * Loads the service's settings from appSettings once into a lazily created singleton, works out
 * the license state, and builds connection strings from the loaded values. Load fills fields in a
 * fixed order because later steps read earlier ones back through Instance.
 * PDWSLogger.GetLogConnectionString needs the log server fields, GetTrialDate needs the log
 * connection string, and DecodeLicense needs the server, catalog and license value. Logging from
 * inside Load also goes through Instance, so ErrorLogFile has to be set first.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.Sql;

namespace Gardatra.Web.PDWS
{
    internal class PDWSConfig
    {
        #region Internal properties
        internal string SqlServer { get; set; }
        internal string SqlCatalog { get; set; }
        /// <summary>
        /// Seconds. An unparsable setting also gives 0, and 0 leaves Connect Timeout out of the
        /// connection string so the client default applies.
        /// </summary>
        internal int ConnectionTimeout;
        internal string LogServer { get; set; }
        internal string LogCatalog { get; set; }
        internal string LogConnectionString { get; set; }
        internal int LogConnectionTimeout;
        internal string ErrorLogFile { get; set; }
        internal string AuthUser { get; set; }
        internal string AuthPassword { get; set; }
        internal int WebServiceId;
        /// <summary>
        /// Either TRIAL in any letter case, which selects the database-derived trial period, or an
        /// encrypted expiry text read by DecodeLicense.
        /// </summary>
        internal string LicenseVS { get; set; }
        internal DateTime LicenseExpiry { get; set; }
        internal string LanguageId = string.Empty;

        /// <summary>
        /// True while today is on or before the expiry date, the expiry day included; it is set
        /// once in Load and not rechecked.
        /// </summary>
        internal bool Licensed;
        #endregion

        #region Private properties
        private static PDWSConfig PDWSconfig = null;
        private static readonly object InstanceLock = new object();
        private PDWSConfig()
        {

        }
        #endregion
        /// <summary>
        /// The first access creates the object and runs Load; until Load returns, the fields read
        /// by later steps are only those already assigned. Other threads wait for Load, and a Load
        /// that throws leaves no object behind, so the next access loads again.
        /// </summary>
        internal static PDWSConfig Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (PDWSconfig == null)
                    {
                        // Assigned before Load runs because the lock is reentrant on one thread.
                        // The Instance calls made inside Load, including those from the logger and
                        // DecodeLicense, reach this half-filled object instead of creating another
                        // one.
                        PDWSconfig = new PDWSConfig();
                        try
                        {
                            Load();
                        }
                        catch
                        {
                            PDWSconfig = null;
                            throw;
                        }
                    }
                }

                return PDWSconfig;
            }
        }

        static void Load()
        {
            try
            {


                // Read first and in its own try so that CreateLog, called by the catch below, has
                // a file even when other settings fail. A missing key makes ToString throw on
                // null, and the fixed name is then used, relative to the process's working
                // directory.
                PDWSconfig.ErrorLogFile = ConfigurationManager.AppSettings["ErrorLogFile"].ToString();
            }
            catch (Exception)
            {
                PDWSconfig.ErrorLogFile = "PDWSError.log";
            }

            try
            {
                // Every key read here with ToString must exist. A missing one throws
                // NullReferenceException, which is logged and rethrown, and Instance then drops
                // the object.
                PDWSconfig.SqlServer = ConfigurationManager.AppSettings["Server"].ToString();
                PDWSconfig.SqlCatalog = ConfigurationManager.AppSettings["Catalog"].ToString();
                PDWSconfig.ConnectionTimeout = 0;
                int.TryParse(ConfigurationManager.AppSettings["ConnectionTimeout"].ToString(), out PDWSconfig.ConnectionTimeout);


                PDWSconfig.LogServer = ConfigurationManager.AppSettings["LogServer"].ToString();
                PDWSconfig.LogCatalog = ConfigurationManager.AppSettings["LogCatalog"].ToString();
                PDWSconfig.LogConnectionTimeout = 0;
                int.TryParse(ConfigurationManager.AppSettings["logConnectionTimeout"].ToString(), out PDWSconfig.LogConnectionTimeout);

                PDWSconfig.AuthUser = ConfigurationManager.AppSettings["AuthUser"].ToString();
                PDWSconfig.AuthPassword = ConfigurationManager.AppSettings["AuthPassword"].ToString();
                int.TryParse(ConfigurationManager.AppSettings["WebServiceId"].ToString(), out PDWSconfig.WebServiceId);

                PDWSconfig.LicenseVS = ConfigurationManager.AppSettings["LicenseVS"].ToString();

                // The only optional key in this block; when it is absent, a fixed default is used
                // instead of throwing.
                if (ConfigurationManager.AppSettings["LanguageId"] != null)
                {
                    PDWSconfig.LanguageId = ConfigurationManager.AppSettings["LanguageId"].ToString();
                }
                else
                {
                    PDWSconfig.LanguageId = "hu";
                }


                // Must come after the three log settings above, because the builder reads them
                // back through Instance.
                PDWSconfig.LogConnectionString = PDWSLogger.GetLogConnectionString();

                // ToUpper makes the match case-insensitive, so trial or Trial also takes the trial
                // path.
                if (PDWSconfig.LicenseVS.ToUpper().Equals("TRIAL"))
                {
                    PDWSconfig.LicenseExpiry = GetTrialDate();
                }
                else
                {
                    PDWSconfig.LicenseExpiry = DecodeLicense();
                }
                PDWSconfig.Licensed = DateTime.Today <= PDWSconfig.LicenseExpiry.Date;

            }
            catch (Exception ex)
            {
                PDWSLogger.CreateLog("APIConfig.Load() " + ex.Message);
                throw ex;
            }

        }
        /// <summary>
        /// Expiry is two calendar months after the first InterfaceLog record. While that table is
        /// empty, it is two months after the creation of the oldest table in the log database.
        /// </summary>
        private static DateTime GetTrialDate()
        {
            DateTime firstRecordDate = DateTime.MinValue;
           // MIN over an empty table yields NULL, which is what the CASE tests to choose the
           // sys.tables fallback.
           string sql = @"SELECT 
                                CASE WHEN (SELECT Min(CreateDate) as dt from InterfaceLog) IS NULL 
                                     THEN (SELECT min(create_date) FROM sys.tables) 
                                     ELSE (SELECT Min(CreateDate) as dt from InterfaceLog) END AS MinDate;";

            using (SqlConnection connection = new SqlConnection())
            {
                connection.ConnectionString = PDWSconfig.LogConnectionString;
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    object firstRecord = command.ExecuteScalar();
                    // A NULL result arrives as DBNull, not DateTime, so MinValue plus two months
                    // is returned and Licensed ends up false.
                    if (firstRecord is DateTime)
                    {
                        firstRecordDate = ((DateTime)firstRecord).Date;
                    }
                }
            }
            return firstRecordDate.AddMonths(2);
        }

        /// <summary>
        /// The catalog name serves as the initialisation vector, and the Base64 of the server
        /// name's UTF-16 bytes serves as the passphrase. Decrypted text that does not parse as a
        /// date leaves MinValue, which makes Licensed false.
        /// </summary>
        private static DateTime DecodeLicense()
        {
            string initVector = Instance.SqlCatalog;
            string passPhrase = Instance.SqlServer;
            passPhrase = Convert.ToBase64String(Encoding.Unicode.GetBytes(passPhrase));


            // Each character is two bytes. A one-character server name gives 2 bytes and a
            // 4-character Base64 string, which is padded here to 8; two or more characters already
            // reach 8.
            if (passPhrase.Length < 8)
            {
                passPhrase = passPhrase.PadRight(8, '=');
            }

            string vs = CipherUtility.Decrypt<AesManaged>(Instance.LicenseVS, initVector, passPhrase);
            DateTime expiry = DateTime.MinValue;
            DateTime.TryParse(vs, out expiry);
            return expiry;
        }

        /// <summary>
        /// Returns an unopened connection to the main server and catalog, which the caller opens
        /// and disposes. Integrated Security is off, so the user ID and password below are used
        /// rather than the process identity.
        /// </summary>
        internal SqlConnection GetConnection()
        {
            SqlConnection conn = new SqlConnection();
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();
            connStrBuilder.Clear();

            connStrBuilder["Data Source"] = Instance.SqlServer;
            connStrBuilder["Initial Catalog"] = Instance.SqlCatalog;
            if (Instance.ConnectionTimeout == 0)
            {
                connStrBuilder.Remove("Connect Timeout");
            }
            else
            {
                connStrBuilder["Connect Timeout"] = Instance.ConnectionTimeout.ToString();
            }

            connStrBuilder["Integrated Security"] = false;
            connStrBuilder.UserID = "dbuser";
            connStrBuilder.Password = "<db-password>";

            conn.ConnectionString = connStrBuilder.ConnectionString;
            return conn;
        }
    }
}
