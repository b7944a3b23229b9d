/*
 * Holds package rows in two typed DataTables and fills them from SQL Server. PackageListQuery has
 * one SELECT template for both tables. The target table's TableName picks the database table, an
 * archive table adds the ReceiveDate column, and the caller supplies the WHERE condition. Both
 * adapters pass their Connection and arguments straight on, so Connection must be set before a
 * fill. Rows read the filled columns through typed properties, and the archive row adds
 * ReceiveDate to the pending row.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Gardatra.Web.PDWS
{
    /// <summary>
    /// Pending (PackageList) and received (PackageListArchive) packages, as the table adapters
    /// fill them: the package columns and the names of sender and recipient from Partner.
    /// </summary>
    public class PackageListDataSet : DataSet
    {
        public PackageListDataSet()
        {
            PackageList = new PackageListDataTable();
            PackageListArchive = new PackageListArchiveDataTable();
            Tables.Add(PackageList);
            Tables.Add(PackageListArchive);
        }

        public PackageListDataTable PackageList { get; private set; }
        public PackageListArchiveDataTable PackageListArchive { get; private set; }

        public class PackageListDataTable : TypedTableBase<PackageListRow>
        {
            public PackageListDataTable()
            {
                // The name is more than a label: PackageListQuery.Fill puts it into the FROM
                // clause, so it must match the database table.
                TableName = "PackageList";
            }

            /// <summary>
            /// With this override, rows the table creates are PackageListRow objects, including
            /// those SqlDataAdapter.Fill adds, so the typed properties work on them.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PackageListRow(builder);
            }
        }

        public class PackageListArchiveDataTable : TypedTableBase<PackageListArchiveRow>
        {
            public PackageListArchiveDataTable()
            {
                TableName = "PackageListArchive";
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PackageListArchiveRow(builder);
            }
        }

        /// <summary>
        /// Text columns read as null where the database holds NULL, e.g. the name of a sender
        /// that is not registered in Partner.
        /// </summary>
        public class PackageListRow : DataRow
        {
            internal PackageListRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Value columns are cast directly, so a NULL in Id, UploadDate, PackageType or
            /// PackageVersion throws InvalidCastException on read. Text columns use "as" and give
            /// null instead.
            /// </summary>
            public int Id { get { return (int)this["Id"]; } }
            public DateTime UploadDate { get { return (DateTime)this["UploadDate"]; } }
            public string RecipientId { get { return this["RecipientId"] as string; } }
            public string SenderId { get { return this["SenderId"] as string; } }
            public string PackageId { get { return this["PackageId"] as string; } }
            public int PackageType { get { return (int)this["PackageType"]; } }
            public int PackageVersion { get { return (int)this["PackageVersion"]; } }
            public string Description { get { return this["Description"] as string; } }
            /// <summary>
            /// These two properties also read as null when the fill did not ask for package or
            /// image, because the SELECT then yields NULL for them.
            /// </summary>
            public string Base64Package { get { return this["Base64Package"] as string; } }
            public string Base64PdfImage { get { return this["Base64PdfImage"] as string; } }
            public string TransactionId { get { return this["TransactionId"] as string; } }
            public string SenderName { get { return this["SenderName"] as string; } }
            public string RecipientName { get { return this["RecipientName"] as string; } }

            /// <summary>
            /// Returns true both for a stored NULL and for a column left out by the fill's flags;
            /// it cannot tell the two apart.
            /// </summary>
            public bool IsBase64PackageNull()
            {
                return IsNull("Base64Package");
            }

            public bool IsBase64PdfImageNull()
            {
                return IsNull("Base64PdfImage");
            }
        }

        /// <summary>
        /// ReceiveDate exists only in tables filled from PackageListArchive, because only for that
        /// table does Fill add p.ReceiveDate to the select list.
        /// </summary>
        public class PackageListArchiveRow : PackageListRow
        {
            internal PackageListArchiveRow(DataRowBuilder builder) : base(builder)
            {
            }

            public DateTime ReceiveDate { get { return (DateTime)this["ReceiveDate"]; } }
        }
    }

    namespace PackageListDataSetTableAdapters
    {
        public class PackageListTableAdapter
        {
            public SqlConnection Connection { get; set; }

            /// <summary>
            /// The pending package with this Id and PackageId, package and image included.
            /// </summary>
            public int Fill(PackageListDataSet.PackageListDataTable dataTable, int Id, string PackageId)
            {
                // Package and image are always requested here. The condition needs Id and
                // PackageId to match together, so an existing Id with another PackageId gives zero
                // rows.
                return PackageListQuery.Fill(Connection, dataTable, "p.Id = @Id AND p.PackageId = @PackageId", true, true,
                    new SqlParameter("@Id", Id), new SqlParameter("@PackageId", PackageId));
            }

            public int FillList(PackageListDataSet.PackageListDataTable dataTable, string RecipientId, string SenderId, int PackageType, bool WithPackage, bool WithImage)
            {
                return PackageListQuery.FillList(Connection, dataTable, RecipientId, SenderId, PackageType, WithPackage, WithImage);
            }
        }

        public class PackageListArchiveTableAdapter
        {
            public SqlConnection Connection { get; set; }

            public int FillList(PackageListDataSet.PackageListArchiveDataTable dataTable, string RecipientId, string SenderId, int PackageType, bool WithPackage, bool WithImage)
            {
                return PackageListQuery.FillList(Connection, dataTable, RecipientId, SenderId, PackageType, WithPackage, WithImage);
            }
        }

        /// <summary>
        /// Both LEFT JOINs keep packages with no Partner row for sender or recipient, which then
        /// get a NULL name. string.Format puts the condition text into the SQL as given. The
        /// conditions passed in this file are fixed strings with their values bound as parameters.
        /// </summary>
        internal static class PackageListQuery
        {
            // {0}: the archive's ReceiveDate column, {1}: the table, {2}: the condition.
            private const string Sql = @"SELECT p.Id, p.UploadDate, p.RecipientId, p.SenderId, p.PackageId, p.PackageType, p.PackageVersion, p.Description,
                    CASE WHEN @WithPackage = 1 THEN p.Base64Package END AS Base64Package,
                    CASE WHEN @WithImage = 1 THEN p.Base64PdfImage END AS Base64PdfImage,
                    p.TransactionId{0}, s.Name AS SenderName, r.Name AS RecipientName
                FROM {1} p
                    LEFT JOIN Partner s ON s.Id = p.SenderId
                    LEFT JOIN Partner r ON r.Id = p.RecipientId
                WHERE {2}";

            /// <summary>
            /// Recipient and sender are LIKE patterns ("%" for any); package type 0 takes every type.
            /// </summary>
            internal static int FillList(SqlConnection connection, DataTable table, string recipientId, string senderId, int packageType, bool withPackage, bool withImage)
            {
                // Example: recipient "%", sender "S1" and type 0 return every pending package from
                // S1. Type 3 narrows that to type 3. In LIKE, "_" also matches any single
                // character.
                return Fill(connection, table, "p.RecipientId LIKE @RecipientId AND p.SenderId LIKE @SenderId AND (@PackageType = 0 OR p.PackageType = @PackageType)",
                    withPackage, withImage,
                    new SqlParameter("@RecipientId", recipientId), new SqlParameter("@SenderId", senderId), new SqlParameter("@PackageType", packageType));
            }

            /// <summary>
            /// Clears the table, then fills it with the rows of its namesake database table that
            /// meet the condition.
            /// </summary>
            internal static int Fill(SqlConnection connection, DataTable table, string condition, bool withPackage, bool withImage, params SqlParameter[] parameters)
            {
                // The {0} slot turns "p.TransactionId{0}" into "p.TransactionId, p.ReceiveDate"
                // for the archive table and into "p.TransactionId" otherwise.
                string receiveDate = table is PackageListDataSet.PackageListArchiveDataTable ? ", p.ReceiveDate" : string.Empty;
                using (SqlCommand command = new SqlCommand(string.Format(Sql, receiveDate, table.TableName, condition), connection))
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    // The flags are bound as parameters, so the CASE expressions return NULL
                    // instead of the large Base64 columns when these are not requested. The column
                    // set stays the same either way.
                    command.Parameters.AddWithValue("@WithPackage", withPackage);
                    command.Parameters.AddWithValue("@WithImage", withImage);
                    command.Parameters.AddRange(parameters);
                    // Clearing first makes each call replace the table's rows instead of adding to
                    // them. The returned count is the number of rows the adapter added.
                    table.Clear();
                    return adapter.Fill(table);
                }
            }
        }
    }
}
