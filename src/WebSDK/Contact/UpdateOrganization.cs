/*
 * Synchronizes a stored organization's members with a list of CSV member items. BuildTree first
 * copies the organization's current parts and non-external members into an in-memory tree under a
 * placeholder root. Update then walks the list: it resolves each account to a domain user id,
 * finds or creates the part path named in the item's team string, and marks the member node as
 * unchanged, changed or inserted. Nodes that keep the default None state were not in the list.
 * TraverseUpdate finally walks the tree top-down, creating new parts and issuing delete, update or
 * insert calls through the nested McOrganization helpers, each on its own SqlConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using TORVINIA.MailCarrier.StgBase;

using TORVINIA.MailCarrier.WebSDK.Contact;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    /// <summary>
    /// Holds the state of one synchronization run: the domain and organization ids, the tree built
    /// from stored data, the title lookup and the first error message.
    /// </summary>
    internal class UpdateOrganization
    {
        /// <summary>
        /// None is the default for nodes loaded from storage and means the account was not in the
        /// list, so TraverseUpdate deletes it; NoChange causes no write; Changed (implicitly 2) and
        /// Inserted (implicitly 3) lead to an update or an insert.
        /// </summary>
        private enum MemberState { None=0, NoChange=1, Changed, Inserted };

        private Guid _dmId;
        private Guid _orId;
        /// <summary>
        /// Placeholder root whose children are the top-level parts; its OrzID stays Guid.Empty and
        /// TraverseUpdate never creates a record for it.
        /// </summary>
        private OrgzTreePartNode _rootNode;
        /// <summary>
        /// Title lookup created in Update and used by the member create and update helpers, so
        /// those helpers only work after Update has set it.
        /// </summary>
        private McOrgzTitle _ot;
        /// <summary>
        /// Stays empty until a failure; every path that sets it also makes Update return false.
        /// </summary>
        private string _errMsg;

        public UpdateOrganization(Guid dmId, Guid orId)
        {
            _rootNode = new OrgzTreePartNode("[ROOT]");
            _dmId = dmId;
            _orId = orId;
            _errMsg = "";
        }

        /// <summary>
        /// 擷取錯誤訊息
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _errMsg;
            }
        }
        /// <summary>
        /// Returns true only when every item was accepted and every database write succeeded; on
        /// false, ErrorMessage names the failing account or part. With ignoreNoAccount set, items
        /// whose account does not resolve to exactly one domain user are skipped instead of
        /// aborting the run.
        /// </summary>
        public bool Update(OrgzCsvReader.CsvMemberItemList list, bool ignoreNoAccount)
        {
            // The tree must hold the stored state before matching, because any stored member not
            // matched below keeps State None and is deleted later.
            BuildTree();

            bool ret = true;
            // Both lookups load their whole table here, so each item below is resolved by
            // filtering in memory.
            McDomainUser du = new McDomainUser(GlobalConfig.ConnString, _dmId);
            _ot = new McOrgzTitle(GlobalConfig.ConnString, _orId);
            foreach (OrgzCsvReader.CsvMemberItem item in list)
            {
                // Guid.Empty means the account matched zero rows or more than one.
                Guid duId = du.GetDuId(item.Account);
                if (duId != Guid.Empty)
                {
                    // 使用者存在
                    string[] partNames = item.Teams.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // Team paths are split on '/' with empty entries dropped, so 'Sales//East/'
                    // gives ['Sales','East'], while a string of only slashes gives no names and
                    // aborts the run below.
                    if (partNames.Length > 0)
                    {
                        // 建立必要的結構
                        for (int i = 0; i < partNames.Length; i++)
                        {
                            // A slash inside a part name is written as &#47; and restored only
                            // after the split, so 'R&#47;D/Lab' yields the parts 'R/D' and 'Lab'.
                            partNames[i] = partNames[i].Replace("&#47;", "/");
                        }
                        // Finds the part path, creating unsaved nodes for missing levels. The
                        // member is looked up only inside that final part, so an account stored
                        // under another part is inserted here, and its old entry, left at None, is
                        // deleted.
                        OrgzTreePartNode partNode = FindPartNode(partNames);
                        OrgzTreeMemberNode memberNode = partNode.FindMember(item.Account);

                        if (memberNode != null)
                        {
                            // Only display name and title are compared, and both comparisons are
                            // case-sensitive.
                            if (memberNode.DisplayName != item.DisplayName || memberNode.TitleName != item.Title)
                            {
                                memberNode.DisplayName = item.DisplayName;
                                memberNode.TitleName = item.Title;
                                memberNode.State = MemberState.Changed;
                            }
                            else
                            {
                                memberNode.State = MemberState.NoChange;
                            }
                        }
                        else
                        {
                            // Guid.Empty as the record id marks a member that is not stored yet.
                            memberNode = new OrgzTreeMemberNode(Guid.Empty, item.Account, duId,
                                                                    item.DisplayName, item.Title);
                            memberNode.State = MemberState.Inserted;
                            partNode.Members.Add(memberNode);
                        }
                    }
                    else
                    {
                        _errMsg = String.Format("Invalid team name of account '{0}'", item.Account);
                        ret = false;
                        // Stops at the first bad item; TraverseUpdate is then skipped, so nothing
                        // is written to the database.
                        break;
                    }
                }
                else
                {
                    if (!ignoreNoAccount)
                    {
                        _errMsg = String.Format("Cannot find account '{0}'", item.Account);
                        ret = false;
                        break;
                    }
                }
            }

            // Database writes happen only after the whole list has been matched without error.
            if (ret)
            {
                ret = TraverseUpdate(_rootNode, 0);
            }

            return ret;
        }

        /// <summary>
        /// Loads the organization and mirrors its part hierarchy under _rootNode with the stored
        /// ids, so later matching can tell existing parts and members from new ones.
        /// </summary>
        private void BuildTree()
        {
            Organization or = new Organization(_orId);
            or.Load(true);
            
            foreach (OrganizationPart part in or.Parts)
            {
                    TraversePart(part, _rootNode);
            }
        }

        private void TraversePart(OrganizationPart curPart, OrgzTreePartNode parentNode)
        {
            // The stored part keeps its record id, so TraverseUpdate will not create it again.
            OrgzTreePartNode newNode = new OrgzTreePartNode(curPart);
            newNode.Parent = parentNode;
            parentNode.SubParts.Add(newNode);

            // Members are copied before recursing, which gives a pre-order copy of the stored
            // hierarchy.
            TraverseMember(curPart, newNode);
            foreach (OrganizationPart part in curPart.Parts)
            {
                TraversePart(part, newNode);
            }
        }

        private void TraverseMember(OrganizationPart curPart, OrgzTreePartNode parentNode)
        {
            foreach (OrganizationMember member in curPart.Members)
            {
                // External nodes are not copied, so they are never matched by the list and never
                // get deleted.
                if (member.OrgzType != Mcsp.OrgzNodeType.External)
                {
                    OrgzTreeMemberNode newNode = new OrgzTreeMemberNode(member.ID, member.MemberAccount, member.MemberID,
                                                    member.Name, member.Title);
                    parentNode.Members.Add(newNode);
                }
            }
        }

        /// <summary>
        /// partNames must hold at least one name; Update checks this before calling.
        /// </summary>
        private OrgzTreePartNode FindPartNode(string[] partNames)
        {
            return FindPartNode(_rootNode, partNames, 0);
        }
        /// <summary>
        /// pni indexes the name to match at this level, and each call handles one level. The first
        /// child with exactly that DisplayName (case-sensitive) is followed; if none exists, a new
        /// unsaved node is added, so later items with the same path reuse it. Example: for
        /// ['Sales','East'] with only 'Sales' stored, 'Sales' is matched and 'East' is created
        /// under it and returned.
        /// </summary>
        private OrgzTreePartNode FindPartNode(OrgzTreePartNode curNode, string[] partNames, int pni)
        {
            string curPartName = partNames[pni];
            // 尋找當前伊仔
            foreach (OrgzTreePartNode subpart in curNode.SubParts)
            {
                if (subpart.DisplayName == curPartName)
                {
                    pni++;
                    // Reaching the end of the names means this child is the target part.
                    if (pni == partNames.Length)
                    {
                        return subpart;
                    }
                    else
                    {
                        return FindPartNode(subpart, partNames, pni);
                    }
                }
            }
            // 到目前為止沒有找到
            OrgzTreePartNode newNode = new OrgzTreePartNode(curPartName);
            // The new node has OrzID Guid.Empty, which tells TraverseUpdate to create it under its
            // parent's record.
            newNode.Parent = curNode;
            curNode.SubParts.Add(newNode);

            pni++;
            if (pni == partNames.Length)
            {
                return newNode;
            }
            else
            {
                return FindPartNode(newNode, partNames, pni);
            }
        }

        /// <summary>
        /// Pre-order walk that writes the tree to the database and returns false at the first
        /// failure, after setting _errMsg. A part is created before its members are written and
        /// before its children are visited, because both use curNode.OrzID as their parent id.
        /// indent is the depth, 0 only at the root. Writes made before a failure are not undone by
        /// this method.
        /// </summary>
        private bool TraverseUpdate(OrgzTreePartNode curNode, int indent)
        {
            string spaces = "";
            for (int i = 0; i < indent; i++)
            {
                spaces += "  ";
            }


            bool abort = false;

            // 新增伊仔
            if ((indent != 0) && (curNode.OrzID == Guid.Empty))
            {
                // Only new non-root parts reach this step; the returned id is stored on the node
                // so its members and sub-parts can reference it.
                try
                {
                    // Parent.OrzID is already set because the parent was visited first; for
                    // top-level parts it is the root's Guid.Empty.
                    curNode.OrzID = OrganizationCreatePart(curNode.DisplayName, curNode.Parent.OrzID);
                }
                catch (SqlException e)
                {
                    abort = true;
                    _errMsg = String.Format("Cannot create part record for '{0}': {1}", curNode.DisplayName, e.Message);
                }
            }
            if (!abort)
            {
                // updateMode and curAccount record the operation in progress so the catch block
                // can name it in the message.
                string updateMode = "";
                string curAccount = "";
                try
                {
                    updateMode = "";
                    // 更新成員
                    foreach (OrgzTreeMemberNode mem in curNode.Members)
                    {
                        // 記錄扭尾
                        curAccount = mem.Account;
                        // NoChange has no case and so causes no write.
                        switch (mem.State)
                        {
                            case MemberState.None:
                                updateMode = "delete";
                                // None means the stored member was absent from the list.
                                OrganizationDeleteMember(mem.OrzID);
                                break;
                            case MemberState.Changed:
                                updateMode = "update";
                                OrganizationUpdateMember(mem.OrzID, mem.DisplayName, mem.TitleName);
                                break;
                            case MemberState.Inserted:
                                updateMode = "insert";
                                // Inserted members are written under this part's record id, which
                                // comes either from storage or from the creation step above.
                                OrganizationCreateMember(mem.DisplayName, mem.DuID, mem.TitleName, curNode.OrzID);
                                break;
                        }
                    }
                }
                catch (SqlException e)
                {
                    abort = true;
                    _errMsg = String.Format("Cannot {0} part record for '{1}': {2}", updateMode, curAccount, e.Message);
                }
                
                if (!abort)
                {
                    // Sub-parts are visited only after this part's members succeeded; the first
                    // failing child stops the remaining siblings.
                    foreach (OrgzTreePartNode subPart in curNode.SubParts)
                    {
                        if (!TraverseUpdate(subPart, indent + 1))
                        {
                            abort = true;
                            break;
                        }
                    }
                }
            }
            return !abort;
        }

        /// <summary>
        /// Opens a connection for this one call; the created part's record id comes back through
        /// the stored procedure's output parameter.
        /// </summary>
        private Guid OrganizationCreatePart(string displayName, Guid parentId)
        {
            Guid orzId = Guid.Empty;
            // 建立sql連線物件，並且開啟
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();
                orzId = McOrganization.CreatePart(conn,
                                                _dmId,
                                                _orId,
                                                displayName,
                                                parentId);
            }
            return orzId;
        }
        /// <summary>
        /// The title name is turned into an id through _ot; an unknown or ambiguous title gives
        /// Guid.Empty, which CreateMember stores as NULL.
        /// </summary>
        private Guid OrganizationCreateMember(string displayName, Guid duId, string titleName, Guid parentId)
        {
            Guid orzId = Guid.Empty;
            // 建立sql連線物件，並且開啟
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();
                orzId = McOrganization.CreateMember(conn,
                                                    _dmId,
                                                    _orId,
                                                    duId,
                                                    displayName,
                                                    _ot.GetTitleId(titleName),
                                                    parentId);
            }
            return orzId;
        }
        /// <summary>
        /// Same title rule as creation: a title that does not resolve clears the stored title.
        /// </summary>
        private void OrganizationUpdateMember(Guid orzId, string displayName, string titleName)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();
                McOrganization.UpdateMember(conn,
                                            orzId,
                                            displayName,
                                            _ot.GetTitleId(titleName));
            }
        }
        private void OrganizationDeleteMember(Guid orzId)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();
                McOrganization.DeleteMember(conn, orzId);
            }
        }

        /// <summary>
        /// In-memory copy of one member; OrzID is the stored record id (Guid.Empty when not stored
        /// yet) and DuID is the domain user id used on insert.
        /// </summary>
        private class OrgzTreeMemberNode
        {
            public OrgzTreeMemberNode(Guid orzId, string account, Guid duId, string displayName, string titleName)
            {
                OrzID = orzId;
                Account = account;
                DuID = duId;
                DisplayName = displayName;
                TitleName = titleName;
                // New nodes start at None; Update raises the state of each node it matches.
                State = MemberState.None;
            }

            public Guid OrzID { get; set; }
            public string Account { get; set; }
            public Guid DuID { get; set; }
            public string DisplayName { get; set; }
            public string TitleName { get; set; }
            public MemberState State { get; set; }
        }

        /// <summary>
        /// In-memory part; an OrzID of Guid.Empty marks a part that TraverseUpdate still has to
        /// create.
        /// </summary>
        private class OrgzTreePartNode
        {
            public OrgzTreePartNode(OrganizationPart part)
            {
                OrzID = part.ID;
                DisplayName = part.Name;
                Parent = null;
                SubParts = new List<OrgzTreePartNode>();
                Members = new List<OrgzTreeMemberNode>();
            }
            public OrgzTreePartNode(string displayName)
            {
                OrzID = Guid.Empty;
                DisplayName = displayName;
                Parent = null;
                SubParts = new List<OrgzTreePartNode>();
                Members = new List<OrgzTreeMemberNode>();
            }
            public Guid OrzID { get; set; }
            public string DisplayName { get; set; }
            public OrgzTreePartNode Parent { get; set; }
            public List<OrgzTreePartNode> SubParts { get; set; }
            public List<OrgzTreeMemberNode> Members { get; set; }

            /// <summary>
            /// Matches the account case-insensitively within this part only; returns the first
            /// match or null.
            /// </summary>
            public OrgzTreeMemberNode FindMember(string account)
            {
                foreach (OrgzTreeMemberNode mem in Members)
                {
                    if (String.Compare(account, mem.Account, true) == 0)
                    {
                        return mem;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Wrappers around the organization stored procedures. Each method runs its commands
        /// directly on conn, so the caller must pass an open connection.
        /// </summary>
        private class McOrganization
        {
            /// <summary>
            /// Selects every item of the organization with orz_type 1, then deletes them one by one
            /// with UsOrgzDeleteItem, issuing one command per row.
            /// </summary>
            public static void DeleteAll(SqlConnection conn, Guid orId)
            {
                SqlCommand sqlCmd = new SqlCommand(
                            "SELECT orz_id FROM McOrganization WHERE or_id=@OrId AND orz_type=1",
                            conn);
                sqlCmd.Parameters.Add("@OrId", SqlDbType.UniqueIdentifier);
                sqlCmd.Parameters["@OrId"].Value = orId;
                SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd);
                DataSet ds = new DataSet();
                sqlAdapter.Fill(ds, "McOrganization");
                
                // 刪除所有項目
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    Guid orzId = (Guid)dr["orz_id"];
                    // The command type stays Text; SQL Server accepts this because a procedure
                    // name may start a batch without EXEC.
                    SqlCommand delCmd = new SqlCommand("UsOrgzDeleteItem @OrzId", conn);
                    delCmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                    delCmd.Parameters["@OrzId"].Value = orzId;
                    delCmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// 新增組織結構中的「伊仔」
            /// </summary>
            /// <param name="conn">SqlConnection物件。必須設定此參數。</param>
            /// <param name="dmId">Guid。必須設定此參數。</param>
            /// <param name="orId">Guid。必須設定此參數。</param>
            /// <param name="displayName">伊仔名稱。必須設定此參數。</param>
            /// <param name="parentId">伊仔所屬(父)節點編號。必須設定此參數。</param>
            /// <returns>伊仔編號</returns>
            public static Guid CreatePart(SqlConnection conn, Guid dmId, Guid orId, string displayName, Guid parentId)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "UsOrgzCreatePart";
                cmd.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@DomainId"].Value = dmId;
                cmd.Parameters.Add("@OrId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrId"].Value = orId;
                cmd.Parameters.Add("@PartName", SqlDbType.NVarChar);
                cmd.Parameters["@PartName"].Value = displayName;
                cmd.Parameters.Add("@ParentId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@ParentId"].Value = parentId;
                cmd.Parameters.Add("@ViewOrder", SqlDbType.Int);
                // New parts always get view order 1.
                cmd.Parameters["@ViewOrder"].Value = 1;
                cmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                // The new record id is read from this output parameter after execution.
                cmd.Parameters["@OrzId"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                return (Guid)cmd.Parameters["@OrzId"].Value;
            }

            /// <summary>
            /// 修改組織結構中的「伊仔」
            /// </summary>
            /// <param name="conn">SqlConnection物件。必須設定此參數。</param>
            /// <param name="orzId">伊仔編號。必須設定此參數。</param>
            /// <param name="displayName">伊仔名稱。必須設定此參數。</param>
            /// <param name="viewOrder">顯示順序。可以設定此參數，如不想變更請設定為null。</param>
            /// <returns></returns>
            public static void UpdatePart(SqlConnection conn, Guid orzId, string displayName, int? viewOrder)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "UsOrgzUpdatePart";
                cmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrzId"].Value = orzId;
                cmd.Parameters.Add("@PartName", SqlDbType.NVarChar);
                cmd.Parameters["@PartName"].Value = displayName;
                cmd.Parameters.Add("@ViewOrder", SqlDbType.Int);
                if (viewOrder != null)
                {
                    cmd.Parameters["@ViewOrder"].Value = viewOrder.Value;
                }
                else
                {
                    cmd.Parameters["@ViewOrder"].Value = DBNull.Value;
                }
                cmd.ExecuteNonQuery();
            }

            /// <summary>
            /// 新增組織結構中的「成員」
            /// </summary>
            /// <param name="conn">SqlConnection物件。必須設定此參數。</param>
            /// <param name="dmId">Guid。必須設定此參數。</param>
            /// <param name="orId">Guid。必須設定此參數。</param>
            /// <param name="duId">Guid。必須設定此參數。</param>
            /// <param name="displayName">成員顯示名稱。必須設定此參數。</param>
            /// <param name="parentId">成員所屬(父)節點編號。必須設定此參數。</param>
            /// <returns>元素編號</returns>
            public static Guid CreateMember(SqlConnection conn, Guid dmId, Guid orId, Guid duId, string displayName, Guid titleId, Guid parentId)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "UsOrgzCreateMember";
                cmd.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@DomainId"].Value = dmId;
                cmd.Parameters.Add("@OrId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrId"].Value = orId;
                cmd.Parameters.Add("@MemberName", SqlDbType.NVarChar);
                cmd.Parameters["@MemberName"].Value = displayName;
                cmd.Parameters.Add("@MemberId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@MemberId"].Value = duId;
                cmd.Parameters.Add("@ParentId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@ParentId"].Value = parentId;
                cmd.Parameters.Add("@TitleId", SqlDbType.UniqueIdentifier);
                // Guid.Empty from the title lookup is sent as NULL.
                if (titleId != Guid.Empty)
                {
                    cmd.Parameters["@TitleId"].Value = titleId;
                }
                else
                {
                    cmd.Parameters["@TitleId"].Value = DBNull.Value;
                }
                cmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrzId"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                return (Guid)cmd.Parameters["@OrzId"].Value;
            }

            /// <summary>
            /// 修改組織結構中的「成員」
            /// </summary>
            /// <param name="conn">SqlConnection物件。必須設定此參數。</param>
            /// <param name="orzId">伊仔編號。必須設定此參數。</param>
            /// <param name="displayName">伊仔名稱。必須設定此參數。</param>
            /// <returns></returns>
            public static void UpdateMember(SqlConnection conn, Guid orzId, string displayName, Guid titleId)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "UsOrgzUpdateMember";
                cmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrzId"].Value = orzId;
                cmd.Parameters.Add("@MemberName", SqlDbType.NVarChar);
                cmd.Parameters["@MemberName"].Value = displayName;
                cmd.Parameters.Add("@TitleId", SqlDbType.UniqueIdentifier);
                if (titleId != Guid.Empty)
                {
                    cmd.Parameters["@TitleId"].Value = titleId;
                }
                else
                {
                    cmd.Parameters["@TitleId"].Value = DBNull.Value; ;
                }
                cmd.ExecuteNonQuery();
            }

            /// <summary>
            /// 刪除組織結構中的「成員」
            /// </summary>
            /// <param name="conn">SqlConnection物件。必須設定此參數。</param>
            /// <param name="orzId">伊仔編號。必須設定此參數。</param>
            /// <returns></returns>
            public static void DeleteMember(SqlConnection conn, Guid orzId)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "UsOrgzDeleteItem";
                cmd.Parameters.Add("@OrzId", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@OrzId"].Value = orzId;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Loads the organization's titles once; lookups then filter the cached table in memory.
        /// </summary>
        private class McOrgzTitle
        {
            private DataSet _ds = null;

            public McOrgzTitle(string connString, Guid orId)
            {
                // 建立sql連線物件，並且開啟
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    _ds = Mcsp.McOrgzTitleSelectByOrId(conn, orId);
                }
            }
            /// <summary>
            /// 取得職稱編號
            /// </summary>
            /// <param name="titleName">職稱名稱</param>
            /// <returns></returns>
            public Guid GetTitleId(string titleName)
            {
                Guid titleId = Guid.Empty;
                // The name goes into a DataTable filter expression with single quotes doubled so a
                // quote stays literal, and null is treated as empty. Exactly one matching row is
                // required, otherwise Guid.Empty is returned.
                DataRow[] drs = _ds.Tables[0].Select(String.Format("ort_name='{0}'", (titleName ?? "").Replace("'", "''")));
                if (drs.Length == 1)
                {
                    titleId = (Guid)drs[0]["ort_id"];
                }
                return titleId;
            }
        }

        /// <summary>
        /// Loads all users of the domain once, so each account lookup during Update is an in-memory
        /// filter.
        /// </summary>
        private class McDomainUser
        {
            private DataSet _ds = null;

            public McDomainUser(string connString, Guid dmId)
            {
                // 建立sql連線物件，並且開啟
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    _ds = Mcsp.McDomainUserSelectAll(conn, dmId);
                }
            }

            public Guid GetDuId(string account)
            {
                Guid duId = Guid.Empty;
                // Same quoting as GetTitleId; an account matching no row or several rows yields
                // Guid.Empty, which Update treats as a missing account.
                DataRow[] drs = _ds.Tables[0].Select(String.Format("du_userid='{0}'", (account ?? "").Replace("'", "''")));
                if (drs.Length == 1)
                {
                    duId = (Guid)drs[0]["du_id"];
                }
                return duId;
            }
        }

    }
}
