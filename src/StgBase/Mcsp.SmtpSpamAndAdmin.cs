/*
 * Wraps database reads and writes for SMTP receive and send settings and their logs, the outgoing
 * message queue and its reservations, spam box logs, spam-out messages and their corpus, system
 * administrators, the admin access log, and per-user autocomplete addresses and black/white lists.
 * Most methods declare the stored procedure's parameters in their own signature and hand the same
 * values to SqlCommandGenerator.GenerateCommand, in declaration order and without the
 * NonCommandParameter ones. The result is then executed or used to fill a DataSet table named
 * after the entity. The other methods build inline SQL text with typed parameters. All work on a
 * connection owned by the caller: the Execute calls need it open, while SqlDataAdapter.Fill opens
 * and closes a closed connection by itself.
 */
namespace TORVINIA.MailCarrier.StgBase
{
    using Microsoft.SqlServer.Server;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Runtime.CompilerServices;
    using TORVINIA.MailCarrier.WebSDK;

    public partial class Mcsp
    {
        /// <summary>
        /// Stored-procedure wrapper: the five values after the connection are passed in the order
        /// they are declared, and the second GenerateCommand argument is null, as in every
        /// generated call in this class. Adding or reordering a parameter means changing the
        /// argument list to match.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpRUpdate2([NonCommandParameter] SqlConnection connection, Guid id, int reqFlag, int useLock, int locktime, int lockFail)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id, reqFlag, useLock, locktime, lockFail).ExecuteNonQuery();
        }

        /// <summary>
        /// Same pattern as McSmtpRUpdate2, with the id followed by the intranet flag and its
        /// address list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpRUpdate3([NonCommandParameter] SqlConnection connection, Guid id, int intranet, string intranetIps)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id, intranet, intranetIps).ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpRUpdate4([NonCommandParameter] SqlConnection connection, Guid id, string certName)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id, certName).ExecuteNonQuery();
        }

        /// <summary>
        /// Paged read: page and pageSize go to the procedure together with subQuery, which is
        /// declared with size 0xff. The rows land in a table named "McSmtprLog" inside the returned
        /// DataSet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtprLogSelectPage([NonCommandParameter] SqlConnection connection, int page, int pageSize, [SqlParameter(0xff)] string subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtprLog");
            return dataSet;
        }

        public static SqlDataReader McSmtprLogSelectAll(SqlConnection connection, string subQuery)
        {
            // subQuery is appended verbatim after WHERE, so it must be a complete predicate. For
            // example, "1=1" returns every row, while an empty string leaves "WHERE " and the
            // command fails when executed.
            SqlCommand command = new SqlCommand("SELECT * FROM dbo.McSmtprLog WHERE " + subQuery, connection);
            // The reader is returned still open. The caller must close it, and the connection
            // stays tied to it until then.
            return command.ExecuteReader();
        }

        public static void McSmtprSetReqFlag(SqlConnection connection)
        {
            // There is no WHERE clause, so sr_reqflag is set to 1 on every row of McSmtpr at once.
            SqlCommand command = new SqlCommand("UPDATE dbo.McSmtpr SET sr_reqflag=1", connection);
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpSSelectAll([NonCommandParameter] SqlConnection connection)
        {
            // The empty array means the procedure receives no parameters: the connection is the
            // only argument and it is not a command parameter.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[0]));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtpS");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpSSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtpS");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpSUpdate([NonCommandParameter] SqlConnection connection, Guid id, [SqlParameter(15)] string ip, int reqFlag, [SqlParameter(15)] string dnsIp1, [SqlParameter(15)] string dnsIp2, bool useOutbound, [SqlParameter(0x80)] string outboundIp, int outboundPort, [SqlParameter(0x80)] string outboundId, [SqlParameter(0x80)] string outboundPwd, int etcFlag, string permitDomain, 
            [SqlParameter(0x40)] string retfromname1, [SqlParameter(0xff)] string retsubject1, string retmsg1, [SqlParameter(0x40)] string retfromname2, [SqlParameter(0xff)] string retsubject2, string retmsg2)
        {
            // The array lists all 18 command parameters in exactly the order of the signature,
            // from id through retmsg2. A value put in the wrong slot would be bound to the wrong
            // procedure parameter.
            SqlCommandGenerator.GenerateCommand(connection, null, new object[] { id, ip, reqFlag, dnsIp1, dnsIp2, useOutbound, outboundIp, outboundPort, outboundId, outboundPwd, etcFlag, permitDomain, 
                retfromname1, retsubject1, retmsg1, retfromname2, retsubject2, retmsg2 }).ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsLogSelectPage([NonCommandParameter] SqlConnection connection, int page, int pageSize, [SqlParameter(0xff)] string subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtpsLog");
            return dataSet;
        }

        /// <summary>
        /// Send-side counterpart of McSmtprLogSelectAll: the same verbatim WHERE rule applies, and
        /// the reader is again returned open.
        /// </summary>
        public static SqlDataReader McSmtpsLogSelectAll(SqlConnection connection, string subQuery)
        {
            SqlCommand command = new SqlCommand("SELECT * FROM dbo.McSmtpsLog WHERE " + subQuery, connection);
            return command.ExecuteReader();
        }

        public static void McSmtpsSetReqFlag(SqlConnection connection)
        {
            // Like McSmtprSetReqFlag, this sets ss_reqflag to 1 on every row of McSmtps.
            SqlCommand command = new SqlCommand("UPDATE dbo.McSmtps SET ss_reqflag=1", connection);
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSmtpsMsgQueueSelectTop([NonCommandParameter] SqlConnection connection, Guid SenderId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, SenderId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtpsMsgQueue");
            return dataSet;
        }

        /// <summary>
        /// tran is marked NonCommandParameter like the connection, so it is not in the value array.
        /// It is attached to the command only afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpsMsgQueueInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid senderId, Guid fileGroupId, Guid msgId, [SqlParameter(0x80)] string fromAddr, [SqlParameter(0x80)] string toAddr, [SqlParameter(0x80)] string master, DateTime schedule, int flag)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { senderId, fileGroupId, msgId, fromAddr, toAddr, master, schedule, flag });
            // With a null tran the command runs outside any transaction. With a non-null tran it
            // joins the caller's transaction, which must belong to the same connection, so the
            // caller decides commit or rollback.
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpsMsgQueueDelete([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id).ExecuteNonQuery();
        }

        public static int McSmtpsMsgQueueSelectLength(SqlConnection connection, Guid SenderId)
        {
            // COUNT(*) always yields one row, even when the sender has no queued messages, so
            // ExecuteScalar has a value to return.
            SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM dbo.McSmtpsMsgQueue WHERE ss_id=@SenderId", connection);
            command.Parameters.Add("@SenderId", SqlDbType.UniqueIdentifier);
            command.Parameters["@SenderId"].Value = SenderId;
            // The scalar is converted through text: a count of 37 becomes "37" and then 37, and an
            // empty queue gives 0.
            return int.Parse(command.ExecuteScalar().ToString());
        }

        public static DataSet McSmtpsMsgQueueSelectTop2(SqlConnection connection, Guid SenderId)
        {
            // Reads at most 200 rows and only the sq_msgid column, filtered by the sender id bound
            // as a UniqueIdentifier parameter.
            SqlCommand command = new SqlCommand("SELECT TOP 200 sq_msgid FROM dbo.McSmtpsMsgQueue WHERE ss_id=@SenderId", connection);
            command.Parameters.Add("@SenderId", SqlDbType.UniqueIdentifier);
            command.Parameters["@SenderId"].Value = SenderId;
            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSmtpsMsgQueue");
            return dataSet;
        }

        /// <summary>
        /// Matches McSmtpsMsgQueueInsert with one extra value, rrGroupId, placed between
        /// fileGroupId and msgId in both the signature and the array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpsMsgReserveInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid senderId, Guid fileGroupId, Guid rrGroupId, Guid msgId, [SqlParameter(0x80)] string fromAddr, [SqlParameter(0x80)] string toAddr, [SqlParameter(0x80)] string master, DateTime schedule, int flag)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { senderId, fileGroupId, rrGroupId, msgId, fromAddr, toAddr, master, schedule, flag });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSmtpsMsgReserveDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid rrGroupId)
        {
            // The only command parameter is rrGroupId. The optional transaction is attached the
            // same way as in the insert.
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, rrGroupId);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Unlike the other page readers, duId comes first, and subQuery is a SqlString declared
        /// with size 500 rather than a string of size 0xff.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSpamboxLogSelectPage([NonCommandParameter] SqlConnection connection, Guid duId, int page, int pageSize, [SqlParameter(500)] SqlString subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, duId, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamboxLog");
            return dataSet;
        }

        public static DataSet McSpamboxLogSelectById([NonCommandParameter] SqlConnection connection, int sbId)
        {
            // This is inline SQL, not a generated command; sb_id is bound as an Int parameter.
            SqlCommand command = new SqlCommand("SELECT * FROM dbo.McSpamboxLog WHERE sb_id=@sbid", connection);
            command.Parameters.Add("@sbid", SqlDbType.Int);
            command.Parameters["@sbid"].Value = sbId;
            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamboxLog");
            return dataSet;
        }

        public static void McSpamboxLogUpdateFlag(SqlConnection conn, int sbId, int appendFlag)
        {
            // Flags are merged with a bitwise OR, so existing bits are never cleared. For example,
            // sb_flag 4 with appendFlag 1 becomes 5, and an appendFlag of 0 leaves the row
            // unchanged.
            SqlCommand command = new SqlCommand("UPDATE dbo.McSpamboxLog SET sb_flag=sb_flag | @flag WHERE sb_id=@sbid", conn);
            command.Parameters.Add("@flag", SqlDbType.Int);
            command.Parameters.Add("@sbid", SqlDbType.Int);
            command.Parameters["@flag"].Value = appendFlag;
            command.Parameters["@sbid"].Value = sbId;
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSpamoutMsgSelectAll([NonCommandParameter] SqlConnection connection, int spamoutType)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, spamoutType));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamoutMsg");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSpamoutMsgSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamoutMsg");
            return dataSet;
        }

        /// <summary>
        /// Inserts a spam-out message and returns the Guid produced by the procedure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McSpamoutMsgInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid fileGroupId, int spamoutType, [SqlParameter(0x40)] string fromName, [SqlParameter(0x80)] string fromAddr, [SqlParameter(0x80)] string toAddr, DateTime rcvTime, [SqlParameter(0xff)] string subject)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { fileGroupId, spamoutType, fromName, fromAddr, toAddr, rcvTime, subject });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            // ExecuteScalar takes the first column of the first row and turns it into text, which
            // is parsed as a Guid. A null result throws NullReferenceException, and text that is
            // not in a Guid format throws FormatException.
            return new Guid(command.ExecuteScalar().ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSpamoutMsgDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSpamoutMsgUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, int spamoutType, int learned)
        {
            // id, spamoutType and learned are passed in that order. The transaction is optional,
            // as in the other writers.
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, spamoutType, learned);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSpamoutMsgUpdateUnlearn([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran)
        {
            // The procedure takes no command parameters; only the optional transaction affects how
            // it runs.
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[0]);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSpamoutCorpusSelectWord([NonCommandParameter] SqlConnection connection, Guid corpusId, [SqlParameter(0x40)] string word)
        {
            // word is declared with size 0x40 and is passed after corpusId.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, corpusId, word));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamoutCorpus");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSpamoutCorpusGetWordCount([NonCommandParameter] SqlConnection connection, Guid corpusId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, corpusId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSpamoutCorpus");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSpamoutCorpusDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid corpusId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, corpusId);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSystemAdminSelectAll([NonCommandParameter] SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, new object[0]));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSystemAdmin");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McSystemAdminSelectById([NonCommandParameter] SqlConnection connection, [SqlParameter(0x40)] string id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McSystemAdmin");
            return dataSet;
        }

        /// <summary>
        /// id is declared with size 0x40, passwd with 0x80 and desc with 0xff. The values are
        /// passed exactly as given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSystemAdminInsert([NonCommandParameter] SqlConnection connection, [SqlParameter(0x40)] string id, [SqlParameter(0x80)] string passwd, [SqlParameter(0xff)] string desc)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id, passwd, desc).ExecuteNonQuery();
        }

        /// <summary>
        /// passwd, desc and loginTime are SqlString and SqlDateTime, so a caller can pass their
        /// Null values to send a database null instead of a .NET value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSystemAdminUpdate([NonCommandParameter] SqlConnection connection, [SqlParameter(0x40)] string id, SqlString passwd, SqlString desc, SqlDateTime loginTime)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id, passwd, desc, loginTime).ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McSystemAdminDelete([NonCommandParameter] SqlConnection connection, [SqlParameter(0x40)] string id)
        {
            SqlCommandGenerator.GenerateCommand(connection, null, id).ExecuteNonQuery();
        }

        /// <summary>
        /// This overload is inline SQL that updates only sa_otpSecret for one sa_id. It is told
        /// apart from the stored-procedure overload by argument count: three here against five
        /// there.
        /// </summary>
        public static void McSystemAdminUpdate(SqlConnection connection, string id, string otpSecretKey)
        {
            SqlCommand command = new SqlCommand("UPDATE dbo.McSystemAdmin SET sa_otpSecret=@otpkey WHERE sa_id=@id", connection);
            // Both parameters are NVarChar with size 0x40, the same size the generated methods
            // declare for the administrator id.
            command.Parameters.Add("@otpkey", SqlDbType.NVarChar, 0x40);
            command.Parameters["@otpkey"].Value = otpSecretKey;
            command.Parameters.Add("@id", SqlDbType.NVarChar, 0x40);
            command.Parameters["@id"].Value = id;
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAdminAccessLogInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameter(15)] string clientIp, [SqlParameter(0x80)] SqlString loginAddr, int operation, [SqlParameter(0x200)] SqlString description)
        {
            // The insert runs only when GlobalConfig.SchemaVersion is at least 0x2e7. Below that,
            // the method returns without writing and without any error, so the caller cannot tell
            // that nothing was logged.
            if (GlobalConfig.SchemaVersion >= 0x2e7)
            {
                // clientIp, loginAddr, operation and description are passed in signature order.
                // loginAddr and description are SqlString, so they can be sent as database nulls.
                SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { clientIp, loginAddr, operation, description });
                if (tran != null)
                {
                    command.Transaction = tran;
                }
                command.ExecuteNonQuery();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAdminAccessLogSelectPage([NonCommandParameter] SqlConnection connection, int page, int pageSize, [SqlParameter(0xff)] string subQuery)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAdminAccessLog");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserAutoCmplEmailSelect([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserAutoCmplEmail");
            return dataSet;
        }

        /// <summary>
        /// userId, email and name are passed in signature order, and the optional transaction is
        /// attached afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserAutoCmplEmailInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, [SqlParameter(0x80)] string email, [SqlParameter(0x80)] string name)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { userId, email, name });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserAutoCmplEmailDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, [SqlParameter(0x80)] string email)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, userId, email);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        public static void McUserAutoCmplEmailDeleteAll(SqlConnection connection, SqlTransaction tran, Guid userId)
        {
            // Removes every autocomplete row for the user's du_id, unlike
            // McUserAutoCmplEmailDelete, which also matches on one email.
            SqlCommand command = new SqlCommand("DELETE FROM dbo.McUserAutoCmplEmail WHERE du_id=@Id", connection);
            command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
            command.Parameters["@Id"].Value = userId;
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McUserBwListSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId, int isBlack)
        {
            // isBlack is passed as an int alongside userId, so one procedure serves both the black
            // and the white list.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId, isBlack));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McUserBwList");
            return dataSet;
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McUserBwListInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, int isBlack, int itemType, [SqlParameter(0xff)] string item)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, userId, isBlack, itemType, item);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static int McUserBwListDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
            if (tran != null)
            {
                command.Transaction = tran;
            }
            // Returns the affected-row count reported by ExecuteNonQuery, so 0 means nothing
            // matched the id. It can also be -1 if the procedure turns off row counts.
            return command.ExecuteNonQuery();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McspExistInBWList([NonCommandParameter] SqlConnection connection, Guid userId, int isBlack, [SqlParameter(0x80)] string mailAddr, [SqlParameter(0x40)] string domain, out bool exist)
        {
            // An out parameter must be assigned before it can be read into the array. Its false
            // value is what is sent for the procedure's output slot.
            exist = false;
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, new object[] { userId, isBlack, mailAddr, domain, exist });
            command.ExecuteNonQuery();
            // After execution the result is read back from the command parameter "@Exist" and
            // passed through McspUtil.IsNull with false as its fallback argument.
            exist = McspUtil.IsNull(command.Parameters["@Exist"].Value, false);
        }
    }
}
