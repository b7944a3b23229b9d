/*
 * Provides shared helpers for the service: the Auth type that carries caller credentials, a check
 * of those credentials against configured values, XML serialisation of a PackageList into a
 * string, and database lookups. The lookups take a caller's connection and optional transaction.
 * They open the connection only when it is closed and close it afterwards only in that case, so a
 * caller that passes an open connection keeps it open across several calls.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace Gardatra.Web.PDWS
{
    /// <summary>
    /// Credentials bound to XML elements named User and Password.
    /// </summary>
    public class Auth
    {
        [XmlElement("User")]
        public string User { get; set; }
        [XmlElement("Password")]
        public string Password { get; set; }
    }

    internal class PDWSUtil
    {
        /// <summary>
        /// Both values must equal the configured ones exactly under case-sensitive ordinal
        /// comparison. A null AAuth throws instead of returning false.
        /// </summary>
        internal static bool CheckAuth(Auth AAuth)
        {
            if (AAuth.User != PDWSConfig.Instance.AuthUser || AAuth.Password != PDWSConfig.Instance.AuthPassword)
                return false;
            else
                return true;
        }

        internal static string XML2String(PackageList packagelist)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter myWriter = XmlWriter.Create(stream))
                {
                    XmlSerializer mySerializer = new XmlSerializer(typeof(PackageList));
                    mySerializer.Serialize(myWriter, packagelist);
                    // The bytes are decoded as UTF-8, the writer's default encoding when no
                    // settings are given.
                    return System.Text.Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns the id of the tax year whose StartDate to EndDate range contains the date, with
        /// both ends inclusive through BETWEEN, or null when none does.
        /// </summary>
        internal static int? GetTaxYearIdByDate(DateTime TransactionDate, SqlConnection workConnection, SqlTransaction workTransaction)
        {
            bool mustCloseWorkConnection = false;
            int? Id = null;

            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = workConnection;
                command.Transaction = workTransaction;
                // Timeout in seconds, well above the 30-second default for commands.
                command.CommandTimeout = 1000;

                if (command.Connection.State != System.Data.ConnectionState.Open)
                {
                    command.Connection.Open();
                    mustCloseWorkConnection = true;
                }

                // TOP 1 has no ORDER BY, so with overlapping ranges the row returned is whichever
                // the server reads first.
                command.CommandText = "SELECT TOP 1 Id FROM TaxYear WHERE @TransactionDate BETWEEN StartDate AND EndDate";

                command.Parameters.Clear();
                command.Parameters.Add("@TransactionDate", SqlDbType.DateTime);
                command.Parameters["@TransactionDate"].Value = TransactionDate;

                try
                {
                    object result = command.ExecuteScalar();
                    // No row (a null result) or a non-int Id leaves Id null.
                    if (result is int)
                    {
                        Id = (int)result;
                    }
                }
                finally
                {
                    if (mustCloseWorkConnection)
                    {
                        command.Connection.Close();
                    }
                }
            }
            return Id;
        }

        /// <summary>
        /// Built from the log server and catalog rather than SqlServer and SqlCatalog, with timeout
        /// 0, so LogConnectionTimeout is not applied. The connection is returned unopened.
        /// </summary>
        internal static SqlConnection GetAppSqlConnection()
        {
           return new SqlConnection() { ConnectionString = BuildConnectionString(PDWSConfig.Instance.LogServer, PDWSConfig.Instance.LogCatalog, 0) };
        }

        /// <summary>
        /// A TimeoutValue of 0 omits Connect Timeout so the client default applies; any other value
        /// is written as seconds.
        /// </summary>
        internal static string BuildConnectionString(string ServerName, string CatalogName, int TimeoutValue)
        {
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();
            connStrBuilder.Clear();

            connStrBuilder["Data Source"] = ServerName;
            connStrBuilder["Initial Catalog"] = CatalogName;
            if (TimeoutValue == 0)
            {
                connStrBuilder.Remove("Connect Timeout");
            }
            else
            {
                connStrBuilder["Connect Timeout"] = TimeoutValue.ToString();
            }

            connStrBuilder["Integrated Security"] = false;
            connStrBuilder.UserID = "dbuser";
            connStrBuilder.Password = "<db-password>";

            return connStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Runs two lookups. The first gets the avatar's table type id and name; the second gets
        /// the Id of the row with a matching AvatarId in the table named by that type. For example,
        /// avatar 7 of a type named Person runs SELECT Id FROM [dbo].[Person] WHERE AvatarId = 7.
        /// Returns 0 for an AvatarId of 0 or below, or when either lookup finds nothing.
        /// AvatarTableTypeId is set whenever the first lookup finds a row.
        /// </summary>
        internal static int GetTableIdByAvatarId(SqlConnection AConnection, SqlTransaction ATransaction, int AvatarId, out int AvatarTableTypeId)
        {
            int Id = 0;
            bool NeedToClose = false;
            AvatarTableTypeId = 0;
            string AvatarTableTypeName = string.Empty;

            if (AvatarId > 0)
            {
                try
                {
                    if (AConnection.State != System.Data.ConnectionState.Open)
                    {
                        AConnection.Open();
                        NeedToClose = true;
                    }

                    using (SqlCommand myCommand = new SqlCommand("SELECT [TableType].[Id], [TableType].[Name] FROM [dbo].[Avatar] INNER JOIN [dbo].[TableType] ON [Avatar].[TableTypeId] = [TableType].[Id] WHERE ([Avatar].[Id] = @AvatarId)", AConnection))
                    {
                        if (ATransaction != null)
                        {
                            myCommand.Transaction = ATransaction;
                        }
                        myCommand.CommandTimeout = 1000;
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.Add(new SqlParameter("@AvatarId", AvatarId));

                        using (SqlDataReader myReader = myCommand.ExecuteReader())
                        {
                            // Only the first row is read, and a NULL Name or Id would fail the
                            // casts.
                            if (myReader.Read() && myReader.FieldCount > 0 && myReader.HasRows)
                            {
                                AvatarTableTypeName = (string)myReader["Name"];
                                AvatarTableTypeId = (int)myReader["Id"];
                            }
                            myReader.Close();
                        }
                    }

                    // No avatar or table-type row: nothing to look up, and Id stays 0.
                    if (string.IsNullOrWhiteSpace(AvatarTableTypeName))
                    {
                        return Id;
                    }

                    // A table name cannot be a parameter, so it is spliced into the text. Trimming
                    // and doubling ] keep it a single bracketed identifier, so a]b becomes [a]]b].
                    using (SqlCommand myCommand = new SqlCommand("SELECT Id FROM [dbo].[" + AvatarTableTypeName.Trim().Replace("]", "]]") + "] WHERE (AvatarId = @AvatarId)", AConnection))
                    {
                        if (ATransaction != null)
                        {
                            myCommand.Transaction = ATransaction;
                        }
                        myCommand.CommandTimeout = 1000;
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.Add(new SqlParameter("@AvatarId", AvatarId));

                        using (SqlDataReader myReader = myCommand.ExecuteReader())
                        {
                            if (myReader.Read() && myReader.FieldCount > 0 && myReader.HasRows)
                            {
                                Id = (int)myReader["Id"];
                            }
                            myReader.Close();
                        }
                    }
                }
                finally
                {
                    // Only a connection opened here is closed, and it is also disposed, so a
                    // caller that passed a closed connection gets it back disposed. Setting the
                    // parameter to null does not change the caller's variable.
                    if (NeedToClose)
                    {
                        AConnection.Close();
                        AConnection.Dispose();
                        AConnection = null;
                    }
                }
            }
            
            return Id;
        }
    }
}
