/*
 * Represents a mailbox record (owner, name, description, used size, resource type) and runs its
 * database operations. The constants give the reserved names of the standard folders. A mailbox
 * whose resource type is Default counts as reserved, which blocks removal and leaves
 * SetDisplayOrder with no effect. Remove deletes the folder tree under the mailbox's root folder
 * in one transaction. GetAccessFlag reads a user's rights on a mailbox as RsAccessFlag bits.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// A mailbox that owns several mailbox folders
	/// </summary>
	[Serializable]
	public class Mailbox {
		#region reserverd mail folder name

		public const string INBOX = "mcInbox";
		public const string SENTBOX = "mcSent";
		public const string TEMPBOX = "mcTemp";
		public const string SPAMBOX = "mcSpam";
		public const string TRASHBOX = "mcTrash";
		#endregion

		/// <summary>
		/// Only the internal constructor assigns this, to a new MailboxFolder; after the public
		/// constructor it stays null.
		/// </summary>
		private MailboxFolder _rootFolder;

		private Guid _id;
		private Guid _ownerId;
		private string _name;
		private string _desc;
		private long _usedSize;
		private Mcsp.ResourceType _resType;

		#region access flag

		/// <summary>
		/// Access flag of the shared folder.
		/// </summary>
		[Flags]
		public enum RsAccessFlag {
			/// <summary>
			/// Invalid access.
			/// </summary>
			None = 0,
			/// <summary>
			/// Read and search are available.
			/// </summary>
			Read = 1,
			/// <summary>
			/// Write, modify, rename, remove, move are available.
			/// </summary>
			Write = 1 << 3,
			/// <summary>
			/// Sets bits 0 to 27 (value 268435455), which includes both Read and Write.
			/// </summary>
			All = (1 << 28) - 1
		}

		#endregion

		/// <summary>
		/// If the lookup does not return exactly one row, only the ID is set and every other field
		/// keeps its default value.
		/// </summary>
		public Mailbox(Guid mailboxId) {
			_id = mailboxId;
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				DataSet ds = Mcsp.McRsMailboxSelectById(conn, _id);
				if(ds.Tables[0].Rows.Count == 1) {
					DataRow row = ds.Tables[0].Rows[0];
					_ownerId = (Guid)row["mb_owner_id"];
					_name = (string)row["mb_name"];
					_desc = (string)row["mb_desc"];
					_usedSize = (long)row["mb_usedSize"];
					_resType = (Mcsp.ResourceType)row["mb_resourceType"];
				}
			}
		}

		internal Mailbox(Guid id, Guid ownerId, string name, string desc, long usedSize, Mcsp.ResourceType resType) {
			_id = id;
			_ownerId = ownerId;
			_rootFolder = new MailboxFolder();
			_name = name;
			_desc = desc;
			_usedSize = usedSize;
			_resType = resType;
		}

		/// <summary>
		/// Root folder
		/// </summary>
		public MailboxFolder RootFolder {
			get {
				return _rootFolder;
			}
		}

		/// <summary>
		/// Unique ID
		/// </summary>
		public Guid ID {
			get { return _id; }
		}

		/// <summary>
		/// Domain User Id
		/// </summary>
		public Guid OwnerID {
			get { return _ownerId; }
		}


		/// <summary>
		/// Mailbox name
		/// </summary>
		public string Name {
			get { return _name; }
		}

		/// <summary>
		/// Description
		/// </summary>
		public string Description {
			get { return _desc; }
		}

		public long SpaceUsed {
			get { return _usedSize; }
		}

		public bool Reserved {
			get { return _resType == Mcsp.ResourceType.Default; }
		}

		public void Remove() {
			if(Reserved) {
				throw new ReservedNameException();
			}

			SqlTransaction tran = null;
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			// The folder table is read once and passed to RemoveSubFolder together with the root
			// folder id.
			DataTable tbl = Mcsp.McMailboxFolderSelectByMbId(conn, _id).Tables[0];
			try {
				conn.Open();
				Guid subFolderId = McspEx.GetRootMailboxFolderId(conn, _id);
				tran = conn.BeginTransaction();
				// Sub-folders are removed before the root folder, and both steps share one
				// transaction.
				MailboxFolder.RemoveSubFolder(conn, tran, tbl, subFolderId);
				MailboxFolder.RemoveFolder(conn, tran, subFolderId);
				tran.Commit();
			}
			catch(SqlException) {
				if(tran != null) {
					tran.Rollback();
				}
				throw;
			}
			finally {
				conn.Close();
			}
		}

		public static RsAccessFlag GetAccessFlag(Guid domainUserId, Guid mailboxId) {
			int accFlag;

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try {
				conn.Open();
				Mcsp.McspGetAccessFlag(conn, domainUserId, mailboxId, out accFlag);
			}
			catch {
				accFlag = (int)RsAccessFlag.None;
			}
			finally {
				conn.Close();
			}

			return (RsAccessFlag)accFlag;
		}

		public void SetDisplayOrder(int order) {
			// The update runs only for a non-reserved mailbox with order above 100. For example,
			// order 100 or a reserved mailbox is silently ignored.
			if(!Reserved && order > 100) {
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try {
					conn.Open();
					Mcsp.McRsMailboxUpdateOrder(conn, _id, order);
				}
				finally {
					conn.Close();
				}
			}
		}
	}
}
