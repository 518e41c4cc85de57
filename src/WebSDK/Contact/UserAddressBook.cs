/*
 * Gives one domain user access to their own and shared address books and organizations, plus a
 * contact search. Address books are loaded lazily on the first read of MyAddressBooks or
 * ShareAddressBooks. One query returns every book the user can reach; rows owned by the user go to
 * one array and the rest to the other. Each book's folder table is then built into a name-sorted
 * tree under its root folder. Organizations are cached separately on first read, FindFolder
 * searches the cached folder trees depth-first, and SearchAll always queries the database.
 */
using System;
using System.Data.SqlClient;
using System.Data;

using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    /// <summary>
    /// 代表使用者位址簿的類別
    /// </summary>
    public class UserAddressBook
    {
        // 成員變數宣告
        private Guid _domainUserId;
        /// <summary>
        /// Filled together by LoadAddressBooks and null until then.
        /// </summary>
        private AddressBook[] _myAddrbookArray;
        private AddressBook[] _shareAddrbookArray;
        /// <summary>
        /// Filled on the first read of Organizations and reused afterwards.
        /// </summary>
        private Organization[] _orgzArray;
        /// <summary>
        /// Set after both address-book arrays are built, so later reads skip the query.
        /// </summary>
        private bool _loaded;


        /// <summary>
        /// 建構 UserAddressBook 物件。
        /// </summary>
        /// <param name="domainUserId">網域使用者編號。必須設定此參數。</param>
        public UserAddressBook(Guid domainUserId)
        {
            _domainUserId = domainUserId;
        }

        /// <summary>
        /// 擷取自己所擁有的位址簿陣列
        /// </summary>
        public AddressBook[] MyAddressBooks
        {
            get
            {
                // Triggers the one-time load, so the array reflects the data as it was on first
                // access.
                LoadAddressBooks();
                return _myAddrbookArray;
            }
        }

        /// <summary>
        /// 擷取人工分享的位址簿陣列
        /// </summary>
        public AddressBook[] ShareAddressBooks
        {
            get
            {
                LoadAddressBooks();
                return _shareAddrbookArray;
            }
        }

        /// <summary>
        /// 擷取組織結構陣列
        /// </summary>
        public Organization[] Organizations
        {
            get
            {
                // Null means not loaded yet; an empty result is cached as a zero-length array and
                // not queried again.
                if (_orgzArray == null)
                {
                    using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                    {
                        DataSet ds = Mcsp.McRsOrganizationSelectByUser(conn, _domainUserId);
                        _orgzArray = new Organization[ds.Tables[0].Rows.Count];
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            DataRow row = ds.Tables[0].Rows[i];
                            Organization addrbook = new Organization((Guid)row["resourceId"],
                                                                (string)row["or_name"],
                                                                "",
                                                                (int)row["accessFlag"]);
                            _orgzArray[i] = addrbook;
                        }
                    }
                }
                return _orgzArray;
            }
        }

        /// <summary>
        /// 搜尋位址簿資料夾
        /// </summary>
        /// <param name="folderId">資料夾編號</param>
        /// <returns></returns>
        public AddressBookFolder FindFolder(Guid folderId)
        {
            // Owned books are searched before shared ones, and the first folder with a matching id
            // is returned; null means no book holds it.
            foreach (AddressBook abook in MyAddressBooks)
            {
                AddressBookFolder folder = FindSubFolder(abook.RootFolder, folderId);
                if (folder != null)
                {
                    return folder;
                }
            }
            foreach (AddressBook abook in ShareAddressBooks)
            {
                AddressBookFolder folder = FindSubFolder(abook.RootFolder, folderId);
                if (folder != null)
                {
                    return folder;
                }
            }
            return null;
        }

        /// <summary>
        /// 擷取所有符合條件的聯絡人物件陣列
        /// </summary>
        /// <param name="nameKeyword">使用者姓名關鍵字</param>
        /// <param name="emailKeyword">電子郵件關鍵字</param>
        /// <param name="companyKeyword">公司關鍵字</param>
        /// <param name="addressKeyword">地址關鍵字</param>
        /// <param name="telKeyword">電話關鍵字</param>
        /// <returns></returns>
        public Contact[] SearchAll(string nameKeyword, string emailKeyword, string companyKeyword, string addressKeyword, string telKeyword, string userQuery)
        {
            // A non-empty userQuery replaces all keyword conditions. Otherwise each non-empty
            // keyword adds one parenthesized group of ORed LIKE tests, passed through
            // McspUtil.GetKeyword4Like, and the groups are joined with AND.
            string condition;
            if (userQuery != "")
            {
                condition = userQuery;
            }
            else
            {
                condition = "";
                if (nameKeyword != "")
                {
                    condition += String.Format("(ct_display LIKE '%{0}%')", McspUtil.GetKeyword4Like(nameKeyword));
                }
                if (emailKeyword != "")
                {
                    if (condition != "")
                        condition += " AND ";
                    condition += String.Format("(ct_email LIKE '%{0}%' OR ct_email2 LIKE '%{0}%' OR ct_email3 LIKE '%{0}%')", McspUtil.GetKeyword4Like(emailKeyword));
                }
                if (companyKeyword != "")
                {
                    if (condition != "")
                        condition += " AND ";
                    condition += String.Format("(ct_job_company LIKE '%{0}%' OR ct_job_department LIKE '%{0}%')", McspUtil.GetKeyword4Like(companyKeyword));
                }
                if (addressKeyword != "")
                {
                    if (condition != "")
                        condition += " AND ";
                    condition += String.Format("(ct_home_street LIKE '%{0}%' OR ct_home_city LIKE '%{0}%' OR ct_home_state LIKE '%{0}%' OR ct_home_country LIKE '%{0}%'" +
                                        "OR ct_job_street LIKE '%{0}%' OR ct_job_city LIKE '%{0}%' OR ct_job_state LIKE '%{0}%' OR ct_job_country LIKE '%{0}%')",
                                                                                                    McspUtil.GetKeyword4Like(addressKeyword));
                }
                if (telKeyword != "")
                {
                    if (condition != "")
                        condition += " AND ";
                    condition += String.Format("(ct_job_phone LIKE '%{0}%' OR ct_job_fax LIKE '%{0}%' OR ct_home_phone LIKE '%{0}%'" +
                                                    "OR ct_home_fax LIKE '%{0}%' OR ct_home_mobile LIKE '%{0}%')", McspUtil.GetKeyword4Like(telKeyword));
                }
            }

            // With no condition at all the filter becomes 1=2, which no row satisfies, so an empty
            // array comes back. For example, name 'Li' and tel '02' give '((ct_display LIKE ...)
            // AND (ct_job_phone LIKE ... OR ...))'.
            if (condition == "")
            {
                condition = "1=2";
            }
            else
            {
                condition = "(" + condition + ")";
            }


            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // The finished condition text is passed to Mcsp.McAddressBookContactSearchAll
                // together with the user id.
                DataSet ds = Mcsp.McAddressBookContactSearchAll(conn, _domainUserId, condition);
                Contact[] contacts = new Contact[ds.Tables[0].Rows.Count];
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow row = ds.Tables[0].Rows[i];
                    Contact contact = new Contact((Guid)row["ct_id"]);
                    contact.Type = (Contact.ContactType)row["ct_type"];
                    contact.DisplayName = (string)row["ct_display"];
                    contact.Title = (string)row["ct_title"];
                    contact.Email = (string)row["ct_email"];
                    // Only ct_email2 is read through a NULL default; the other columns are cast
                    // directly, so a NULL in any of them throws InvalidCastException.
                    contact.Email2 = McspUtil.IsNull(row["ct_email2"], "");
                    contact.HomePhone = (string)row["ct_home_phone"];
                    contact.HomeMobile = (string)row["ct_home_mobile"];
                    contact.JobPhone = (string)row["ct_job_phone"];
                    contact.JobFax = (string)row["ct_job_fax"];
                    contact.JobCompany = (string)row["ct_job_company"];
                    contact.JobDepartment = (string)row["ct_job_department"];
                    contacts[i] = contact;
                }
                return contacts;
            }
        }

        /// <summary>
        /// 載入位址簿資料
        /// </summary>
        private void LoadAddressBooks()
        {
            // Runs once per instance; the results are not refreshed later.
            if (!_loaded)
            {
                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    DataSet ds = Mcsp.McRsAddressBookSelectByUser(conn, _domainUserId);

                    //
                    // 處理自己所擁有的位址簿陣列
                    //
                    DataRow[] rows = ds.Tables[0].Select("ab_owner_id='" + _domainUserId.ToString() + "'", "");
                    // Rows whose ab_owner_id equals the user's id, compared in its string form,
                    // are the user's own books.
                    _myAddrbookArray = new AddressBook[rows.Length];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        DataRow row = rows[i];
                        AddressBook addrbook = new AddressBook((Guid)row["resourceId"],
                                                                (string)row["ab_name"],
                                                                "",
                                                                (int)row["accessFlag"]);
                        _myAddrbookArray[i] = addrbook;
                        // Each book's folders are loaded with a separate query and connection.
                        LoadFolder(addrbook);
                    }

                    //
                    // 處理分享的位址簿陣列
                    //
                    rows = ds.Tables[0].Select("ab_owner_id<>'" + _domainUserId.ToString() + "'", "");
                    // All remaining rows, owned by someone else, become the shared list.
                    _shareAddrbookArray = new AddressBook[rows.Length];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        DataRow row = rows[i];
                        AddressBook addrbook = new AddressBook((Guid)row["resourceId"],
                                                                (string)row["ab_name"],
                                                                "",
                                                                (int)row["accessFlag"]);
                        _shareAddrbookArray[i] = addrbook;
                        LoadFolder(addrbook);
                    }
                }
                // Set only after both arrays are complete; if a query throws, the flag stays false
                // and the next access retries.
                _loaded = true;
            }
        }

        /// <summary>
        /// 載入位址簿資料夾
        /// </summary>
        /// <param name="addrbook"></param>
        private void LoadFolder(AddressBook addrbook)
        {
            // Top-level folders are the rows whose bf_parent is Guid.Empty, taken in bf_name
            // order. Each one's properties are applied to the book's RootFolder, and its
            // descendants are built beneath it from the same table.
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataTable dt = Mcsp.McAddressBookFolderSelectByAbId(conn, addrbook.ID).Tables[0];
                DataRow[] rows = dt.Select(String.Format("bf_parent='{0}'", Guid.Empty), "bf_name");
                foreach (DataRow row in rows)
                {
                    Guid folderId = (Guid)row["bf_id"];
                    addrbook.RootFolder.SetProp(folderId, (string)row["bf_name"], addrbook.ID);
                    addrbook.RootFolder.RelatedAddressBook = addrbook;
                    LoadSubFolder(dt, addrbook.RootFolder, folderId, addrbook.ID);
                }
            }
        }

        /// <summary>
        /// 載入位址簿資料夾細節
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="parentFolder"></param>
        /// <param name="parentId"></param>
        /// <param name="addrbookId"></param>
        private void LoadSubFolder(DataTable dt, AddressBookFolder parentFolder, Guid parentId, Guid addrbookId)
        {
            // Selects this folder's children from the already loaded table, sorted by name, so a
            // whole tree needs only one query per book.
            DataRow[] rows = dt.Select(String.Format("bf_parent='{0}'", parentId.ToString()), "bf_name");

            // The subfolder array is sized to the number of child rows found.
            parentFolder.AllocSubFolderArray(rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                DataRow row = rows[i];
                Guid folderId = (Guid)row["bf_id"];
                AddressBookFolder folder = new AddressBookFolder(folderId, (string)row["bf_name"], addrbookId, parentId);
                parentFolder.SubFolders[i] = folder;
                // Each child's subtree is built before the next sibling.
                LoadSubFolder(dt, folder, folderId, addrbookId);
            }
        }

        /// <summary>
        /// 搜尋子資料夾
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        private AddressBookFolder FindSubFolder(AddressBookFolder folder, Guid folderId)
        {
            // Pre-order search: the folder itself is checked before its subfolders.
            if (folder.ID == folderId)
            {
                return folder;
            }
            foreach (AddressBookFolder subFolder in folder.SubFolders)
            {
                AddressBookFolder foundFolder = FindSubFolder(subFolder, folderId);
                if (foundFolder != null)
                {
                    return foundFolder;
                }
            }
            return null;
        }

    }
}
