/*
 * Reads, adds and removes McAppPassword rows with parameterized text commands on a connection the
 * caller supplies. The insert and the delete need the connection already open, while
 * SqlDataAdapter.Fill opens and closes a closed connection by itself.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.StgBase
{
    internal class McspApplicationPassword
    {
        public static DataSet McAppPasswordSelectByUser(SqlConnection connection, Guid duId)
        {
            SqlCommand command = new SqlCommand("SELECT * FROM McAppPassword WHERE du_id=@DuId", connection) { Parameters = { { "@DuId", SqlDbType.UniqueIdentifier } } };
            command.Parameters["@DuId"].Value = duId;

            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataSet ds = new DataSet();
            // Matching rows land in a table named McAppPassword, and when nothing matches that
            // table is left empty.
            adapter.Fill(ds, "McAppPassword");
            return ds;
        }

        public static void McAppPasswordInsert(SqlConnection connection, Guid duId, string name, string password)
        {
            // The server supplies the row id with NEWID() and the creation time with GETUTCDATE(),
            // and the use date starts as NULL.
            SqlCommand command = new SqlCommand("INSERT INTO dbo.McAppPassword (ap_id, du_id, ap_name, ap_pwd, ap_createdate, ap_usedate) VALUES (NEWID(), @duid, @name, @passwd, GETUTCDATE(), NULL)", connection) { Parameters = { { "@duid", SqlDbType.UniqueIdentifier }, { "@name", SqlDbType.NVarChar }, { "@passwd", SqlDbType.NVarChar } } };
            command.Parameters["@duid"].Value = duId;
            command.Parameters["@name"].Value = name;
            command.Parameters["@passwd"].Value = password;
            command.ExecuteNonQuery();
        }

        public static void McAppPasswordDelete(SqlConnection connection, Guid id)
        {
            SqlCommand command = new SqlCommand("DELETE FROM dbo.McAppPassword WHERE ap_id=@id", connection) { Parameters = { { "@id", SqlDbType.UniqueIdentifier } } };
            command.Parameters["@id"].Value = id;
            // Nothing is returned or checked, so an id that matches no row deletes nothing and
            // raises no error.
            command.ExecuteNonQuery();
        }
    }
}
