/*
 * Gathers all mailboxes a user can reach and builds each one's folder tree. The first read of
 * MyMailboxes or ShareMailboxes runs one query for the user's mailboxes and splits the rows by
 * owner. Each mailbox then has its folders read on a separate connection. Its tree is built
 * recursively by following md_parent from the top-level rows. The _loaded flag caches the result
 * for the object's lifetime. FindFolder walks the cached trees.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// A user's mailboxes, his own and the shared ones, each with its folder tree.
	/// </summary>
	public class UserMailbox {
		private Guid _domainUserId;
		private Mailbox[] _myMailboxArray;
		private Mailbox[] _shareMailboxArray;
		/// <summary>
		/// False until both arrays are built; while false, each mailbox property access goes back
		/// to the database.
		/// </summary>
		private bool _loaded;

		public UserMailbox(Guid domainUserId) {
			_domainUserId = domainUserId;
		}

		/// <summary>
		/// The mailboxes the user owns
		/// </summary>
		public Mailbox[] MyMailboxes {
			get {
				LoadMailboxes();
				return _myMailboxArray;
			}
		}

		/// <summary>
		/// The mailboxes shared with the user
		/// </summary>
		public Mailbox[] ShareMailboxes {
			get {
				LoadMailboxes();
				return _shareMailboxArray;
			}
		}

		/// <summary>
		/// Searches the owned mailboxes first and the shared ones second, depth-first from each
		/// root. Returns the first folder whose ID matches, or null. Calling it triggers the load
		/// if none has happened yet.
		/// </summary>
		public MailboxFolder FindFolder(Guid folderId) {
			foreach(Mailbox mailbox in MyMailboxes) {
				MailboxFolder folder = FindSubFolder(mailbox.RootFolder, folderId);
				if(folder != null) {
					return folder;
				}
			}
			foreach(Mailbox mailbox in ShareMailboxes) {
				MailboxFolder folder = FindSubFolder(mailbox.RootFolder, folderId);
				if(folder != null) {
					return folder;
				}
			}
			return null;
		}

		private void LoadMailboxes() {
			if(!_loaded) {
				using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
					DataSet ds = Mcsp.McRsMailboxSelectByUser(conn, _domainUserId);
					// Rows whose mb_owner_id equals the user's id become the user's own mailboxes;
					// rows with any other owner become shared ones.
					_myMailboxArray = LoadMailboxes(ds.Tables[0].Select("mb_owner_id='" + _domainUserId.ToString() + "'", ""));
					_shareMailboxArray = LoadMailboxes(ds.Tables[0].Select("mb_owner_id<>'" + _domainUserId.ToString() + "'", ""));
				}
				// Set only after both arrays are filled, so a query that throws leaves it false
				// and the next access tries again.
				_loaded = true;
			}
		}

		private Mailbox[] LoadMailboxes(DataRow[] rows) {
			Mailbox[] mailboxes = new Mailbox[rows.Length];
			for(int i = 0; i < rows.Length; i++) {
				DataRow row = rows[i];
				mailboxes[i] = new Mailbox((Guid)row["resourceId"], (Guid)row["mb_owner_id"], (string)row["mb_name"],
					(string)row["mb_desc"], (long)row["mb_usedSize"], (Mcsp.ResourceType)row["mb_resourceType"]);
				// Folders are read straight away with their own connection, so n mailboxes cost n
				// + 1 queries.
				LoadFolder(mailboxes[i]);
			}
			return mailboxes;
		}

		private void LoadFolder(Mailbox mailbox) {
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				DataTable dt = Mcsp.McMailboxFolderSelectByMbId(conn, mailbox.ID).Tables[0];
				// Top-level folders are the rows whose md_parent is Guid.Empty. Their properties
				// go into the mailbox's RootFolder, and their children are loaded beneath it.
				foreach(DataRow row in dt.Select(String.Format("md_parent='{0}'", Guid.Empty), "md_name")) {
					Guid folderId = (Guid)row["md_id"];
					mailbox.RootFolder.SetProp(folderId, (string)row["md_name"], (int)row["md_msgNum"], (int)row["md_newMsgNum"],
						(long)row["md_usedSize"], mailbox.ID, (int)row["md_flag"]);
					mailbox.RootFolder.RelatedMailbox = mailbox;
					LoadSubFolder(dt, mailbox.RootFolder, folderId, mailbox.ID);
				}
			}
		}

		private void LoadSubFolder(DataTable dt, MailboxFolder parentFolder, Guid parentId, Guid mailboxId) {
			DataRow[] rows = dt.Select(String.Format("md_parent='{0}'", parentId.ToString()), "md_name");

			// Sized to the number of child rows, which come ordered by md_name. The recursion
			// stops at a folder with no child rows.
			parentFolder.AllocSubFolderArray(rows.Length);
			for(int i = 0; i < rows.Length; i++) {
				DataRow row = rows[i];
				Guid folderId = (Guid)row["md_id"];
				MailboxFolder folder = new MailboxFolder(folderId, (string)row["md_name"], (int)row["md_msgNum"], (int)row["md_newMsgNum"],
					(long)row["md_usedSize"], mailboxId, parentId, (int)row["md_flag"],
					GlobalConfig.SchemaVersion >= 743 ? McspUtil.IsNull(row["md_order"], -1) : -1);
				parentFolder.SubFolders[i] = folder;
				LoadSubFolder(dt, folder, folderId, mailboxId);
			}
		}

		/// <summary>
		/// Returns the folder itself if its ID matches, otherwise the first match found recursively
		/// in its subfolders, or null.
		/// </summary>
		private MailboxFolder FindSubFolder(MailboxFolder folder, Guid folderId) {
			if(folder.ID == folderId) {
				return folder;
			}
			foreach(MailboxFolder subFolder in folder.SubFolders) {
				MailboxFolder foundFolder = FindSubFolder(subFolder, folderId);
				if(foundFolder != null) {
					return foundFolder;
				}
			}
			return null;
		}
	}
}
