/*
 * Writes the members of one organization to a UTF-8 CSV file, one line per non-external member,
 * with account, slash-separated part path, name and title. Export loads the organization for the
 * stored id, then walks each top-level part depth-first through TraversePart. TraversePart builds
 * the part's path and hands the part to TraverseMember before recursing into its sub-parts, so a
 * part's members are written before those of its descendants. WriteField quotes and escapes each
 * value and adds the comma separator.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using TORVINIA.MailCarrier.StgBase;
#endregion

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    internal class ExportOrganization
    {
        #region Internal construct Node class
        /// <summary>
        /// Tree node for one part, holding its id, display name, parent link, child parts and
        /// members; the constructor starts it with an empty id, no parent and empty child and
        /// member lists.
        /// </summary>
        private class OrgzTreePartNode
        {
            public OrgzTreePartNode(string displayName)
            {
                this.OrzID = Guid.Empty;
                this.DisplayName = displayName;
                this.Parent = null;

                this.SubParts = new List<OrgzTreePartNode>();
                this.Members = new List<OrgzTreeMemberNode>();
            }

            public Guid OrzID
            {
                get;
                set;
            }

            public string DisplayName
            {
                get;
                set;
            }

            public OrgzTreePartNode Parent
            {
                get;
                set;
            }

            public List<OrgzTreePartNode> SubParts
            {
                get;
                set;
            }

            public List<OrgzTreeMemberNode> Members
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Entry for one member within a part, storing the account, the two ids and the display
        /// name exactly as passed to the constructor.
        /// </summary>
        private class OrgzTreeMemberNode
        {
            public OrgzTreeMemberNode(string account, Guid duId, string displayName, Guid ortId)
            {
                this.Account = account;
                this.DuID = duId;
                this.DisplayName = displayName;
                this.OrtID = ortId;
            }

            public string Account
            {
                get;
                set;
            }

            public Guid DuID
            {
                get;
                set;
            }

            public string DisplayName
            {
                get;
                set;
            }

            public Guid OrtID
            {
                get;
                set;
            }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Only stores the organization id and creates a root node; no organization data is read
        /// until Export runs.
        /// </summary>
        public ExportOrganization(Guid orId)
        {
            this._rootNode = new OrgzTreePartNode("[ROOT]");
            this._orId = orId;
        }

        /// <summary>
        /// An existing file is overwritten because append is false. No header row is written, and
        /// every line has four fields in the order account, part path, name, title.
        /// </summary>
        public void Export(string csvFile)
        {
            Organization organization = new Organization(this._orId);
            // The organization must be loaded here, before its Parts collection is read below.
            organization.Load(true);

            using (StreamWriter sw = new StreamWriter(csvFile, false, Encoding.UTF8))
            {
                foreach (OrganizationPart part in organization.Parts)
                {
                    this.TraversePart(part, "", sw);
                }
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Depth-first: the current part's members are written first, then each sub-part is visited
        /// with this part's path as its prefix, so a part three levels deep gets a path such as
        /// Sales/East/Retail.
        /// </summary>
        private void TraversePart(OrganizationPart curPart, string parentPath, StreamWriter sw)
        {
            // Nested names have '/' written as "&#47;" so '/' only separates levels. For example,
            // part "A/B" under "Sales" gives "Sales/A&#47;B". A top-level name is used as is.
            string curPath = (parentPath == "") ?
                curPart.Name : string.Format("{0}/{1}", parentPath, curPart.Name.Replace("/", "&#47;"));

            this.TraverseMember(curPart, curPath, sw);

            foreach (OrganizationPart subPart in curPart.Parts)
            {
                this.TraversePart(subPart, curPath, sw);
            }
        }

        private void TraverseMember(OrganizationPart curPart, string curPath, StreamWriter sw)
        {
            foreach (OrganizationMember member in curPart.Members)
            {
                // Members whose type is External are skipped, so they never appear in the file.
                if (member.OrgzType != Mcsp.OrgzNodeType.External)
                {
                    this.WriteField(sw, member.MemberAccount, true);
                    this.WriteField(sw, curPath, true);
                    this.WriteField(sw, member.Name, true);
                    // The title is the last field on the line, so it gets no trailing comma before
                    // the line break.
                    this.WriteField(sw, member.Title, false);

                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// value must not be null. A value containing a comma, a newline or a double quote is
        /// wrapped in quotes, with each inner quote doubled; for example, say "hi", x is written as
        /// "say ""hi"", x".
        /// </summary>
        private void WriteField(StreamWriter sw, string value, bool delimeter)
        {
            bool quotation = (value.IndexOf('"') >= 0) ? true : false;

            if (value.IndexOf(',') >= 0 || value.IndexOf('\n') >= 0 || quotation)
            {
                if (quotation)
                    value = value.Replace("\"", "\"\"");

                sw.Write("\"" + value + "\"");
            }
            else
                sw.Write(value);

            // delimeter is true for every field except the last one on a line.
            if (delimeter)
                sw.Write(",");
        }
        #endregion

        #region Member variable
        /// <summary>
        /// Organization id given to the constructor and loaded by Export.
        /// </summary>
        private Guid _orId;

        private OrgzTreePartNode _rootNode;
        #endregion
    }
}
