/*
 * Static data-access helpers for mailbox messages and related rows: read records, send groups and
 * their recipients, message content, import records, Message-ID mappings and organizations. Two
 * styles are mixed: methods marked SqlCommandMethod(CommandType.StoredProcedure) build their
 * command through SqlCommandGenerator.GenerateCommand from their own argument values, while the
 * rest run inline parameterized SQL built with SqlCommand. Every method works on a connection the
 * caller supplies and never opens or closes it, and where a transaction is taken it is attached
 * only when non-null. Output values come back through named parameters read after execution, and
 * query methods return a DataSet filled under a fixed table name. No state is kept between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace TORVINIA.MailCarrier.StgBase
{
	/// <summary>
	/// Mcsp 的摘要说明。
	/// </summary>
	public partial class Mcsp
	{
		#region McMailboxMsg 操作方法

		/// <summary>
		/// 更新邮件信息
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgUpdate(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid msgId,
			[SqlParameter(64)]string fromName, [SqlParameter(128)]string fromAddr,
			[SqlParameter(128)]string sentTo,
			int priority, int attachNum, int newMsg,
			DateTime rsTime, int size, [SqlParameter(255)]string subject, int msgFlag,
			int action, DateTime actionTime, [SqlParameter(255)]SqlString actionDesc,
			SqlString searchText, SqlString searchTo, SqlString searchCc, SqlString etcConfig,
			out int rowAffected)
		{
			// The out parameter must be assigned before it can be passed as an argument; 0 is only
			// a placeholder for the @RowAffected slot and is replaced after execution.
			rowAffected = 0;

			// Arguments follow the method's own parameter order after the connection and
			// transaction; when a parameter is added, removed or reordered in the signature, this
			// argument list has to change in step. The transaction slot is passed as null and set
			// separately below.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null,
				msgId, fromName, fromAddr, sentTo, priority, attachNum, newMsg,
				rsTime, size, subject, msgFlag, action, actionTime, actionDesc,
				searchText, searchTo, searchCc, etcConfig, rowAffected);

			// ADO.NET refuses to run a command on a connection with a pending local transaction
			// unless the command carries that transaction, so a caller inside a transaction must
			// pass it here; with null the command runs on its own.
			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
			// The count is read from the @RowAffected parameter only after ExecuteNonQuery, since
			// output values are not filled in until the command has run.
			rowAffected = (int)cmd.Parameters["@RowAffected"].Value;
		}

		/// <summary>
		/// 删除邮件
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgDelete(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id)
		{
			// Takes only the message id; the transaction, when given, is attached before execution
			// like the other procedure calls.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, id);
			if(tran != null)
			{
				cmd.Transaction = tran;
			}
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 删除邮件
		/// </summary>
		public static void McMailboxMsgDeleteEx(
			SqlConnection connection, Guid id)
		{
			// Unlike McMailboxMsgDelete this deletes the row directly with inline SQL and takes no
			// transaction, so it can only be used on a connection with no pending local
			// transaction. An id that matches nothing deletes zero rows without error.
			string sql = "DELETE dbo.McMailboxMsg WHERE mm_id=@Id";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);

			cmd.Parameters["@Id"].Value = id;

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 复制邮件到另一文件夹
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McMailboxMsgCopy(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid srcMsgId, Guid destFolderId)
		{
			// The source message id comes before the destination folder id, matching the signature
			// order.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, srcMsgId, destFolderId);
			if(tran != null)
			{
				cmd.Transaction = tran;
			}
			// ExecuteScalar returns the first column of the first row of the procedure's result,
			// which is taken as the id of the new copy.
			Object o = cmd.ExecuteScalar();
			// The scalar is turned into text and parsed, so the value must print as a Guid string
			// (a uniqueidentifier column does); a non-Guid string makes the constructor throw
			// FormatException.
			return new Guid(o.ToString());
		}

		/// <summary>
		/// Moves a message into the given folder; message id first, folder id second.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgMove(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id, Guid folderId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, id, folderId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Same body and the same two ids in the same order as McMailboxMsgMove; any difference
		/// between the two lies in the command each one runs.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgMoveWithoutUpdateCount(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id, Guid folderId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, id, folderId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 修改邮件的行为信息
		/// </summary>
		public static void McMailboxMsgUpdateActionInfo(
			SqlConnection connection, Guid msgId,
			int flag, DateTime time)
		{
			// The bitwise OR only ever adds bits to mm_action and never clears one: with mm_action
			// 1 and flag 4 the result is 5, and calling again with 4 leaves it at 5. mm_actionTime
			// is overwritten on every call.
			string sql = "UPDATE dbo.McMailboxMsg SET mm_action=mm_action | @Flag, mm_actionTime=@Time WHERE mm_id=@MsgId";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@Flag", SqlDbType.Int);
			cmd.Parameters.Add("@Time", SqlDbType.DateTime);
			cmd.Parameters.Add("@MsgId", SqlDbType.UniqueIdentifier);

			cmd.Parameters["@Flag"].Value = flag;
			cmd.Parameters["@Time"].Value = time;
			cmd.Parameters["@MsgId"].Value = msgId;

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// This procedure call has no transaction parameter, so it must not be used on a connection
		/// that has a pending local transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgUpdateMsgFlag(
			[NonCommandParameter]SqlConnection connection,
			Guid msgId, int flag)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId, flag);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 邮件已读标志
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgUpdateNewMsgRead(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid msgId)
		{
			// Takes only the message id, while McMailboxMsgUpdateNewMsg below also passes the
			// value to store.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 邮件已读标志
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgUpdateNewMsg(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid msgId, int newMsg)
		{
			// The newMsg value is passed straight through to the procedure with no range check
			// here.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId, newMsg);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 下一封未读邮件
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectNext(
			[NonCommandParameter]SqlConnection connection,
			Guid msgId)
		{
			// SqlDataAdapter.Fill opens a closed connection for the fill and closes it again, so
			// this and the other Fill-based readers also work on a closed connection, unlike the
			// ExecuteNonQuery methods.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, msgId);
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			// The first result set lands in a table named McMailboxMsg; if the procedure returns
			// more result sets, Fill names them McMailboxMsg1, McMailboxMsg2 and so on.
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPrev(
			[NonCommandParameter]SqlConnection connection,
			Guid msgId)
		{
			// Same shape as McMailboxMsgSelectNext, with the result also under the McMailboxMsg
			// table name.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, msgId);
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		///  修改邮件大小
		/// </summary>
		public static void McMailboxMsgUpdateMsgSize(
			SqlConnection connection,
			Guid msgId, int msgSize)
		{
			// Three statements run in this order: the message size, then the size of its folder,
			// then the size of its mailbox; each total is computed from the level below, so
			// reordering would store stale sums. With no transaction each statement commits on its
			// own.
			string sqlMsg = "UPDATE dbo.McMailboxMsg SET mm_size=@Size WHERE mm_id=@MsgId";
			SqlCommand cmdMsg = new SqlCommand(sqlMsg, connection);
			cmdMsg.Parameters.Add("@Size", SqlDbType.Int);
			cmdMsg.Parameters.Add("@MsgId", SqlDbType.UniqueIdentifier);
			cmdMsg.Parameters["@Size"].Value = msgSize;
			cmdMsg.Parameters["@MsgId"].Value = msgId;
			cmdMsg.ExecuteNonQuery();

			//修改文件夹大小
			string sqlFolder = "UPDATE dbo.McMailboxFolder SET md_usedSize=(SELECT ISNULL(SUM(CAST(m.mm_size AS bigint)), 0) FROM dbo.McMailboxMsg m WHERE f.md_id=m.md_id) FROM dbo.McMailboxFolder f, dbo.McMailboxMsg m WHERE f.md_id=m.md_id AND m.mm_id=@MsgId";
			SqlCommand cmdFolder = new SqlCommand(sqlFolder, connection);
			cmdFolder.Parameters.Add("@MsgId", SqlDbType.UniqueIdentifier);
			cmdFolder.Parameters["@MsgId"].Value = msgId;
			cmdFolder.ExecuteNonQuery();

			//修改邮箱大小
			string sqlUpdateMailboxUsedSize =
				"UPDATE dbo.McRsMailbox SET mb_usedSize=ISNULL((SELECT SUM(f.md_usedSize)" +
				" FROM  dbo.McMailboxFolder f" +
				" WHERE r.mb_id=f.mb_id), 0)" +
				" FROM dbo.McRsMailBox r, dbo.McMailboxFolder f, dbo.McMailboxMsg m" +
				" WHERE r.mb_id=f.mb_id AND f.md_id=m.md_id AND m.mm_id=@MsgId";
			SqlCommand cmdMailboxUsedSize = new SqlCommand(sqlUpdateMailboxUsedSize, connection);
			cmdMailboxUsedSize.Parameters.Add("@MsgId", SqlDbType.UniqueIdentifier);
			cmdMailboxUsedSize.Parameters["@MsgId"].Value = msgId;
			cmdMailboxUsedSize.ExecuteNonQuery();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgGetAccessFlag(
			[NonCommandParameter]SqlConnection connection,
			Guid msgId, Guid userId,
			out int accessFlag, out int owned)
		{
			// Both outs get placeholder values so they can be passed in for the @AccessFlag and
			// @Owned output slots.
			accessFlag = 0;
			owned = 0;

			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId, userId, accessFlag, owned);
			cmd.ExecuteNonQuery();

			// The output values are passed through McspUtil.IsNull with a default of 0 before
			// being returned.
			accessFlag = McspUtil.IsNull(cmd.Parameters["@AccessFlag"].Value, 0);
			owned = McspUtil.IsNull(cmd.Parameters["@Owned"].Value, 0);
		}

		/// <summary>
		/// 更新邮件主题
		/// </summary>
		public static void McMailboxMsgUpdateSubject(
			SqlConnection connection, Guid msgId, string subject)
		{
			// @Subject is declared with no size, so SqlClient takes the size from the value
			// assigned below. A null subject is passed as is and not turned into DBNull here.
			string sql = "UPDATE dbo.McMailboxMsg SET mm_subject=@Subject WHERE mm_id=@MsgId";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@Subject", SqlDbType.NVarChar);
			cmd.Parameters.Add("@MsgId", SqlDbType.UniqueIdentifier);

			cmd.Parameters["@Subject"].Value = subject;
			cmd.Parameters["@MsgId"].Value = msgId;
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 按消息的会话列表查找相关消息
		/// </summary>
		public static DataSet McMailboxMsgSelectByReference(
			SqlConnection connection, Guid duId, string[] refs)
		{
			// Builds one placeholder per reference, so refs must not be null. For refs
			// {"a","b","c"} strRef becomes "@Ref0,@Ref1,@Ref2"; only these names go into the SQL
			// text, and the values are bound as parameters below.
			string strRef = "";
			for(int i = 0; i < refs.Length; i++)
			{
				if(strRef.Length > 0)
				{
					strRef += ",";
				}
				strRef += "@Ref" + i;
			}

			// With no references the list becomes NULL, giving msg_id IN (NULL), which is never
			// true, so the query returns an empty McMailboxMsg table instead of failing on an
			// empty IN list.
			if(strRef.Length == 0)
			{
				strRef = "NULL";
			}

			// The SQL text has no other braces, so {0} is its only format item. Messages are
			// matched through McMessageId2Mid rows for the given du_id and returned newest first
			// by mm_rsTime.
			string sql = string.Format(
				"SELECT mm_id, mm_subject, mm_rsTime, mm_fromName, mm_fromAddr, mm_sentTo, " +
				"mm_priority, mm_attachNum, mm_new, mm_size " +
				"FROM McMailboxMsg WHERE mm_id IN" +
				"(SELECT mm_id FROM McMessageId2Mid WHERE du_id=@DuId AND msg_id in ({0}))" +
				" ORDER BY mm_rsTime DESC", strRef);

			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@DuId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@DuId"].Value = duId;
			// Parameter names must match the placeholders built above, index for index;
			// AddWithValue infers the type from each string value.
			for(int i = 0; i < refs.Length; i++)
			{
				cmd.Parameters.AddWithValue("@Ref" + i, refs[i]);
			}

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");

			return ds;
		}

		/// <summary>
		/// 按消息的会话关系查找相关消息
		/// </summary>
		public static DataSet McMailboxMsgSelectByInReplyToGroup(
			SqlConnection connection, Guid duId, string[] refs)
		{
			// Builds the same placeholder list as McMailboxMsgSelectByReference, with the same
			// NULL fallback for an empty array.
			string strRef = "";
			for(int i = 0; i < refs.Length; i++)
			{
				if(strRef.Length > 0)
				{
					strRef += ",";
				}
				strRef += "@Ref" + i;
			}

			if(strRef.Length == 0)
			{
				strRef = "NULL";
			}

			// The inner query finds the grp_id values of the mapping rows that match this du_id
			// and the references; the outer query then returns every message whose mapping row has
			// one of those grp_id values, with no du_id filter at that level.
			string sql = string.Format(
				"SELECT mm_id, mm_subject, mm_rsTime, mm_fromName, mm_fromAddr, mm_sentTo, " +
				"mm_priority, mm_attachNum, mm_new, mm_size " +
				"FROM McMailboxMsg WHERE mm_id IN " +
				"(SELECT mm_id FROM McMessageId2Mid WHERE grp_id IN " +
				"(SELECT grp_id FROM McMessageId2Mid WHERE du_id=@DuId AND msg_id IN ({0})))" +
				" ORDER BY mm_rsTime DESC", strRef);

			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@DuId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@DuId"].Value = duId;
			// Each value is bound under the name its position gave it in the placeholder list.
			for(int i = 0; i < refs.Length; i++)
			{
				cmd.Parameters.AddWithValue("@Ref" + i, refs[i]);
			}

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");

			return ds;
		}

		#endregion

		#region McMailboxMsgRead 操作

		/// <summary>
		/// Returns the read records of one message in a table named McMailboxMsgRead.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgReadSelectByMsgId(
			[NonCommandParameter]SqlConnection connection,
			Guid msgId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsgRead");
			return ds;
		}

		/// <summary>
		/// mrId is the id of the new read record and msgId the message it belongs to; the
		/// SqlParameter attributes fix the string sizes at 64 for both address and name.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgReadInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid msgId, Guid mrId, [SqlParameter(64)]string toAddr, [SqlParameter(64)]string toName)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId, mrId, toAddr, toName);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Takes only the read record id; what gets updated is decided by the command it runs.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgReadUpdate(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mrId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, mrId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#endregion

		#region McMailboxRrGroup 发送组 操作方法

		/// <summary>
		/// 发送组
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrGroupInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid duId, Guid mrgId, [SqlParameter(255)]string subject,
			[SqlParameter(128)]string toAddr, [SqlParameter(64)]string toName, int toCount)
		{
			// mrgId is the id of the new send group and duId its owner; toCount is stored as
			// given, with no check against any recipient rows.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, duId, mrgId, subject, toAddr, toName, toCount);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 发送组
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrGroupInsert2(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid duId, Guid mrgId, [SqlParameter(255)]string subject,
			[SqlParameter(128)]string toAddr, [SqlParameter(64)]string toName, int toCount,
			int flag, DateTime reserveDate)
		{
			// Same as McMailboxRrGroupInsert with flag and reserveDate added at the end of the
			// argument list.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, duId, mrgId, subject, toAddr, toName, toCount, flag, reserveDate);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the user's send groups in a table named McMailboxRrGroup.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxRrGroupSelectByUserId(
			[NonCommandParameter]SqlConnection connection,
			Guid userId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, userId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxRrGroup");
			return ds;
		}

		/// <summary>
		/// page and pageSize are passed through unchecked; paging is done by the procedure, not
		/// here.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxRrGroupSelectPage(
			[NonCommandParameter]SqlConnection connection,
			Guid userId, int page, int pageSize)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, userId, page, pageSize);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxRrGroup");
			return ds;
		}

		#endregion

		#region McMailboxRr 发送项 操作方法

		/// <summary>
		/// Returns the recipient rows of one send group in a table named McMailboxRr.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxRrSelectByRrGroup(
			[NonCommandParameter]SqlConnection connection,
			Guid mrgId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, mrgId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxRr");
			return ds;
		}

		/// <summary>
		/// Looks up one recipient row by its own id; an unknown id gives an empty McMailboxRr
		/// table.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxRrSelectById(
			[NonCommandParameter]SqlConnection connection,
			Guid mrrId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, mrrId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxRr");
			return ds;
		}

		/// <summary>
		/// mrgId names the group the recipient joins and mrrId is the id of the new recipient row.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mrgId, Guid mrrId, [SqlParameter(128)]string toAddr, [SqlParameter(64)]string toName)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, mrgId, mrrId, toAddr, toName);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Takes only the recipient id; any status change comes from the command it runs.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrUpdate(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mrrId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, mrrId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes one recipient by id, inside the caller's transaction when one is given.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrDelete(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mrrId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, mrrId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// errText is limited to 200 characters by its SqlParameter attribute; status and error
		/// code are passed through as given.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxRrUpdateStatus(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mrrId, int sendStatus, int errCode, [SqlParameter(200)]string errText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, mrrId, sendStatus, errCode, errText);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#endregion

		/// <summary>
		/// 发送组
		/// </summary>
		public static DataSet McMailboxRrGroupSelect(SqlConnection connection, Guid mrgId)
		{
			// SELECT * returns whatever columns the table currently has, so readers of this
			// DataSet depend on the table's definition.
			string sql = "SELECT * FROM dbo.McMailboxRrGroup WHERE mrg_id=@MrgId";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@MrgId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@MrgId"].Value = mrgId;

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxRrGroup");

			return ds;
		}

		/// <summary>
		/// 发送组 删除
		/// </summary>
		public static void McMailboxRrGroupDelete(SqlConnection connection, SqlTransaction tran,
			Guid mrgId)
		{
			// This statement touches only McMailboxRrGroup rows.
			string sql = "DELETE FROM dbo.McMailboxRrGroup WHERE mrg_id=@MrgId";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@MrgId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@MrgId"].Value = mrgId;

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 发送组 删除 按用户
		/// </summary>
		public static void McMailboxRrGroupDeleteByUser(SqlConnection connection, SqlTransaction tran,
			Guid duId)
		{
			// Removes every send group owned by the given du_id; an owner with none deletes zero
			// rows without error.
			string sql = "DELETE FROM dbo.McMailboxRrGroup WHERE du_id=@DuId";
			SqlCommand cmd = new SqlCommand(sql, connection);
			cmd.Parameters.Add("@DuId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@DuId"].Value = duId;

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#region mmscan MML50C重构 McMsgData & McMsgDeleted 操作方法

		/// <summary>
		/// 邮件内容 新建
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMsgDataInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id, [SqlParameter(16)]out System.Data.SqlTypes.SqlBinary pointer)
		{
			// The out value has to be set before it is passed in as the @Pointer output slot;
			// SqlBinary.Null serves as the placeholder. Its attribute fixes the size at 16 bytes.
			pointer = System.Data.SqlTypes.SqlBinary.Null;

			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, id, pointer);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();

			// The output is read back from @Pointer only after ExecuteNonQuery has run.
			pointer = (System.Data.SqlTypes.SqlBinary)cmd.Parameters["@Pointer"].Value;
		}

		/// <summary>
		/// 邮件内容 读
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static SqlDataReader McMsgDataSelectById(
			[NonCommandParameter]SqlConnection connection,
			Guid id)
		{
			// The reader is returned open and the caller owns it: it must be closed before another
			// command runs on the connection unless multiple active result sets are enabled.
			// SequentialAccess means columns must be read in order and large values can be
			// streamed with GetBytes.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, id);
			return cmd.ExecuteReader(CommandBehavior.SequentialAccess);
		}

		#endregion

		#region McMailboxImport 操作

		/// <summary>
		/// 导入到邮箱文件夹记录
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxImportInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			[SqlParameter(128)]string mailAddr, Guid folderId,
			[SqlParameter(64)]string folderName, Guid importFile, int flag)
		{
			// Records an import into a mailbox folder; the string sizes come from the SqlParameter
			// attributes, 128 for the address and 64 for the folder name.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, mailAddr, folderId, folderName, importFile, flag);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#endregion

		#region Map 操作

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMessageId2MidInsert(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			[SqlParameter(200)]string msgId, Guid mmId)
		{
			// Adds a mapping from a Message-ID string of up to 200 characters to a mailbox message
			// id, without the du_id that the SelectByReference queries filter on.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, msgId, mmId);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMessageId2MidInsert2(
			[NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid duId, [SqlParameter(200)]string msgId, Guid mmId, [SqlParameter(200)]string inReplyTo)
		{
			// Unlike McMessageId2MidInsert this also stores duId and inReplyTo, so the rows it
			// writes can match the du_id filter in McMailboxMsgSelectByReference and
			// McMailboxMsgSelectByInReplyToGroup.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection,	null, duId, msgId, mmId, inReplyTo);

			if(tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		#endregion

		#region McRsOrganization 操作

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsOrganizationSelectByOwner(
			[NonCommandParameter]SqlConnection connection,
			Guid ownerId)
		{
			// Returns the organizations for an owner id in a table named McRsOrganization.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, ownerId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McRsOrganization");

			return ds;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsOrganizationSelectByUser(
			[NonCommandParameter]SqlConnection connection,
			Guid userId)
		{
			// Same shape as McRsOrganizationSelectByOwner but keyed by a user id.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(
				connection, null, userId);

			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McRsOrganization");

			return ds;
		}
		#endregion
	}
}
