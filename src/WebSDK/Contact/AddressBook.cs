/*
 * Loads one address book's name and description from the database, or builds the book from values
 * already read, and exposes them together with the caller's access flags. GetAccessFlag asks the
 * database for a user's rights on a book and returns None when the lookup throws. Search turns the
 * folder list and the keyword fields into a quoted folder id list and a SQL condition, passes both
 * to the contact search call, and maps each result row to a partly filled Contact. Each database
 * call opens its own connection from GlobalConfig.ConnString, and no connection is kept between
 * calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
	public class AddressBook
	{
		#region Constructor, Properties, Methods

		/// <summary>
		/// These are bit flags meant to be combined with OR. For example, Read | Write gives 0x9,
		/// and All sets every bit from 0 to 27, so it includes Read, Write and Admin.
		/// </summary>
		[Flags]
		public enum RsAccessFlag
		{
			None = 0x0000000,
			Read = 0x0000001,
			Write = 0x0000008,
			Admin = 0x0000010,
			All = 0x0fffffff,
		}

        /// <summary>
        /// Only the internal constructor sets this field; a book built with the public constructor
        /// reports None (0).
        /// </summary>
        private RsAccessFlag _accessFlag;

		/// <summary>
		/// Starts as a folder made by the internal parameterless constructor and is returned as is
		/// by RootFolder.
		/// </summary>
		private AddressBookFolder _rootFolder = new AddressBookFolder();
		private Guid _id = System.Guid.Empty;
		private string _name = "";
		private string _desc = "";

		/// <summary>
		/// Looks the book up by id. When the query returns anything other than exactly one row, the
		/// name and description stay empty strings while the id is still kept.
		/// </summary>
		public AddressBook(Guid id)
		{
			_id = id;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McRsAddressBookSelectById(conn, _id);
				if (ds.Tables[0].Rows.Count == 1)
				{
					DataRow dr = ds.Tables[0].Rows[0];
					_name = (string)dr["ab_name"];
					_desc = (string)dr["ab_desc"];
				}
			}
		}

        /// <summary>
        /// Builds the book from column values already read, without touching the database. The int
        /// is cast straight to RsAccessFlag, so any bit pattern is kept as given.
        /// </summary>
        internal AddressBook(Guid id, string name, string desc, int accessFlag)
        {
            _id = id;
            _name = name;
            _desc = desc;
            _accessFlag = (RsAccessFlag)accessFlag;
        }

		public AddressBookFolder RootFolder
		{
			get
			{
				return _rootFolder;
			}
		}

		public Guid ID
		{
			get
			{
				return _id;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public string Description
		{
			get
			{
				return _desc;
			}
		}

		public RsAccessFlag AccessFlag
		{
			get
			{
				return _accessFlag;
			}
		}

		/// <summary>
		/// Opens a connection and asks for the user's flags on the book. Any exception from opening
		/// the connection or from the call is caught and becomes 0, which casts to None, so a
		/// failed lookup and a book with no rights both give None.
		/// </summary>
		public static RsAccessFlag GetAccessFlag(Guid domainUserId, Guid addrbookId)
		{
			int accessFlag;

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				conn.Open();
				Mcsp.McspGetAccessFlag(conn, domainUserId, addrbookId, out accessFlag);
			}
            catch
            {
				//no permission to this contact
				accessFlag = 0;
            }
            finally
            {
                conn.Close();
            }

			return (RsAccessFlag)accessFlag;
		}

        /// <summary>
        /// A non-empty userQuery is used verbatim, and every keyword argument is then ignored.
        /// Otherwise each non-empty keyword, after passing through McspUtil.GetKeyword4Like, adds
        /// one parenthesised LIKE group, and the groups are joined with AND. For example, name
        /// "ann" plus tel "12" gives "(ct_display LIKE '%ann%') AND (ct_job_phone LIKE '%12%' OR
        /// ...)".
        /// </summary>
        public Contact[] Search(List<Guid> folderIds, string nameKeyword, string emailKeyword, 
            string companyKeyword, string addressKeyword, string telKeyword, string userQuery)
        {
            StringBuilder builder = new StringBuilder();
            // Produces a comma-separated list of single-quoted GUID strings, such as "'id1','id2'"
            // for two folders; an empty list gives an empty string.
            foreach (Guid fId in folderIds)
            {
                if (builder.Length > 0)
                {
                    builder.Append(",");    
                }
                builder.Append("'" + fId.ToString() + "'");
            }
            string scopeFolderIds = builder.ToString();
            string userQueryString;
            if (userQuery != "")
            {
                userQueryString = userQuery;    
            }
            else
            {
                userQueryString = "";
                if (nameKeyword != "")
                {
                    userQueryString += string.Format("(ct_display LIKE '%{0}%')", McspUtil.GetKeyword4Like(nameKeyword));
                }
                if (emailKeyword != "")
                {
                    if (userQueryString != "")
                    {
                        userQueryString += " AND ";
                    }
                    userQueryString += string.Format("(ct_email LIKE '%{0}%' OR ct_email2 LIKE '%{0}%' OR ct_email3 LIKE '%{0}%')",
                        McspUtil.GetKeyword4Like(emailKeyword));
                }
                if (companyKeyword != "")
                {
                    if (userQueryString != "")
                    {
                        userQueryString += " AND ";
                    }
                    userQueryString += string.Format("(ct_job_company LIKE '%{0}%')",
                        McspUtil.GetKeyword4Like(companyKeyword));
                }
                if (addressKeyword != "")
                {
                    if (userQueryString != "")
                    {
                        userQueryString += " AND ";
                    }
                    userQueryString += string.Format("(ct_home_street LIKE '%{0}%' OR ct_home_city LIKE '%{0}%' OR ct_home_state LIKE '%{0}%' "
                        + "OR ct_home_country LIKE '%{0}%'" + "OR ct_job_street LIKE '%{0}%' OR ct_job_city LIKE '%{0}%' OR ct_job_state LIKE '%{0}%' "
                        + "OR ct_job_country LIKE '%{0}%')",
                        McspUtil.GetKeyword4Like(addressKeyword));
                }
                if (telKeyword != "")
                {
                    if (userQueryString != "")
                    {
                        userQueryString += " AND ";
                    }
                    userQueryString += string.Format("(ct_job_phone LIKE '%{0}%' OR ct_job_fax LIKE '%{0}%' OR ct_home_phone LIKE '%{0}%'"
                        + "OR ct_home_fax LIKE '%{0}%' OR ct_home_mobile LIKE '%{0}%')",
                        McspUtil.GetKeyword4Like(telKeyword));
                }
            }
            // With no condition at all, the filter becomes 1=2, which is false for every row, so
            // an empty search returns no contacts. Any other condition is wrapped in parentheses
            // as a whole so that it stays one grouped term.
            if (userQueryString == "")
            {
                userQueryString = "1=2";
            }
            else
            {
                userQueryString = "(" + userQueryString + ")";
            }
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McAddressBookContactSearch(conn, this._id, scopeFolderIds, userQueryString);
                // Only the summary columns listed below are copied; the other Contact fields keep
                // their defaults. Each column is cast directly, so a DBNull in any of them throws
                // InvalidCastException.
                Contact[] contacts = new Contact[ds.Tables[0].Rows.Count];
                for (int i = 0; i < ds.Tables[0].Rows.Count; ++i)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    Contact contact = new Contact((Guid)dr["ct_id"]);
                    contact.Type = (Contact.ContactType)dr["ct_type"];
                    contact.DisplayName = (string)dr["ct_display"];
                    contact.Title = (string)dr["ct_title"];
                    contact.Email = (string)dr["ct_email"];
                    contact.HomePhone = (string)dr["ct_home_phone"];
                    contact.HomeMobile = (string)dr["ct_home_mobile"];
                    contact.JobPhone = (string)dr["ct_job_phone"];
                    contact.JobFax = (string)dr["ct_job_fax"];
                    contact.JobCompany = (string)dr["ct_job_company"];

                    contacts[i] = contact;
                }
                return contacts;
            }
        }	
		#endregion
	}
}
