/*
 * Data-access helpers for mail user accounts and related records, all static members of Mcsp that
 * work over an open SqlConnection supplied by the caller. One group passes its arguments to
 * SqlCommandGenerator.GenerateCommand, then either fills a DataSet or executes a non-query.
 * Another group builds parameterized SQL text by hand for single-column updates, bit-flag changes,
 * existence checks and usage lookups. Most writers take an optional SqlTransaction so that several
 * calls can commit or roll back together; the caller opens the connection and owns the
 * transaction. McDomainUserTobeDeleted and McDomainUserRecoverFromTobeDeleted form a pair that
 * must agree on the user id prefix and the status bits.
 */
using System;
using System.Web;
using System.Runtime.CompilerServices;

using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;


using System.IO;


namespace TORVINIA.MailCarrier.StgBase
{
	public partial class Mcsp
	{
		/// <summary>
		/// Fills a DataSet whose first result table is named McDomainUser; the adapter names any
		/// further result sets McDomainUser1, McDomainUser2 and so on. Every generated call here
		/// passes null second, then its values in the order the method declares them, skipping
		/// parameters marked NonCommandParameter. Keep the argument list in step with the
		/// signature. Fill opens the connection itself if it is closed on entry and closes it again
		/// afterwards.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McDomainUserSelectById(
			[NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			return ds;
		}


		/// <summary>
		/// The body matches McDomainUserSelectById line for line; only the method name differs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McDomainUserSelectById2(
			[NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			return ds;
		}		

		/// <summary>
		/// Looks up a user by its text user id and domain, each sized 64 for the generated
		/// parameters. The result table is named McDomainUser, as in the id lookups.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McDomainUserSelectByUser(
			[NonCommandParameter] SqlConnection connection, [SqlParameterAttribute(64)] string userId, [SqlParameterAttribute(64)] string domain)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId, domain));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			return ds;
		}

		/// <summary>
		/// Creates a user row and returns its Guid. forwardList is a SqlString, so SqlString.Null
		/// can be passed when no forward list is set, unlike the sized string parameters.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McDomainUserInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid domainId, 
			[SqlParameterAttribute(64)] string userId,
			[SqlParameterAttribute(64)] string name,
			[SqlParameterAttribute(128)] string password, 
			int status,
			int forward,
			SqlString forwardList,
			long permitMboxSize, 
			int spamOption,
			int permitProtocol,
			long permitFboxSize)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				domainId, 
				userId, 
				name, 
				password,
				status,
				forward, 
				forwardList, 
				permitMboxSize, 
				spamOption,
				permitProtocol,
				permitFboxSize);

			// Without a transaction the command runs on its own. With one, the transaction must
			// belong to this same connection, or execution throws.
			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			// execute
			string id = cmd.ExecuteScalar().ToString();

			// The id comes from ExecuteScalar, which returns the first column of the first row the
			// procedure yields; that value is turned into text and parsed. The Guid constructor
			// accepts standard forms such as 32 hex digits with hyphens and throws FormatException
			// on anything else.
			return new Guid(id);
		}

		/// <summary>
		/// Full update without the IMAP, flag and daily-send values. forwardList is a plain string
		/// sized 255 here, while the longer overload takes a SqlString.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserUpdate(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			[SqlParameterAttribute(64)] string name,
			[SqlParameterAttribute(128)] string password, 
			int status,
			int forward,
			[SqlParameterAttribute(255)] string forwardList,
            bool useSignature, 
            SqlString textSignature, 
            SqlString htmlSignature,
			long permitMboxSize, 
			int spamOption,
			int permitProtocol,
			long permitFboxSize)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
				name, 
				password,
				status,
				forward, 
				forwardList, 
				useSignature, 
				textSignature, 
				htmlSignature, 
				permitMboxSize, 
				spamOption,
				permitProtocol,
				permitFboxSize);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute
			cmd.ExecuteNonQuery();
		}


		/// <summary>
		/// This overload also writes imapClient, etcFlag and permitSentDaily, appended after
		/// permitFboxSize in both the signature and the value list. Overload resolution picks it
		/// only when all three extra ints are supplied.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McDomainUserUpdate(
            [NonCommandParameter] SqlConnection connection,
            [NonCommandParameter] SqlTransaction tran,
            Guid id,
            [SqlParameterAttribute(64)] string name,
            [SqlParameterAttribute(128)] string password,
            int status,
            int forward,
            SqlString forwardList,
            bool useSignature,
            SqlString textSignature,
            SqlString htmlSignature,
            long permitMboxSize,
            int spamOption,
            int permitProtocol,
            long permitFboxSize,
            int imapClient,
            int etcFlag,
			int permitSentDaily)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection,
                null,
                id,
                name,
                password,
                status,
                forward,
                forwardList,
                useSignature,
                textSignature,
                htmlSignature,
                permitMboxSize,
                spamOption,
                permitProtocol,
                permitFboxSize,
                imapClient,
                etcFlag,
				permitSentDaily);

            if (tran != null)
            {
                cmd.Transaction = tran;
            }

            // execute
            cmd.ExecuteNonQuery();
        }

		/// <summary>
		/// Changes only the name and password. password is a SqlString, so SqlString.Null can be
		/// passed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserUpdateUser(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			[SqlParameterAttribute(64)] string name,
			SqlString password)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
				name, 
				password);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Writes only the forward setting and list; SqlString.Null is accepted for the list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserUpdateForward(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			int forward,
			SqlString forwardList)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
				forward, 
				forwardList);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Writes only the three signature values; either text can be SqlString.Null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserUpdateSignature(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
            bool useSignature, 
            SqlString textSignature, 
            SqlString htmlSignature)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
                useSignature, 
                textSignature, 
                htmlSignature);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Writes only the spam option, through the same generated-command pattern as the other
		/// partial updates.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserUpdateSpamOption(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
            int spamOption)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
                spamOption);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute
			cmd.ExecuteNonQuery();
		}

        /// <summary>
        /// Inline SQL whose parameters are matched by name, so the order of the Add calls doesn't
        /// matter. Returns the affected row count, which is 0 when no row has this du_id.
        /// </summary>
        public static int McDomainUserUpdateImapClient(SqlConnection connection, SqlTransaction tran, Guid id, int imapClient)
        {          
            SqlCommand cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_imapclient = @ImapClient WHERE du_id = @UserId", connection);
            cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@ImapClient", SqlDbType.Int);

            cmd.Parameters["@UserId"].Value = id;
            cmd.Parameters["@ImapClient"].Value = imapClient;

            if (tran != null)
            {
                cmd.Transaction = tran;
            }

            // execute
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same shape as the IMAP update, but it writes du_2ndUserId. The NVarChar parameter is
        /// added without a size, so its size is taken from the value.
        /// </summary>
        public static int McDomainUserUpdate2ndUserId(SqlConnection connection, SqlTransaction tran, Guid id, String mailId)
        {
            SqlCommand cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_2ndUserId = @MailId WHERE du_id = @UserId", connection);
            cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@MailId", SqlDbType.NVarChar);

            cmd.Parameters["@UserId"].Value = id;
            cmd.Parameters["@MailId"].Value = mailId;

            if (tran != null)
            {
                cmd.Transaction = tran;
            }

            // execute
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds or clears bits in du_permitProtocol in one statement, so the read and the write
        /// both happen inside the database without a separate fetch.
        /// </summary>
        public static int McDomainUserUpdatePermitProtocol(SqlConnection connection, SqlTransaction tran, Guid id, UserServiceFlag flagAdded, UserServiceFlag flagRemoved)
        {
            SqlCommand cmd;
            // flagAdded takes precedence: when it is non-zero, flagRemoved is ignored, so one call
            // cannot both add and remove bits. Example: a stored value of 5 with flagAdded 2 gives
            // 5 | 2 = 7.
            if (flagAdded != 0)
            {
                cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_permitProtocol = du_permitProtocol | @Permit WHERE du_id = @UserId", connection);
                cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
                cmd.Parameters.Add("@Permit", SqlDbType.Int);

                cmd.Parameters["@UserId"].Value = id;
                cmd.Parameters["@Permit"].Value = (int)flagAdded;
            }
            else
            {
                // Clears the bits given in flagRemoved: a stored 7 with flagRemoved 4 gives 7 & ~4
                // = 3. When both flags are zero, this branch runs with 0, leaves the value
                // unchanged and still returns the matched row count.
                cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_permitProtocol = du_permitProtocol & ~@Permit WHERE du_id = @UserId", connection);
                cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
                cmd.Parameters.Add("@Permit", SqlDbType.Int);

                cmd.Parameters["@UserId"].Value = id;
                cmd.Parameters["@Permit"].Value = (int)flagRemoved;
            }

            if (tran != null)
            {
                cmd.Transaction = tran;
            }

            // execute
            return cmd.ExecuteNonQuery();
        }

		/// <summary>
		/// Takes no transaction, so this delete can't be joined to a caller's transaction through
		/// this method.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserDelete(
			[NonCommandParameter] SqlConnection connection,Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

            // Raises the limit from ADO.NET's 30-second default to five minutes, so a long-running
            // delete can finish before the client stops waiting.
            cmd.CommandTimeout = 300;   // 300sec

			// execute

			cmd.ExecuteNonQuery();
		}

		// 사용자를 지우기 전 대기 상태로 변환
		public static void McDomainUserTobeDeleted(SqlConnection connection, Guid id)
		{
			// Marks a user for later deletion. It prefixes the user id with the 9-character text
			// '***DEL***', so McDomainUserExistAccount no longer matches the old id on du_userId,
			// and it adjusts du_status. Example: a status of 1 becomes (1 | 258) & ~1 = 258.
			string sql = 
				"UPDATE dbo.McDomainUser SET du_userId = '***DEL***' + du_userId, " +
				" du_status = (du_status | @StatusAdd) & ~@StatusDel " +
				"WHERE du_id = @UserId";
			
			SqlCommand cmd = new SqlCommand(sql, connection)
			{
				Parameters = {	
					{ "@UserId", SqlDbType.UniqueIdentifier }, 
					{ "@StatusAdd", SqlDbType.Int },
					{ "@StatusDel", SqlDbType.Int },
				},
			};

			// The @StatusAdd and @StatusDel values are swapped in
			// McDomainUserRecoverFromTobeDeleted; change both methods together.
			cmd.Parameters["@UserId"].Value = id;
			cmd.Parameters["@StatusAdd"].Value = 258;
			cmd.Parameters["@StatusDel"].Value = 1;
			
			cmd.ExecuteNonQuery();
		}

		// 대기 중인 사용자를 제자리로 복귀
		public static void McDomainUserRecoverFromTobeDeleted(SqlConnection connection, Guid id)
		{
			// Undoes the marking. SUBSTRING is 1-based, so starting at 10 drops the 9-character
			// prefix and keeps up to 64 characters. It doesn't check for the prefix; it removes
			// the first nine characters of whatever id is stored. Status 258 becomes (258 | 1) &
			// ~258 = 1. Bits in 258 that were already set before marking are also cleared: a
			// status of 3 goes to 258 and comes back as 1.
			string sql = 
				"UPDATE dbo.McDomainUser SET du_userId = SUBSTRING(du_userId, 10, 64), " +
				"du_status = (du_status | @StatusAdd) & ~@StatusDel " +
				"WHERE du_id = @UserId";

			SqlCommand cmd = new SqlCommand(sql, connection)
			{
				Parameters = {	
					{ "@UserId", SqlDbType.UniqueIdentifier }, 
					{ "@StatusAdd", SqlDbType.Int },
					{ "@StatusDel", SqlDbType.Int },
				},
			};

			cmd.Parameters["@UserId"].Value = id;
			cmd.Parameters["@StatusAdd"].Value = 1;
			cmd.Parameters["@StatusDel"].Value = 258;
			
			cmd.ExecuteNonQuery();
		}

		public static void McDomainUserGetFileboxUsage(SqlConnection connection, 
			Guid id, out long permitSize, out long usedSize)
		{
			SqlCommand cmd = new SqlCommand("exec dbo.McDomainUserGetFileboxUsage @Id", connection)
			{
				Parameters = {	
					{ "@Id", SqlDbType.UniqueIdentifier }, 
				},
			};

			cmd.Parameters["@Id"].Value = id;
			
			SqlDataAdapter sda = new SqlDataAdapter(cmd);

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			DataRow row = ds.Tables[0].Rows[0];

			permitSize = (long)row["du_permitFboxSize"];
			usedSize = (long)row["du_usedFboxSize"];
		}

		/// <summary>
		/// Mailbox counterpart of McDomainUserGetFileboxUsage. It reads du_permitMboxSize and
		/// du_usedMboxSize and has the same need for one row of non-null bigint values.
		/// </summary>
		public static void McDomainUserGetMailboxUsage(SqlConnection connection, 
			Guid id, out long permitSize, out long usedSize)
		{
			SqlCommand cmd = new SqlCommand("exec dbo.McDomainUserGetMailboxUsage @Id", connection)
			{
				Parameters = {	
					{ "@Id", SqlDbType.UniqueIdentifier }, 
				},
			};

			cmd.Parameters["@Id"].Value = id;
			
			SqlDataAdapter sda = new SqlDataAdapter(cmd);

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			DataRow row = ds.Tables[0].Rows[0];

			permitSize = (long)row["du_permitMboxSize"];
			usedSize = (long)row["du_usedMboxSize"];
		}

		/// <summary>
		/// Returns the affected row count, so callers can tell whether the user existed (0 when no
		/// du_id matched).
		/// </summary>
		public static int McDomainUserDisplayNameUpdate(
			SqlConnection connection, 
			SqlTransaction tran, 
			Guid id, 
			string displayName)
		{
			SqlCommand cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_name = @DisplayName " +
				"WHERE du_id = @UserId", connection);

			cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@DisplayName", SqlDbType.NVarChar);

			cmd.Parameters["@UserId"].Value = id;
			cmd.Parameters["@DisplayName"].Value = displayName;

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			// 실행
			return cmd.ExecuteNonQuery();    		
		}

		/// <summary>
		/// Sets or clears bits in du_etcflag. Example: a stored 6 with flag 1 and addFlag true
		/// gives 6 | 1 = 7; a stored 7 with flag 2 and addFlag false gives 7 &amp; ~2 = 5.
		/// </summary>
		public static void McDomainUserUpdateFlag(SqlConnection conn, SqlTransaction tran,
			Guid userId, int flag, Boolean addFlag)
		{
			// Parameterize SQL statement
			string sqlState = "";

			if (addFlag)
			{
                sqlState = "UPDATE dbo.McDomainUser SET du_etcflag=du_etcflag | @flag WHERE du_id=@userid";
            }
            else
            {
                sqlState = "UPDATE dbo.McDomainUser SET du_etcflag=du_etcflag & ~@flag WHERE du_id=@userid";
            }

			SqlCommand cmd = new SqlCommand(sqlState, conn)
			{
				Parameters = 
				{	
					{ "@flag", SqlDbType.Int },
					{ "@userid", SqlDbType.UniqueIdentifier },
				},
			};

			cmd.Parameters["@flag"].Value = flag;
			cmd.Parameters["@userid"].Value = userId;
			// tran is assigned even when it is null. A null value leaves the command outside any
			// transaction, the same result as the guarded assignment used elsewhere.
			cmd.Transaction = tran;

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Reports whether an account name is taken in a domain, matching either the primary or the
		/// secondary user id. The whole result set is filled only to count its rows; any count
		/// above zero means taken.
		/// </summary>
		public static bool McDomainUserExistAccount(SqlConnection connection, Guid dmId, string account)
		{
			// Parameterize SQL statement
			string sqlState = "SELECT du_id FROM dbo.McDomainUser " +
				"WHERE dm_id=@DomainId AND (du_userId=@Account OR du_2ndUserId=@Account)";

			SqlCommand cmd = new SqlCommand(sqlState, connection)
			{
				Parameters = 
				{	
					{ "@DomainId", SqlDbType.UniqueIdentifier },
					{ "@Account", SqlDbType.NVarChar },
				},
			};

			cmd.Parameters["@DomainId"].Value = dmId;
			cmd.Parameters["@Account"].Value = account;
			
			SqlDataAdapter sda = new SqlDataAdapter(cmd);

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUser");

			return ds.Tables[0].Rows.Count > 0;
		}

        /// <summary>
        /// Same check as McDomainUserExistAccount, but it compares only du_2ndUserId, so a name
        /// held as a primary user id is reported as free.
        /// </summary>
        public static bool McDomainUserExistAccount2(SqlConnection connection, Guid dmId, string account)
        {
            // Parameterize SQL statement
            string sqlState = "SELECT du_id FROM dbo.McDomainUser " +
                "WHERE dm_id=@DomainId AND du_2ndUserId=@Account";

            SqlCommand cmd = new SqlCommand(sqlState, connection)
            {
                Parameters = 
				{	
					{ "@DomainId", SqlDbType.UniqueIdentifier },
					{ "@Account", SqlDbType.NVarChar },
				},
            };

            cmd.Parameters["@DomainId"].Value = dmId;
            cmd.Parameters["@Account"].Value = account;

            SqlDataAdapter sda = new SqlDataAdapter(cmd);

            DataSet ds = new DataSet();

            sda.Fill(ds, "McDomainUser");

            return ds.Tables[0].Rows.Count > 0;
        }

		/// <summary>
		/// Writes du_desc for one user. Like McDomainUserUpdateFlag, it assigns the transaction
		/// without a null check.
		/// </summary>
		public static void McDomainUserUpdateDesc(
			SqlConnection conn, SqlTransaction tran, 
			Guid userId, string desc)
		{
			// Parameterize SQL statement
			string sqlState = "UPDATE dbo.McDomainUser SET du_desc=@desc WHERE du_id=@userid";

			SqlCommand cmd = new SqlCommand(sqlState, conn)
			{
				Parameters = 
				{	
					{ "@desc", SqlDbType.NVarChar },
					{ "@userid", SqlDbType.UniqueIdentifier },
				},
			};

			cmd.Parameters["@desc"].Value = desc;
			cmd.Parameters["@userid"].Value = userId;
			cmd.Transaction = tran;

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Obsolete makes the compiler warn at every call site. UsUpdateUserMailboxInfoEx takes the
		/// user's Guid instead of domain and user id text. Neither method takes a transaction.
		/// </summary>
		[Obsolete]
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void UsUpdateUserMailboxInfo(
			[NonCommandParameter] SqlConnection connection, 
			SqlString domain,
			SqlString userid)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, domain, userid);
    
			cmd.ExecuteNonQuery();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void UsUpdateUserMailboxInfoEx(
			[NonCommandParameter] SqlConnection connection, 
			Guid userid)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
			null, userid);
    
			cmd.ExecuteNonQuery();
		}

		#region USER INFO
		/// <summary>
		/// Same fill pattern as the user lookups, but the result table is named McDomainUserInfo.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McDomainUserInfoSelectById(
			[NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McDomainUserInfo");

			return ds;
		}

		/// <summary>
		/// Writes the profile fields in declared order, with the sizes (16, 32, 64, 255) carried by
		/// each parameter's attribute. pointer is passed by ref, so a value goes into the command
		/// and the updated one comes back out.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McDomainUserInfoUpdate(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			[SqlParameterAttribute(64)] string firstName,
			[SqlParameterAttribute(64)] string lastName,
			[SqlParameterAttribute(64)] string middleName,
			[SqlParameterAttribute(255)] string displayName,
			[SqlParameterAttribute(64)] string title,
			[SqlParameterAttribute(64)] string nickName,
			[SqlParameterAttribute(255)] string homeStreet,
			[SqlParameterAttribute(64)] string homeCity,
			[SqlParameterAttribute(32)] string homeZipcode,
			[SqlParameterAttribute(64)] string homeState,
			[SqlParameterAttribute(32)] string homeCountry,
			[SqlParameterAttribute(32)] string homePhone,
			[SqlParameterAttribute(32)] string homeFax,
			[SqlParameterAttribute(32)] string homeMobile,
			[SqlParameterAttribute(255)] string homeWebPage,       
			[SqlParameterAttribute(255)] string jobStreet,
			[SqlParameterAttribute(64)] string jobCity,
			[SqlParameterAttribute(32)] string jobZipcode,
			[SqlParameterAttribute(64)] string jobState,
			[SqlParameterAttribute(32)] string jobCountry,
			[SqlParameterAttribute(255)] string jobWebPage,
			[SqlParameterAttribute(32)] string jobPhone,
			[SqlParameterAttribute(32)] string jobFax,
			[SqlParameterAttribute(32)] string jobPager,
			[SqlParameterAttribute(64)] string jobCompany,
			[SqlParameterAttribute(64)] string jobTitle,
			[SqlParameterAttribute(64)] string jobDepartment,
			[SqlParameterAttribute(64)] string jobOffice,
			[SqlParameterAttribute(255)] string memo,
            [SqlParameterAttribute(16)] ref SqlBinary pointer)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
				firstName,
				lastName,
				middleName,
				displayName,
				title,
				nickName,
				homeStreet,
				homeCity,
				homeZipcode,
				homeState,
				homeCountry,
				homePhone,
				homeFax,
				homeMobile,
				homeWebPage,       
				jobStreet,
				jobCity,
				jobZipcode,
				jobState,
				jobCountry,
				jobWebPage,
				jobPhone,
				jobFax,
				jobPager,
				jobCompany,
				jobTitle,
				jobDepartment,
				jobOffice,
				memo,
				pointer);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
				
			// Output parameter values exist only after execution, so this read must follow
			// ExecuteNonQuery. The command must have a parameter named @Pointer, and its value
			// must be a SqlBinary, or the cast throws.
			pointer = (SqlBinary)cmd.Parameters["@Pointer"].Value;
		}

		/// <summary>
		/// Returns an open SqlDataReader that the caller owns and must close. Until it is closed,
		/// the connection can't run another command unless multiple active result sets are enabled.
		/// </summary>
		public static SqlDataReader McDomainUserInfoSelectPictureById(
			SqlConnection connection, Guid id)
		{
			SqlCommand cmd = new SqlCommand("SELECT du_picture FROM dbo.McDomainUserInfo " +
				"where du_id = @UserId", connection);

			cmd.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);

			cmd.Parameters["@UserId"].Value = id;
			
			return cmd.ExecuteReader();
		}

		#endregion

		#region EXTERNAL POP3

		/// <summary>
		/// Fills a DataSet with the result table named McExternalPop3, using the same
		/// generated-command pattern as the user lookups.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McExternalPop3SelectById(
			[NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McExternalPop3");

			return ds;
		}


		/// <summary>
		/// userId here is a Guid, unlike the text user id taken by McDomainUserSelectByUser.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McExternalPop3SelectByUser(
			[NonCommandParameter] SqlConnection connection, Guid userId)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McExternalPop3");

			return ds;
		}

		/// <summary>
		/// Unlike McDomainUserInsert, this insert returns nothing, so the caller can't get the new
		/// row's id from this method.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McExternalPop3Insert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid userId, 
			[SqlParameterAttribute(64)] string name,
			int use,
			[SqlParameterAttribute(64)] string server,
			int port,
			[SqlParameterAttribute(64)] string pop3Id,
			[SqlParameterAttribute(128)] string pop3Pwd,
			Guid mBoxId,
			int option)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				userId, 
				name, 
				use, 
				server, 
				port, 
				pop3Id, 
				pop3Pwd, 
				mBoxId,
				option);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Takes the row's own id first, where the insert takes the owning user's id; the remaining
		/// values keep the same order and sizes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McExternalPop3Update(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			[SqlParameterAttribute(64)] string name,
			int use,
			[SqlParameterAttribute(64)] string server,
			int port,
			[SqlParameterAttribute(64)] string pop3Id,
			[SqlParameterAttribute(128)] string pop3Pwd,
			Guid mBoxId,
			int option)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection,
				null, 
				id, 
				name, 
				use, 
				server, 
				port, 
				pop3Id, 
				pop3Pwd, 
				mBoxId, option);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// msgList is a SqlString, so SqlString.Null can be stored in place of a list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McExternalPop3UpdateMsgList(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, 
			SqlString msgList)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, 
				id, 
				msgList);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the affected row count, so callers can tell whether anything was removed (0 when
		/// no row matched).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static int McExternalPop3Delete(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			// execute

			return cmd.ExecuteNonQuery();
		}

		#endregion

		#region FILE GROUP

		/// <summary>
		/// GenerateCommand gets only the connection and null, so no values are bound to this
		/// command.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McFileGroupSelectAll(
			[NonCommandParameter] SqlConnection connection)
		{
			SqlDataAdapter sda = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));

			DataSet ds = new DataSet();

			sda.Fill(ds, "McFileGroup");

			return ds;
		}


		/// <summary>
		/// Carries the generator attributes but builds its own INSERT text and never calls
		/// SqlCommandGenerator.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileGroupInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			Guid id, int type, [SqlParameterAttribute(64)] string name, [SqlParameterAttribute(260)] string path, int weight)
		{
			// The INSERT has no column list, so the five values bind by the table's column order.
			// The table must have exactly these columns, in the order Id, Type, Name, Path,
			// Weight. The NVarChar parameters get no explicit size here, despite the 64 and 260 on
			// the signature.
			string sqlState = "INSERT INTO McFileGroup VALUES (@Id, @Type, @Name, @Path, @Weight)";

			SqlCommand cmd = new SqlCommand(sqlState, connection)
			{
				Parameters = {	
					{ "@Id", SqlDbType.UniqueIdentifier }, 
					{ "@Type", SqlDbType.Int }, 
					{ "@Name", SqlDbType.NVarChar }, 
					{ "@Path", SqlDbType.NVarChar }, 
					{ "@Weight", SqlDbType.Int },
				},
			};

			cmd.Parameters["@Id"].Value = id;
			cmd.Parameters["@Type"].Value = type;
			cmd.Parameters["@Name"].Value = name;
			cmd.Parameters["@Path"].Value = path;
			cmd.Parameters["@Weight"].Value = weight;

			if (tran != null) 
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#endregion
	}
}
