/*
 * Models a domain's organisation as a tree of parts (departments) that hold members, each either
 * an internal account or an external mail address, and keeps access-group rows in step with that
 * tree. Organization.Load reads all nodes into one DataTable and builds the top-level parts. When
 * the whole tree is wanted, it also recurses through LoadOrganization; OrganizationPart.Load
 * instead reads just one level on demand. RebuildAccessGroup needs the full tree, so it loads it
 * first, then inserts and prunes group memberships inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using System.Linq;
using OrgzNodeType = TORVINIA.MailCarrier.StgBase.Mcsp.OrgzNodeType;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    /// <summary>
    /// 组织部门节点
    /// </summary>
    public class OrganizationPart
    {
        private Guid _id;
        private string _name;
        /// <summary>
        /// Null for top-level parts and for parts made with the public constructor;
        /// RebuildAccessGroup walks these links upward.
        /// </summary>
        private OrganizationPart _parent;

        /// <summary>
        /// Children are filled only by Load or by Organization.LoadOrganization, so a new part
        /// starts empty.
        /// </summary>
        private List<OrganizationPart> _parts = new List<OrganizationPart>();
        private List<OrganizationMember> _members = new List<OrganizationMember>();

        internal OrganizationPart(Guid id, string name, OrganizationPart parent)
        {
            _id = id;
            _name = name;
            _parent = parent;
        }

        /// <summary>
        /// Leaves the name and parent unset; Load then fetches the name from the database.
        /// </summary>
        public OrganizationPart(Guid id)
        {
            _id = id;
        }

        public Guid ID
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<OrganizationPart> Parts
        {
            get { return _parts; }
        }

        public List<OrganizationMember> Members
        {
            get { return _members; }
        }

        public OrganizationPart Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Replaces this part's children with one level from the database. Sub-parts come back with
        /// a name and parent but are not loaded themselves, so callers call Load on each to go
        /// deeper. The name is fetched only when unset, as it is after the public constructor.
        /// </summary>
        public void Load()
        {
            _parts.Clear();
            _members.Clear();

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds;

                if (_name == null || _name == "")
                {
                    ds = TORVINIA.MailCarrier.StgBase.Mcsp.McOrganizationSelectById(conn, _id);

                    if (ds.Tables[0].Rows.Count == 1)
                        _name = (string)ds.Tables[0].Rows[0]["orz_name"];
                }

                ds = TORVINIA.MailCarrier.StgBase.Mcsp.McOrganizationSelectByParent(conn, _id);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    Guid id = (Guid)dr["orz_id"];
                    string name = (string)dr["orz_name"];
                    // Rows of any type other than Part or Member are treated as external contacts.
                    OrgzNodeType orzType = (OrgzNodeType)dr["orz_type"];

                    if (orzType == OrgzNodeType.Part)
                    {
                        OrganizationPart part = new OrganizationPart(id, name, this);
                        _parts.Add(part);
                    }
                    else if (orzType == OrgzNodeType.Member)
                    {
                        // A null ort_name becomes "" and is stored as the member's title.
                        string refName = McspUtil.IsNull(dr["ort_name"]) ? "" : (string)dr["ort_name"];
                        // This single-level path leaves the account empty; only the full tree load
                        // fills it from du_userId.
                        string memberAccount = "";
                        OrganizationMember member = new OrganizationMember(id, name, refName, (Guid)dr["orz_member_id"],memberAccount);
                        _members.Add(member);
                    }
                    else
                    {
                        string refName = McspUtil.IsNull(dr["ort_name"]) ? "" : (string)dr["ort_name"];
                        string mailAddr = McspUtil.IsNull(dr["orz_extmailaddr"]) ? "" : (string)dr["orz_extmailaddr"]; ;
                        OrganizationMember member = new OrganizationMember(id, name, refName, mailAddr);
                        _members.Add(member);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 组织部门成员
    /// </summary>
    public class OrganizationMember
    {
        private Guid _id;
        private OrgzNodeType _orgzType;
        private string _name;
        private string _title;

        /// <summary>
        /// Internal members carry an account id here. External members keep Guid.Empty and use
        /// _extMailAddr instead, which stays null for internal members.
        /// </summary>
        private Guid _memberId = Guid.Empty;
        private string _memberAccount;
        private string _extMailAddr;

        internal OrganizationMember(Guid id, string name, string title, Guid memberId, string memberAccount)
        {
            _id = id;
            _orgzType = OrgzNodeType.Member;
            _name = name;
            _title = title;
            _memberId = memberId;
            _memberAccount = memberAccount;
        }

        internal OrganizationMember(Guid id, string name, string title, string extMailAddr)
        {
            _id = id;
            _orgzType = OrgzNodeType.External;
            _name = name;
            _title = title;
            _memberId = Guid.Empty;
            _memberAccount = "";
            _extMailAddr = extMailAddr;
        }

        public Guid ID
        {
            get { return _id; }
        }

        public OrgzNodeType OrgzType
        {
            get { return _orgzType; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public Guid MemberID
        {
            get { return _memberId; }
        }

        public string MemberAccount
        {
            get { return _memberAccount; }
        }

        public string ExternalMailAddress
        {
            get { return _extMailAddr; }
        }
    }

    /// <summary>
    /// 组织结构
    /// </summary>
    public class Organization
    {
        private Guid _id;
        private string _name;
        private string _desc;
        /// <summary>
        /// Set only by the internal constructor; otherwise it stays None, the enum's zero value.
        /// </summary>
        private RsAccessFlag _accessFlag;
        private List<OrganizationPart> _parts = new List<OrganizationPart>();

        internal Organization(Guid id, string name, string desc, int accessFlag)
        {
            _id = id;
            _name = name;
            _desc = desc;
            _accessFlag = (RsAccessFlag)accessFlag;
        }

        /// <summary>
        /// Only the id is set; the name and parts come from Load.
        /// </summary>
        public Organization(Guid id)
        {
            _id = id;
        }

        /// <summary>
        /// 获取组织的ID号
        /// </summary>
        public Guid ID
        {
            get { return _id; }
        }

        /// <summary>
        /// 获取组织的名称
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// 获取组织的描述
        /// </summary>
        public string Description
        {
            get { return _desc; }
        }

        /// <summary>
        /// 获取组织的一级部门列表
        /// </summary>
        public List<OrganizationPart> Parts
        {
            get { return _parts; }
        }

        /// <summary>
        /// 获取当前用于对该组织的访问权限
        /// </summary>
        public RsAccessFlag AccessFlag
        {
            get { return _accessFlag; }
        }

        /// <summary>
        /// 加载组织数据
        /// </summary>
        /// <param name="loadAll">指定是否一次加载整个组织；False表示只加载一级部门</param>
        public void Load(bool loadAll)
        {
            // Load always clears and rebuilds the top-level parts. If the organisation row is
            // missing, they stay empty and the name is unchanged.
            _parts.Clear();

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = TORVINIA.MailCarrier.StgBase.Mcsp.McRsOrganizationSelectById(conn, _id);

                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow dr = ds.Tables[0].Rows[0];

                    _name = (string)dr["or_name"];

                    // All nodes of the organisation come back in one table, so the rest of the
                    // tree is built in memory without further queries.
                    ds = TORVINIA.MailCarrier.StgBase.Mcsp.McOrganizationSelectByOrId2(conn, _id);
                    DataTable dt = ds.Tables[0];
                    // Keying on the pair (orz_parent, orz_id) requires each pair to be unique;
                    // setting the key fails if the query returned duplicates.
                    dt.PrimaryKey = new DataColumn[] { dt.Columns["orz_parent"], dt.Columns["orz_id"] };

                    DataRow[] drAry = null;
                    // From schema version 725, top-level parts sort by orz_vieworder and then
                    // name; earlier schemas sort by name only.
                    if (GlobalConfig.SchemaVersion >= 725)
                    {
                        // Top-level nodes have Guid.Empty as their parent.
                        drAry = dt.Select(string.Format("orz_parent='{0}'", Guid.Empty.ToString()), "orz_vieworder,orz_name");
                    }
                    else
                    {
                        drAry = dt.Select(string.Format("orz_parent='{0}'", Guid.Empty.ToString()), "orz_name");
                    }

                    foreach (DataRow drNode in drAry)
                    {
                        // Only parts are kept at the top level; member rows with no parent part
                        // are skipped.
                        if ((OrgzNodeType)drNode["orz_type"] == OrgzNodeType.Part)
                        {
                            Guid id = (Guid)drNode["orz_id"];
                            OrganizationPart part = new OrganizationPart(id, (string)drNode["orz_name"], null);

                            if (loadAll)
                                LoadOrganization(dt, id, part);

                            _parts.Add(part);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 在传入账户ID与域中给定组织ID的情况下，返回该用户对组织的访问权限
        /// </summary>
        /// <param name="domainUserId">传入的账户ID</param>
        /// <param name="orgzId">传入的域中给定组织的ID</param>
        /// <returns>返回该用户对组织的访问权限，参考 RsAccessFlag </returns>
        public static RsAccessFlag GetAccessFlag(Guid domainUserId, Guid orgzId)
        {
            int iAccessFlag;

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // Any failure, such as an unreachable database, yields None, so errors read as no
                // access.
                try
                {
                    conn.Open();
                    TORVINIA.MailCarrier.StgBase.Mcsp.McspGetAccessFlag(conn, domainUserId, orgzId, out iAccessFlag);
                }
                catch
                {
                    iAccessFlag = (int)RsAccessFlag.None;
                }
                finally
                {
                    conn.Close();
                }
            }

            return (RsAccessFlag)iAccessFlag;
        }

        /// <summary>
        /// 将组织结构数据导出成CSV格式文件，该文件可以用Excel打开
        /// </summary>
        /// <param name="csvFile">传入的文件名（包括路径）</param>
        public void ExportToCSV(string csvFile)
        {
            ExportOrganization expOrg = new ExportOrganization(_id);
            expOrg.Export(csvFile);
        }

        /// <summary>
        /// 将通过ExportToCSV方法导出的CSV格式的文件再导入数据中
        /// </summary>
        /// <param name="csvFile">传入的文件名（包括路径）</param>
        public void UpdateFromCSV(string csvFile)
        {
            Guid domainId = Guid.Empty;
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = TORVINIA.MailCarrier.StgBase.Mcsp.McRsOrganizationSelectById(conn, _id);

                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    domainId = (Guid)dr["or_owner_id"];
                }
            }

            // Nothing happens when the organisation row is missing or the CSV yields no items. A
            // failed update throws an Exception carrying the updater's message.
            if (domainId != Guid.Empty)
            {
                OrgzCsvReader orgReader = new OrgzCsvReader();
                OrgzCsvReader.CsvMemberItemList orgList = orgReader.Read(csvFile);

                if (orgList.Count > 0)
                {
                    UpdateOrganization updateOrg = new UpdateOrganization(domainId, _id);
                    if (!updateOrg.Update(orgList, true))
                    {
                        throw new Exception(updateOrg.ErrorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the full tree first, because both passes walk Parts and Members in memory. All
        /// insertions and removals share one transaction, so a SqlException rolls back every change
        /// and is rethrown.
        /// </summary>
        public void RebuildAccessGroup()
        {
            Load(true);

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();

                SqlTransaction tran = conn.BeginTransaction();
                try
                {
                    foreach (OrganizationPart part in _parts)
                    {
                        AddToAccessGroupUser(conn, tran, part);
                    }
                    foreach (OrganizationPart part in _parts)
                    {
                        RemoveFromAccessGroupUser(conn, tran, part);
                    }

                    tran.Commit();
                }
                catch (SqlException)
                {
                    if (tran != null)
                        tran.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds every internal member to the access group of its own part and of each ancestor by
        /// walking Parent links to the top, then recurses into sub-parts; external members are
        /// skipped. Example: member M in part C, under B, under top-level A, gives inserts (C, M),
        /// (B, M) and (A, M).
        /// </summary>
        private void AddToAccessGroupUser(SqlConnection conn, SqlTransaction tran, OrganizationPart part)
        {
            foreach (OrganizationMember member in part.Members)
            {
                if (member.OrgzType == OrgzNodeType.Member)
                {
                    for (OrganizationPart p = part; p != null; p = p.Parent)
                    {
                        TORVINIA.MailCarrier.StgBase.Mcsp.McAccessGroupUserInsert(conn, tran, p.ID, member.MemberID);
                    }
                }
            }

            foreach (OrganizationPart p in part.Parts)
            {
                AddToAccessGroupUser(conn, tran, p);
            }
        }

        /// <summary>
        /// For each part and then each sub-part, deletes users from the group when they no longer
        /// appear anywhere in that part's subtree. In the example above, B keeps M because M is
        /// found in C, while a user moved out of A's subtree is removed from A, B and C.
        /// </summary>
        private void RemoveFromAccessGroupUser(SqlConnection conn, SqlTransaction tran, OrganizationPart part)
        {
            DataSet ds = TORVINIA.MailCarrier.StgBase.McspEx.McAccessGroupUserSelectByGroup(conn, tran, part.ID);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                Guid dbDomainUserId = (Guid)dr["du_id"];
                if (!ExistUnderPart(part, dbDomainUserId))
                {
                    TORVINIA.MailCarrier.StgBase.Mcsp.McAccessGroupUserDelete(conn, tran, part.ID, dbDomainUserId);
                }
            }

            foreach (OrganizationPart p in part.Parts)
            {
                RemoveFromAccessGroupUser(conn, tran, p);
            }
        }

        /// <summary>
        /// Depth-first search for an internal member in the part and all its descendants; external
        /// members never match.
        /// </summary>
        private bool ExistUnderPart(OrganizationPart part, Guid duId)
        {
            foreach (OrganizationMember member in part.Members)
            {
                if (member.OrgzType == OrgzNodeType.Member)
                {
                    if (member.MemberID == duId)
                    {
                        return true;
                    }
                }
            }

            foreach (OrganizationPart p in part.Parts)
            {
                if (ExistUnderPart(p, duId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a part's subtree from the preloaded table by selecting rows whose parent is
        /// parentId and recursing into each sub-part, so recursion depth equals the tree's nesting.
        /// Before schema 725, parts and members come from one query sorted by type. From 725, rows
        /// with orz_type 1 come first, by view order and name, followed by the rest sorted by
        /// ort_vieworder descending, then view order and name.
        /// </summary>
        private void LoadOrganization(DataTable dt, Guid parentId, OrganizationPart part)
        {
            IEnumerable<DataRow> drs;
            if (GlobalConfig.SchemaVersion < 725)
            {
                drs = dt.Select(string.Format("orz_parent='{0}'", parentId.ToString()), "orz_type,ort_vieworder desc,orz_name");
            }
            else
            {
                DataRow[] drParts = dt.Select(string.Format("orz_parent='{0}' AND orz_type=1", parentId), "orz_vieworder,orz_name");
                DataRow[] drMembers = dt.Select(string.Format("orz_parent='{0}' AND orz_type<>1", parentId), "ort_vieworder desc,orz_vieworder,orz_name");
                drs = drParts.Concat(drMembers).ToArray();
            }

            foreach (DataRow dr in drs)
            {
                Guid id = (Guid)dr["orz_id"];
                string name = (string)dr["orz_name"];
                OrgzNodeType orzType = (OrgzNodeType)dr["orz_type"];

                if (orzType == OrgzNodeType.Part)
                {
                    OrganizationPart subPart = new OrganizationPart(id, name, part);
                    part.Parts.Add(subPart);

                    LoadOrganization(dt, id, subPart);
                }
                else if (orzType == OrgzNodeType.Member)
                {
                    string refName = McspUtil.IsNull(dr["ort_name"]) ? "" : (string)dr["ort_name"];
                    // Unlike OrganizationPart.Load, the full tree load fills the member account
                    // from du_userId, using "" when it is null.
                    string account = McspUtil.IsNull(dr["du_userId"]) ? "" : (string)dr["du_userId"];
                    OrganizationMember member = new OrganizationMember(id, name, refName, (Guid)dr["orz_member_id"], account);
                    part.Members.Add(member);
                }
                else
                {
                    string refName = McspUtil.IsNull(dr["ort_name"]) ? "" : (string)dr["ort_name"];
                    string mailAddr = McspUtil.IsNull(dr["orz_extmailaddr"]) ? "" : (string)dr["orz_extmailaddr"];
                    OrganizationMember member = new OrganizationMember(id, name, refName, mailAddr);
                    part.Members.Add(member);
                }
            }
        }

        /// <summary>
        /// 组织结构的访问权限
        /// </summary>
        [Flags]
        public enum RsAccessFlag
        {
            /// <summary>
            /// 无任何权限
            /// </summary>
            None = 0,

            /// <summary>
            /// 读取权限
            /// </summary>
            Read = 0x01,

            /// <summary>
            /// 管理员权限
            /// </summary>
            Admin = 0x10,

            /// <summary>
            /// 所有权限
            /// </summary>
            All = 0x0fffffff
        }
    }
}
