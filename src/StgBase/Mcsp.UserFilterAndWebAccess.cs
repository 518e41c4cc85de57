/*
 * Static data-access methods of the partial Mcsp class wrap SQL Server calls for per-user mail
 * filters in two parallel tables, name cards, referee pairs, web profiles, virus message records,
 * blocked IPs, web access and operation logs, login lock state and a domestic IPv4 lookup. Most
 * methods are marked as stored-procedure commands and get their SqlCommand from
 * SqlCommandGenerator, passing the connection, a null and their remaining values in declared
 * parameter order. A few methods build SQL text directly instead. Readers fill a DataSet through
 * SqlDataAdapter under a fixed table name, while writers attach the caller's transaction when one
 * is given and then execute. No method here begins or commits a transaction or disposes a
 * connection or command, so the caller owns them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        /// <summary>
        /// Returns the McUserFilter rows for one user in a DataSet whose table is named
        /// "McUserFilter"; only userId follows the null in the generator call.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserFilterSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            // SqlDataAdapter.Fill opens a closed connection for the fill and closes it again,
            // while an open one is left open; no transaction can be supplied, so SqlClient rejects
            // this call on a connection that has a pending local transaction.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter");
            return dataSet;
        }

        /// <summary>
        /// Same shape as McUserFilterSelectByUser but keyed by the filter's own id.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserFilterSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter");
            return dataSet;
        }

        /// <summary>
        /// Inserts a filter owned by userId; the nine values follow the declared parameter order,
        /// and name, keyword and actionInfo carry SqlParameter attributes of 50, 250 and 255.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserFilterInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid userId, [SqlParameter(50)] String name, int use, int target, [SqlParameter(250)] String keyword, int condition, int action, [SqlParameter(255)] String actionInfo,
            int seq)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, name, use, target, keyword, condition, action, actionInfo, seq);
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command's Transaction is that transaction, so the caller's tran is
            // attached; with null the command runs outside any caller transaction.
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            // The affected-row count from ExecuteNonQuery is dropped, so the caller gets no count
            // back.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Update counterpart to McUserFilterInsert with the same argument list, except that the
        /// first value is the filter's id instead of the owner's userId.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserFilterUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid id, [SqlParameter(50)] String name, int use, int target, [SqlParameter(250)] String keyword, int condition, int action, [SqlParameter(255)] String actionInfo,
            int seq)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, use, target, keyword, condition, action, actionInfo, seq);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes by id together with userId and returns ExecuteNonQuery's count, e.g. 1 when a
        /// row was removed and 0 when nothing matched; if the procedure sets NOCOUNT on, the count
        /// is -1.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserFilterDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, Guid userId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, userId);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sends id, userId, oldSequence and newSequence and returns the affected-row count; the
        /// current value for oldSequence can be read first with McUserFilterSequenceById.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserFilterSequenceUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, Guid userId, int oldSequence, int newSequence)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, userId, oldSequence, newSequence);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads uf_sequence of one McUserFilter row with inline SQL instead of a generated
        /// command; the id travels as a typed UniqueIdentifier parameter, and no transaction can be
        /// attached.
        /// </summary>
        public static void McUserFilterSequenceById(SqlConnection connection, Guid id, out int sequence)
        {
            SqlCommand cmd = new SqlCommand("SELECT uf_sequence FROM dbo.McUserFilter WHERE uf_id=@Id", connection)
            {
                Parameters =
                {
                    new SqlParameter("@Id", SqlDbType.UniqueIdentifier)
                }
            };
            cmd.Parameters["@Id"].Value = id;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter");
            // The id must match a row, because an empty result makes Rows[0] throw
            // IndexOutOfRangeException before sequence is assigned.
            DataRow dataRow = dataSet.Tables[0].Rows[0];
            if (dataRow["uf_sequence"] != null)
            {
                // The unboxing cast needs the column to arrive as a 32-bit integer; any other type
                // throws InvalidCastException.
                sequence = (Int32)dataRow["uf_sequence"];
            }
            else
            {
                sequence = -1;
            }
        }

        /// <summary>
        /// Same as McUserFilterSelectByUser for the second filter set, with rows placed in a table
        /// named "McUserFilter2".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserFilter2SelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter2");
            return dataSet;
        }

        /// <summary>
        /// Takes the same input and uses the same table name as McUserFilter2SelectByUser; which
        /// rows it returns is decided by the procedure.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserFilter2SelectOnlyUseByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter2");
            return dataSet;
        }

        /// <summary>
        /// Single-filter lookup by id for the second set, mirroring McUserFilterSelectById.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserFilter2SelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter2");
            return dataSet;
        }

        /// <summary>
        /// Same values, order and transaction handling as McUserFilterInsert, for the McUserFilter2
        /// set.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserFilter2Insert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid userId, [SqlParameter(50)] String name, int use, int target, [SqlParameter(250)] String keyword, int condition, int action, [SqlParameter(255)] String actionInfo,
            int seq)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, name, use, target, keyword, condition, action, actionInfo, seq);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Mirrors McUserFilterUpdate, with id as the first value.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserFilter2Update([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid id, [SqlParameter(50)] String name, int use, int target, [SqlParameter(250)] String keyword, int condition, int action, [SqlParameter(255)] String actionInfo,
            int seq)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, use, target, keyword, condition, action, actionInfo, seq);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the affected-row count in the same way as McUserFilterDelete.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserFilter2Delete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, Guid userId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, userId);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same four values and count result as McUserFilterSequenceUpdate.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserFilter2SequenceUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, Guid userId, int oldSequence, int newSequence)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, userId, oldSequence, newSequence);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Copy of McUserFilterSequenceById that reads dbo.McUserFilter2, so the same empty-result
        /// and cast rules apply.
        /// </summary>
        public static void McUserFilter2SequenceById(SqlConnection connection, Guid id, out int sequence)
        {
            SqlCommand cmd = new SqlCommand("SELECT uf_sequence FROM dbo.McUserFilter2 WHERE uf_id=@Id", connection)
            {
                Parameters =
                {
                    new SqlParameter("@Id", SqlDbType.UniqueIdentifier)
                }
            };
            cmd.Parameters["@Id"].Value = id;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserFilter2");
            DataRow dataRow = dataSet.Tables[0].Rows[0];
            if (dataRow["uf_sequence"] != null)
            {
                sequence = (Int32)dataRow["uf_sequence"];
            }
            else
            {
                sequence = -1;
            }
        }
        /// <summary>
        /// Name cards of one user, returned in a table named "McUserNameCard".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserNameCardSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserNameCard");
            return dataSet;
        }

        /// <summary>
        /// One name card by id, in the same table name.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserNameCardSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserNameCard");
            return dataSet;
        }

        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McUserNameCardInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid userId, [SqlParameter(50)] String name, String vcf, [SqlParameter(16)] ref System.Data.SqlTypes.SqlBinary pointer)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, name, vcf, pointer);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            // ExecuteScalar keeps only the first column of the first row and ignores any further
            // rows or columns.
            Object aa = cmd.ExecuteScalar();
            // Output parameter values are filled only once execution finishes; the cast needs the
            // value to come back as SqlBinary, or it throws InvalidCastException.
            pointer = (System.Data.SqlTypes.SqlBinary)cmd.Parameters["@Pointer"].Value;
            // The scalar is turned into text and parsed, so it must be in a form the Guid(string)
            // constructor accepts, such as a uniqueidentifier value.
            return new Guid(aa.ToString());
        }

        /// <summary>
        /// Deletes a name card by id alone and returns the affected-row count.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserNameCardDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up McReferee rows in one domain by referee; here referee has no SqlParameter
        /// attribute, while McRefereeInsert gives both strings 64.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRefereeSelectByReferee([NonCommandParameter] SqlConnection connection, Guid domainId, String referee)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId, referee));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McReferee");
            return dataSet;
        }

        /// <summary>
        /// Same lookup keyed by owner instead of referee.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRefereeSelectByOwner([NonCommandParameter] SqlConnection connection, Guid domainId, String owner)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId, owner));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McReferee");
            return dataSet;
        }

        /// <summary>
        /// Stores an owner and referee pair under domainId; the row count is dropped.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRefereeInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(64)] String owner, [SqlParameter(64)] String referee)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, owner, referee);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Takes only domainId and owner, with no referee, and drops the affected-row count.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRefereeDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(64)] String owner)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, owner);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// One web profile by id, returned in a table named "McUserWebProfile".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserWebProfileSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserWebProfile");
            return dataSet;
        }

        /// <summary>
        /// Writes configXml and todayXml for one profile id; neither string carries a SqlParameter
        /// attribute.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserWebProfileUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid id, String configXml, String todayXml)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, configXml, todayXml);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// No values follow the null, so only the connection and the null reach
        /// SqlCommandGenerator; the rows come back in a table named "McVirusMsg".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McVirusMsgSelectAll([NonCommandParameter] SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McVirusMsg");
            return dataSet;
        }

        /// <summary>
        /// Records one virus message from six values in declared order and returns the new id
        /// parsed from the scalar result.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McVirusMsgInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(64)] String fromName, [SqlParameter(128)] String fromAddr, [SqlParameter(128)] String toAddr, DateTime rcvTime,
            [SqlParameter(255)] String subject, [SqlParameter(128)] String virus)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, fromName, fromAddr, toAddr, rcvTime, subject, virus);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            // Uses the same text-to-Guid parsing as McUserNameCardInsert, so the scalar must be in
            // Guid form.
            return new Guid(cmd.ExecuteScalar().ToString());
        }

        /// <summary>
        /// Every row the procedure returns lands in a table named "McBlockedIP".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBlockedIPSelectAll([NonCommandParameter] SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McBlockedIP");
            return dataSet;
        }

        /// <summary>
        /// Deletes by IP text, which carries 40, and returns the affected-row count.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McBlockedIPDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(40)] String ip)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ip);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Logs one web access with a numeric operation; loginAddr is a SqlString, so a caller can
        /// pass SqlString.Null when no address applies.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLogInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(15)] String clientIp, int operation, [SqlParameter(128)]System.Data.SqlTypes.SqlString loginAddr)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, clientIp, operation, loginAddr);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same as McWebAccessLogInsert, with subOperation placed between operation and loginAddr.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLogInsertEx([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(15)] String clientIp, int operation, int subOperation, [SqlParameter(128)]System.Data.SqlTypes.SqlString loginAddr)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, clientIp, operation, subOperation, loginAddr);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Fetches a page of access-log rows; page, pageSize and subQuery are sent to the procedure
        /// as plain values.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McWebAccessLogSelectPage([NonCommandParameter] SqlConnection connection, int page, int pageSize, [SqlParameter(255)] String subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McWebAccessLog");
            return dataSet;
        }

        /// <summary>
        /// Returns up to two McWebAccessLog rows for loginAddr whose wl_operation is 1, newest
        /// first by wl_id; row 0 is the latest, and with one match or none the table holds one row
        /// or none.
        /// </summary>
        public static DataSet McWebAccessLogSelectLastSuccessLogin(SqlConnection connection, String loginAddr)
        {
            SqlCommand cmd = new SqlCommand("SELECT TOP 2 * FROM McWebAccessLog WHERE wl_loginaddr=@LoginAddr AND wl_operation = 1 ORDER BY wl_id DESC", connection)
            {
                Parameters =
                {
                    new SqlParameter("@LoginAddr", SqlDbType.NVarChar)
                }
            };
            cmd.Parameters["@LoginAddr"].Value = loginAddr;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McWebAccessLog");
            return dataSet;
        }
        /// <summary>
        /// Runs inline SQL and returns an open SqlDataReader; subQuery is placed verbatim after
        /// WHERE, so it must be a complete condition.
        /// </summary>
        public static SqlDataReader McWebAccessLogSelectAll(SqlConnection connection, String subQuery)
        {
            SqlCommand cmd = new SqlCommand("SELECT * FROM dbo.McWebAccessLog WHERE " + subQuery, connection);
            // The caller owns the reader and must close it; while it stays open, the connection
            // cannot run another command unless multiple active result sets are enabled.
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Logs a page-level action; here operation is text carrying 32, unlike the int operation
        /// of McWebAccessLogInsert, and the five strings go in declared order.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessOperationLogInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(128)] String loginAddr, [SqlParameter(40)] String clientIp, [SqlParameter(64)] String pageName, [SqlParameter(32)] String operation, [SqlParameter(512)] String Desc)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, loginAddr, clientIp, pageName, operation, Desc);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Paged read of operation-log rows into a table named "McWebAccessOperationLog", taking
        /// the same three values as McWebAccessLogSelectPage.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McWebAccessOperationLogSelectPage([NonCommandParameter] SqlConnection connection, int page, int pageSize, [SqlParameter(255)] String subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McWebAccessOperationLog");
            return dataSet;
        }

        /// <summary>
        /// Sends ip and account, where account may be SqlString.Null, and drops the row count.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLockRelease([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(15)] String ip, [SqlParameter(128)] System.Data.SqlTypes.SqlString account)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ip, account);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the lock state for ip and account through locked rather than as a return value.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLockIsLocked([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(15)] String ip, [SqlParameter(128)] System.Data.SqlTypes.SqlString account, out int locked)
        {
            // C# requires an out parameter to be assigned before it is read, and its value is
            // passed as the third command value, so it is set to 0 first.
            locked = 0;
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ip, account, locked);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
            // The value of @Locked holds what the procedure set only after ExecuteNonQuery
            // returns, so it is read here and not before.
            locked = McspUtil.IsNull(cmd.Parameters["@Locked"].Value, 0);
        }

        /// <summary>
        /// Records a failed login for ip and account; the resulting lock state is read separately
        /// through McWebAccessLockIsLocked.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLockLoginFail([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            [SqlParameter(15)] String ip, [SqlParameter(128)] System.Data.SqlTypes.SqlString account)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ip, account);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the procedure's rows in a table named "McWebAccessLock".
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McWebAccessLockSelectLocked([NonCommandParameter] SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McWebAccessLock");
            return dataSet;
        }

        /// <summary>
        /// Deletes a lock entry by its int id, unlike the Guid ids used by the other tables here.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McWebAccessLockDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
            if (tran != null)
            {
                cmd.Transaction = tran;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs dbo.McIp4DomesticContains through an exec text command, with the IPv4 address
        /// passed as a 64-bit BigInt.
        /// </summary>
        public static bool McIp4DomesticContains(SqlConnection connection, Int64 ipAddr)
        {
            SqlCommand cmd = new SqlCommand("exec dbo.McIp4DomesticContains @IpAddr", connection)
            {
                Parameters =
                {
                    new SqlParameter("@IpAddr", SqlDbType.BigInt)
                }
            };
            cmd.Parameters["@IpAddr"].Value = ipAddr;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McIp4Domestic");
            // The first cell of the first row must exist and unbox as int; a positive value such
            // as 1 gives true, and 0 or a negative value gives false.
            return (int)dataSet.Tables[0].Rows[0][0] > 0;
        }
    }
}
