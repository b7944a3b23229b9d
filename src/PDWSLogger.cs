/*
 * Writes diagnostics in two ways: as timestamped text appended to the file named by
 * PDWSConfig.Instance.ErrorLogFile, or as rows inserted into the log database's InterfaceLog table
 * through a generated table adapter. Each database writer catches its own failures and records
 * them through the text logger instead, so a failed insert does not reach its callers. The text
 * logger lets I/O errors through. Connection strings come from the log settings on
 * PDWSConfig.Instance.
 */
using System;
using System.Data.SqlClient;
using System.IO;
namespace Gardatra.Web.PDWS
{
    internal static class PDWSLogger
    {
        private static readonly object LogFileLock = new object();

        #region Loggers
        /// <summary>
        /// Appends one timestamped line to ErrorLogFile, one writer at a time; any I/O failure
        /// reaches the caller.
        /// </summary>
        internal static void CreateLog(string EventText)
        {
            // WriteLine adds a second line break after the one appended here, so entries are
            // separated by a blank line. The timestamp uses the current culture's format.
            EventText = DateTime.Now.ToString() + " =>\t\t" + EventText + Environment.NewLine;
            // Read before the lock: PDWSConfig.Load logs through here while it holds its own lock.
            string LogFile = PDWSConfig.Instance.ErrorLogFile;
            lock (LogFileLock)
            {
                // true opens the file in append mode and creates it if it is absent.
                using (StreamWriter SW = new StreamWriter(LogFile, true))
                {
                    SW.WriteLine(EventText);
                    SW.Flush();
                    SW.Close();
                }
            }
        }

        internal static void CreateLog(Exception Error)
        {
            string lEvenText = "";

            // A null exception writes nothing.
            if (Error != null)
            {
                lEvenText += "Message" + "\r\n" + Error.Message + "\r\n\r\n";
                lEvenText += "Source" + "\r\n" + Error.Source + "\r\n\r\n";
                lEvenText += "Target site" + "\r\n" + Error.TargetSite.ToString() + "\r\n\r\n";
                lEvenText += "Stack trace" + "\r\n" + Error.StackTrace + "\r\n\r\n";
                lEvenText += "ToString()" + "\r\n\r\n" + Error.ToString();
                CreateLog(lEvenText);
            }
        }

        /// <summary>
        /// Returned unopened; each caller below wraps it in using so it is disposed after the
        /// insert.
        /// </summary>
        internal static SqlConnection GetLogConnection()
        {
            SqlConnection Connection = new SqlConnection();
            Connection.ConnectionString = GetLogConnectionString();
            return Connection;
        }

        /// <summary>
        /// Builds the same shape as PDWSConfig.GetConnection, but for LogServer and LogCatalog.
        /// PDWSConfig.Load also calls it, so it may only read settings that Load has already set. A
        /// timeout of 0 omits Connect Timeout.
        /// </summary>
        internal static string GetLogConnectionString()
        {
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();
            connStrBuilder.Clear();

            connStrBuilder["Data Source"] = PDWSConfig.Instance.LogServer;
            connStrBuilder["Initial Catalog"] = PDWSConfig.Instance.LogCatalog;
            if (PDWSConfig.Instance.LogConnectionTimeout == 0)
            {
                connStrBuilder.Remove("Connect Timeout");
            }
            else 
            {
                connStrBuilder["Connect Timeout"] = PDWSConfig.Instance.LogConnectionTimeout.ToString();
            }

            connStrBuilder["Integrated Security"] = false;
            connStrBuilder.UserID = "dbuser";
            connStrBuilder.Password = "<db-password>";

            return connStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Inserts a row with no voucher or package ids and a final flag of false, which is the
        /// only difference from AddInvokeLogEntry. Any failure, including an unreachable log
        /// database, is written to the error file with all arguments instead.
        /// </summary>
        internal static void AddErrorLogEntry(string AFunctionName, string ATransactionId, string AMessage)
        {
            try
            {
                using (SqlConnection conn = GetLogConnection())
                {
                    InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter InterfaceLogTA = new InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter();
                    InterfaceLogTA.Connection = conn;
                    InterfaceLogTA.Insert(DateTime.Now, AFunctionName, ATransactionId, null, null, AMessage, false);
                }
            }
            catch (Exception ex)
            {
                CreateLog(string.Format("AddErrorLogEntry (AFunctionName->{0}; ATransactionId->{1} AMessage->{2})\n{3}", AFunctionName, ATransactionId, AMessage, ex.Message));
            }
        }
               
        internal static void AddErrorLogEntry(string AFunctionName, string ATransactionId, Exception AException)
        {
            // Only the message is stored. A null exception throws here, before the guarded
            // overload runs.
            AddErrorLogEntry(AFunctionName, ATransactionId, AException.Message);
        }

        internal static void AddInvokeLogEntry(string AFunctionName, string ATransactionId, string AMessage)
        {
            try
            {
                using (SqlConnection conn = GetLogConnection())
                {
                    InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter InterfaceLogTA = new InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter();
                    InterfaceLogTA.Connection = conn;
                    InterfaceLogTA.Insert(DateTime.Now, AFunctionName, ATransactionId, null, null, AMessage, true);
                }
            }
            catch (Exception ex)
            {
                CreateLog(string.Format("AddInvokeLogEntry (AFunctionName->{0}; ATransactionId->{1} AMessage->{2})\n{3}", AFunctionName, ATransactionId, AMessage, ex.Message));
            }
        }

        /// <summary>
        /// Owns its connection and delegates with no transaction. Because that overload catches
        /// insert errors itself, the catch here only sees failures in getting or disposing the
        /// connection.
        /// </summary>
        internal static void AddInsertLogEntry(string AFunctionName, string ATransactionId, string AMessage, int AVouceherId, int ACreatedPackageId)
        {
            try
            {
                using (SqlConnection conn = GetLogConnection())
                {
                    AddInsertLogEntry(conn, null, AFunctionName, ATransactionId, AMessage, AVouceherId, ACreatedPackageId);
                }
            }
            catch (Exception ex)
            {
                CreateLog(string.Format("AddInvokeLogEntry (AFunctionName->{0}, ATransactionId->{1}, AMessage->{2}, AVouceherId->{3}, ACreatedPackageId->{4})\n{5}", AFunctionName, ATransactionId, AMessage, AVouceherId, ACreatedPackageId, ex.Message));
            }
        }

        /// <summary>
        /// Uses the caller's connection and, when given, its transaction, so the log row commits or
        /// rolls back together with the caller's work. The connection is not disposed here, and
        /// insert failures go to the error file instead of the caller.
        /// </summary>
        internal static void AddInsertLogEntry(SqlConnection connection, SqlTransaction transaction, string AFunctionName, string ATransactionId, string AMessage, int AVouceherId, int ACreatedPackageId)
        {
            try
            {
                InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter InterfaceLogTA = new InterfaceLogDataSetTableAdapters.InterfaceLogTableAdapter();
                InterfaceLogTA.Connection = connection;
                if (transaction != null)
                {
                    InterfaceLogTA.Transaction = transaction;
                }
                InterfaceLogTA.Insert(DateTime.Now, AFunctionName, ATransactionId, AVouceherId, ACreatedPackageId, AMessage, true);
            }
            catch (Exception ex)
            {
                CreateLog(string.Format("AddInvokeLogEntry (connection, transaction, AFunctionName->{0}, ATransactionId->{1}, AMessage->{2}, AVouceherId->{3}, ACreatedPackageId->{4})\n{5}", AFunctionName, ATransactionId, AMessage, AVouceherId, ACreatedPackageId, ex.Message));
            }
        }
        #endregion Loggers
    }
}
