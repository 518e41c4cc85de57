/*
 * Reads and changes user signatures through stored procedures named after each method.
 * SqlCommandGenerator finds the calling method on the stack and turns its non-connection
 * parameters into @-named SQL parameters. The selects fill a DataSet table named McUserSignature.
 * The delete, update and insert run on the caller's connection and enlist in the passed
 * transaction when one is given.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;

namespace TORVINIA.MailCarrier.StgBase
{
    public class McspUserSignature
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserSignatureSelectById([NonCommandParameter] SqlConnection connection, Guid usId)
        {
            // usId becomes @usId, while the lookup by user below sends @duId instead.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, usId));
            DataSet result = new DataSet();
            adapter.Fill(result, "McUserSignature");
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserSignatureSelectByUser([NonCommandParameter] SqlConnection connection, Guid duId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, duId));
            DataSet result = new DataSet();
            adapter.Fill(result, "McUserSignature");
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserSignatureDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid usId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, usId);
            // With tran null the command runs outside any transaction; SqlClient throws if the
            // connection has an open local transaction, so callers inside one must pass it.
            if (tran != null)
            {
                command.Transaction = tran;
            }
            // Returns the count that ExecuteNonQuery reports, which is -1 when the procedure sets
            // NOCOUNT ON.
            return command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserSignatureUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid usId, [SqlParameter(100)] string name, int flag, SqlString html, SqlString text)
        {
            // html and text take SqlString so that SqlString.Null, which McspUtil.GetSqlString
            // yields for blank text, is sent as a database null; name is sized 100.
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, usId, name, flag, html, text);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserSignatureInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid duId, [SqlParameter(100)] string name, int flag, SqlString html, SqlString text)
        {
            // Unlike update, the first command parameter here is @duId, not @usId.
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, duId, name, flag, html, text);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
    }
}
