/*
 * Wraps SQL Server stored procedures, plus one inline query, for boards, board threads, comments,
 * recommendations and files, along with an address book id lookup, as static methods on the
 * partial Mcsp class. Each wrapper passes its own arguments to
 * SqlCommandGenerator.GenerateCommand, in signature order and without the ones marked
 * NonCommandParameter. It then either fills a new DataSet through a SqlDataAdapter or executes the
 * command directly. Write methods take an optional SqlTransaction and attach it only when it is
 * not null, so callers can group several writes on one connection. No state is kept between calls,
 * and no method closes or disposes the connection or transaction it receives.
 */
namespace TORVINIA.MailCarrier.StgBase
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.SqlTypes;

	public partial class Mcsp
	{
		/// <summary>
		/// Returns its result through an output parameter rather than a result set: the value the
		/// procedure writes back is read from the command after it runs. NoInlining keeps the
		/// wrapper a separate method at run time. Every wrapper here except
		/// McBoardThreadSelectByFlag carries this attribute together with SqlCommandMethod.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McspLdapGetAddressBookId([NonCommandParameter] SqlConnection connection, Guid folderId, out Guid addrBookId)
		{
			// An out parameter must be assigned before it can be read, so it is set to Guid.Empty
			// so that it can be passed as a value to the generator.
			addrBookId = System.Guid.Empty;

			// The second argument is null in every GenerateCommand call in this class. Where a
			// transaction is used, it is attached to the returned command afterwards instead.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, folderId, addrBookId);
			// Unlike the adapter-based selects, ExecuteNonQuery needs the connection to be open
			// already.
			cmd.ExecuteNonQuery();

			// Reads what the procedure wrote into @AddrBookId. The unboxing cast throws if the
			// procedure left it NULL, because the value is then DBNull rather than a Guid.
			addrBookId = (Guid)cmd.Parameters["@AddrBookId"].Value;
		}


		/// <summary>
		/// Returns the boards of one owner as a DataSet.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsBoardSelectByOwner([NonCommandParameter] SqlConnection connection, Guid ownerId)
		{
			// SqlDataAdapter.Fill opens a closed connection and closes it again when done, but
			// leaves an already open connection open. The select wrappers therefore work in either
			// state.
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, ownerId));
			DataSet ds = new DataSet();
			// The first result set becomes the table McRsBoard, and any further result sets get
			// numbered names such as McRsBoard1.
			da.Fill(ds, "McRsBoard");

			return ds;
		}

		/// <summary>
		/// Same shape as McRsBoardSelectByOwner, keyed by the board id instead.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsBoardSelectById([NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet ds = new DataSet();
			da.Fill(ds, "McRsBoard");

			return ds;
		}

		/// <summary>
		/// Inserts a board and returns the key that the procedure sends back as its first value.
		/// The name and desc strings carry sizes of 64 and 255 through their SqlParameter
		/// attributes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McRsBoardInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int resType, int boardType, int boardFlag, int order)
		{
			// Argument order mirrors the signature's command parameters. Keep the two in step when
			// adding or moving a parameter.
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId, name, desc, resType, boardType, boardFlag, order);

			// SqlClient refuses to run a command on a connection that has a pending local
			// transaction unless the command is enlisted in it. The transaction is therefore
			// attached whenever the caller supplies one, and the command runs unenlisted when tran
			// is null.
			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			// ExecuteScalar returns the first column of the first row. ToString followed by the
			// Guid constructor accepts a uniqueidentifier or its text form, but throws
			// NullReferenceException if no row is returned.
			return new Guid(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Variant of McRsBoardInsert with an extra 64-character folder argument placed before
		/// name. It returns the new key in the same way.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McRsBoardInsert2([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid ownerId, [SqlParameter(64)] string folder, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int resType, int boardType, int boardFlag, int order)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId, folder, name, desc, resType, boardType, boardFlag, order);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return new Guid(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Updates a board's name, description, flag and order. The resource and board types cannot
		/// be changed through this call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsBoardUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int boardFlag, int order)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc, boardFlag, order);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Variant of McRsBoardUpdate that also passes a 64-character folder before name.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsBoardUpdate2([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameter(64)] string folder, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, int boardFlag, int order)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, folder, name, desc, boardFlag, order);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Takes no transaction, so it always runs unenlisted. It fails if the connection has a
		/// pending local transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsBoardDelete([NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
			// Allows 300 seconds, ten times the SqlCommand default of 30, before the command is
			// abandoned with a timeout exception.
			cmd.CommandTimeout = 300;

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the boards visible to one user, in a table named McRsBoard like the other board
		/// selects.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsBoardSelectByUser([NonCommandParameter] SqlConnection connection, Guid userid)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userid));
			DataSet ds = new DataSet();
			da.Fill(ds, "McRsBoard");

			return ds;
		}

		/// <summary>
		/// Like McRsBoardSelectByUser but also passes beginDate to the procedure.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsBoardSelectByUserEx([NonCommandParameter] SqlConnection connection, Guid userid, DateTime beginDate)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userid, beginDate));
			DataSet ds = new DataSet();
			da.Fill(ds, "McRsBoard");

			return ds;
		}

		/// <summary>
		/// Single-board lookup that adds the user and beginDate arguments to the board id.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsBoardSelectByIdWithUnread([NonCommandParameter] SqlConnection connection, Guid boardId, Guid userid, DateTime beginDate)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, boardId, userid, beginDate));
			DataSet ds = new DataSet();
			da.Fill(ds, "McRsBoard");

			return ds;
		}

		/// <summary>
		/// Runs a procedure keyed only by board id, optionally inside the caller's transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsBoardUpdateStat([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Inserts a top-level thread and returns its new Int32 key. This overload has no
		/// searchText argument.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertQuestion([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, writerId, writerName, flag, title, content, groupCode);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			// ToString plus Int32.Parse accepts any numeric scalar whose text fits Int32; for
			// example, a bigint 42 becomes 42. It throws OverflowException above 2147483647 and
			// NullReferenceException when no row comes back.
			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Overload that appends searchText after groupCode. It has no size attribute, unlike
		/// title.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertQuestion([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode, string searchText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, writerId, writerName, flag, title, content, groupCode, searchText);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Takes exactly the same arguments as the searchText overload of
		/// McBoardThreadInsertQuestion and parses the result the same way.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertQuestion64([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode, string searchText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, writerId, writerName, flag, title, content, groupCode, searchText);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Inserts a reply. The Int32 parentThread, prevThread and depth values sit between boardId
		/// and writerId in the argument list.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertReply([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, Int32 parentThread, Int32 prevThread, Int32 depth, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, parentThread, prevThread, depth, writerId, writerName, flag, title, content, groupCode);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Reply overload that appends searchText after groupCode.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertReply([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, Int32 parentThread, Int32 prevThread, Int32 depth, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode, string searchText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, parentThread, prevThread, depth, writerId, writerName, flag, title, content, groupCode, searchText);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Reply variant whose parentThread and prevThread are Int64. The returned key is still
		/// parsed as Int32, following the same rules as the other inserts.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardThreadInsertReply64([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid boardId, Int64 parentThread, Int64 prevThread, Int32 depth, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, int flag, [SqlParameter(255)] string title, string content, Guid groupCode, string searchText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, parentThread, prevThread, depth, writerId, writerName, flag, title, content, groupCode, searchText);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Returns one thread, by its Int32 key, as table McBoardThread.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardThreadSelectById([NonCommandParameter] SqlConnection connection, Int32 id)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Returns one page of a board's threads for a user. The page and pageSize values are
		/// passed through unchanged, and subQuery is sized at 500 characters.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardThreadSelectPage([NonCommandParameter] SqlConnection connection, Guid boardId, Guid userId, int page, int pageSize, [SqlParameter(500)] string subQuery)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, boardId, userId, page, pageSize, subQuery);
			// Allows 60 seconds, twice the default, for the paged query.
			cmd.CommandTimeout = 60;
			
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// The only wrapper here that builds its own SQL text instead of calling a stored
		/// procedure. It therefore carries no generator attributes and is not affected by
		/// NoInlining.
		/// </summary>
		public static DataSet McBoardThreadSelectByFlag(SqlConnection connection, Guid boardId)
		{
			// The bit test keeps rows whose bt_flag has the value-2 bit set. For example, flag 3
			// gives 3 & 2 = 2 and is kept, while flag 5 gives 0 and is dropped. Results come back
			// newest thread number first.
			SqlCommand cmd = new SqlCommand("SELECT bt_id, bt_thread, bt_depth, bt_writer_id, bt_writer_name, bt_title, bt_readcount, bt_write_date, bt_flag, bt_commentcount, bt_filecount, bt_recommend FROM dbo.McBoardThread WHERE b_id=@BoardId AND (bt_flag & 2) > 0 ORDER BY bt_thread DESC", connection);
			// The parameter is declared as UniqueIdentifier before the value is set, so the Guid
			// is sent with that SQL type rather than one inferred later.
			cmd.Parameters.Add("@BoardId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@BoardId"].Value = boardId;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Returns threads for a board and user, as table McBoardThread.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardThreadSelect4Today([NonCommandParameter] SqlConnection connection, Guid boardId, Guid userId)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, boardId, userId));
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Returns threads for a user from beginDate on, spanning boards, as table McBoardThread.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardThreadSelectNewByUser([NonCommandParameter] SqlConnection connection, Guid userId, DateTime beginDate)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, userId, beginDate));
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Updates a thread's flag, title and content. The content has no size attribute.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int id, int flag, [SqlParameter(255)] string title, string content)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, flag, title, content);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Overload that also updates writerName, sized at 64, and searchText.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int id, int flag, [SqlParameter(255)] string title, string content, [SqlParameter(64)] string writerName, string searchText)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, flag, title, content, writerName, searchText);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes a thread by Int32 key, optionally inside the caller's transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Moves a thread to the board given by destBoardId.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadMove([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id, Guid destBoardId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, destBoardId);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Takes the same Int32 id and destination board as McBoardThreadMove and passes them the
		/// same way.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadMove64([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id, Guid destBoardId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, destBoardId);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Runs the read-count procedure for one thread, optionally inside the caller's
		/// transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardThreadUpdateReadCount([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Records a recommendation of a thread by duId and reports the outcome as a Boolean.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Boolean McBoardThreadRecommendUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id, Guid duId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, duId);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			// The direct cast unboxes, so the scalar must be exactly an int. A bigint, a decimal
			// or a missing row makes this line throw.
			int result = (int)cmd.ExecuteScalar();

			// Only a result of exactly 1 gives true. Values such as 0 or 2 give false.
			return result == 1;
		}

		/// <summary>
		/// Checks whether a recommendation row exists for the thread and duId. It returns true when
		/// at least one row is found.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Boolean McBoardThreadRecommendSelect([NonCommandParameter] SqlConnection connection, Int32 id, Guid duId)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, duId);
			// Allows 60 seconds, twice the default, for the lookup.
			cmd.CommandTimeout = 60;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThreadRecommend");

			// Tables[0] is the McBoardThreadRecommend table that Fill just created. An empty first
			// result set gives false.
			return ds.Tables[0].Rows.Count > 0;
		}

		/// <summary>
		/// Returns a page of recent threads across boards for a user. The days argument is passed
		/// to the procedure with page and pageSize.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardAllRecentThreadSelectPage([NonCommandParameter] SqlConnection connection, Guid userId, int days, int page, int pageSize)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, days, page, pageSize);
			cmd.CommandTimeout = 60;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Returns a page of the user's unread threads across boards, also with a 60-second
		/// timeout.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardAllUnreadThreadSelectPage([NonCommandParameter] SqlConnection connection, Guid userId, int page, int pageSize)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, page, pageSize);
			cmd.CommandTimeout = 60;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Cross-board search page. Its subQuery is sized at 1000 characters, twice the per-board
		/// McBoardThreadSelectPage limit of 500.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardAllSearchThreadSelectPage([NonCommandParameter] SqlConnection connection, Guid userId, int page, int pageSize, [SqlParameter(1000)] string subQuery)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, page, pageSize, subQuery);
			cmd.CommandTimeout = 60;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardThread");

			return ds;
		}

		/// <summary>
		/// Deletes a comment by Int32 key, optionally inside the caller's transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardCommentDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Inserts a comment on thread btId and returns its key, parsed like the thread inserts.
		/// The comment text is sized at 255.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardCommentInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int btId, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, [SqlParameter(255)] string comment)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, btId, writerId, writerName, comment);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Comment insert that also passes qId, qWriterId and qWriterName after the comment text.
		/// The two names are sized at 64 each.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Int32 McBoardCommentExInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int btId, [SqlParameter(64)] string writerId, [SqlParameter(64)] string writerName, [SqlParameter(255)] string comment, int qId, [SqlParameter(64)] string qWriterId, [SqlParameter(64)] string qWriterName)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, btId, writerId, writerName, comment, qId, qWriterId, qWriterName);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Returns the comments of one thread as table McBoardComment.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardCommentSelectByBtId([NonCommandParameter] SqlConnection connection, int btId)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, btId));
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardComment");

			return ds;
		}

		/// <summary>
		/// Same call shape and table name as McBoardCommentSelectByBtId, keyed by the same btId
		/// argument.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McBoardCommentSelectByBtId2([NonCommandParameter] SqlConnection connection, int btId)
		{
			SqlDataAdapter da = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, btId));
			DataSet ds = new DataSet();
			da.Fill(ds, "McBoardComment");

			return ds;
		}
		
		/// <summary>
		/// Replaces a comment's text, sized at 255, optionally inside the caller's transaction.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardCommentUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, int id, [SqlParameter(255)] string comment)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, comment);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Deletes a file entry by its Guid key. Unlike threads and comments, files here are keyed
		/// by Guid rather than Int32.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McBoardFileDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			if (tran != null)
			{
				cmd.Transaction = tran;
			}

			cmd.ExecuteNonQuery();
		}
	}
}
