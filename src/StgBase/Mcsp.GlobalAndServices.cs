/*
 * Static data-access calls on the partial Mcsp class that read and write rows for global settings,
 * file groups, holidays, IMAP and POP3 settings and logs, licenses, login info, mailing lists,
 * MIME maps and address books. Most methods pass their connection and arguments to
 * SqlCommandGenerator.GenerateCommand, then either execute the returned command or fill a DataSet
 * from it through a SqlDataAdapter. The rest build a SqlCommand from inline SQL text themselves.
 * No state is kept between calls: each method uses the caller's SqlConnection, and four of them
 * also take an optional SqlTransaction. Results come back as a DataSet, a bool, an int, an open
 * SqlDataReader, or out parameters read from the command after it runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace TORVINIA.MailCarrier.StgBase
{
	/// <summary>
	/// MailCarrier Stored Procedure 호출 클래스
	/// </summary>
	public partial class Mcsp
	{
		/// <summary>
		/// [McFileGroupUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileGroupUpdate([NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter]SqlTransaction tran, Guid id, int type, 
			[SqlParameter(64)]string name, [SqlParameter(260)]string path, int weight)
		{
			// Runs an inline UPDATE rather than going through SqlCommandGenerator, so the SQL
			// text, the parameter names and the Add calls below must all stay in step with each
			// other.
			SqlCommand com = new SqlCommand(
				"UPDATE McFileGroup Set fg_type=@Type, fg_name=@Name, fg_path=@Path, fg_weight=@Weight WHERE fg_id=@Id",
				connection);
			// Each parameter is added without a size, so SqlClient takes the NVarChar lengths from
			// the actual string values at execution time.
			com.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
			com.Parameters.Add("@Type", SqlDbType.Int);
			com.Parameters.Add("@Name", SqlDbType.NVarChar);
			com.Parameters.Add("@Path", SqlDbType.NVarChar);
			com.Parameters.Add("@Weight", SqlDbType.Int);

			com.Parameters["@Id"].Value = id;
			com.Parameters["@Type"].Value = type;
			// A null name or path is set as a plain null rather than DBNull.Value, and SqlClient
			// treats that as a parameter with no value and fails at execution. Callers therefore
			// need to pass non-null strings here.
			com.Parameters["@Name"].Value = name;
			com.Parameters["@Path"].Value = path;
			com.Parameters["@Weight"].Value = weight;

			// While a local transaction is pending on the connection, SqlClient requires every
			// command on it to carry that transaction. So callers inside a transaction must pass
			// it, and callers outside one pass null.
			if (tran != null)
			{
				com.Transaction = tran;
			}

			// ExecuteNonQuery needs the connection to be open already. An id that matches no row
			// updates nothing and raises no error.
			com.ExecuteNonQuery();
		}

		public static void McFileGroupDelete(SqlConnection connection, Guid id)
		{
			// Deletes every McFileGroup row whose fg_id equals id. A missing id is not an error.
			SqlCommand com = new SqlCommand(
				"DELETE FROM McFileGroup WHERE fg_id=@Id",
				connection);
			com.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);

			com.Parameters["@Id"].Value = id;

			// This command never has its Transaction set, so it fails if the connection has a
			// pending local transaction. Use it only outside one.
			com.ExecuteNonQuery();
		}


		/// <summary>
		/// [McFileDeletedSelectAll]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McFileDeletedSelectAll([NonCommandParameter] SqlConnection connection)
		{
			// Builds the command from this method's own arguments, here only the connection, and
			// lets the adapter run it. Fill opens a closed connection and closes it again
			// afterwards, but it leaves an already open connection open.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null));
			DataSet ds = new DataSet();
			// The first result set becomes table "McFileDeleted". Any further result sets would be
			// added as "McFileDeleted1", "McFileDeleted2" and so on.
			da.Fill(ds,"McFileDeleted");
			return ds;
		}

		/// <summary>
		/// [McFileDeletedDelete]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileDeletedDelete([NonCommandParameter] SqlConnection connection, Guid fileGroupId, Guid fileId)
		{
			// The two ids are passed to the generator in the same order as they are declared in
			// the signature. Reordering either list changes which value goes to which parameter.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, fileGroupId, fileId);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McGlobalSelectAll]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McGlobalSelectAll([NonCommandParameter] SqlConnection connection)
		{
			// Follows the same select pattern, filling a table named "McGlobal". An open
			// connection is not required because Fill opens it.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null));
			DataSet ds = new DataSet();
			da.Fill(ds,"McGlobal");
			return ds;
		}

		/// <summary>
		/// [McGlobalKeepDayUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalKeepDayUpdate([NonCommandParameter]SqlConnection connection, 
			int keepSmtpRLogDay, int keepSmtpSLogDay, int keepPop3LogDay, int keepWebLogDay,
			int keepEventLogDay, int keepSendFailMailDay,int keepTrashboxDay)
		{
			// The seven keep-day values go to the generator in exactly the declared order. Unlike
			// the Fill-based selects, ExecuteNonQuery needs the connection to be open.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, keepSmtpRLogDay, keepSmtpSLogDay, keepPop3LogDay, keepWebLogDay,
				keepEventLogDay, keepSendFailMailDay,keepTrashboxDay);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McGlobalBlockDomainUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalBlockDomainUpdate([NonCommandParameter]SqlConnection connection, 
			string blockOutDomains)
		{
			// Passes the single domain string through unchanged. Whatever format the list uses is
			// left to the caller and the server.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, blockOutDomains);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McGlobalAvUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalAvUpdate([NonCommandParameter]SqlConnection connection, 
			int useAv)
		{
			// Sends the integer as given. No range check happens on this side.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, useAv);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McGlobalSpamoutUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalSpamoutUpdate([NonCommandParameter]SqlConnection connection, 
			int keepSoMailDay, double hamLimit, double spamLimit, bool updateSoPattern)
		{
			// Passes the four values, two of them doubles and one a bool, in declaration order.
			// Nothing on this side checks that hamLimit is below spamLimit.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, keepSoMailDay, hamLimit, spamLimit, updateSoPattern);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McGlobalConfigGetValue]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalConfigGetValue([NonCommandParameter]SqlConnection connection, 
			[SqlParameter(40)]string attrName, [SqlParameter(260)]out string attrValue)
		{
			// An out parameter must be definitely assigned before it can be passed as an argument.
			// So it is set to "" first; this placeholder is what the generator receives.
			attrValue = "";
			
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, 
				null, attrName, attrValue);
			cmd.ExecuteNonQuery();
			// The output value exists only after execution and is read back by the parameter name
			// "@AttrValue". It is then passed to McspUtil.IsNull along with "" as the second
			// argument.
			attrValue = McspUtil.IsNull(cmd.Parameters["@AttrValue"].Value, "");
		}

		/// <summary>
		/// [McGlobalConfigUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McGlobalConfigUpdate([NonCommandParameter]SqlConnection connection, 
			[SqlParameter(40)]string attrName, [SqlParameter(260)]string attrValue)
		{
			// Uses the same name/value pair as McGlobalConfigGetValue but writes it. The value is
			// sent as given.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, attrName, attrValue);
			com.ExecuteNonQuery();
			return;
		}


		/// <summary>
		/// [McGlobalConfig2GetValue]
		/// </summary>
		public static void McGlobalConfig2GetValue([NonCommandParameter]SqlConnection connection, 
			string attrName, out string attrValue)
		{
			// Assigned before any database work, so the out parameter has a value even if the
			// query below throws.
			attrValue = "";

			// Reads McGlobalConfig2 directly with inline SQL instead of through the generator. The
			// name goes in as a parameter, not as text.
			SqlCommand com = new SqlCommand(
				"SELECT gc_attrvalue FROM dbo.McGlobalConfig2 WHERE gc_attrname=@AttrName",
				connection);
			com.Parameters.Add("@AttrName", SqlDbType.NVarChar);
			com.Parameters["@AttrName"].Value = attrName;

			SqlDataAdapter da = new SqlDataAdapter(com);
			DataSet ds = new DataSet();

			// Fill opens the connection if it is closed. Table 0 is the only result set this query
			// can produce.
			da.Fill(ds,"McGlobalConfig2");

			// No matching row leaves attrValue as "". If several rows share the name, only the
			// first one returned is used, and since there is no ORDER BY, which one that is
			// depends on the server.
			if(ds.Tables[0].Rows.Count > 0)
			{
				// A NULL gc_attrvalue arrives as DBNull, and the direct (string) cast throws
				// InvalidCastException for it. Only non-NULL strings pass here.
				attrValue = (string)ds.Tables[0].Rows[0][0];
			}
			else
			{
				attrValue = "";
			}
		}

		/// <summary>
		/// [McGlobalConfig2Update]
		/// </summary>
		public static void McGlobalConfig2Update([NonCommandParameter]SqlConnection connection, 
			string attrName, string attrValue)
		{
			// Acts as an upsert. If any row has the name, every such row gets the new value;
			// otherwise one row is inserted. For example, a first call with a new name inserts,
			// and a second call with the same name updates.
			SqlCommand com = new SqlCommand(
				"IF EXISTS (SELECT * FROM dbo.McGlobalConfig2 WHERE gc_attrname=@AttrName) UPDATE dbo.McGlobalConfig2 SET gc_attrvalue=@AttrValue WHERE gc_attrname=@AttrName ELSE INSERT INTO dbo.McGlobalConfig2 (gc_attrname, gc_attrvalue) VALUES (@AttrName, @AttrValue)",
				connection);
			com.Parameters.Add("@AttrName", SqlDbType.NVarChar);
			com.Parameters["@AttrName"].Value = attrName;
			// The value is typed as NText, the large-text type, rather than NVarChar. So values of
			// any length are sent, while the name uses an inferred NVarChar length.
			com.Parameters.Add("@AttrValue", SqlDbType.NText);
			com.Parameters["@AttrValue"].Value = attrValue;

			// Needs an open connection and cannot join a transaction, because no Transaction is
			// set on this command.
			com.ExecuteNonQuery();
			
		}



		/// <summary>
		/// [McHolidaySelectByCulture]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McHolidaySelectByCulture([NonCommandParameter] SqlConnection connection, 
			Guid domainId, [SqlParameter(2)]  string culture)
		{
			// Selects by domain and culture, passed in that order, and fills table "McHoliday".
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, domainId, culture));
			DataSet ds = new DataSet();
			da.Fill(ds,"McHoliday");
			return ds;
		}

		/// <summary>
		/// [McHolidayInsert]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McHolidayInsert([NonCommandParameter] SqlConnection connection, 
			Guid domainId, int hType, int year, int month, int day, 
			[SqlParameter(64)]  string name, int lunar, int dayoff,
			[SqlParameter(2)] string culture)
		{
			// Nine values go to the generator in declaration order, with domainId first and
			// culture last. Year, month and day are sent as separate integers without any
			// validation here.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, domainId, hType, year, month, day, name, lunar, dayoff,
				culture);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McHolidayDelete]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McHolidayDelete([NonCommandParameter] SqlConnection connection, 
			Guid holidayId)
		{
			// Removes by holidayId only. An unknown id does nothing.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, holidayId);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapSelectAll] 모든 IMAP 설정을 가져온다.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McImapSelectAll([NonCommandParameter]SqlConnection connection)
		{
			// Fills table "McImap" with the full result. Fill handles opening and closing a closed
			// connection.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null));
			DataSet ds = new DataSet();
			da.Fill(ds, "McImap");
			return ds;
		}

		/// <summary>
		/// [McImapSelectById] 주어진 ID의 IMAP 설정을 가져온다.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McImapSelectById([NonCommandParameter]SqlConnection connection, Guid id)
		{
			// Uses the same table name as McImapSelectAll, so both results are read the same way.
			// An unknown id gives an empty table, not an exception.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, id));
			DataSet ds = new DataSet();
			da.Fill(ds, "McImap");
			return ds;
		}


		/// <summary>
		/// [McImapUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McImapUpdate([NonCommandParameter]SqlConnection connection, 
			Guid id, [SqlParameter(15)]string ip, int port, int reqFlag, 
			int listenType, string listenAllowIps, string listenDenyIps, int authType, 
			int etcFlag, int useLock, int locktime, int lockFail, int intranet, 
			string intranetIps, int sslPort, string certName)
		{	
			// Sends all sixteen settings at once in declaration order. The four narrower updates
			// below each send only a subset along with the id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, ip, port, reqFlag, listenType, listenAllowIps, listenDenyIps,
				authType, etcFlag, useLock, locktime, lockFail, intranet,
				intranetIps, sslPort, certName).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapUpdateEx]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McImapUpdateEx([NonCommandParameter]SqlConnection connection, 
			Guid id, [SqlParameter(15)]string ip, int port, int reqFlag, 
			int listenType, string listenAllowIps, string listenDenyIps, int authType, 
			int etcFlag)
		{	
			// Sends the first nine values of McImapUpdate, from id through etcFlag. The lock,
			// intranet and SSL values are left to the other calls.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, ip, port, reqFlag, listenType, listenAllowIps, listenDenyIps,
				authType, etcFlag).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapUpdate2]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McImapUpdate2([NonCommandParameter]SqlConnection connection, 
			Guid id, int reqFlag, int useLock, int locktime, int lockFail)
		{
			// Sends only the request flag and the three lock values for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, reqFlag, useLock, locktime, lockFail).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapUpdate3]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McImapUpdate3([NonCommandParameter]SqlConnection connection, 
			Guid id, int intranet, string intranetIps)
		{
			// Sends only the intranet flag and its address list for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, intranet, intranetIps).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapUpdate4]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McImapUpdate4([NonCommandParameter]SqlConnection connection, 
			Guid id, int sslPort, string certName)
		{
			// Sends only the SSL port and certificate name for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, sslPort, certName).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McImapLogSelectPage]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McImapLogSelectPage([NonCommandParameter]SqlConnection connection, 
			int page, int pageSize, [SqlParameter(255)]string subQuery)
		{
			// Passes page, pageSize and the filter text in that order. How pages are numbered is
			// decided by the server side, not here.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, page, pageSize, subQuery));
			DataSet ds = new DataSet();
			da.Fill(ds, "McImapLog");
			return ds;
		}

		/// <summary>
		/// McImapLogSelectAll
		/// </summary>
		public static SqlDataReader McImapLogSelectAll(SqlConnection connection, string subQuery)
		{
			// The caller's subQuery is appended as the full WHERE condition with no parameters. An
			// empty string leaves "WHERE " with nothing after it, and the server rejects that.
			SqlCommand com = new SqlCommand(
				"SELECT * FROM dbo.McImapLog WHERE " + subQuery, connection);

			// Unlike the Fill-based methods, ExecuteReader needs an already open connection.
			SqlDataReader rd = com.ExecuteReader();

			// The reader is returned still open and keeps the connection busy until the caller
			// closes it. Closing the reader does not close the connection, because no
			// CloseConnection behavior is requested.
			return rd;
		}

		/// <summary>
		/// McImapSetReqFlag
		/// </summary>
		public static void McImapSetReqFlag(SqlConnection connection)
		{
			// With no WHERE clause, this sets im_reqflag to 1 on every McImap row.
			SqlCommand com = new SqlCommand(
				"UPDATE dbo.McImap SET im_reqflag=1", connection);

			com.ExecuteNonQuery();
		}

		/// <summary>
		/// McDomainUserCount
		/// </summary>
		public static int McDomainUserCount(SqlConnection connection)
		{
			// Counts users whose du_status has the 2 bit clear. For example, status 5 gives 5 & 2
			// = 0 and is counted, while status 3 gives 3 & 2 = 2 and is skipped.
			SqlCommand com = new SqlCommand(
				"SELECT count=COUNT(*) FROM dbo.McDomainUser WHERE (du_status & 2) = 0",
				connection);
			SqlDataAdapter da = new SqlDataAdapter(com);

			DataSet ds = new DataSet();
			da.Fill(ds, "McDomainUser");
			// COUNT(*) always returns exactly one row, even when the table is empty, so Rows[0]
			// exists. It returns an int, so the unboxing cast to int matches.
			return (int)ds.Tables[0].Rows[0]["count"];
		}


		/// <summary>
		/// [McLicenseSelectAll]
		/// </summary>
		public static DataSet McLicenseSelectAll(SqlConnection connection)
		{
			// Inline SELECT of every license row into table "McLicense", with Fill managing a
			// closed connection.
			SqlCommand com = new SqlCommand(
				"SELECT * FROM dbo.McLicense",
				connection);
			SqlDataAdapter da = new SqlDataAdapter(com);
			DataSet ds = new DataSet();
			da.Fill(ds, "McLicense");
			return ds;
		}

		/// <summary>
		/// [McLicenseInsert]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McLicenseInsert([NonCommandParameter]SqlConnection connection, 
			[NonCommandParameter] SqlTransaction transaction, 
			[SqlParameter(21)]string licKey, [SqlParameter(64)]string licType, 
			int licCount, DateTime licDate)
		{
			// The four license values go in declaration order. The transaction is a
			// NonCommandParameter, so it is not passed to the generator and is attached
			// afterwards.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, null, 
				licKey, licType, licCount, licDate);
			// Attaching the transaction is required when one is pending on the connection;
			// otherwise SqlClient refuses to execute the command.
			if(transaction != null)
				com.Transaction = transaction;
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McLicenseDelete]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McLicenseDelete([NonCommandParameter]SqlConnection connection, 
			[NonCommandParameter] SqlTransaction transaction, 
			int licId)
		{
			// Only the integer licId is sent. The optional transaction is handled the same way as
			// in McLicenseInsert.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, null, 
				licId);
			if(transaction != null)
				com.Transaction = transaction;
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McLoginInfoSelect]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McLoginInfoSelect([NonCommandParameter]SqlConnection connection)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null));
			DataSet ds = new DataSet();
			da.Fill(ds,"McLoginInfo");
			return ds;
		}

		/// <summary>
		/// [McLoginInfoUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McLoginInfoUpdate([NonCommandParameter]SqlConnection connection, 
			[NonCommandParameter]SqlTransaction tran, Guid duId, 
			[SqlParameter(40)] SqlString smtpIp, 
			[SqlParameter(40)] SqlString pop3Ip, 
			[SqlParameter(40)] SqlString imapIp, 
			[SqlParameter(40)] SqlString webIp)
		{
			// The addresses are SqlString values, so a caller can pass SqlString.Null to send a
			// database NULL for any one of them.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, 
				null, duId, smtpIp, pop3Ip, imapIp, webIp);
			// The optional transaction is attached here after the command is built, because
			// GenerateCommand is given only null in that position.
			if(tran != null)
				com.Transaction = tran;
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McMailingListSelectAll]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailingListSelectAll([NonCommandParameter]SqlConnection connection, Guid domainId)
		{
			// Selects the lists for one domainId and fills table "McMailingList".
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, domainId));
			DataSet ds = new DataSet();
			da.Fill(ds,"McMailingList");
			return ds;
		}

		/// <summary>
		/// Returns the mailing list with the given id in table "McMailingList". An unknown id gives
		/// an empty table.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailingListSelectById([NonCommandParameter]SqlConnection connection, Guid id)
		{
			// Only the id goes to the generator. Fill opens and closes a closed connection around
			// the call.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, id));
			DataSet ds = new DataSet();
			da.Fill(ds,"McMailingList");
			return ds;
		}


		/// <summary>
		/// [McMailingListInsert]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailingListInsert([NonCommandParameter]SqlConnection connection, 
			Guid domainId, [SqlParameter(64)]string mailId, [SqlParameter(64)]string name,
			 string list)
		{
			// Sends domainId, mailId, name and list in declaration order. The list string is
			// passed through without changes.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, null, 
				domainId, mailId, name, list);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McMailingListUpdate]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailingListUpdate([NonCommandParameter]SqlConnection connection, 
			Guid id, [SqlParameter(64)]string name,
			string list, int flag)
		{
			// Updates by id with name, list and flag. The domain and mail id are not part of this
			// call.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, null, 
				id, name, list, flag);
			com.ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McMailingListDelete]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailingListDelete([NonCommandParameter]SqlConnection connection, 
			Guid id)
		{
			// Deletes by id only. No transaction can be attached to this command.
			SqlCommand com = SqlCommandGenerator.GenerateCommand(connection, null, 
				id);
			com.ExecuteNonQuery();
			return;
		}


		/// <summary>
		/// [McMailingListExistAccount]
		/// </summary>
		public static bool McMailingListExistAccount(SqlConnection connection, 
			Guid dmId, string account)
		{
			// Inline lookup of list ids whose domain and mail id both match. Both values are bound
			// as parameters.
			SqlCommand com = new SqlCommand(
				"SELECT ml_id FROM dbo.McMailingList WHERE dm_id=@DomainId AND ml_mailId=@Account",
				connection);
			com.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);
			com.Parameters["@DomainId"].Value = dmId;
			com.Parameters.Add("@Account", SqlDbType.NVarChar);
			com.Parameters["@Account"].Value = account;

			SqlDataAdapter da = new SqlDataAdapter(com);
			DataSet ds = new DataSet();
			da.Fill(ds,"McMailingList");

			// Returns true when at least one row matched and false when none did. The rows
			// themselves are not used.
			return ds.Tables[0].Rows.Count > 0;

		}

		/// <summary>
		/// [McMimeMapSelectByExt] 확장자로 MIME-Type을 조회한다.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMimeMapSelectByExt([NonCommandParameter]SqlConnection connection, 
			[SqlParameter(16)]string ext, 
			[SqlParameter(128)]out string mimeType)
		{
			// The out parameter must be assigned before it can be passed, so "" serves as the
			// placeholder sent to the generator.
			mimeType = "";

			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection,
				null, ext, mimeType);			
			cmd.ExecuteNonQuery();
			// After execution, the output parameter "@MimeType" is passed to McspUtil.IsNull with
			// "application/octet-stream", the generic binary type, as the second argument.
			mimeType = McspUtil.IsNull(cmd.Parameters["@MimeType"].Value, "application/octet-stream");
		}

		/// <summary>
		/// [McMimeMapSelectByType] MIME-Type으로 확장자를 조회한다.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMimeMapSelectByType([NonCommandParameter]SqlConnection connection, 
			[SqlParameter(128)]string mimeType,
			[SqlParameter(16)]out string ext)
		{
			// Sets the placeholder for the same reason as in McMimeMapSelectByExt, since the out
			// value is passed before it is read back.
			ext = "";	
			
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection,
				null, mimeType, ext);
			cmd.ExecuteNonQuery();
			// Reads "@Ext" after execution and passes it to McspUtil.IsNull with "" as the second
			// argument.
			ext = McspUtil.IsNull(cmd.Parameters["@Ext"].Value, "");
		}

		/// <summary>
		/// [McPop3SelectAll]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McPop3SelectAll([NonCommandParameter]SqlConnection connection)
		{
			// Fills table "McPop3" with every POP3 settings row.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null));
			DataSet ds = new DataSet();
			da.Fill(ds, "McPop3");
			return ds;
		}

		/// <summary>
		/// [McPop3SelectById]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McPop3SelectById([NonCommandParameter]SqlConnection connection, Guid id)
		{
			// Uses the same table name as McPop3SelectAll. An unknown id gives an empty table.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, id));
			DataSet ds = new DataSet();
			da.Fill(ds, "McPop3");
			return ds;
		}



		/// <summary>
		/// [McPop3Update]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McPop3Update([NonCommandParameter]SqlConnection connection, 
			Guid id, [SqlParameter(15)]string ip, int port, int reqFlag, 
			int listenType, string listenAllowIps, string listenDenyIps, 
			int authType, int etcFlag)
		{
			// Sends nine values in declaration order, matching McImapUpdateEx. The POP3 lock,
			// intranet and SSL values go through Update2 to Update4.
			SqlCommandGenerator.GenerateCommand(connection,null,
				id, ip, port, reqFlag, listenType, listenAllowIps, listenDenyIps,
				authType, etcFlag).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McPop3Update2]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McPop3Update2([NonCommandParameter]SqlConnection connection, 
			Guid id, int reqFlag, int useLock, int locktime, int lockFail)
		{
			// Sends only the request flag and the lock settings for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, reqFlag, useLock, locktime, lockFail).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McPop3Update3]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McPop3Update3([NonCommandParameter]SqlConnection connection, 
			Guid id, int intranet, string intranetIps)
		{
			// Sends only the intranet flag and its address list for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, intranet, intranetIps).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McPop3Update4]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McPop3Update4([NonCommandParameter]SqlConnection connection, 
			Guid id, int sslPort, string certName)
		{
			// Sends only the SSL port and certificate name for the given id.
			SqlCommandGenerator.GenerateCommand(connection, 
				null, id, sslPort, certName).ExecuteNonQuery();
			return;
		}

		/// <summary>
		/// [McPop3LogSelectPage]
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McPop3LogSelectPage([NonCommandParameter]SqlConnection connection, 
			int page, int pageSize, [SqlParameter(255)]string subQuery)
		{
			// Passes page, pageSize and the filter text in order and fills table "McPop3Log".
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection,
				null, page, pageSize, subQuery));
			DataSet ds = new DataSet();
			da.Fill(ds, "McPop3Log");
			return ds;
		}

		/// <summary>
		/// McPop3LogSelectAll
		/// </summary>
		public static SqlDataReader McPop3LogSelectAll(SqlConnection connection, string subQuery)
		{
			// The WHERE condition is built the same way as in McImapLogSelectAll: the caller's
			// text is appended as is, and it must not be empty.
			SqlCommand com = new SqlCommand(
				"SELECT * FROM dbo.McPop3Log WHERE " + subQuery, connection);

			// Needs an open connection. The caller must close the returned reader before running
			// another command on this connection, unless multiple active result sets are enabled.
			SqlDataReader rd = com.ExecuteReader();

			return rd;
		}

		/// <summary>
		/// McPop3SetReqFlag
		/// </summary>
		public static void McPop3SetReqFlag(SqlConnection connection)
		{
			// Has no WHERE clause, so it sets p3_reqflag to 1 on every McPop3 row.
			SqlCommand com = new SqlCommand(
				"UPDATE dbo.McPop3 SET p3_reqflag=1", connection);

			com.ExecuteNonQuery();
		}


		/// <summary>
		/// [McRsAddressBookSelectByOwner] 주어진 사용자의 주소록을 조회한다.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsAddressBookSelectByOwner([NonCommandParameter]SqlConnection connection, 
			Guid ownerId)
		{
			// Selects address-book rows for one ownerId and fills table "McRsAddressBook".
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, 
				null, ownerId));
			DataSet ds = new DataSet();
			da.Fill(ds, "McRsAddressBook");
			return ds;
		}
    }
}
