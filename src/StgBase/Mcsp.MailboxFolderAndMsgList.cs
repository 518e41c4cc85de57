/*
 * Data-access methods for mailboxes, folders and messages in SQL Server, written as static members
 * of a partial class. Most methods pass their non-connection arguments, in declaration order, to
 * SqlCommandGenerator.GenerateCommand. They then either fill a DataSet under a fixed table name,
 * or run ExecuteNonQuery and read output parameters back by name, or take a scalar. The rest build
 * their own text commands, either parameterised or, in McMailboxMsgSearchEx, with caller strings
 * formatted into the SQL. The caller owns the connection: McspGetMailboxUsedSize is the only
 * method that opens or closes it, so the ExecuteNonQuery and ExecuteScalar methods need it already
 * open, while SqlDataAdapter.Fill opens a closed connection and restores its state by itself.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Runtime.CompilerServices;

namespace TORVINIA.MailCarrier.StgBase
{
	public partial class Mcsp
	{
		#region Stored Procedures
		#region McMailboxMsg
		/// <summary>
		/// Opens the connection only if it is not already open, and closes it only in that case. A
		/// connection the caller opened stays open for the caller's later work, even when the
		/// procedure throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McspGetMailboxUsedSize([NonCommandParameter]SqlConnection connection, Guid ownerId, out long usedSize)
		{
			// An out parameter must be assigned before it can be passed on as an argument, so the
			// zero seed is required. It is then overwritten by the "@UsedSize" output, whose value
			// is cast straight to long.
			usedSize = 0;
			bool opened = false;
			try
			{
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
					opened = true;
				}
				SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
					ownerId, usedSize);
				command.ExecuteNonQuery();
				usedSize = (long)command.Parameters["@UsedSize"].Value;
			}
			finally
			{
				if (opened)
					connection.Close();
			}
		}

		/// <summary>
		/// Plain parameterised UPDATE that does not go through the generator. The connection must
		/// already be open, and a mailbox id that matches no row changes nothing and raises no
		/// error.
		/// </summary>
		public static void McRsMailboxUpdateOrder(SqlConnection connection, Guid id, int order)
		{
			const string cmdText = "UPDATE dbo.McRsMailbox " +
				"SET mb_order=@order " +
				"WHERE mb_id=@id";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@order", SqlDbType.Int);
			cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@order"].Value = order;
			cmd.Parameters["@id"].Value = id;
			cmd.ExecuteNonQuery();
		}
		#endregion

		#region McMailboxFolder
		/// <summary>
		/// Returns the procedure's rows in a table named "McMailboxFolder", and the folder lookups
		/// below use the same name. Fill opens the connection if it is closed, so this works on
		/// either state.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
			[SqlCommandMethod(CommandType.StoredProcedure)]
			public static DataSet McMailboxFolderSelectByMbId([NonCommandParameter]SqlConnection connection, Guid mbId)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, mbId);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxFolder");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxFolderSelectById([NonCommandParameter]SqlConnection connection, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxFolder");
			return ds;
		}

		/// <summary>
		/// mboxName is declared with a size of 64 through SqlParameter, so the generated string
		/// parameter carries that length.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxFolderSelectRoot([NonCommandParameter]SqlConnection connection,
			Guid ownerId, [SqlParameter(64)] string mboxName)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				ownerId, mboxName);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxFolder");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
			public static DataSet McMailboxFolderSelectNewMsg([NonCommandParameter]SqlConnection connection,
			Guid userId)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				userId);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxFolder");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxFolderGetOwner([NonCommandParameter]SqlConnection connection, 
			Guid folderId, out Guid ownerId)
		{
			ownerId = Guid.Empty;
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId, ownerId);
			command.ExecuteNonQuery();
			ownerId = McspUtil.IsNull(command.Parameters["@OwnerId"].Value, Guid.Empty);
		}

		/// <summary>
		/// Returns the scalar of the first column of the first row as the new folder id. Going
		/// through ToString and new Guid accepts either a uniqueidentifier or its text form, and
		/// text that is not a GUID makes the Guid constructor throw FormatException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
			[SqlCommandMethod(CommandType.StoredProcedure)]
			public static Guid McMailboxFolderInsert([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid mbId, [SqlParameter(64)] string name, Guid parentId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, 
				mbId, name, parentId);
			// SqlCommand throws InvalidOperationException if its connection has a pending local
			// transaction and the command's Transaction is unset. Attaching tran lets the insert
			// run inside the caller's transaction, and a null tran runs it on its own.
			if (tran != null)
			{
				cmd.Transaction = tran;
			}
			return new Guid(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// name and parentId are SqlString and SqlGuid, so a caller can pass SqlString.Null or
		/// SqlGuid.Null rather than a value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxFolderUpdate([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id, [SqlParameter(64)] SqlString name, SqlGuid parentId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, 
				id, name, parentId);
			if (tran != null)
			{
				cmd.Transaction = tran;
			}
			cmd.ExecuteNonQuery();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
			[SqlCommandMethod(CommandType.StoredProcedure)]
			public static void McMailboxFolderDelete([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				cmd.Transaction = tran;
			}
			// 300 seconds, ten times the 30-second SqlCommand default, because this procedure is
			// given far longer than ordinary calls. The same limit applies to deleting all of a
			// folder's messages.
			cmd.CommandTimeout = 300;
			cmd.ExecuteNonQuery();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
			public static void McMailboxFolderDeleteAllMsg([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				cmd.Transaction = tran;
			}
			cmd.CommandTimeout = 300;
			cmd.ExecuteNonQuery();		
		}

		/// <summary>
		/// category is passed to the procedure as a plain int alongside the user id, and the rows
		/// come back under the folder table name.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxFolderSelectSummary([NonCommandParameter]SqlConnection connection, Guid userId, int category)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				userId, category);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxFolder");
			return ds;
		}

		/// <summary>
		/// Sets or clears bits in md_flag without touching the others. Example: with md_flag 5
		/// (binary 101), append with flagValue 2 gives 5 | 2 = 7, while clearing with flagValue 4
		/// gives 5 &amp; ~4 = 1. Several bits can be changed at once by OR-ing them into flagValue.
		/// </summary>
		public static void McMailboxFolderUpdateFlag(SqlConnection connection, Guid folderId, bool append, int flagValue)
		{
			string cmdText;
			if (append)
			{
				cmdText = "UPDATE dbo.McMailboxFolder " +
					"SET md_flag=md_flag | @Flag " +
					"WHERE md_id=@FolderId";
			}
			else
			{
				cmdText = "UPDATE dbo.McMailboxFolder " +
					"SET md_flag=md_flag & ~@Flag " +
					"WHERE md_id=@FolderId";
			}
			// Only the SQL text depends on append; both branches bind the same two parameters.
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@Flag", SqlDbType.Int);
			cmd.Parameters.Add("@FolderId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@Flag"].Value = flagValue;
			cmd.Parameters["@FolderId"].Value = folderId;
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Same shape as McRsMailboxUpdateOrder, but it writes md_order on one folder row. The
		/// connection must be open.
		/// </summary>
		public static void McMailboxFolderUpdateOrder(SqlConnection connection, Guid folderId, int order)
		{
			const string cmdText = "UPDATE dbo.McMailboxFolder " +
				"SET md_order=@order " +
				"WHERE md_id=@folderId";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@order", SqlDbType.Int);
			cmd.Parameters.Add("@folderId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@order"].Value = order;
			cmd.Parameters["@folderId"].Value = folderId;
			cmd.ExecuteNonQuery();
		}

		public static DataSet McMailboxFolderSelectMsgCount(SqlConnection connection, Guid duId,
			string folderIds)
		{
			string folderInStatment = "";
			ArrayList folderValues = new ArrayList();
			if (folderIds != "")
			{
				string[] arFolder = folderIds.Split('|');
				foreach (string folder in arFolder)
				{
					if (folder != "")
					{
						if (folderInStatment.Length > 0)
						{
							folderInStatment += ",";
						}
						folderInStatment += "@Folder" + folderValues.Count;
						folderValues.Add(folder);
					}
				}
			}
			const string cmdBase =
				"SELECT f.md_id, f.md_name, f.md_newMsgNum, f.md_msgNum " +
				"FROM McRsMailBox r " +
				"JOIN McMailboxFolder f " +
				" ON r.mb_id = f.mb_id " +
				"WHERE r.mb_owner_id=@DuId";
			string cmdText;
			// When no non-empty entry was found, for example "" or "||", the IN clause is left out
			// and every folder in the owner's mailboxes is returned.
			if (folderInStatment == "")
			{
				cmdText = cmdBase;
			}
			else
			{
				cmdText = string.Format("{0} AND f.md_id IN({1})", cmdBase, folderInStatment);
			}
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@DuId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@DuId"].Value = duId;
			for (int i = 0; i < folderValues.Count; i++)
			{
				// Each entry is bound as NVarChar and compared with f.md_id, so SQL Server
				// converts the text. An entry that is not GUID text makes the query fail rather
				// than match nothing.
				cmd.Parameters.Add("@Folder" + i, SqlDbType.NVarChar).Value = folderValues[i];
			}
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			// The folder rows are stored under the table name "McMailboxMsg", not
			// "McMailboxFolder", so callers must read that name.
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}
		#endregion

		#region McMailboxMsg
		/// <summary>
		/// Paged message list for one folder. orderBy (size 100) and subQuery (size 700) are passed
		/// to the procedure as parameters, and the 90-second timeout allows for slower paging
		/// queries.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPage([NonCommandParameter]SqlConnection connection,
			Guid folderId, int page, int pageSize, [SqlParameter(100)] string orderBy,
			[SqlParameter(700)] SqlString subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId, page, pageSize, orderBy, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Differs from the plain page call by storePN and a subQuery size of 2000. What storePN
		/// does is left to the procedure.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPageEx([NonCommandParameter]SqlConnection connection,
			Guid folderId, int storePN, int page, int pageSize, [SqlParameter(100)] string orderBy,
			[SqlParameter(2000)] SqlString subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId, storePN, page, pageSize, orderBy, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Takes the same arguments as McMailboxMsgSelectPageEx but calls a procedure of its own
		/// name.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPageExWithSubFolder([NonCommandParameter]SqlConnection connection,
			Guid folderId, int storePN, int page, int pageSize, [SqlParameter(100)] string orderBy,
			[SqlParameter(2000)] SqlString subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId, storePN, page, pageSize, orderBy, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Pages by owner instead of by folder, with subQuery sized 700.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPageExByOwner([NonCommandParameter]SqlConnection connection,
			Guid ownerId, int storePN, int page, int pageSize, [SqlParameter(100)] string orderBy,
			[SqlParameter(700)] SqlString subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				ownerId, storePN, page, pageSize, orderBy, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Signature and handling match McMailboxMsgSelectPageExByOwner; only the procedure called
		/// differs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectPageExByOwner2([NonCommandParameter]SqlConnection connection,
			Guid ownerId, int storePN, int page, int pageSize, [SqlParameter(100)] string orderBy,			
			[SqlParameter(700)] SqlString subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				ownerId, storePN, page, pageSize, orderBy, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgGetPrevNextByOwner([NonCommandParameter]SqlConnection connection,
			Guid ownerId, Guid msgId, out Guid prevMsgId, out Guid nextMsgId)
		{
			// Both outs are seeded so they can be passed to the generator. Each is then read from
			// its named output parameter through McspUtil.IsNull, with Guid.Empty as the fallback
			// argument.
			prevMsgId = nextMsgId = Guid.Empty;
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				ownerId, msgId, prevMsgId, nextMsgId);
			command.ExecuteNonQuery();
			prevMsgId = McspUtil.IsNull(command.Parameters["@PrevMsgId"].Value, Guid.Empty);
			nextMsgId = McspUtil.IsNull(command.Parameters["@NextMsgId"].Value, Guid.Empty);
		}

		/// <summary>
		/// Rows come back highest pn_no first, because of ORDER BY pn_no DESC. Fill handles a
		/// closed connection.
		/// </summary>
		public static DataSet McMailboxMsgPNSelect(SqlConnection connection, Guid ownerId)
		{
			const string cmdText = "SELECT pn_no, pn_mm_id FROM dbo.McMailboxMsgPN " +
				"WHERE pn_owner_id=@OwnerId " +
				"ORDER BY pn_no DESC";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@OwnerId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@OwnerId"].Value = ownerId;
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsgPN");
			return ds;
		}

		/// <summary>
		/// Removes the rows that match both the owner and the message. If none match, nothing
		/// changes and no error is raised. The connection must be open.
		/// </summary>
		public static void McMailboxMsgPNDeleteMsg(SqlConnection connection,
			Guid ownerId, Guid msgId)
		{
			const string cmdText = "DELETE FROM dbo.McMailboxMsgPN " +
				"WHERE pn_owner_id=@OwnerId AND pn_mm_id=@MmId";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@OwnerId", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@MmId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@OwnerId"].Value = ownerId;
			cmd.Parameters["@MmId"].Value = msgId;
			cmd.ExecuteNonQuery();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelect4Today([NonCommandParameter]SqlConnection connection,
			Guid folderId)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectByFolderId([NonCommandParameter]SqlConnection connection,
			Guid folderId)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Overload of the folder lookup that attaches a caller's transaction when one is given, so
		/// the read can run on a connection that has a pending transaction.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
			public static DataSet McMailboxMsgSelectByFolderId([NonCommandParameter]SqlConnection connection,
			[NonCommandParameter]SqlTransaction tran, Guid folderId)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				folderId);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectById([NonCommandParameter]SqlConnection connection, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Despite its attributes, this builds its own text command rather than calling the
		/// generator, and returns only the action, time, new, size, receive-time, group-code and
		/// flag columns of one message.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectById2([NonCommandParameter]SqlConnection connection, Guid id)
		{
			const string cmdText = "SELECT mm_action, mm_actionTime, mm_new, " +
				"mm_size, mm_rsTime, mm_groupcode, mm_msgFlag FROM dbo.McMailboxMsg WHERE mm_id=@Id";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@Id"].Value = id;
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// A wider variant of McMailboxMsgSelectById2 that adds the sender, recipients, subject,
		/// priority and attachment count to the same columns.
		/// </summary>
		public static DataSet McMailboxMsgSelectById3([NonCommandParameter]SqlConnection connection, Guid id)
		{
			const string cmdText = "SELECT mm_fromName, mm_fromAddr, mm_sentTo, mm_subject, mm_priority, " +
				"mm_attachNum, mm_action, mm_actionTime, mm_new, " +
				"mm_size, mm_rsTime, mm_groupcode, mm_msgFlag " +
				" FROM dbo.McMailboxMsg WHERE mm_id=@Id";
			SqlCommand cmd = new SqlCommand(cmdText, connection);
			cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@Id"].Value = id;
			SqlDataAdapter adapter = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McMailboxMsgSelectEtcConfig([NonCommandParameter]SqlConnection connection,
			Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgGetFileGroup([NonCommandParameter]SqlConnection connection,
			Guid id, out Guid fgId, out int action, out DateTime actionTime)
		{
			fgId = Guid.Empty;
			action = 0;
			actionTime = DateTime.Today;
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				id, fgId, action, actionTime);
			command.ExecuteNonQuery();
			fgId = McspUtil.IsNull(command.Parameters["@fgId"].Value, Guid.Empty);
			action = McspUtil.IsNull(command.Parameters["@action"].Value, 0);
			actionTime = McspUtil.IsNull(command.Parameters["@actionTime"].Value, DateTime.Today);
		}

		/// <summary>
		/// Same pattern as McMailboxFolderGetOwner, but keyed by message id.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McMailboxMsgGetOwner([NonCommandParameter]SqlConnection connection, Guid id, out Guid ownerId)
		{
			ownerId = Guid.Empty;
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				id, ownerId);
			command.ExecuteNonQuery();
			ownerId = McspUtil.IsNull(command.Parameters["@OwnerId"].Value, Guid.Empty);
		}

		/// <summary>
		/// Marked Obsolete, which makes the compiler warn every caller. folderIdList and subQuery
		/// go to the procedure as sized parameters (500 and 2000).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		[System.Obsolete("This method will be deprecated. Use McMailboxMsgSearchEx")]
		public static DataSet McMailboxMsgSearch([NonCommandParameter]SqlConnection connection,
			Guid ownerId, [SqlParameter(500)] string folderIdList, int searchCount, [SqlParameter(2000)] string subQuery)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, 
				ownerId, folderIdList, searchCount, subQuery);
			command.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Builds the query text with string.Format instead of parameters. searchCount fills TOP,
		/// folderIdList goes inside IN(...) as written, and subQuery follows "AND" as a raw
		/// predicate. All three must therefore be valid SQL fragments, and an empty subQuery leaves
		/// "AND" with nothing after it.
		/// </summary>
		public static DataSet McMailboxMsgSearchEx(SqlConnection connection, Guid ownerId, 
			string folderIdList, int searchCount, string subQuery)
		{
			string cmdText;
			// With a folder list, the search covers exactly those folders. Example: searchCount 50
			// and folderIdList "'id1','id2'" produce "SELECT TOP 50 ... WHERE a.md_id IN
			// ('id1','id2') AND ...".
			if (folderIdList != "")
			{
				cmdText = string.Format("SELECT TOP {0} " +
					"fg_id, mm_id, mm_fromName, mm_fromAddr, mm_sentTo, mm_priority, mm_attachNum, " +
					"mm_new, mm_rsTime, mm_size, mm_subject, mm_msgFlag, mm_action, mm_actionTime, md_name, " +
					"mb_name, md_id=a.md_id, mm_summary " +
					"FROM dbo.McMailboxMsg a " +
					"JOIN dbo.McMailboxFolder b " +
					"ON a.md_id=b.md_id " +
					"JOIN dbo.McRsMailbox c " +
					"ON b.mb_id=c.mb_id " +
					"WHERE a.md_id IN ({1}) " +
					"AND {2}" +
					" ORDER BY mm_rsTime DESC", searchCount, folderIdList, subQuery);
			}
			else
			{
				// Without a folder list, the search covers every mailbox of the owner except one
				// named 'mcTrash'. The Guid is formatted inside quotes so SQL Server compares it
				// as text.
				cmdText = string.Format("SELECT TOP {0} " +
					"fg_id, mm_id, mm_fromName, mm_fromAddr, mm_sentTo, mm_priority, mm_attachNum, " +
					"mm_new, mm_rsTime, mm_size, mm_subject, mm_msgFlag, mm_action, mm_actionTime, md_name, " +
					"mb_name, md_id=a.md_id, mm_summary " +
					"FROM dbo.McMailboxMsg a " +
					"JOIN dbo.McMailboxFolder b " +
					"ON a.md_id=b.md_id " +
					"JOIN dbo.McRsMailbox c " +
					"ON b.mb_id=c.mb_id " +
					"WHERE mb_owner_id='{1}' AND c.mb_name <> 'mcTrash' " +
					"AND {2}" +
					" ORDER BY mm_rsTime DESC", searchCount, ownerId, subQuery);
			}
			SqlCommand adoCommand = new SqlCommand(cmdText, connection);
			// The 90-second limit matches the paged and search procedure calls, since the
			// free-form predicate can make this query slow.
			adoCommand.CommandTimeout = 90;
			SqlDataAdapter adapter = new SqlDataAdapter(adoCommand);
			DataSet ds = new DataSet();
			adapter.Fill(ds, "McMailboxMsg");
			return ds;
		}

		/// <summary>
		/// Writes one message row from twenty-one values, passed in the same order as the method's
		/// parameters. The SqlString arguments (actionDesc, search texts, etcConfig) can be
		/// SqlString.Null, and the sized string parameters carry lengths of 64, 128 or 255.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
			public static void McMailboxMsgInsert([NonCommandParameter]SqlConnection connection, [NonCommandParameter]SqlTransaction tran,
			Guid fileGroupId, Guid msgId, Guid folderId, [SqlParameter(64)] string fromName, [SqlParameter(128)] string fromAddr,
			[SqlParameter(128)] string sentTo, int priority, int attachNum, int newMsg,
			DateTime rsTime, int size, Guid srcMsgId,
			[SqlParameter(255)] string subject, int msgFlag, int action, DateTime actionTime, 
			[SqlParameter(255)] SqlString actionDesc, SqlString searchText, SqlString searchTo, SqlString searchCc,
			SqlString etcConfig)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, 
				fileGroupId, msgId, folderId, fromName, fromAddr, sentTo, priority, attachNum,
				newMsg, rsTime, size, srcMsgId, subject,
				msgFlag, action, actionTime, actionDesc, searchText, searchTo, searchCc, etcConfig);
			// Attaching the caller's transaction lets the insert commit or roll back together with
			// other work on the same connection.
			if (tran != null)
			{
				cmd.Transaction = tran;
			}
			cmd.ExecuteNonQuery();
		}
		#endregion
		#endregion
	}
}
