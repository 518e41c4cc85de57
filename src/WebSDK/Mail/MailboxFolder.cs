/*
 * Represents one folder of a mailbox stored in SQL Server and its operations. An instance is
 * either loaded from its row by id or filled from values passed in by other code in the assembly,
 * and it exposes counts, flags and child folders. Each database operation opens its own connection
 * from GlobalConfig.ConnString and calls a stored-procedure wrapper in Mcsp, so an instance holds
 * no open connection between calls. Deletion walks the folder tree in a DataTable of every folder
 * in the same mailbox, removing children before parents inside one transaction. Listing and search
 * build ORDER BY and filter fragments as strings and map the result rows into Message objects.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using TORVINIA.MailCarrier.WebSDK.Filebox;

namespace TORVINIA.MailCarrier.WebSDK.Mail 
{
	/// <summary>
	/// Serializable, so every field below, including the subfolder array and the related mailbox
	/// reference, is part of the serialized state.
	/// </summary>
	[Serializable()]
	public class MailboxFolder 
	{
		/// <summary>
		/// Stays null until AllocSubFolderArray is called, so SubFolders returns null for a folder
		/// built by the public constructor; this class never fills the slots itself.
		/// </summary>
		private MailboxFolder[] _subFolders = null;

		/// <summary>
		/// The public constructor always sets _id, but when no row is found the other Guid fields
		/// keep Guid.Empty and _name stays null.
		/// </summary>
		private Guid _id = Guid.Empty;
		private Guid _mailboxId = Guid.Empty;
		private Guid _parentId = Guid.Empty;
		private string _name;
		private int _msgNum = 0;
		private int _newMsgNum = 0;
		private long _spaceUsed = 0;
		private FolderFlag _flag;
		/// <summary>
		/// -1 means no order was loaded: it stays -1 when the schema version is below 743 or when
		/// -1 is the fallback McspUtil.IsNull applies to md_order.
		/// </summary>
		private int _displayOrder = -1;

		/// <summary>
		/// Set through RelatedMailbox. When it is non-null and Reserved is true, Rename, Remove and
		/// RemoveEx throw ReservedNameException; when it is null those checks are skipped entirely.
		/// </summary>
		private Mailbox _mailbox = null;

		/// <summary>
		/// Loads the folder row by id. The fields are filled only when exactly one row comes back;
		/// on zero rows the object is still built, with defaults and no exception.
		/// </summary>
		public MailboxFolder(Guid folderId) 
		{
			_id = folderId;

			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxFolderSelectById(connection, _id);

				if (ds.Tables[0].Rows.Count == 1) 
				{
					DataRow dr = ds.Tables[0].Rows[0];

					// Direct casts: a DBNull in any of these columns throws InvalidCastException;
					// md_order is the only column read with a fallback.
					_mailboxId = (Guid)dr["mb_id"];
					_parentId = (Guid)dr["md_parent"];
					_name = (string)dr["md_name"];
					_msgNum = (int)dr["md_msgNum"];
					_newMsgNum = (int)dr["md_newMsgNum"];
					_spaceUsed = (long)dr["md_usedSize"];
					_flag = (FolderFlag)(int)dr["md_flag"];

					// The md_order column is read only when GlobalConfig.SchemaVersion is at least
					// 743.
					if (GlobalConfig.SchemaVersion >= 743)
					{
						_displayOrder = McspUtil.IsNull(dr["md_order"], -1);
					}
				}
			}
		}

		/// <summary>
		/// Used by callers that fill the object later through SetProp. SetProp never sets _parentId
		/// or _displayOrder, so those keep Guid.Empty and -1.
		/// </summary>
		internal MailboxFolder() 
		{
		}

		/// <summary>
		/// The int flag is cast to FolderFlag without checks, so bits outside the three defined
		/// values are kept as they are.
		/// </summary>
		internal MailboxFolder(Guid id, string name, int msgNum, int newMsgNum, long spaceUsed, Guid mailboxId, Guid parentId, int flag, int displayOrder) 
		{
			_id = id;
			_name = name;
			_msgNum = msgNum;
			_newMsgNum = newMsgNum;
			_mailboxId = mailboxId;
			_parentId = parentId;
			_spaceUsed = spaceUsed;
			_flag = (FolderFlag)flag;
			_displayOrder = displayOrder;
		}

		/// <summary>
		/// Replaces any existing array with count empty slots that the caller must fill.
		/// </summary>
		internal void AllocSubFolderArray(int count) 
		{
			_subFolders = new MailboxFolder[count];
		}

		public MailboxFolder[] SubFolders 
		{
			get {return _subFolders;}
		}

		public Guid ID 
		{
			get {return _id;}
		}

		public Guid MailboxID 
		{
			get {return _mailboxId;}
		}

		public Guid ParentID
		{
			get {return _parentId;}
		}

		public string Name 
		{
			get {return _name;}
		}

		public int MessageCount 
		{
			get {return _msgNum;}
		}

		public int NewMessageCount 
		{
			get {return _newMsgNum;}
		}

		public long SpaceUsed 
		{
			get {return _spaceUsed;}
		}

		public FolderFlag Flag 
		{
			get {return _flag;}
		}

		public int DisplayOrder
		{
			get {return _displayOrder;}
			// Changes only the in-memory value; SetDisplayOrder is what writes an order to the
			// database.
			set {_displayOrder = value;}
		}

		/// <summary>
		/// Reads the mailbox row for _mailboxId and compares its mb_owner_id with domainUserId.
		/// Returns false whenever the row count is not exactly one, for example when _mailboxId is
		/// still Guid.Empty because the folder row was not found.
		/// </summary>
		public bool IsMine(Guid domainUserId) 
		{
			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet mailbox = Mcsp.McRsMailboxSelectById(connection, _mailboxId);
				if (mailbox.Tables[0].Rows.Count == 1) 
				{
					Guid ownerId = (Guid)mailbox.Tables[0].Rows[0]["mb_owner_id"];
					return domainUserId == ownerId;
				}
				else 
				{
					return false;
				}
			}
		}

		internal Mailbox RelatedMailbox 
		{
			set {_mailbox = value;}
		}

		/// <summary>
		/// Leaves _parentId, _displayOrder and _subFolders untouched.
		/// </summary>
		internal void SetProp(Guid id, string name, int msgNum, int newMsgNum, long spaceUsed, Guid mailboxId, int flag) 
		{
			_id = id;
			_name = name;
			_msgNum = msgNum;
			_newMsgNum = newMsgNum;
			_spaceUsed = spaceUsed;
			_mailboxId = mailboxId;
			_flag = (FolderFlag)flag;
		}

		/// <summary>
		/// Validates the name and then inserts a folder in the same mailbox with this folder's id
		/// as its parent, returning the id the insert reports. No transaction is used, and
		/// _subFolders is not updated.
		/// </summary>
		public Guid CreateSubFolder(
			string folderName
			) 
		{
			if (!IsValidFolderName(folderName))
			{
				throw new InvalidNameException();
			}

			Guid newFolderId = Guid.Empty;

			SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				connection.Open();
				newFolderId = Mcsp.McMailboxFolderInsert(connection, null, _mailboxId, folderName, _id);
			} 
			finally 
			{
				// Runs even when Open or the insert throws, so the connection is released on every
				// path.
				connection.Close();
			}

			return newFolderId;
		}

		/// <summary>
		/// The reserved-mailbox check runs before the name check. Only the database row is renamed;
		/// _name keeps the old value.
		/// </summary>
		public void Rename(
			string folderName
			) 
		{
			if (_mailbox != null && _mailbox.Reserved)
			{
				throw new ReservedNameException();
			}

			if (!IsValidFolderName(folderName))
			{
				throw new InvalidNameException();
			}

			SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				connection.Open();

				Mcsp.McMailboxFolderUpdate(connection, null, ID, folderName, SqlGuid.Null);
			
			}
			finally 
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Deletes this folder and every descendant in one transaction. Messages are not moved
		/// elsewhere; compare RemoveEx.
		/// </summary>
		public void Remove() 
		{

			if (_mailbox != null && _mailbox.Reserved)
			{
				throw new ReservedNameException();
			}

			SqlTransaction tran = null;

			SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
			// The whole mailbox's folder list is read once and used as an in-memory tree, so the
			// recursion finds descendants without further queries.
			DataTable dt = Mcsp.McMailboxFolderSelectByMbId(connection, _mailboxId).Tables[0];

			try 
			{
				connection.Open();
				tran = connection.BeginTransaction();

				RemoveSubFolder(connection, tran, dt, ID);
				RemoveFolder(connection, tran, ID);

				tran.Commit();
			}
			catch (SqlException) 
			{
				if (tran != null) 
				{
					tran.Rollback();
				}
				throw;
			}
			finally 
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Depth-first: for each child of parentId, the child's own descendants are removed first
		/// and then the child. For a chain A, B, C with A as parentId this deletes C, then B, and
		/// the caller deletes A afterwards.
		/// </summary>
		internal static void RemoveSubFolder(SqlConnection conn, SqlTransaction tran, DataTable dt, Guid parentId) 
		{
			// Guid.ToString() gives the hyphenated form, which the DataTable filter compares as
			// text against md_parent.
			foreach (DataRow dr in dt.Select(string.Format("md_parent='{0}'", parentId.ToString())))
			{
				RemoveSubFolder(conn, tran, dt, (Guid)dr["md_id"]);
				RemoveFolder(conn, tran, (Guid)dr["md_id"]);
			}
		}

		internal static void RemoveFolder(SqlConnection conn, SqlTransaction tran, Guid folderId) 
		{
			Mcsp.McMailboxFolderDelete(conn, tran, folderId);
		}

		/// <summary>
		/// Like Remove, but each folder's messages are first moved to the user's root "mcTrash"
		/// folder. If that lookup gives Guid.Empty, the method returns without doing anything and
		/// without throwing.
		/// </summary>
		public void RemoveEx(Guid domainUserId) 
		{
			if (_mailbox != null && _mailbox.Reserved)
			{
				throw new ReservedNameException();
			}

			Guid trashFolderId = GetRootFolderID(domainUserId, "mcTrash");
			if (trashFolderId != Guid.Empty) 
			{
				SqlTransaction tran = null;

				SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
				DataTable dt = Mcsp.McMailboxFolderSelectByMbId(connection, _mailboxId).Tables[0];
			
				try 
				{
					connection.Open();
					tran = connection.BeginTransaction();

					RemoveSubFolderEx(connection, tran, dt, ID, trashFolderId);
					RemoveFolderEx(connection, tran, ID, trashFolderId);

					tran.Commit();
				}
				catch (SqlException) 
				{
					if (tran != null) 
					{
						tran.Rollback();
					}
					throw;
				}
				finally 
				{
					connection.Close();
				}
			}
		}

		internal static void RemoveSubFolderEx(SqlConnection conn, SqlTransaction tran, DataTable dt, Guid parentId, Guid trashFolderId) 
		{
			foreach (DataRow dr in dt.Select(string.Format("md_parent='{0}'", parentId.ToString())))
			{
				RemoveSubFolderEx(conn, tran, dt, (Guid)dr["md_id"], trashFolderId);
				RemoveFolderEx(conn, tran, (Guid)dr["md_id"], trashFolderId);
			}
		}

		/// <summary>
		/// Moves each message of the folder into the trash folder and then deletes the folder, all
		/// within the caller's transaction.
		/// </summary>
		internal static void RemoveFolderEx(SqlConnection conn, SqlTransaction tran, Guid folderId, Guid trashFolderId) 
		{
			foreach (DataRow dr in Mcsp.McMailboxMsgSelectByFolderId(conn, tran, folderId).Tables[0].Rows)
			{
				Guid mailId = (Guid)dr["mm_id"];
				Mcsp.McMailboxMsgMove(conn, tran, mailId, trashFolderId);
			}

			Mcsp.McMailboxFolderDelete(conn, tran, folderId);
		}

		/// <summary>
		/// Rejects the reserved names case-insensitively, so "McTrash" fails just as "mctrash"
		/// does, and then rejects any name containing a path or wildcard character, such as
		/// "Work/2". An empty name passes both tests; a null name throws at ToLower.
		/// </summary>
		internal static bool IsValidFolderName(string folderName) 
		{
			string[] reserved = {"mcinbox",
									"mcsent",
									"mctemp",
									"mctrash",
									"mcspam",
									"mcsearch"};

			string ufolderName = folderName.ToLower();

			foreach (string str in reserved) 
			{
				if (ufolderName==str) 
				{
					return false;
				}
			}

			char[] invalids = {'\\', '/', '*', ':', '*', '?', '"', '<', '>', '|'};

			return (folderName.IndexOfAny(invalids)==-1);
		}

		/// <summary>
		/// The procedure returns two tables: table 0 holds the total match count in its first cell,
		/// and table 1 holds the rows of the requested page.
		/// </summary>
		public Message[] GetMessages(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, out int totalCount) 
		{
			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPage(connection, _id, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), SqlString.Null);

				totalCount = (int)ds.Tables[0].Rows[0][0];
			
				return GetMessageArray(ds.Tables[1].Rows);
			}
		}

		/// <summary>
		/// storePN is passed as 1 or 0.
		/// </summary>
		public Message[] GetMessagesEx(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, bool storePN, out int totalCount) 
		{
			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPageEx(connection, _id, storePN?1:0, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), SqlString.Null);

				totalCount = (int)ds.Tables[0].Rows[0][0];

				return GetMessageArray(ds.Tables[1].Rows);
			}
		}

		/// <summary>
		/// Includes messages of subfolders; the rows carry md_id and md_name, which
		/// GetMessageArrayWidthFolder copies into each Message.
		/// </summary>
		public Message[] GetMessagesExWithSubFolder(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, bool storePN, out int totalCount) 
		{
			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPageExWithSubFolder(connection, _id, storePN?1:0, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), SqlString.Null);

				totalCount = (int)ds.Tables[0].Rows[0][0];

				return GetMessageArrayWidthFolder(ds.Tables[1].Rows);
			}
		}

		public void GetPrevNextMessageID(
			Guid currentMsgId,
			out Guid prevMsgId,
			out Guid nextMsgId)
		{
			// Both outputs start as Guid.Empty; their final values come from
			// McMailboxMsgGetPrevNextByOwner for currentMsgId within this folder.
			prevMsgId = nextMsgId = Guid.Empty;

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();

				Mcsp.McMailboxMsgGetPrevNextByOwner(
					conn,
					_id,
					currentMsgId,
					out prevMsgId,
					out nextMsgId
					);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Builds lighter Message objects than GetMessageArray: FgID, Flag, ActionFlag, ActionTime
		/// and GroupCode are not set. SentTime is copied from the receive time because no separate
		/// sent column is read.
		/// </summary>
		public Message[] GetNewMessages() 
		{
			bool displaySummary = GlobalConfig.DisplayMailSummary;

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelect4Today(
					conn, 
					_id
					);

				Message[] msgs = new Message[ds.Tables[0].Rows.Count];

				int pos = 0;

				// Below schema version 744 Summary is never assigned; the two loops are otherwise
				// identical.
				if (GlobalConfig.SchemaVersion < 744)
				{
					foreach (DataRow dr in ds.Tables[0].Rows) 
					{
						Message msg = new Message((Guid)dr["mm_id"]);
			
						msg.FromName = (string)dr["mm_fromName"];
						msg.FromAddress = (string)dr["mm_fromAddr"];
						msg.SentTo = (string)dr["mm_sentTo"];
						msg.Subject = (string)dr["mm_subject"];
						msg.Priority = (int)dr["mm_priority"];

						msg.AttachCount = (int)dr["mm_attachNum"];
						msg.New = (Mcsp.MsgNewFlag)dr["mm_new"] == Mcsp.MsgNewFlag.NotRead;
						msg.RecvTime = (DateTime)dr["mm_rsTime"];
						msg.SentTime = msg.RecvTime;
						msg.Size = (int)dr["mm_size"];

						msgs[pos++] = msg;
					}
				}
				else
				{
					foreach (DataRow dr in ds.Tables[0].Rows) 
					{
						Message msg = new Message((Guid)dr["mm_id"]);
			
						msg.FromName = (string)dr["mm_fromName"];
						msg.FromAddress = (string)dr["mm_fromAddr"];
						msg.SentTo = (string)dr["mm_sentTo"];
						msg.Subject = (string)dr["mm_subject"];
						msg.Priority = (int)dr["mm_priority"];

						msg.AttachCount = (int)dr["mm_attachNum"];
						msg.New = (Mcsp.MsgNewFlag)dr["mm_new"] == Mcsp.MsgNewFlag.NotRead;
						msg.RecvTime = (DateTime)dr["mm_rsTime"];
						msg.SentTime = msg.RecvTime;
						msg.Size = (int)dr["mm_size"];

						// mm_summary is read only when DisplayMailSummary is on; otherwise Summary
						// is set to an empty string.
						msg.Summary = displaySummary ? McspUtil.IsNull(dr["mm_summary"], "") : "";

						msgs[pos++] = msg;
					}
				}

				return msgs;
			}
		}

		/// <summary>
		/// Treats the whole keyword text as one term. An empty keyword leaves subQuery as "" and
		/// not as SqlString.Null, which GetMessages passes instead.
		/// </summary>
		[Obsolete("This method will be deprecated.")]
		public Message[] Search(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, string quickSearchKeyword, bool useFulltextSearch, out int totalCount) 
		{
			string subQuery = "";

			if (quickSearchKeyword!="") 
			{
				if (useFulltextSearch) 
				{
					// {0} is the LIKE form of the keyword for the sender, To and subject columns,
					// and {1} is the full-text form used only in CONTAINS on mm_searchText.
					subQuery = string.Format("(mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' OR mm_searchTo LIKE '%{0}%' OR mm_subject LIKE '%{0}%' OR CONTAINS(mm_searchText, '{1}'))",
						McspUtil.GetKeyword4Like(quickSearchKeyword),
						McspUtil.GetKeyword4FullText(quickSearchKeyword));
				}
				else 
				{
					subQuery = string.Format("(mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' OR mm_searchTo LIKE '%{0}%' OR mm_subject LIKE '%{0}%' OR mm_searchText LIKE '%{0}%')",
						McspUtil.GetKeyword4Like(quickSearchKeyword));
				}
			}

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPage(conn, _id, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), subQuery);

				totalCount = (int)ds.Tables[0].Rows[0][0];

				return GetMessageArray(ds.Tables[1].Rows);
			}
		}

		/// <summary>
		/// Filters with GetSearchExSubQuery and maps the page with GetMessageArray; totalCount
		/// comes from table 0 as in GetMessages.
		/// </summary>
		public Message[] SearchEx(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, QuickSearchField quickSearchField, string quickSearchKeywords, bool useFulltextSearch, bool storePN, out int totalCount) 
		{
			string subQuery = GetSearchExSubQuery(quickSearchField, quickSearchKeywords, useFulltextSearch);

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPageEx(conn, _id, storePN?1:0, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), subQuery);

				totalCount = (int)ds.Tables[0].Rows[0][0];

				return GetMessageArray(ds.Tables[1].Rows);
			}
		}

		public Message[] SearchExWithSubFolder(int pageIndex, int pageSize, SortColumn sortColumn, SortOrder sortOrder, QuickSearchField quickSearchField, string quickSearchKeywords, bool useFulltextSearch, bool storePN, out int totalCount) 
		{
			string subQuery = GetSearchExSubQuery(quickSearchField, quickSearchKeywords, useFulltextSearch);

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxMsgSelectPageExWithSubFolder(conn, _id, storePN?1:0, pageIndex, pageSize, GetOrderByQuery(sortColumn, sortOrder), subQuery);

				totalCount = (int)ds.Tables[0].Rows[0][0];

				return GetMessageArrayWidthFolder(ds.Tables[1].Rows);
			}
		}

		/// <summary>
		/// Splits the text on single spaces and uses at most three non-empty keywords. Each keyword
		/// gives a group that ORs the selected fields, and the groups are joined with AND. For
		/// example, Subject|Sender without full text and "foo bar" gives ((mm_subject LIKE '%p1%'
		/// OR mm_fromName LIKE '%p1%' OR mm_fromAddr LIKE '%p1%' ) AND (the same for p2)), where p1
		/// and p2 are the GetKeyword4Like forms.
		/// </summary>
		internal static string GetSearchExSubQuery(QuickSearchField quickSearchField, string quickSearchKeywords, bool useFulltextSearch) 
		{
			string	subq = "";

			if (quickSearchKeywords != "") 
			{
				// get keywords
				int kwn = 0;
				string [] keywords = quickSearchKeywords.Split(' ');
				foreach (string kw in keywords) 
				{
					// Repeated spaces produce empty entries, and these are skipped without
					// counting toward the limit.
					if (kw.Length == 0)
						continue;

					// The fourth non-empty keyword ends the loop, so "a b c d" searches only a, b
					// and c.
					if (++kwn > 3)
						break;

					string	subqkwd = "";   // sub-query for one keyword
					
					if (useFulltextSearch) 
					{
						string	kwd = McspUtil.GetKeyword4FullText(kw);
						string	pkwd = McspUtil.GetKeyword4Like(kw);

						// Compared by equality, so only the exact All value takes this branch;
						// combinations of the defined bits go through the bit tests below.
						if (quickSearchField == QuickSearchField.All) 
						{
							// With SupportFulltextEx the subject and recipient columns are
							// searched with one multi-column CONTAINS; without it they use LIKE,
							// and only the body uses CONTAINS.
							if (GlobalConfig.SupportFulltextEx) 
							{
								subqkwd = string.Format("(mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' OR CONTAINS((mm_subject, mm_searchTo, mm_searchCc, mm_searchText), '{1}'))",
									pkwd, kwd); 
							}
							else 
							{
								subqkwd = string.Format("(mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' OR mm_subject LIKE '%{0}%' OR mm_searchTo LIKE '%{0}%' OR mm_searchCc LIKE '%{0}%' OR CONTAINS(mm_searchText, '{1}'))",
									pkwd, kwd); 
							}
						}
						else 
						{
							if (((int)quickSearchField & (int)QuickSearchField.Subject) > 0) 
							{
								if (GlobalConfig.SupportFulltextEx) 
								{
									subqkwd += string.Format("CONTAINS(mm_subject, '{0}') ", kwd);
								}
								else 
								{
									subqkwd += string.Format("mm_subject LIKE '%{0}%' ", pkwd);
								}
							}
							// In full-text mode the body is always searched with CONTAINS,
							// whatever SupportFulltextEx is set to.
							if (((int)quickSearchField & (int)QuickSearchField.Body) > 0) 
							{
								// "OR " is added only when an earlier field already wrote a
								// condition; each condition ends with a space, so the pieces read
								// "a OR b ".
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("CONTAINS(mm_searchText, '{0}') ", kwd);
							}
							if (((int)quickSearchField & (int)QuickSearchField.Sender) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' ", pkwd);
							}
							if (((int)quickSearchField & (int)QuickSearchField.Receiver) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								if (GlobalConfig.SupportFulltextEx) 
								{
									subqkwd += string.Format("CONTAINS((mm_searchTo, mm_searchCc), '{0}') ", kwd);
								}
								else 
								{
									subqkwd += string.Format("mm_searchTo LIKE '%{0}%' OR mm_searchCc LIKE '%{0}%' ", pkwd);
								}
							}
							else if (((int)quickSearchField & (int)QuickSearchField.ReceiverTo) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								if (GlobalConfig.SupportFulltextEx) 
								{
									subqkwd += string.Format("CONTAINS(mm_searchTo, '{0}') ", kwd);
								}
								else 
								{
									subqkwd += string.Format("mm_searchTo LIKE '%{0}%' ", pkwd);
								}
							}

							subqkwd = "(" + subqkwd + ")";
						}
					}
					else 
					{
						string	pkwd = McspUtil.GetKeyword4Like(kw);
					
						if (quickSearchField == QuickSearchField.All) 
						{
							// In LIKE mode All covers sender name and address, To, subject and
							// body text.
							subqkwd = string.Format("(mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' OR mm_searchTo LIKE '%{0}%' OR mm_subject LIKE '%{0}%' OR mm_searchText LIKE '%{0}%')",
								pkwd); 
						}
						else 
						{
							if (((int)quickSearchField & (int)QuickSearchField.Subject) > 0) 
							{
								subqkwd += string.Format("mm_subject LIKE '%{0}%' ", pkwd);
							}
							if (((int)quickSearchField & (int)QuickSearchField.Body) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("mm_searchText LIKE '%{0}%' ", pkwd);
							}
							if (((int)quickSearchField & (int)QuickSearchField.Sender) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("mm_fromName LIKE '%{0}%' OR mm_fromAddr LIKE '%{0}%' ", pkwd);
							}
							if (((int)quickSearchField & (int)QuickSearchField.Receiver) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("mm_searchTo LIKE '%{0}%' OR mm_searchCc LIKE '%{0}%' ", pkwd);
							}
							else if (((int)quickSearchField & (int)QuickSearchField.ReceiverTo) > 0) 
							{
								if (subqkwd.Length > 0)
									subqkwd += "OR ";

								subqkwd += string.Format("mm_searchTo LIKE '%{0}%' ", pkwd);
							}

							subqkwd = "(" + subqkwd + ")";
						}
					}

					// AND between keywords means that every keyword must match at least one
					// selected field.
					if (subq.Length == 0)
						subq = subqkwd;
					else 
						subq += " AND " + subqkwd;
				}
			}

			// The result is always wrapped in parentheses; empty input gives "()".
			return "("+subq+")";
		}

		/// <summary>
		/// Deletes every message in the folder with a single procedure call, outside any
		/// transaction and without moving anything to trash.
		/// </summary>
		public void RemoveAllMessages() 
		{
			SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);

			try 
			{
				connection.Open();

				Mcsp.McMailboxFolderDeleteAllMsg(connection, null, _id);
			}
			finally 
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Moves the messages one at a time through Message.Move, outside any transaction, so a
		/// failure partway through leaves the earlier messages moved. Nothing happens when no trash
		/// folder is found.
		/// </summary>
		public void MoveAllMessagesToTrash(Guid domainUserId) 
		{
			Guid trashFolderId = GetRootFolderID(domainUserId, "mcTrash");

			if (trashFolderId != Guid.Empty) 
			{
				using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
				{
					foreach (DataRow dr in Mcsp.McMailboxMsgSelectByFolderId(conn, _id).Tables[0].Rows)
					{
						Message msg = new Message((Guid)dr["mm_id"]);
						msg.Move(trashFolderId);
					}
				}
			}
		}

		/// <summary>
		/// Defaults to mm_rsTime DESC; only SortOrder.Ascending gives ASC. FromName adds
		/// mm_fromAddr in the same direction, and every key other than the receive time gets
		/// mm_rsTime DESC as a tiebreaker. (Subject, Ascending) gives "mm_subject ASC,mm_rsTime
		/// DESC"; (FromName, Descending) gives "mm_fromName  DESC,mm_fromAddr  DESC,mm_rsTime DESC"
		/// with two spaces, because sortOrd already starts with one.
		/// </summary>
		public static string GetOrderByQuery(SortColumn sortColumn, SortOrder sortOrder) 
		{
			string sortKey = "mm_rsTime";
			string sortOrd = " DESC";
			
			if (sortOrder == SortOrder.Ascending) 
			{
				sortOrd = " ASC";
			}

			switch(sortColumn) 
			{
				case SortColumn.RecvTime:	sortKey = "mm_rsTime"; break;
				case SortColumn.MsgSize:	sortKey = "mm_size"; break;
				case SortColumn.MsgFlag:	sortKey = "mm_msgFlag"; break;
				case SortColumn.Attachment:	sortKey = "mm_attachNum"; break;
				case SortColumn.Priority:	sortKey = "mm_priority"; break;
				case SortColumn.FromName:	sortKey = "mm_fromName"; break;
				case SortColumn.ToAddr:		sortKey = "mm_sentTo"; break;
				case SortColumn.Subject:	sortKey = "mm_subject"; break;
				case SortColumn.Group:		sortKey = "mm_groupcode"; break;
			}

			string orderByQuery;

			if (sortKey == "mm_fromName")
			{
				orderByQuery = "mm_fromName " + sortOrd + ",mm_fromAddr " + sortOrd;
			}
			else
			{
				orderByQuery = sortKey + sortOrd;
			}

			if (sortKey != "mm_rsTime")
			{
				orderByQuery += ",mm_rsTime DESC";
			}

			return orderByQuery;
		}

		/// <summary>
		/// Looks up the root folder with the given name, such as "mcTrash", for the user and
		/// returns its md_id; callers in this class treat Guid.Empty as not found.
		/// </summary>
		public static Guid GetRootFolderID(Guid domainUserId, string mailboxName) 
		{
			using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
			{
				// get first folder
				return McspUtil.GetScalarGuid(Mcsp.McMailboxFolderSelectRoot(connection, domainUserId, mailboxName), "md_id");
			}
		}

		/// <summary>
		/// Stores the file in a fixed file box folder first and then records an import row that
		/// links the sender address, this folder's id and name, and the new file id.
		/// </summary>
		public void RegisterImport(
			string mailAddr, 
			string filePath
			)
		{
			// FileInfo supplies the name and byte length recorded on the file box entry.
			FileInfo file = new FileInfo(filePath);

			FileboxFolder fbInbox = new FileboxFolder(new Guid("{d1195527-8790-43c5-926d-3718548502bb}"));

			FileboxFile staticFb = new FileboxFile();

			staticFb.Name = file.Name;
			staticFb.Size = file.Length;
			staticFb.Description = "";
			// Creator is capped at 64 characters, so a 70-character address is stored as its first
			// 64 characters, while the import row receives the full address.
			staticFb.Creator = mailAddr.Length>64?mailAddr.Substring(0,64):mailAddr;
			staticFb.CreateTime = DateTime.UtcNow;

			Guid fileId = fbInbox.AddFile(staticFb, filePath, Guid.Empty);

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();

				Mcsp.McMailboxImportInsert(
					conn,
					null,
					mailAddr,
					_id,
					_name,
					fileId,
					0
					);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// The bool chooses whether the ViewAsSentbox bit is set or cleared in the database; the
		/// in-memory _flag is not updated.
		/// </summary>
		public void SetViewType(bool likeSentbox) 
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			
			try
			{
				conn.Open();

				if (likeSentbox)
				{
					Mcsp.McMailboxFolderUpdateFlag(conn, _id, true, (int)FolderFlag.ViewAsSentbox);
				}
				else
				{
					Mcsp.McMailboxFolderUpdateFlag(conn, _id, false, (int)FolderFlag.ViewAsSentbox);
				}
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Sets or clears the WebPushSubscribed bit in the database in the same way; _flag keeps
		/// its loaded value.
		/// </summary>
		public void SetWebPush(bool subscribe) 
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			
			try
			{
				conn.Open();

				if (subscribe)
				{
					Mcsp.McMailboxFolderUpdateFlag(conn, _id, true, (int)FolderFlag.WebPushSubscribed);
				}
				else
				{
					Mcsp.McMailboxFolderUpdateFlag(conn, _id, false, (int)FolderFlag.WebPushSubscribed);
				}
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Writes the order to the database only; _displayOrder is not changed.
		/// </summary>
		public void SetDisplayOrder(int order)
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			
			try
			{
				conn.Open();

				Mcsp.McMailboxFolderUpdateOrder(conn, _id, order);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Maps page rows into Message objects in row order. A null mm_actionTime becomes
		/// DateTime.MinValue, and every other column is cast directly.
		/// </summary>
		private Message[] GetMessageArray(DataRowCollection rows) 
		{
			int pos = 0;

			// get message summary schema
			bool displaySummary = GlobalConfig.DisplayMailSummary;

			Message[] msgs = new Message[rows.Count];

			// Below schema version 744 Summary is left unassigned, and mm_summary is not read.
			if (GlobalConfig.SchemaVersion < 744)
			{
				foreach (DataRow dr in rows) 
				{
					Message msg = new Message((Guid)dr["mm_id"]);
					
					msg.FgID = (Guid)dr["fg_id"];
					msg.FromName = (string)dr["mm_fromName"];
					msg.FromAddress = (string)dr["mm_fromAddr"];
					msg.SentTo = (string)dr["mm_sentTo"];
					msg.Subject = (string)dr["mm_subject"];
					msg.Priority = (int)dr["mm_priority"];

					msg.AttachCount = (int)dr["mm_attachNum"];
					msg.New = (Mcsp.MsgNewFlag)dr["mm_new"] == Mcsp.MsgNewFlag.NotRead;
					msg.RecvTime = (DateTime)dr["mm_rsTime"];
					msg.SentTime = msg.RecvTime;
					msg.Size = (int)dr["mm_size"];
					msg.Flag = (int)dr["mm_msgFlag"];
					msg.ActionFlag = (Mcsp.MsgActionFlag)dr["mm_action"];
					msg.ActionTime = McspUtil.IsNull(dr["mm_actionTime"], DateTime.MinValue);
					msg.GroupCode = (DateTime)dr["mm_groupcode"];
					
					msgs[pos++] = msg;
				}	
			}
			else
			{
				foreach (DataRow dr in rows) 
				{
					Message msg = new Message((Guid)dr["mm_id"]);
					
					msg.FgID = (Guid)dr["fg_id"];
					msg.FromName = (string)dr["mm_fromName"];
					msg.FromAddress = (string)dr["mm_fromAddr"];
					msg.SentTo = (string)dr["mm_sentTo"];
					msg.Subject = (string)dr["mm_subject"];
					msg.Priority = (int)dr["mm_priority"];

					msg.AttachCount = (int)dr["mm_attachNum"];
					msg.New = (Mcsp.MsgNewFlag)dr["mm_new"] == Mcsp.MsgNewFlag.NotRead;
					msg.RecvTime = (DateTime)dr["mm_rsTime"];
					msg.SentTime = msg.RecvTime;
					msg.Size = (int)dr["mm_size"];
					msg.Flag = (int)dr["mm_msgFlag"];
					msg.ActionFlag = (Mcsp.MsgActionFlag)dr["mm_action"];
					msg.ActionTime = McspUtil.IsNull(dr["mm_actionTime"], DateTime.MinValue);
					msg.GroupCode = (DateTime)dr["mm_groupcode"];
					// mm_summary is read only when DisplayMailSummary is on; otherwise Summary is
					// set to an empty string.
					msg.Summary = displaySummary ? McspUtil.IsNull(dr["mm_summary"], "") : "";

					msgs[pos++] = msg;
				}	
			}

			return msgs;
		}

		/// <summary>
		/// Same mapping as the newer branch of GetMessageArray, with no schema check, plus the
		/// folder id and name of each message's own folder.
		/// </summary>
		private Message[] GetMessageArrayWidthFolder(DataRowCollection rows) 
		{	
			int pos = 0;
			
			// get message summary schema
			bool displaySummary = GlobalConfig.DisplayMailSummary;

			Message[] msgs = new Message[rows.Count];

			foreach (DataRow dr in rows) 
			{
				Message msg = new Message((Guid)dr["mm_id"]);
				msg.FgID = (Guid)dr["fg_id"];
				msg.FromName = (string)dr["mm_fromName"];
				msg.FromAddress = (string)dr["mm_fromAddr"];
				msg.SentTo = (string)dr["mm_sentTo"];
				msg.Subject = (string)dr["mm_subject"];
				msg.Priority = (int)dr["mm_priority"];
				msg.AttachCount = (int)dr["mm_attachNum"];
				msg.New = (Mcsp.MsgNewFlag)dr["mm_new"] == Mcsp.MsgNewFlag.NotRead;
				msg.RecvTime = (DateTime)dr["mm_rsTime"];
				msg.SentTime = msg.RecvTime;
				msg.Size = (int)dr["mm_size"];
				msg.Flag = (int)dr["mm_msgFlag"];
				msg.ActionFlag = (Mcsp.MsgActionFlag)dr["mm_action"];
				msg.ActionTime = McspUtil.IsNull(dr["mm_actionTime"], DateTime.MinValue);
				msg.GroupCode = (DateTime)dr["mm_groupcode"];
				msg.Summary = displaySummary ? McspUtil.IsNull(dr["mm_summary"], "") : "";
				msg.FolderID = (Guid)dr["md_id"];
				msg.FolderName = (string)dr["md_name"];

				msgs[pos++] = msg;
				
			}

			return msgs;
		}

		/// <summary>
		/// Bit values that can be combined in md_flag; SetViewType and SetWebPush each change one
		/// bit.
		/// </summary>
		[Flags]
		public enum FolderFlag {
			ImapSubscribed = 0x0001,
			ViewAsSentbox = 0x0002,
			WebPushSubscribed = 0x0004
		}

		/// <summary>
		/// Each value maps to a column in GetOrderByQuery.
		/// </summary>
		public enum SortColumn {RecvTime, MsgSize, MsgFlag, Attachment, Priority, FromName, ToAddr, Subject, Group}

		public enum SortOrder {Ascending, Descending}

		/// <summary>
		/// All sets every bit but is handled separately by an equality test; the other values
		/// combine as bits, and Receiver wins over ReceiverTo when both are set.
		/// </summary>
		[Flags]
		public enum QuickSearchField
		{
			All = 0x7FFFFFFF,
			Subject = 0x01,
			Body = 0x02,
			Sender = 0x04,
			Receiver = 0x08,
			ReceiverTo = 0x10
		}
	}
}
