/*
 * Exposes an ASMX SOAP service over two SQL Server tables: PackageList holds pending packages and
 * PackageListArchive holds received ones. SetPackage writes uploads into PackageList, replacing
 * any pending row with the same PackageId and refusing ids that are already archived.
 * ArchivePackage moves a matching pending row into the archive with a receive date, and
 * DeletePackage removes a pending row after checking its recipient and sender. The query methods
 * fill a typed DataSet through table adapters and copy each row into Package objects inside a
 * PackageList, which XmlSerializer turns into the response. Each web method takes its own
 * connection from PDWSConfig.Instance and closes it in a finally block; activity and errors are
 * logged through PDWSLogger under the caller's transactionId.
 */
namespace Gardatra.Web.PDWS
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Web;
    using System.Web.Services;
    using System.Xml.Serialization;

    /// <summary>
    /// PackageDispatcher with embedded PackageList as an XML document with Base64 package.
    /// </summary>
    [WebService(Namespace = "http://www.ralberio.net/webservices/PDWS/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class PackageDispatcher : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns pending packages for one recipient and sender across a comma-separated list of
        /// package types, calling FillList once per type and appending that type's rows to a single
        /// result. withPackage and withImage are passed to FillList and also control whether the
        /// two Base64 columns are copied, so a false flag leaves the property null even when the
        /// row holds data. Any exception is logged and rethrown, so the client gets a SOAP fault
        /// rather than an empty list.
        /// </summary>
        [WebMethod]
        public PackageList GetPackageList(
            string transactionId,
            string recipientId, 
            string senderId,
            string packageTypes,
            bool withPackage,
            bool withImage)
        {
            // Built before the try, so a call that matches no rows still returns a PackageList
            // whose Packages list is empty.
            PackageList ret = new PackageList();

            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();

            try
            {
                // A null, empty or whitespace-only id is replaced by "%", the SQL LIKE wildcard,
                // so FillList receives a non-blank value; the substituted value is also what
                // appears in the log messages.
                if (string.IsNullOrWhiteSpace(senderId))
                {
                    senderId = "%";
                }
                if (string.IsNullOrWhiteSpace(recipientId))
                {
                    recipientId = "%";
                }
                // Opened inside the try, so a failure to open is logged and rethrown like any
                // other error, and the finally Close still runs.
                sqlConn.Open();

                PackageListDataSet ds = new PackageListDataSet();
                PackageListDataSetTableAdapters.PackageListTableAdapter adapter = 
                    new PackageListDataSetTableAdapters.PackageListTableAdapter();
                adapter.Connection = sqlConn;
                // packageTypes must not be null, because SplitToInt calls Split on it directly;
                // pieces that don't parse are dropped, so input such as "x,y" yields no types, no
                // loop passes and an empty result.
                List<int> types = this.SplitToInt(packageTypes);

                foreach (int packageType in types)
                { 
                    // The same DataTable is filled on each pass; rowCount is read right after the
                    // fill and drives only the empty check and the log line.
                    adapter.FillList(ds.PackageList, recipientId, senderId, packageType, withPackage, withImage);
                    int rowCount = ds.PackageList.Rows.Count;
                    if (rowCount < 1)
                    {
                        PDWSLogger.AddInvokeLogEntry("GetPackageList", transactionId, 
                            string.Format("RecordCount = 0 (Recipient : {0}, Sender : {1}, PackageType : {2})", recipientId, senderId, packageType));
                        continue;
                    }
                
                    // Each row becomes a new Package; Received is fixed at false because these
                    // rows come from the pending table, and ReceiveDate stays null.
                    foreach (PackageListDataSet.PackageListRow row in ds.PackageList)
                    {
                        Package package = new Package();
                        package.Id = row.Id;
                        package.UploadDate = row.UploadDate;
                        package.RecipientId = row.RecipientId;
                        package.SenderId = row.SenderId;
                        package.PackageId = row.PackageId;
                        package.PackageType = row.PackageType;
                        package.PackageVersion = row.PackageVersion;
                        package.Description = row.Description;
                        // A payload column is copied only when the row value is not DBNull and the
                        // matching flag is set; the non-short-circuit & evaluates both sides but
                        // gives the same result as && here.
                        if (!row.IsBase64PackageNull() & withPackage)
                        {
                            package.Base64Package = row.Base64Package;
                        }
                        if (!row.IsBase64PdfImageNull() & withImage)
                        {
                            package.Base64PdfImage = row.Base64PdfImage;
                        }
                        package.Received = false;
                        package.TransactionId = row.TransactionId;
                        package.SenderName = row.SenderName;
                        package.RecipientName = row.RecipientName;
                        ret.Packages.Add(package);
                    }

                    // One log entry per package type, carrying the count read right after
                    // FillList.
                    PDWSLogger.AddInvokeLogEntry("GetPackageList",
                        transactionId,
                        string.Format("RecordCount = {0} (Recipient : {1}, Sender : {2}, PackageType : {3})", rowCount, recipientId, senderId, packageType));

                }
                ds = null;
                adapter = null;
            }
            catch (Exception ex)
            {
                PDWSLogger.AddErrorLogEntry("GetPackageList", transactionId, ex);
                // throw without an operand rethrows the original exception, stack trace included,
                // after the error has been logged.
                throw;
            }
            finally
            {
                // Runs on success, after every continue and on the rethrow, so the connection is
                // closed in each case once GetConnection has returned.
                sqlConn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Archive counterpart of GetPackageList: same "%" substitution, SplitToInt handling and
        /// per-type FillList loop, but rows come from PackageListArchiveTableAdapter. Every
        /// returned Package is marked as received and carries the row's ReceiveDate.
        /// </summary>
        [WebMethod]
        public PackageList GetPackageListArchive(
            string transactionId,
            string recipientId, 
            string senderId,
            string packageTypes,
            bool withPackage,
            bool withImage)
        {
            PackageList ret = new PackageList();

            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();
            try
            {
                if (string.IsNullOrWhiteSpace(senderId))
                {
                    senderId = "%";
                }
                if (string.IsNullOrWhiteSpace(recipientId))
                {
                    recipientId = "%";
                }
                sqlConn.Open();
                PackageListDataSet ds = new PackageListDataSet();
                PackageListDataSetTableAdapters.PackageListArchiveTableAdapter adapter =
                    new PackageListDataSetTableAdapters.PackageListArchiveTableAdapter();
                adapter.Connection = sqlConn;
                List<int> types = this.SplitToInt(packageTypes);

                foreach (int packageType in types)
                { 
                    // Fills ds.PackageListArchive, a different table of the same DataSet, so
                    // archive rows are kept apart from the pending table.
                    adapter.FillList(ds.PackageListArchive, recipientId, senderId, packageType, withPackage, withImage);
                    int rowCount = ds.PackageListArchive.Rows.Count;
                    if (rowCount < 1)
                    {
                        PDWSLogger.AddInvokeLogEntry("GetPackageListArchive", transactionId,
                            string.Format("RecordCount = 0 (Recipient : {0}, Sender : {1}, PackageType : {2})", recipientId, senderId, packageType));
                        continue;
                    }

                    foreach (PackageListDataSet.PackageListArchiveRow row in ds.PackageListArchive)
                    {
                        // Archive rows map the same fields as pending rows, plus Received = true
                        // and ReceiveDate, which is the only place in this service where a Package
                        // gets a receive date.
                        Package package = new Package();
                        package.Id = row.Id;
                        package.UploadDate = row.UploadDate;
                        package.RecipientId = row.RecipientId;
                        package.SenderId = row.SenderId;
                        package.PackageId = row.PackageId;
                        package.PackageType = row.PackageType;
                        package.PackageVersion = row.PackageVersion;
                        package.Description = row.Description;
                        if (!row.IsBase64PackageNull() & withPackage)
                        {
                            package.Base64Package = row.Base64Package;
                        }
                        if (!row.IsBase64PdfImageNull() & withImage)
                        {
                            package.Base64PdfImage = row.Base64PdfImage;
                        }
                        package.Received = true;
                        package.ReceiveDate = row.ReceiveDate;
                        package.TransactionId = row.TransactionId;
                        package.SenderName = row.SenderName;
                        package.RecipientName = row.RecipientName;
                        ret.Packages.Add(package);
                    }

                    PDWSLogger.AddInvokeLogEntry("GetPackageListArchive",
                        transactionId,
                        string.Format("RecordCount = {0} (Recipient : {1}, Sender : {2}, PackageType : {3})", rowCount, recipientId, senderId, packageType));

                }
                ds = null;
                adapter = null;
            }
            catch (Exception ex)
            {
                // Logged under GetPackageListArchive and rethrown, as in GetPackageList.
                PDWSLogger.AddErrorLogEntry("GetPackageListArchive", transactionId, ex);
                throw;
            }
            finally
            {
                sqlConn.Close();
                sqlConn = null;
            }

            return ret;
        }

        /// <summary>
        /// Looks up pending rows through the adapter's Fill query, which takes both PackageListId
        /// and packageId, and returns them in a PackageList. There are no flags here, so
        /// Base64Package is copied unconditionally and the PDF image is copied whenever it is not
        /// DBNull.
        /// </summary>
        [WebMethod]
        public PackageList GetPackage(
            string transactionId,
            int PackageListId,
            string packageId)
        {
            PackageList ret = new PackageList();

            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();
            try
            {
                sqlConn.Open();
                PackageListDataSet ds = new PackageListDataSet();
                PackageListDataSetTableAdapters.PackageListTableAdapter adapter =
                    new PackageListDataSetTableAdapters.PackageListTableAdapter();
                adapter.Connection = sqlConn;

                adapter.Fill(ds.PackageList, PackageListId, packageId);
                int rowCount = ds.PackageList.Rows.Count;
                // With no match, the empty PackageList is returned rather than null or an error;
                // returning from inside the try still runs the finally block, which closes the
                // connection.
                if (rowCount < 1)
                {
                    PDWSLogger.AddInvokeLogEntry("GetPackage", transactionId,
                        string.Format("RecordCount = 0 (PackageListId : {0}, PackageId : {1})", PackageListId, packageId));
                    return ret;
                }
                
                foreach (PackageListDataSet.PackageListRow row in ds.PackageList)
                {
                    Package package = new Package();
                    package.Id = row.Id;
                    package.UploadDate = row.UploadDate;
                    package.RecipientId = row.RecipientId;
                    package.SenderId = row.SenderId;
                    package.PackageId = row.PackageId;
                    package.PackageType = row.PackageType;
                    package.PackageVersion = row.PackageVersion;
                    package.Description = row.Description;
                    package.Base64Package = row.Base64Package;
                    if (!row.IsBase64PdfImageNull())
                    {
                        package.Base64PdfImage = row.Base64PdfImage;
                    }
                    package.Received = false;
                    package.TransactionId = row.TransactionId;
                    package.SenderName = row.SenderName;
                    package.RecipientName = row.RecipientName;
                    ret.Packages.Add(package);
                }

                PDWSLogger.AddInvokeLogEntry("GetPackage",
                    transactionId,
                    string.Format("RecordCount = {0} (PackageListId : {1}, PackageId : {2})", rowCount, PackageListId, packageId));
                ds = null;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown to the SOAP client, as in both list methods.
                PDWSLogger.AddErrorLogEntry("GetPackage", transactionId, ex);
                throw;
            }
            finally
            {
                sqlConn.Close();
                sqlConn = null;
            }

            return ret;
        }

        /// <summary>
        /// Stores one uploaded package in the pending table. The lookup, the optional delete of an
        /// existing row with the same PackageId, the archive check and the insert all run on one
        /// connection inside one transaction, so the delete persists only if the insert commits.
        /// Returns true after the commit; returns false for a missing payload, for a PackageId that
        /// is already archived, or for any caught exception, which is logged.
        /// </summary>
        [WebMethod]
        public bool SetPackage(
            string transactionId,
            string recipientId, 
            string senderId, 
            string packageId,
            int packageType, 
            int packageVersion, 
            string description, 
            string base64Package, 
            string base64PdfImage)
        {
            
            bool ret = false;
            // Checked before any connection is opened, so a missing payload causes no database
            // work; the log entry is the only trace of such a call.
            if (string.IsNullOrEmpty(base64Package))
            {
                PDWSLogger.AddErrorLogEntry("SetPackage ", transactionId, "SetPackage invocation error, missing parameter base64Package");
                return ret;
            }

            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();
            // Open and BeginTransaction sit outside the try, so a failure there reaches the client
            // as an exception instead of a false return.
            sqlConn.Open();
            // A replaced package is deleted only together with the insert of its successor.
            SqlTransaction sqlTran = sqlConn.BeginTransaction();
            try
            {
                // Overwriting of the PackageList record
                int? allReadyExistsId = null;
                string sLogMessage = string.Empty;
                string sqlCmdText = "SELECT Id FROM PackageList WHERE PackageId = @PackageId";

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = sqlCmdText;
                    cmd.Connection = sqlConn;
                    cmd.Transaction = sqlTran;
                    cmd.Parameters.AddWithValue("@PackageId", packageId);
                    // ExecuteScalar returns the first column of the first row, or null when there
                    // is no row; the is int test is false for both null and DBNull, which leaves
                    // allReadyExistsId without a value.
                    object obj = cmd.ExecuteScalar();
                    if (obj is int)
                    {
                        allReadyExistsId = (int)obj;
                    }
                }

                if (allReadyExistsId.HasValue)
                {
                    // Deletes by PackageId rather than by the Id just read, so every pending row
                    // with this PackageId is removed before the new one is inserted.
                    sqlCmdText = "DELETE FROM PackageList WHERE PackageId = @PackageId";
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandText = sqlCmdText;
                        cmd.Connection = sqlConn;
                        cmd.Transaction = sqlTran;
                        cmd.Parameters.AddWithValue("@PackageId", packageId);
                        cmd.ExecuteNonQuery();
                        sLogMessage = "Replaced package";
                    }
                }
                else
                {
                    // Reached only when nothing is pending under this PackageId; TOP 1 is enough
                    // because only existence is tested.
                    sqlCmdText = "SELECT TOP 1 Id FROM PackageListArchive WHERE PackageId = @PackageId";
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandText = sqlCmdText;
                        cmd.Connection = sqlConn;
                        cmd.Transaction = sqlTran;
                        cmd.Parameters.AddWithValue("@PackageId", packageId);
                        object obj = cmd.ExecuteScalar();
                        if (obj is int)
                        {
                            allReadyExistsId = (int)obj;
                        }
                    }

                    // Returning here skips Commit, and the finally block's Dispose rolls back the
                    // still-open transaction, which has done only reads by this point; no log
                    // entry is written for this outcome.
                    if (allReadyExistsId.HasValue)
                    {
                        // Package has already been received - do not add it again
                        return false;
                    }
                }

                // PackageList Insert
sqlCmdText = @"
                            INSERT INTO [PackageList] 
                                ( [UploadDate]
                                , [RecipientId]
                                , [SenderId]
                                , [PackageId]
                                , [PackageType]
                                , [PackageVersion]
                                , [Description]
                                , [Base64Package]
                                , [Base64PdfImage]
                                , [TransactionId])
                            VALUES 
                                ( @UploadDate
                                , @RecipientId
                                , @SenderId
                                , @PackageId
                                , @PackageType
                                , @PackageVersion
                                , @Description
                                , @Base64Package
                                , @Base64PdfImage
                                , @TransactionId)";

                // The insert must be enlisted in sqlTran like the earlier commands, because
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless its Transaction property is set.
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = sqlCmdText;
                    cmd.Connection = sqlConn;
                    // UploadDate is the web server's local time at the moment of insert, not a
                    // value supplied by the caller.
                    cmd.Parameters.AddWithValue("@UploadDate", DateTime.Now);
                    cmd.Parameters.AddWithValue("@RecipientId", recipientId);
                    cmd.Parameters.AddWithValue("@SenderId", senderId);
                    cmd.Parameters.AddWithValue("@PackageId", packageId);
                    cmd.Parameters.AddWithValue("@PackageType", packageType);
                    cmd.Parameters.AddWithValue("@PackageVersion", packageVersion);
                    cmd.Parameters.AddWithValue("@Description", description);
                    cmd.Parameters.AddWithValue("@Base64Package", base64Package);
                    // Passing null to AddWithValue would leave the parameter without a value, and
                    // SQL Server would report it as not supplied, so an absent image is sent as
                    // DBNull and stored as NULL.
                    if (base64PdfImage == null) 
                    {
                        cmd.Parameters.AddWithValue("@Base64PdfImage", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@Base64PdfImage", base64PdfImage);
                    }
                    cmd.Parameters.AddWithValue("@TransactionId", transactionId);
                    cmd.Transaction = sqlTran;
                    cmd.ExecuteNonQuery();
                }
                sqlTran.Commit();
                // ret is set before the log call, so if logging throws, the catch runs after the
                // commit has already succeeded and the method still returns true.
                ret = true;


                // sLogMessage is "Replaced package" when a pending row was deleted, and empty for
                // a fresh insert.
                PDWSLogger.AddInsertLogEntry("SetPackage ", transactionId, sLogMessage, 0, 0);
            }
            catch (Exception ex)
            {
                // Rolls back first, so that the log entry, written on another connection, does not
                // wait for this transaction's locks.
                sqlTran.Dispose();
                // The exception is swallowed after this entry and the method returns false; only
                // ex.Message is recorded, not the stack trace.
                PDWSLogger.AddErrorLogEntry("SetPackage ", transactionId, " SetPackage error:\n" + ex.Message);
            }
            finally
            {
                // Calling Dispose again after the catch has no further effect. On the success path
                // it follows Commit and changes nothing; on the early-return path it ends the open
                // transaction.
                sqlTran.Dispose();
                sqlConn.Close();
            }
            
            return ret;
        }

        /// <summary>
        /// Moves one pending package into the archive. An INSERT ... SELECT copies the row that
        /// matches Id, PackageId, RecipientId and SenderId, adding a new ReceiveDate, and the
        /// pending row is deleted by Id only if a row was copied. Returns true when the move
        /// happened, and false when nothing matched or when an exception was caught and logged.
        /// </summary>
        [WebMethod]
        public bool ArchivePackage(
            string transactionId,
            int PackageListId,
            string packageId,
            string recipientId,
            string senderId)
        {
            bool ret = false;
            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();
            // Open is outside the try, so a connection failure reaches the caller as an exception
            // rather than a false return.
            sqlConn.Open();
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = sqlConn;

                    // 1) Archive to PackageListArchive
                    cmd.CommandText = @"
                    INSERT INTO PackageListArchive (
                        UploadDate, RecipientId, SenderId, 
                        PackageId, PackageType, PackageVersion, 
                        Description, Base64Package, Base64PdfImage, 
                        ReceiveDate, TransactionId
                    )
                    SELECT 
                        UploadDate, RecipientId, SenderId, 
                        PackageId, PackageType, PackageVersion, 
                        Description, Base64Package, Base64PdfImage, 
                        @ReceiveDate, TransactionId
                    FROM PackageList
                    WHERE Id = @Id AND PackageId = @PackageId AND RecipientId = @RecipientId AND SenderId = @SenderId";

                    // All four values must match the same pending row; a wrong recipient or sender
                    // leaves the SELECT empty, so nothing is archived or deleted.
                    cmd.Parameters.AddWithValue("@Id", PackageListId);
                    cmd.Parameters.AddWithValue("@PackageId", packageId);
                    cmd.Parameters.AddWithValue("@RecipientId", recipientId);
                    cmd.Parameters.AddWithValue("@SenderId", senderId);
                    // ReceiveDate is the web server's local time at the moment of archiving.
                    cmd.Parameters.AddWithValue("@ReceiveDate", DateTime.Now);

                    // ExecuteNonQuery returns the number of rows inserted, which here equals the
                    // number of pending rows the SELECT matched.
                    int result = cmd.ExecuteNonQuery();
                    if (result == 0)
                    {
                        PDWSLogger.AddInvokeLogEntry("ArchivePackage",
                            transactionId,
                         string.Format("RecordCount = 0 (PackageListId : {0}, PackageId : {1} RecipientId: {2} SenderId: {3})",
                                    PackageListId, packageId, recipientId, senderId));
                        ret = false;
                    }
                    else
                    {
                        // 2) Delete from PackageList
                        cmd.Parameters.Clear();
                        // After Parameters.Clear only @Id is added back; adding it again without
                        // the clear would declare the name twice and fail. Id alone is enough
                        // because the insert has just shown that this Id matches all four keys.
                        cmd.CommandText = "DELETE FROM PackageList WHERE Id = @Id";
                        cmd.Parameters.AddWithValue("@Id", PackageListId);

                        cmd.ExecuteNonQuery();
                        ret = true;
                    }
                }
                PDWSLogger.AddInsertLogEntry("ArchivePackage", transactionId, packageId, PackageListId, 0);
                PDWSLogger.AddInvokeLogEntry("ArchivePackage", transactionId, string.Format("Record (Id:{0}, PackageId:{1}) received", PackageListId, packageId));
            }
            catch (Exception ex)
            {
                // The exception is logged with its message and swallowed, so the caller sees
                // false.
                PDWSLogger.AddErrorLogEntry("ArchivePackage", transactionId, " ArchivePackage() error:\n" + ex.Message);
            }
            finally
            {
                sqlConn.Close();
            }
            return ret;
        }
        
        /// <summary>
        /// Removes one pending package after checking ownership. The row is loaded with Fill by
        /// PackageListId and packageId, and it is deleted only if exactly one row came back and its
        /// RecipientId and SenderId match the given values, ignoring case. Returns true only when
        /// the delete ran; a mismatch, no match or an exception returns false, each with a log
        /// entry.
        /// </summary>
        [WebMethod]
        public bool DeletePackage(
            string transactionId,
            int PackageListId,
            string packageId,
            string recipientId,
            string senderId)
        {
            bool ret = false;
            SqlConnection sqlConn = PDWSConfig.Instance.GetConnection();
            sqlConn.Open();
            try
            {
                // Check correspondence between package owner and recipientId / senderId
                PackageListDataSet ds = new PackageListDataSet();
                PackageListDataSetTableAdapters.PackageListTableAdapter adapter =
                    new PackageListDataSetTableAdapters.PackageListTableAdapter();
                adapter.Connection = sqlConn;

                adapter.Fill(ds.PackageList, PackageListId, packageId);
                
                // Exactly one row is required; zero rows or more than one take the else branch and
                // are logged as RecordCount = 0.
                if (ds.PackageList.Rows.Count == 1)
                {
                    PackageListDataSet.PackageListRow row = (PackageListDataSet.PackageListRow)ds.PackageList.Rows[0];
                    // Both sides are upper-cased, so "ab12" matches "AB12"; a null recipientId or
                    // senderId throws here, and the catch logs it before the method returns false.
                    if (row.RecipientId.ToUpper().Equals(recipientId.ToUpper()) && 
                        row.SenderId.ToUpper().Equals(senderId.ToUpper()))
                    {
                        string sqlCmdText = "DELETE FROM PackageList WHERE Id = @Id";
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.CommandText = sqlCmdText;
                            cmd.Connection = sqlConn;
                            // The parameter is typed explicitly as Int and takes the Id of the row
                            // that passed the ownership check.
                            cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int);
                            cmd.Parameters["@Id"].Value = row.Id;
                            cmd.ExecuteNonQuery();
                        }
                        ret = true;
                        row = null;

                        PDWSLogger.AddInsertLogEntry("DeletePackage", transactionId, packageId, PackageListId, 0);
                        PDWSLogger.AddInvokeLogEntry("DeletePackage",
                            transactionId,
                            string.Format("Record (Id:{0}, PackageId:{1}) deleted", PackageListId, packageId));
                    }
                    else
                    {
                        // Owner  !=  senderId || recepientId
                        PDWSLogger.AddInvokeLogEntry("DeletePackage",
                            transactionId,
                            "RecordCount = 0 (recipientId OR senderId missmatch");
                    }
                }
                else
                {
                    PDWSLogger.AddInvokeLogEntry("DeletePackage",
                        transactionId,
                        string.Format("RecordCount = 0 (PackageListId : {0}, PackageId : {1})", PackageListId, packageId));
                }
                ds = null;
            }
            catch (Exception ex)
            {
                // Logged and swallowed as in ArchivePackage, so a failure reaches the caller only
                // as false.
                PDWSLogger.AddErrorLogEntry("DeletePackage", transactionId, " DeletePackage() error:\n" + ex.Message);
            }
            finally
            {
                sqlConn.Close();
            }
            return ret;
        }

        /// <summary>
        /// Parses a comma-separated list of package types into distinct ints in first-seen order.
        /// Each piece is trimmed and parsed; pieces that fail to parse are skipped and duplicates
        /// are ignored. A 0 anywhere discards everything gathered so far and ends the scan with the
        /// single value 0. For example, " 3, 5,x,3" gives [3, 5] and "3,0,7" gives [0]; an empty
        /// string gives an empty list, and null throws.
        /// </summary>
        private List<int> SplitToInt(string intlist)
        {
            List<int> result = new List<int>();
            foreach (string s in intlist.Split(','))
            {
                int intValue = 0 ;
                if (int.TryParse(s.Trim(), out intValue))
                {
                    // Replacing the list with one holding only 0 means the callers run exactly one
                    // FillList call, with type 0.
                    if (intValue == 0)
                    {
                        result = new List<int>();
                        result.Add(0);
                        break;
                    }
                    if (!result.Contains(intValue))
                    {
                        result.Add(intValue);
                    }
                }
            }
            return result;
        }

    }


    /// <summary>
    /// Response envelope shared by the three query methods. The constructor creates Packages, so a
    /// result with no rows serializes as a PackageList without Packages elements rather than with a
    /// null list.
    /// </summary>
    [Serializable]
    public class PackageList
    {
        public PackageList()
        {
            this.Packages = new List<Package>();
        }
        /// <summary>
        /// XmlElement on a list makes XmlSerializer write each Package as its own Packages element
        /// directly under PackageList, with no wrapping array element.
        /// </summary>
        [XmlElement("Packages")]
        public List<Package> Packages { get; set; }
    }

    /// <summary>
    /// Flat data object that carries one row of either table to the client; each property is
    /// serialized as an element with the same name.
    /// </summary>
    public class Package
    {
        public Package()
        {
        }

        [XmlElement("Id")]
        public int Id { get; set; }
        [XmlElement("UploadDate")]
        public DateTime UploadDate { get; set; }
        [XmlElement("RecipientId")]
        public string RecipientId { get; set; }
        [XmlElement("RecipientName")]
        public string RecipientName { get; set; }
        [XmlElement("SenderId")]
        public string SenderId { get; set; }
        [XmlElement("SenderName")]
        public string SenderName { get; set; }
        [XmlElement("PackageId")]
        public string PackageId { get; set; }
        [XmlElement("PackageType")]
        public int PackageType { get; set; }
        [XmlElement("PackageVersion")]
        public int PackageVersion { get; set; }
        [XmlElement("Description")]
        public string Description { get; set; }
        [XmlElement("Base64Package")]
        public string Base64Package { get; set; }
        [XmlElement("Base64PdfImage")]
        public string Base64PdfImage { get; set; }
        /// <summary>
        /// Set to true for packages read from the archive table and to false for pending ones.
        /// </summary>
        [XmlElement("Received")]
        public bool Received { get; set; }
        /// <summary>
        /// Nullable, so pending packages, which are never given a receive date, carry null instead
        /// of a default DateTime; only archive rows set it.
        /// </summary>
        [XmlElement("ReceiveDate")]
        public DateTime? ReceiveDate { get; set; }
        [XmlElement("TransactionId")]
        public string TransactionId { get; set; }
    }
}
