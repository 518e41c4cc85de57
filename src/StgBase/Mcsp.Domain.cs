/*
 * Reads and writes mail-domain rows and the per-domain settings tables tied to them: aliases, spam
 * settings and exceptions, calendar, management, name cards, keys, spam notices and users. Most
 * methods pass their arguments, in declared order, to SqlCommandGenerator.GenerateCommand after
 * the connection and a null. They then either fill a DataSet through a SqlDataAdapter or execute
 * the command directly. Write methods that take a SqlTransaction attach it to the command only
 * when it is non-null. A few methods build inline T-SQL with explicitly added parameters instead.
 * Nothing here opens or closes the connection or keeps state between calls, so the caller owns the
 * connection's lifetime.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;
using System.Data;

namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        /// <summary>
        /// The connection and tran are not in the argument list handed to the generator; tran is
        /// applied afterwards. The nine values from id to applyWeek go in the same order as they
        /// are declared, so any change to the parameter list must be mirrored in the call below.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McAutoResponseUpdate(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        /* input */ Guid id,
            [SqlParameter(255)] string subject,
            string msg, int applyType, DateTime applyStartDate, DateTime applyEndDate, DateTime applyStartWeek, DateTime applyEndWeek, int applyWeek)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, subject, msg, applyType, applyStartDate, applyEndDate, applyStartWeek, applyEndWeek, applyWeek);
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command carries that transaction. A null tran therefore works only when
            // the connection has no open transaction.
            if (tran != null)
                cmd.Transaction = tran;
            // ExecuteNonQuery needs an already open connection, unlike the Fill-based readers,
            // because this method never opens it.
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// SqlDataAdapter.Fill opens a closed connection for the call and closes it again, and it
        /// leaves an already open one open. Read methods like this one therefore accept either
        /// state.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectAll([NonCommandParameter]SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            System.Data.DataSet result = new System.Data.DataSet();
            // Fill names the first result table "McDomain". Any further result sets the procedure
            // returns become "McDomain1", "McDomain2" and so on in the same DataSet.
            adapter.Fill(result, "McDomain");
            return result;
        }
        /// <summary>
        /// Its body is identical to McDomainSelectAll; only the method it lives in differs.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectAll2([NonCommandParameter]SqlConnection connection)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        /// <summary>
        /// An id with no matching row yields a McDomain table with zero rows, not a null DataSet.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectById([NonCommandParameter]SqlConnection connection,
            Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        /// <summary>
        /// Select domain by user id
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectByUser([NonCommandParameter]SqlConnection connection,
                        Guid userId)
        {
            // The key passed here is a user id, yet the result table is still named McDomain, so
            // callers read it exactly like the other domain selects.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectByDomain([NonCommandParameter]SqlConnection connection,
            [SqlParameter(64)] string domain)
        {
            // The domain name is declared with a size of 64 to match the width given to name in
            // McDomainInsert and McDomainUpdate.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domain));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSelectDefault([NonCommandParameter]SqlConnection connection)
        {
            // Only the connection is supplied, so which row counts as the default is decided
            // entirely inside the procedure.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainGetPermitInfo([NonCommandParameter]SqlConnection connection,
            Guid domainId)
        {
            // The result is filed under the table name "McDomain" even though it carries permit
            // information, so readers must look it up by that name.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomain");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainGetBoardInfo([NonCommandParameter]SqlConnection connection, Guid domainId,
            
            out long maxSize,
            out long usedSize
            )
        {
            // C# requires out parameters to be assigned before they are read, and the call below
            // reads both as argument values. These initial values are what go into the command
            // before the procedure runs.
            maxSize = -1;
            usedSize = 0;
            // maxSize and usedSize go in as plain values. Their effect on the command ends there,
            // and the later reads come from the parameter collection, not from these variables.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, maxSize,usedSize);
            cmd.ExecuteNonQuery();
            // The unboxing cast accepts only a boxed long. The procedure must therefore leave both
            // parameters holding non-null bigint values, or the cast throws and the out values
            // keep the initial -1 and 0.
            maxSize = (long)cmd.Parameters["@MaxSize"].Value;
            usedSize = (long)cmd.Parameters["@UsedSize"].Value;
        }
        /// <summary>
        /// Returns the new domain's id, taken from the first column of the first row the procedure
        /// returns.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Guid McDomainInsert(
                        [NonCommandParameter] SqlConnection connection,[NonCommandParameter] SqlTransaction tran,
                        /* input */[SqlParameter(64)] string name, [SqlParameter(255)] string desc)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, name, desc);
            if (tran != null)
                cmd.Transaction = tran;
            // ExecuteScalar gives null when no row comes back, and ToString on that throws. The
            // procedure must return a row whose first column is non-null.
            object result = cmd.ExecuteScalar();
            // Going through ToString lets either a uniqueidentifier or a string column work. For
            // example, a Guid value prints in the hyphenated form that the Guid constructor parses
            // back to the same value.
            return new Guid(result.ToString());
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainDelete(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        Guid id)
        {
            // Only the id is sent. Whatever cleanup of the settings tables goes with a delete
            // happens, if at all, inside the procedure.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainUpdate(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        /* input */Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int defaultDomain)
        {
            // defaultDomain travels as an int alongside name and desc, so every call rewrites all
            // three descriptive fields together.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc, defaultDomain);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainUpdate2(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        /* input */Guid id, int maxUser, long maxMbox, long maxFbox, long maxBoard, int topMenu, int maxRelay)
        {
            // Carries the quota figures for a domain: user count and mailbox, file box and board
            // sizes as long values, plus top menu and relay limits.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, maxUser, maxMbox, maxFbox, maxBoard, topMenu, maxRelay);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainUpdate2(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        /* input */  Guid id, int maxUser, long maxMbox, long maxFbox, long maxBoard, int topMenu, int maxRelay, int flag)
        {
            // This overload differs only by the trailing flag, so overload resolution picks it
            // when eight values follow tran and the other when seven do.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, maxUser, maxMbox, maxFbox, maxBoard, topMenu, maxRelay, flag);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainUpdateAllFlag(
                        [NonCommandParameter] SqlConnection connection,
                        [NonCommandParameter] SqlTransaction tran,
                        int flag)
        {
            // Takes no id, so which domain rows change is decided entirely inside the procedure.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, flag);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainAlias
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainAliasSelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The table is named "McDomainAlias", and a domain with no aliases gives that table
            // with zero rows.
            adapter.Fill(result, "McDomainAlias");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainAliasInsert([NonCommandParameter]SqlConnection connection,[NonCommandParameter]SqlTransaction tran,
            Guid id, [SqlParameter(64)] string name)
        {
            // An alias is written as a pair of domain id and alias name, both passed in that
            // order.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id,name);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainAliasDelete([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
            Guid id, [SqlParameter(64)] string name)
        {
            // Deletion uses the same id and name pair as insertion, so callers must supply the
            // alias name exactly as it was stored.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainSpam
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSpamSelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The spam settings for one domain are filed under "McDomainSpam".
            adapter.Fill(result, "McDomainSpam");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainSpamUpdate([NonCommandParameter]SqlConnection connection, Guid id, int flag,
            int maxRcpt, [SqlParameter(255)] string rbls, int maxMailSize,
            string fromFilter, string subjectFilter, string bodyFilter, string attachFilter, string blockDomains)
        {
            // This method has no transaction parameter and never sets cmd.Transaction. It can only
            // be used on a connection without a pending local transaction. The ten values follow
            // the declared order from id to blockDomains.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, flag, maxRcpt, rbls, maxMailSize,
            fromFilter, subjectFilter, bodyFilter, attachFilter, blockDomains);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Updates a single column with inline T-SQL rather than a procedure, and returns the
        /// number of rows affected.
        /// </summary>
        public static int McDomainSpamUpdate2(SqlConnection connection, Guid id, string dqsQueryKey)
        {
            // This is a plain UPDATE. When McDomainSpam has no row for the domain, nothing is
            // inserted and the method returns 0, so callers can use a zero result to detect a
            // missing row.
            SqlCommand sc = new SqlCommand(@"UPDATE dbo.McDomainSpam SET dms_dqsQueryKey=@queryKey WHERE dm_id=@dmId", connection);
            sc.Parameters.Add("@dmId", SqlDbType.UniqueIdentifier);
            // No size is given for the NVarChar parameter, so SqlClient derives it from the length
            // of the value assigned below.
            sc.Parameters.Add("@queryKey", SqlDbType.NVarChar);
            sc.Parameters["@dmId"].Value = id;
            sc.Parameters["@queryKey"].Value = dqsQueryKey;
            return (int)sc.ExecuteNonQuery();
        }

        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
		public static System.Data.DataSet McDomainSpamExceptSelectById([NonCommandParameter] SqlConnection connection,Guid id)
        {
            // Exception entries for the domain are filed under "McDomainSpamExcept".
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomainSpamExcept");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainSpamExceptInsert([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid domainId, [SqlParameter(15)] string exceptIp, [SqlParameter(128)] string exceptTag)
        {
            // Each exception entry stores an IP string sized to 15 and a tag sized to 128, keyed
            // by the domain id.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId,exceptIp,exceptTag);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
		public static void McDomainSpamExceptDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(15)] string exceptIp)
        {
            // Only the domain id and IP are passed, so the tag given at insert plays no part in
            // choosing the row from this side.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, exceptIp);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSpamExcept2SelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            // This is the second exception list, filed under "McDomainSpamExcept2", with entries
            // keyed by domain name rather than by IP.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomainSpamExcept2");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainSpamExcept2Insert([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid domainId,  [SqlParameter(200)] string exceptDomain)
        {
            // The excepted domain name is sized to 200, and the same width is used by the matching
            // delete.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, exceptDomain);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainSpamExcept2Delete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid domainId, [SqlParameter(200)] string exceptDomain)
        {
            // The entry is removed by the domain id and name pair, so the name must match the one
            // given at insert.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, domainId, exceptDomain);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainCalendar
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainCalendarSelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The calendar settings for the domain are filed under "McDomainCalendar".
            adapter.Fill(result, "McDomainCalendar");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainCalendarUpdate([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id, int autoDel, int autoDelDay, int workBegin, int workEnd)
        {
            // The automatic deletion switch, its day count and the working-hours bounds are sent
            // together as ints, so each call rewrites all four.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, autoDel, autoDelDay, workBegin, workEnd);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainManage
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainManageSelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The management settings for the domain are filed under "McDomainManage".
            adapter.Fill(result, "McDomainManage");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainManageUpdate([NonCommandParameter]SqlConnection connection,[NonCommandParameter]SqlTransaction tran,
            Guid id, int notifyFull, [SqlParameter(250)] string notifyAddr)
        {
            // The notification address is sized to 250 and travels with the notifyFull switch in
            // one call.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, notifyFull, notifyAddr);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainNameCard
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainNameCardSelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The name-card row for the domain is filed under "McDomainNameCard".
            adapter.Fill(result, "McDomainNameCard");
            return result;
        }
		/// <summary>
		/// This method takes no transaction parameter, and pointer is both sent and received. Its
		/// SqlParameter size of 16 applies to the binary value.
		/// </summary>
		[SqlCommandMethod(CommandType.StoredProcedure),MethodImpl(MethodImplOptions.NoInlining)]
		public static void McDomainNameCardInsert([NonCommandParameter] SqlConnection connection,
			Guid domainId, string xml,
			[SqlParameter(16)] ref SqlBinary pointer)
		{
			// The caller's current pointer goes in as a value. The procedure's result comes back
			// only through the parameter collection read after execution.
			SqlCommand cmd=SqlCommandGenerator.GenerateCommand(connection,null,domainId,xml,pointer);
			cmd.ExecuteNonQuery();
			// The caller's pointer is overwritten with whatever the procedure leaves in @Pointer,
			// so it must be passed by ref to see the new value.
			pointer=(SqlBinary)cmd.Parameters["@Pointer"].Value;
		}
		[SqlCommandMethod(CommandType.StoredProcedure),MethodImpl(MethodImplOptions.NoInlining)]
		public static void McDomainNameCardUpdate([NonCommandParameter] SqlConnection connection,
			Guid domainId, string xml,
			[SqlParameter(16)] ref SqlBinary pointer)
		{
			// The same send-and-read-back pattern as the insert applies. The pointer returned here
			// replaces the caller's value again.
			SqlCommand cmd=SqlCommandGenerator.GenerateCommand(connection,null,domainId,xml,pointer);
			cmd.ExecuteNonQuery();
			pointer=(SqlBinary)cmd.Parameters["@Pointer"].Value;
		}
		[SqlCommandMethod(CommandType.StoredProcedure),MethodImpl(MethodImplOptions.NoInlining)]
		public static void McDomainNameCardDelete(
			[NonCommandParameter] SqlConnection connection,
			Guid domainId)
		{
			// Only the domain id is sent, and there is no transaction parameter, so this runs
			// outside any caller transaction.
			SqlCommand cmd=SqlCommandGenerator.GenerateCommand(connection,null,domainId);
			cmd.ExecuteNonQuery();
		}

        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainKey
        public static System.Data.DataSet McDomainKeySelecById(SqlConnection connection, Guid id)
        {
            // Inline SELECT * means the returned columns follow the McDomainKey table definition,
            // whatever its current shape.
            SqlCommand cmd = new SqlCommand("SELECT * FROM McDomainKey WHERE dm_id=@DomainId", connection);
            SqlParameterCollection Params = cmd.Parameters;
            Params.Add("@DomainId", SqlDbType.UniqueIdentifier);
            Params["@DomainId"].Value = id;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            System.Data.DataSet result = new System.Data.DataSet();
            // A domain with no key row gives an empty "McDomainKey" table, which callers must
            // check before reading row zero.
            adapter.Fill(result, "McDomainKey");
            return result;
        }
        
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainKeyUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid dmId, int flag, [SqlParameter(64)] string domain, [SqlParameter(64)] string selector,
            SqlString privateKey, SqlString publicKey)
        {
            // The keys are typed SqlString so that callers can pass SqlString.Null for either key.
            // The domain and selector strings are sized to 64.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, dmId, flag, domain, selector, privateKey, publicKey);
            if (tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainSpamNotify
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainSpamNotifySelectById([NonCommandParameter]SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
            System.Data.DataSet result = new System.Data.DataSet();
            // The spam-notice settings for the domain are filed under "McDomainSpamNotify".
            adapter.Fill(result, "McDomainSpamNotify");
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McDomainSpamNotifyUpdate([NonCommandParameter]SqlConnection connection,
            Guid dmId, int apply, int week, [SqlParameter(250)] string timeList, [SqlParameter(128)] string fromAddr, [SqlParameter(64)] string fromName,
            [SqlParameter(100)] string subject, string bodyHtml, int linkValidHour)
        {
            // There is no transaction parameter here either. The nine values after the connection,
            // from dmId to linkValidHour, are sent in declared order.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, dmId,
            apply, week, timeList, fromAddr, fromName, subject, bodyHtml, linkValidHour);
            cmd.ExecuteNonQuery();
        }
        ////////////////////////////////////////////////////////////////////////////////
        ///// McDomainUser
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainUserSelectAll([NonCommandParameter]SqlConnection connection, Guid domainId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId));
            System.Data.DataSet result = new System.Data.DataSet();
            // This overload runs a procedure for one domain. The overload without domainId below
            // runs inline T-SQL across all domains instead.
            adapter.Fill(result, "McDomainUser");
            return result;
        }
        public static System.Data.DataSet McDomainUserSelectAll([NonCommandParameter]SqlConnection connection)
        {
            const string CommandText  = @"SELECT email=du_userId+'@'+dm_name FROM dbo.McDomain d, dbo.McDomainUser u WHERE d.dm_id=u.dm_id AND (du_status & 256) = 0 ORDER BY dm_name, du_userId";
            SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand(CommandText, connection));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomainUser");
            return result;
        }
        public static System.Data.DataSet McDomainUserSelectAll2([NonCommandParameter]SqlConnection connection, Guid domainId)
        {
            // Returns users of one domain whose du_status lacks the 256 bit. With status 1 a user
            // appears here; with status 257 (256 + 1) the user does not.
            const string CommandText = @"SELECT du_id, du_userId, du_name, du_status FROM dbo.McDomainUser WHERE dm_id=@DomainId AND (du_status & 256) = 0";
            const string TableName = @"McDomainUser";
            SqlCommand cmd = new SqlCommand(CommandText, connection);
            cmd.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);
            cmd.Parameters["@DomainId"].Value = domainId;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, TableName);
            return result;
        }
        public static System.Data.DataSet McDomainUserSelectAllTobeDeleted([NonCommandParameter]SqlConnection connection, Guid domainId)
        {
            // This is the complement of McDomainUserSelectAll2 over the same 256 bit: status 257
            // appears here, while status 1 does not. Each user of the domain lands in exactly one
            // of the two lists.
            const string CommandText = @"SELECT du_id, du_userId, du_name, du_status FROM dbo.McDomainUser WHERE dm_id=@DomainId AND (du_status & 256) > 0";
            const string TableName = @"McDomainUser";
            SqlCommand cmd = new SqlCommand(CommandText, connection);
            cmd.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);
            cmd.Parameters["@DomainId"].Value = domainId;
            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, TableName);
            return result;
        }
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Data.DataSet McDomainUserSelectAllEx([NonCommandParameter]SqlConnection connection, Guid domainId)
        {
            // Uses the same procedure-based path and the same "McDomainUser" table name as the
            // per-domain McDomainUserSelectAll, so readers of either look up the table the same
            // way.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId));
            System.Data.DataSet result = new System.Data.DataSet();
            adapter.Fill(result, "McDomainUser");
            return result;
        }
    }
}
