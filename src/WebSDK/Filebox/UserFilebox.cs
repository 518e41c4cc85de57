/*
 * Gives one domain user's view of fileboxes: the ones they own, the ones shared with them, their
 * guest subscriptions and their space figures. Each of these is read from the database on first
 * access and then cached in fields for the life of the object. LoadFileboxes splits one query into
 * owned and shared arrays by comparing fb_owner_id with the user id, and LoadFolder and
 * LoadSubFolder build each filebox's folder tree from one folder table. FindFolder searches those
 * cached trees. CreateMyFilebox, Subscribe and Unsubscribe write to the database but leave the
 * cached arrays unchanged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    public class UserFilebox
    {
        private Guid _domainUserId;
        private Filebox[] _myFileboxArray;
        private Filebox[] _shareFileboxArray;
        private Filebox[] _subscribeFileboxArray;
        private GuestSubscribe[] _guestSubscribes;
        /// <summary>
        /// One flag covers both MyFileboxes and ShareFileboxes, because a single load fills both
        /// arrays.
        /// </summary>
        private bool _loaded = false;

        /// <summary>
        /// -1 means the value has not been read yet. The first read of either property fetches both
        /// values in one call; if the database itself returns -1, every later read queries again.
        /// </summary>
        private long _spaceAllowed = -1;
        private long _spaceUsed = -1;

        public UserFilebox(Guid domainUserId)
        {
            _domainUserId = domainUserId;
		}

        public Filebox[] MyFileboxes
        {
            get
            {
                LoadFileboxes();
                return _myFileboxArray;
            }
        }

        public Filebox[] ShareFileboxes
        {
            get
            {
                LoadFileboxes();
                return _shareFileboxArray;
            }
        }

        public Filebox[] SubscribeFileboxes
        {
            get
            {
                // The result is cached after the first build. An empty result gives an empty,
                // non-null array, which stays cached. Subscribed boxes get a max size of 0,
                // fb_guestAccess as their flags, and ResourceType.Default.
                if (_subscribeFileboxArray == null)
                {
                    using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                    {
                        DataSet ds = McspEx.McRsFileboxSelectBySubscribe(conn, _domainUserId);
                        _subscribeFileboxArray = new Filebox[ds.Tables[0].Rows.Count];

                        int i = 0;
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            Filebox filebox = new Filebox((Guid)dr["fb_id"], (string)dr["fb_name"],
                                (string)dr["fb_desc"], (long)dr["fb_usedSize"], (int)dr["fb_fileNum"], 0,
                                (Filebox.RsAccessFlag)dr["fb_guestAccess"], Mcsp.ResourceType.Default);
                            _subscribeFileboxArray[i++] = filebox;
                            LoadFolder(filebox);
                        }
                    }
                }
                return _subscribeFileboxArray;
            }
        }

        public GuestSubscribe[] GuestSubscribe
        {
            get
            {
                // Each row yields the filebox id, the name and the fb_myPwd value for one
                // GuestSubscribe, and the array is cached after the first read.
                if (_guestSubscribes == null)
                {
                    using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                    {
                        DataSet ds = Mcsp.McRsFileboxSelectBySubscribe(conn, _domainUserId);
                        _guestSubscribes = new GuestSubscribe[ds.Tables[0].Rows.Count];

                        int i = 0;
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            Guid fileboxId = (Guid)dr["fb_id"];
                            string name = (string)dr["fb_name"];
                            string pwd = (string)dr["fb_myPwd"];

                            _guestSubscribes[i++] = new GuestSubscribe(fileboxId, name, pwd);
                        }
                    }
                }
                return _guestSubscribes;
            }
        }
        
        public long SpaceAllowed
        {
            get
            {
                if (_spaceAllowed == -1)
                {
                    using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                    {
                        Mcsp.McDomainUserGetFileboxUsage(conn, _domainUserId, out _spaceAllowed, out _spaceUsed);
                    }
                }

                return _spaceAllowed;
            }
        }

        public long SpaceUsed
        {
            get
            {
                if (_spaceUsed == -1)
                {
                    using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                    {
                        Mcsp.McDomainUserGetFileboxUsage(conn, _domainUserId, out _spaceAllowed, out _spaceUsed);
                    }
                }

                return _spaceUsed;
            }
        }

        /// <summary>
        /// Triggers the load and searches owned fileboxes before shared ones, each tree in
        /// pre-order, returning the first folder with a matching id or null. Subscribed fileboxes
        /// are not searched.
        /// </summary>
        public FileboxFolder FindFolder(Guid folderId)
        {
            FileboxFolder folder;

            foreach (Filebox f in this.MyFileboxes)
            {
                folder = FindSubFolder(f.RootFolder, folderId);
                if (folder != null)
                {
                    return folder;
                }
            }

			foreach (Filebox f in this.ShareFileboxes)
			{
				folder = FindSubFolder(f.RootFolder, folderId);
				if (folder != null)
				{
					return folder;
				}
			}
			return null;
		}

        /// <summary>
        /// Checks the name with FileboxFolder.IsValidFolderName, then inserts the filebox and a
        /// resource-user row for this user in one transaction. Any exception, including a null
        /// guestInfo, rolls back and is rethrown.
        /// </summary>
        public void CreateMyFilebox(string name, string description, GuestInfo guestInfo)
        {
            if (!FileboxFolder.IsValidFolderName(name))
            {
                throw new InvalidNameException();
            }

            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlTransaction tran = null;
            try
            {
                conn.Open();
                tran = conn.BeginTransaction();
                Guid fileboxId = Mcsp.McRsFileboxInsert(conn, tran, this._domainUserId, name, description,
                    2, -1, guestInfo.AllowAccess ? 1 : 0, guestInfo.Password, (int)guestInfo.AccessFlag);
                // 0x0fffffff is the same value that AddressBook.RsAccessFlag.All uses.
                Mcsp.McResourceDomainUserInsert(conn, tran, this._domainUserId, fileboxId, 0x0fffffff);
                tran.Commit();
            }
            catch (Exception)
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
        /// Runs without a transaction; an exception propagates after the connection is closed.
        /// </summary>
        public void Subscribe(GuestSubscribe guest)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McFileboxGuestSubscribeInsert(conn, null, this._domainUserId, guest.FileboxID, guest.Name, guest.Password);
            }
            finally
            {
                conn.Close();
            }
        }

        public void Unsubscribe(Guid fileboxId)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McFileboxGuestSubscribeDelete(conn, null, this._domainUserId, fileboxId);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Rows whose fb_owner_id equals the user id text become owned boxes, and all others become
        /// shared boxes with an empty description. Three rows with one owned give arrays of length
        /// 1 and 2. _loaded is set only after both arrays are filled, so an exception leaves it
        /// false and the next access retries.
        /// </summary>
        private void LoadFileboxes()
        {
            if (!_loaded)
            {
                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    DataSet ds = Mcsp.McRsFileboxSelectByUser(conn, this._domainUserId);

                    int i = 0;
                    DataRow[] dra = ds.Tables[0].Select("fb_owner_id='" + this._domainUserId.ToString() + "'", "");
                    this._myFileboxArray = new Filebox[dra.Length];
                    foreach (DataRow dr in dra)
                    {
                        Filebox filebox = new Filebox((Guid)dr["resourceId"], (string)dr["fb_name"],
                            (string)dr["fb_desc"], (long)dr["fb_usedSize"], (int)dr["fb_fileNum"], (long)dr["fb_maxSize"],
                            (Filebox.RsAccessFlag)dr["accessFlag"], (Mcsp.ResourceType)dr["fb_resourceType"]);
                        _myFileboxArray[i++] = filebox;
                        LoadFolder(filebox);
                    }

                    i = 0;
                    dra = ds.Tables[0].Select("fb_owner_id<>'" + this._domainUserId.ToString() + "'", "");
                    this._shareFileboxArray = new Filebox[dra.Length];
                    foreach (DataRow dr in dra)
                    {
                        Filebox filebox = new Filebox((Guid)dr["resourceId"], (string)dr["fb_name"],
                            "", (long)dr["fb_usedSize"], (int)dr["fb_fileNum"], (long)dr["fb_maxSize"],
                            (Filebox.RsAccessFlag)dr["accessFlag"], (Mcsp.ResourceType)dr["fb_resourceType"]);
                        _shareFileboxArray[i++] = filebox;
                        LoadFolder(filebox);
                    }

                    _loaded = true;
                }
            }
        }

        /// <summary>
        /// Root rows are those whose fd_parent is Guid.Empty, sorted by name. Each one overwrites
        /// RootFolder's properties and subfolder array, so when several such rows exist, the last
        /// one by fd_name remains; with none, RootFolder is left unchanged.
        /// </summary>
        private void LoadFolder(Filebox filebox)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataTable dt = Mcsp.McFileboxFolderSelectByFbId(conn, filebox.ID).Tables[0];

                foreach (DataRow dr in dt.Select(string.Format("fd_parent='{0}'", System.Guid.Empty), "fd_name"))
                {
                    Guid folderId = (Guid)dr["fd_id"];
                    filebox.RootFolder.SetProp((Guid)dr["fd_id"], (string)dr["fd_name"], filebox.ID);
                    filebox.RootFolder.RelatedFilebox = filebox;
                    LoadSubFolder(dt, filebox.RootFolder, folderId, filebox.ID);
                }
            }
        }

        /// <summary>
        /// Sizes each parent's array to its exact child count and fills it in name order before
        /// recursing. Leaf folders get zero-length arrays, which lets FindSubFolder iterate
        /// SubFolders without a null check.
        /// </summary>
        private void LoadSubFolder(DataTable dt, FileboxFolder parentFolder, Guid parentId, Guid fileboxId)
        {
            int i = 0;
            DataRow[] dra = dt.Select(string.Format("fd_parent='{0}'", parentId.ToString()), "fd_name");
            parentFolder.AllocSubFolderArray(dra.Length);
            foreach (DataRow dr in dra)
            {
                Guid folderId = (Guid)dr["fd_id"];
                FileboxFolder folder = new FileboxFolder(folderId, (string)dr["fd_name"], fileboxId);
                parentFolder.SubFolders[i++] = folder;
                LoadSubFolder(dt, folder, folderId, fileboxId);
            }
        }

        /// <summary>
        /// Checks the node before its children, so searching for B in Root→A→B visits Root, then A,
        /// then B.
        /// </summary>
        private FileboxFolder FindSubFolder(FileboxFolder folder, Guid folderId)
        {
            FileboxFolder subFolder;

            if (folder.ID == folderId)
            {
                return folder;
            }

            foreach (FileboxFolder sFolder in folder.SubFolders)
            {
                subFolder = FindSubFolder(sFolder, folderId);
                if (subFolder != null)
                {
                    return subFolder;
                }
            }
            return null;
        }
    }
}
