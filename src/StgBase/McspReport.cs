/*
 * Runs reporting stored procedures over IMAP, POP3 and SMTP log tables and returns each result in
 * a DataSet. Each method passes null as the method to SqlCommandGenerator.GenerateCommand. The
 * generator then walks the call stack to the first frame marked [SqlCommandMethod] and uses that
 * method's name as the procedure name and its other parameters as @-named SQL parameters.
 * NoInlining keeps each wrapper as its own stack frame so that lookup finds it. The connection is
 * marked [NonCommandParameter] and so never becomes a parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace TORVINIA.MailCarrier.StgBase
{
    public class McspReport
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McImapLogSelectDailySum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            // Passing null as the method makes GenerateCommand look up this frame, and the two
            // values fill @beginDate and @endDate by position.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            // Fill names the table McImapLog rather than after the procedure, and the domain sum
            // below uses the same name.
            adapter.Fill(result, "McImapLog");
            return result;
        }

        /// <summary>
        /// Same shape as the daily sum, calling McImapLogSelectDomainSum over the same date range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McImapLogSelectDomainSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McImapLog");
            return result;
        }

        /// <summary>
        /// POP3 counterpart, calling the procedure McPop3LogSelectDailySum with the result in table
        /// McPop3Log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McPop3LogSelectDailySum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McPop3Log");
            return result;
        }

        /// <summary>
        /// Calls the procedure McPop3LogSelectDomainSum and also returns its rows in a table named
        /// McPop3Log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McPop3LogSelectDomainSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McPop3Log");
            return result;
        }

        /// <summary>
        /// First of four McSmtprLog reports, each returning its result in a table named McSmtprLog,
        /// so the table name alone does not tell them apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectDailySum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtprLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtprLogSelectDomainSum with the same two date parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectDomainSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtprLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtprLogSelectIpSum; only the procedure name differs from the
        /// other McSmtprLog reports.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectIpSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtprLog");
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectAuthSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtprLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtprLogSelectAuthSum2, and its body matches AuthSum, so its
        /// results differ only by what that procedure returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectAuthSum2([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtprLog");
            return result;
        }

        /// <summary>
        /// First of the McSmtpsLog reports, all filling a table named McSmtpsLog; this one calls
        /// McSmtpsLogSelectDailySum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectDailySum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtpsLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtpsLogSelectDomainSum over the date range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectDomainSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtpsLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtpsLogSelectFromDomainSum over the date range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectFromDomainSum([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtpsLog");
            return result;
        }

        /// <summary>
        /// Calls the procedure McSmtpsLogSelectErrorDomain; the Ex form below adds domain and
        /// error-code parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectErrorDomain([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtpsLog");
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectErrorDomainEx([NonCommandParameter] SqlConnection connection, DateTime beginDate, DateTime endDate, [SqlParameter(64)] string fromDomain, [SqlParameter(64)] string toDomain, int errCode)
        {
            // The values must stay in declared order, because GenerateCommand pairs the nth value
            // with the nth non-connection parameter, and a missing value throws
            // IndexOutOfRangeException.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, beginDate, endDate, fromDomain, toDomain, errCode));
            DataSet result = new DataSet();
            adapter.Fill(result, "McSmtpsLog");
            return result;
        }
    }
}
