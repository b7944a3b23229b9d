/*
 * Writes one row into the InterfaceLog table through a SqlConnection, and optionally a
 * SqlTransaction, that the caller sets as properties before Insert is called.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Gardatra.Web.PDWS
{
    namespace InterfaceLogDataSetTableAdapters
    {
        public class InterfaceLogTableAdapter
        {
            public SqlConnection Connection { get; set; }
            public SqlTransaction Transaction { get; set; }

            /// <summary>
            /// Writes one InterfaceLog row; a closed connection is opened for it and closed again.
            /// </summary>
            public int Insert(DateTime CreateDate, string FunctionName, string TransactionId, int? VoucherId, int? CreatedPackageId, string Message, bool Success)
            {
                using (SqlCommand command = new SqlCommand(@"INSERT INTO InterfaceLog (CreateDate, FunctionName, TransactionId, VoucherId, CreatedPackageId, Message, Success)
                    VALUES (@CreateDate, @FunctionName, @TransactionId, @VoucherId, @CreatedPackageId, @Message, @Success)", Connection, Transaction))
                {
                    command.Parameters.AddWithValue("@CreateDate", CreateDate);
                    // Null strings and null nullable ints are sent as DBNull.Value so the column
                    // gets SQL NULL. A parameter whose value is a plain null counts as not
                    // supplied, and the command fails.
                    command.Parameters.AddWithValue("@FunctionName", (object)FunctionName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@TransactionId", (object)TransactionId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@VoucherId", (object)VoucherId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@CreatedPackageId", (object)CreatedPackageId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Message", (object)Message ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Success", Success);
                    // The state is read before the insert so that a connection the caller already
                    // opened, such as one carrying Transaction, stays open afterwards. Only a
                    // connection opened here is closed again.
                    bool mustClose = Connection.State != ConnectionState.Open;
                    if (mustClose)
                    {
                        Connection.Open();
                    }
                    try
                    {
                        return command.ExecuteNonQuery();
                    }
                    finally
                    {
                        // This runs in finally, so an insert that throws still closes a connection
                        // opened here.
                        if (mustClose)
                        {
                            Connection.Close();
                        }
                    }
                }
            }
        }
    }
}
