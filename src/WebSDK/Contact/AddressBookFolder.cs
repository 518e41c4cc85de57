/*
 * Represents one folder in an address book's folder tree and applies folder and contact changes to
 * the database. A folder is loaded by id or built from values already read, and a parent of
 * Guid.Empty marks the root. CreateSubFolder, Rename and Remove change the tree. Remove walks it
 * depth first inside one transaction, deletes each folder's contacts through LdapConnector, and
 * deletes the whole address book when the folder being removed is the root. Export, Import,
 * GetContacts, AddContact and AddContactGroup work on the contacts stored under this folder's id,
 * and several of these write paths check the license first, throwing InvalidLicenseException when
 * it is not valid.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
	public class AddressBookFolder
	{

		#region Constructor, Properties, Methods
		/// <summary>
		/// Stays null until AllocSubFolderArray sizes it; callers then fill its slots through
		/// SubFolders.
		/// </summary>
		private AddressBookFolder[] _subFolders;
		private Guid _id;
		private Guid _addrbookId;
		private string _name;
		private AddressBook _addrbook;
		private bool _isRootFolder;

		/// <summary>
		/// Reads the folder row by id. When the query returns anything other than exactly one row,
		/// only the id is set: the name stays null, AddressBookID stays Guid.Empty and IsRootFolder
		/// stays false.
		/// </summary>
		public AddressBookFolder(Guid folderId)
		{
			_id = folderId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McAddressBookFolderSelectById(conn, _id);
				if (ds.Tables[0].Rows.Count == 1)
				{
					DataRow dr = ds.Tables[0].Rows[0];
					_addrbookId = (Guid)dr["ab_id"];
					_name = (string)dr["bf_name"];
					_isRootFolder = ((Guid)dr["bf_parent"] == System.Guid.Empty);
				}
			}
		}

		/// <summary>
		/// Leaves every field at its default so that SetProp can fill the identity later.
		/// IsRootFolder then reports false, since SetProp never sets it.
		/// </summary>
		internal AddressBookFolder()
		{
		}

		/// <summary>
		/// Marks the folder as the root when parentId is Guid.Empty; no database access is done.
		/// </summary>
		internal AddressBookFolder(Guid id, string name, Guid addrbookId, Guid parentId)
		{
			_id = id;
			_name = name;
			_addrbookId = addrbookId;
			_isRootFolder = (parentId == System.Guid.Empty);
		}

		/// <summary>
		/// Replaces any existing array, so subfolders already attached are dropped, and each new
		/// slot starts null.
		/// </summary>
		internal void AllocSubFolderArray(int count)
		{
			_subFolders = new AddressBookFolder[count];
		}

		public AddressBookFolder[] SubFolders
		{
			get
			{
				return _subFolders;
			}
		}

		public Guid ID
		{
			get
			{
				return _id;
			}
		}

		public Guid AddressBookID
		{
			get
			{
				return _addrbookId;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public bool IsRootFolder
		{
			get
			{
				return _isRootFolder;
			}
		}

		internal AddressBook RelatedAddressBook
		{
			set
			{
				_addrbook = value;
			}
		}

		/// <summary>
		/// Fills only the id, name and book id; the root flag and the subfolder array are left as
		/// they are.
		/// </summary>
		internal void SetProp(Guid id, string name, Guid addrbookId)
		{
			_id = id;
			_name = name;
			_addrbookId = addrbookId;
		}

        /// <summary>
        /// Checks the license, then the name, and inserts a child of this folder under the same
        /// address book, returning the new id. If the insert throws, the connection is closed and
        /// the exception propagates, so the Guid.Empty start value is not returned on failure.
        /// </summary>
        public System.Guid CreateSubFolder(string folderName)
        {
			if (!User.LicenseCheck.IsValid())
			{
				throw new InvalidLicenseException(Resource.Common.Exception_License);
			}

            if (!IsValidFolderName(folderName))
            {
                throw new InvalidNameException();
            }

            Guid folderId = System.Guid.Empty;
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                folderId = Mcsp.McAddressBookFolderInsert(conn, null, this._addrbookId, folderName, this._id);
            }
            finally
            {
                conn.Close();
            }
            return folderId;
        }

        /// <summary>
        /// Uses the same character rules as CreateSubFolder and passes SqlGuid.Null as the last
        /// argument, next to the new name. No license check is made here.
        /// </summary>
        public void Rename(string folderName)
        {
            if (!IsValidFolderName(folderName))
            {
                throw new InvalidNameException();
            }

            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McAddressBookFolderUpdate(conn, null, this._id, folderName, System.Data.SqlTypes.SqlGuid.Null);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Removes this folder and every folder below it. All folder rows of the book are read
        /// once, and the root is the row whose bf_parent is Guid.Empty. For a book whose
        /// ab_resourceType is 1, removing the root throws ReservedNameException before anything is
        /// changed.
        /// </summary>
        public void Remove()
        {
            SqlTransaction tran = null;
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataTable dt = Mcsp.McAddressBookFolderSelectByAbId(conn, this._addrbookId).Tables[0];
                // If no row has an empty bf_parent, indexing the empty Select result throws
                // IndexOutOfRangeException.
                Guid rootFolderId = (Guid)dt.Select(string.Format("bf_parent='{0}'", System.Guid.Empty))[0]["bf_id"];
                if (this.ID == rootFolderId && McspUtil.GetScalarInt32(Mcsp.McRsAddressBookSelectById(conn, this._addrbookId), "ab_resourceType") == 1)
                {
                    throw new ReservedNameException();
                }

                try
                {
                    conn.Open();
                    tran = conn.BeginTransaction();
                    // Descendants go first, each child's subtree before the child itself, and then
                    // this folder. The root row is not deleted here; instead, once the commit
                    // succeeds, the book itself is deleted outside the transaction. For example,
                    // removing the root of a book with folders A and A/B deletes B, then A,
                    // commits, and then deletes the book.
                    RemoveSubFolder(conn, tran, dt, this.ID);
                    if (this.ID != rootFolderId)
                    {
                        RemoveFolder(conn, tran, this.ID);
                    }
                    tran.Commit();
                    // Clearing tran after Commit keeps the catch block from calling Rollback on a
                    // transaction that has already committed.
                    tran = null;

                    if (this.ID == rootFolderId)
                    {
                        Mcsp.McRsAddressBookDelete(conn, this._addrbookId);
                    }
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
                    conn.Close();
                }
            }
        }

        #region Util functions
        /// <summary>
        /// Recurses over the in-memory table, so children are deleted before their parent. The
        /// table is never updated, so rows already deleted in the database still match during the
        /// walk.
        /// </summary>
        internal static void RemoveSubFolder(SqlConnection conn, SqlTransaction tran, DataTable dt, Guid parentId)
        {
            foreach (DataRow dr in dt.Select(string.Format("bf_parent='{0}'", parentId.ToString())))
            {
                RemoveSubFolder(conn, tran, dt, (Guid)dr["bf_id"]);
                RemoveFolder(conn, tran, (Guid)dr["bf_id"]);
            }
        }

        /// <summary>
        /// Reads the folder's contacts on a second connection, outside the caller's transaction,
        /// and asks LdapConnector to delete each one. The loop stops at the first DeleteContact
        /// that returns false, and the remaining contacts are skipped. The folder row is then
        /// deleted on the caller's connection and transaction.
        /// </summary>
        internal static void RemoveFolder(SqlConnection conn, SqlTransaction tran, Guid folderId)
        {
            using (SqlConnection conn2 = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McAddressBookContactSelectByFolderId(conn2, folderId);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    TORVINIA.MailCarrier.AuxLib.LdapConnector connector = new TORVINIA.MailCarrier.AuxLib.LdapConnector(GlobalConfig.ConnString, System.Guid.Empty);
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        Guid contactId = (Guid)dr["ct_id"];
                        if (!connector.DeleteContact(contactId))
                        {
                            break;
                        }
                    }
                }
                Mcsp.McAddressBookFolderDelete(conn, tran, folderId);
            }
        }

        /// <summary>
        /// A name is valid when it contains none of the listed characters, so "a/b" fails and
        /// "Friends" passes. An empty string passes, and a null name throws from IndexOfAny.
        /// </summary>
        internal static bool IsValidFolderName(string folderName)
        {
            char[] invalidChars = new char[] { '\\', '/', '*', ':', '*', '?', '"', '<', '>', '|' };
            return (folderName.IndexOfAny(invalidChars) == -1);
        }
        #endregion


        /// <summary>
        /// Writes only entries of type Contact and skips groups. The exporter is disposed when the
        /// loop ends, even if an exception is thrown.
        /// </summary>
        public void Export(string csvFile)
        {
            using (ExportContacts exportor = new ExportContacts(csvFile))
            {
                foreach (Contact contact in this.GetContacts())
                {
                    if (contact.Type == Contact.ContactType.Contact)
                    {
                        exportor.AddContact(contact);
                    }
                }
            }
        }

        /// <summary>
        /// After the license check, hands the file to ImportContacts with this folder's id as the
        /// target and returns its result unchanged.
        /// </summary>
        public int Import(string csvFile, bool overwrite)
        {
			if (!User.LicenseCheck.IsValid())
			{
				throw new InvalidLicenseException(Resource.Common.Exception_License);
			}

            ImportContacts importor = new ImportContacts();
            return importor.Import(csvFile, this._id, overwrite);
        }

        /// <summary>
        /// An empty filter and an empty sort expression make DataTable.Select return every row in
        /// the table's own order.
        /// </summary>
        public Contact[] GetContacts()
        {
            Contact[] contacts;

            this.LoadContacts(out contacts, "", "");

            return contacts;
        }

        /// <summary>
        /// rowFilter and sortExpr use DataTable.Select syntax over the contact columns, for example
        /// "ct_display LIKE 'A%'" and "ct_display ASC".
        /// </summary>
        public Contact[] GetContacts(string rowFilter, string sortExpr)
        {
            Contact[] contacts;

            this.LoadContacts(out contacts, rowFilter, sortExpr);

            return contacts;
        }

        /// <summary>
        /// Accepts only entries of type Contact. The image file is opened before any database work,
        /// so a missing file throws before anything is inserted. Returns the new id, or Guid.Empty
        /// when a SqlException rolled the insert back; LdapConnector.CreateContact runs only after
        /// a successful commit.
        /// </summary>
        public Guid AddContact(Contact contact, string imageFile)
        {
			if (!User.LicenseCheck.IsValid())
			{
				throw new InvalidLicenseException(Resource.Common.Exception_License);
			}

            if (contact.Type != Contact.ContactType.Contact)
            {
                throw new ArgumentException("The type of contact must be ContactType.Contact");
            }
            System.IO.FileStream fStream = null;
            if (imageFile != "")
            {
                fStream = new System.IO.FileStream(imageFile, System.IO.FileMode.Open);
            }
            bool success = false;

            Guid id = System.Guid.Empty;
            SqlTransaction tran = null;
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                // binaryPtr is filled by the insert through ref and then passed to
                // StoreBinaryData, which writes the image in the same transaction, so a
                // SqlException while writing the image also rolls back the contact row.
                SqlBinary binaryPtr = new SqlBinary();

                conn.Open();
                tran = conn.BeginTransaction();
                // A null Memo becomes "", Email2 and Email3 pass through GetSqlString, and a
                // Birthday with no value becomes SqlDateTime.Null. Title is passed at two
                // positions.
                id = Mcsp.McAddressBookContactInsert(conn, tran, this._id, 1, 
                    contact.FirstName, contact.LastName, contact.MiddleName, contact.DisplayName, contact.Title, "", contact.Email,
                    contact.HomeStreet, contact.HomeCity, contact.HomeZipcode, contact.HomeState, contact.HomeCountry,
                    contact.HomePhone, contact.HomeFax, contact.HomeMobile, contact.HomeWebpage,
                    contact.JobStreet, contact.JobCity, contact.JobZipcode, contact.JobState, contact.JobCountry, contact.JobWebpage,
                    contact.JobPhone, contact.JobFax, "", contact.JobCompany, contact.Title, contact.JobDepartment,
                    contact.JobOffice, contact.Memo == null ? "" : contact.Memo, McspUtil.GetSqlString(contact.Email2),
                    McspUtil.GetSqlString(contact.Email3), contact.Birthday == null ? SqlDateTime.Null : contact.Birthday.Value, ref binaryPtr);
                if (fStream != null)
                {
                    Contact.StoreBinaryData(conn, tran, (byte[])binaryPtr, fStream);
                }
                tran.Commit();
                success = true;
            }
            catch (SqlException)
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                id = System.Guid.Empty;
            }
            finally
            {
                conn.Close();
            }

            if (success)
            {
                TORVINIA.MailCarrier.AuxLib.LdapConnector ldapConn = new TORVINIA.MailCarrier.AuxLib.LdapConnector(GlobalConfig.ConnString, Guid.Empty);
                ldapConn.CreateContact(id);
            }

            return id;
        }

        /// <summary>
        /// Accepts only ContactGroup entries. The insert stores just the display name and memo,
        /// with every other field empty or null.
        /// </summary>
        public void AddContactGroup(Contact contact, ContactGroupItem[] groupItems)
        {
			if (!User.LicenseCheck.IsValid())
			{
				throw new InvalidLicenseException(Resource.Common.Exception_License);
			}

            if (contact.Type != Contact.ContactType.ContactGroup)
            {
                throw new ArgumentException("The type of contact must be ContactType.ContactGroup");
            }

            Guid id = System.Guid.Empty;
            SqlTransaction tran = null;
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                SqlBinary binaryPtr = new SqlBinary();
                conn.Open();
                tran = conn.BeginTransaction();
                id = Mcsp.McAddressBookContactInsert(conn, tran, this._id, 2, "", "", "", 
                    contact.DisplayName, "", "", "",
                    "", "", "", "", "", "", "", "", "",
                    "", "", "", "", "", "", "",
                    "", "", "", "", "", "",
                    contact.Memo, SqlString.Null, SqlString.Null,  SqlDateTime.Null, ref binaryPtr);
                // Adds one member row per item inside the same transaction, and an empty array
                // gives a group with no members. A SqlException rolls everything back and is
                // rethrown, so no partial group remains; SetID runs only after the commit.
                foreach (ContactGroupItem item in groupItems)
                {
                    Mcsp.McAddressBookContactGroupInsert(conn, tran, id, item.ID);
                }
                tran.Commit();
                contact.SetID(id);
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
                conn.Close();
            }
        }

        /// <summary>
        /// Reads every contact of this folder, then filters and sorts the rows in memory with
        /// DataTable.Select. Email2 and Email3 become "" when null, Memo stays null, and Birthday
        /// is set only when present. Every other column is cast directly and throws on DBNull.
        /// ExistImage is true only when imglen exceeds 1, so 0 or 1 give false.
        /// </summary>
        private void LoadContacts(out Contact[] contacts, string rowFilter, string sortExpr)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McAddressBookContactSelectByFolderId(conn, _id);
                DataRow[] drs = ds.Tables[0].Select(rowFilter, sortExpr);
                contacts = new Contact[drs.Length];
                for (int i = 0; i < drs.Length; ++i)
                {
                    DataRow dr = drs[i];
                    Contact contact = new Contact((Guid)dr["ct_id"]);
                    contact.Type = (Contact.ContactType)dr["ct_type"];
                    contact.FirstName = (string)dr["ct_firstname"];
                    contact.LastName = (string)dr["ct_lastname"];
                    contact.MiddleName = (string)dr["ct_middlename"];
                    contact.DisplayName = (string)dr["ct_display"];
                    contact.Title = (string)dr["ct_title"];
                    contact.Email = (string)dr["ct_email"];
                    contact.Email2 = McspUtil.IsNull(dr["ct_email2"], "");
                    contact.Email3 = McspUtil.IsNull(dr["ct_email3"], "");
                    contact.HomeStreet = (string)dr["ct_home_street"];
                    contact.HomeCity = (string)dr["ct_home_city"];
                    contact.HomeZipcode = (string)dr["ct_home_zipcode"];
                    contact.HomeState = (string)dr["ct_home_state"];
                    contact.HomeCountry = (string)dr["ct_home_country"];
                    contact.HomePhone = (string)dr["ct_home_phone"];
                    contact.HomeFax = (string)dr["ct_home_fax"];
                    contact.HomeMobile = (string)dr["ct_home_mobile"];
                    contact.HomeWebpage = (string)dr["ct_home_webpage"];
                    contact.JobStreet = (string)dr["ct_job_street"];
                    contact.JobCity = (string)dr["ct_job_city"];
                    contact.JobZipcode = (string)dr["ct_job_zipcode"];
                    contact.JobState = (string)dr["ct_job_state"];
                    contact.JobCountry = (string)dr["ct_job_country"];
                    contact.JobWebpage = (string)dr["ct_job_webpage"];
                    contact.JobPhone = (string)dr["ct_job_phone"];
                    contact.JobFax = (string)dr["ct_job_fax"];
                    contact.JobCompany = (string)dr["ct_job_company"];
                    contact.JobDepartment = (string)dr["ct_job_department"];
                    contact.JobOffice = (string)dr["ct_job_office"];
                    contact.Memo = McspUtil.IsNull(dr["ct_memo"]) ? null : (string)dr["ct_memo"];
                    if (!McspUtil.IsNull(dr["ct_birthday"]))
                        contact.Birthday = (DateTime)dr["ct_birthday"];
                    contact.ExistImage = ((int)dr["imglen"] > 1);

                    contacts[i] = contact;
                }
            }
        }

		#endregion
	}
}
