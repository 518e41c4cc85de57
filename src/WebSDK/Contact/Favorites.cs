/*
 * Reads and changes one domain user's favorite contacts in the address book through
 * stored-procedure wrappers on Mcsp. An instance is bound to a user id. GetContacts reads that
 * user's favorites and turns each row into a Contact, optionally filtered and sorted in memory,
 * while AddContact and RemoveContact insert or delete one favorite link by the contact's ID. The
 * static Contains checks one user and contact pair without an instance. Each method creates its
 * own connection from GlobalConfig.ConnString and closes or disposes it before returning.
 */
#region Using Directives
using System;
using System.Data.SqlClient;
using System.Data;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.StgBase;
#endregion

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    public class Favorites
    {
        #region Public Method
        public Favorites(Guid domainUserId)
        {
            this._domainUserId = domainUserId;
        }

        /// <summary>
        /// Same as the two-argument overload with an empty filter and sort, which select all rows
        /// in their existing order.
        /// </summary>
        public Contact[] GetContacts()
        {
            Contact[] contacts;
            this.LoadContacts(out contacts, "", "");

            return contacts;
        }

        /// <summary>
        /// rowFilter and sortExpr use DataTable.Select expression syntax over the result columns,
        /// for example ct_display LIKE 'A%' sorted by ct_display ASC.
        /// </summary>
        public Contact[] GetContacts(string rowFilter, string sortExpr)
        {
            Contact[] contacts;
            this.LoadContacts(out contacts, rowFilter, sortExpr);

            return contacts;
        }

        /// <summary>
        /// The connection is closed in finally, so it is released even when the insert throws and
        /// the exception propagates.
        /// </summary>
        public void AddContact(Contact contact)
        {
            SqlConnection con = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                con.Open();
                Mcsp.McAddressBookFavoriteInsert(con, null, this._domainUserId, contact.ID);
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Mirrors AddContact, deleting the favorite link for this user and the contact's ID.
        /// </summary>
        public void RemoveContact(Contact contact)
        {
            SqlConnection con = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                con.Open();
                Mcsp.McAddressBookFavoriteDelete(con, null, this._domainUserId, contact.ID);
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Returns true when the select for this user and contact yields at least one row in its
        /// first table, and false when that table is empty.
        /// </summary>
        public static bool Contains(Guid domainUserId, Contact contact)
        {
            using (SqlConnection con = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McAddressBookFavoriteSelect(con, domainUserId, contact.ID);

                return (ds.Tables[0].Rows.Count != 0) ? true : false;
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Builds one Contact per selected row, in the order Select returns them, copying the
        /// listed columns by name with direct casts.
        /// </summary>
        private void LoadContacts(out Contact[] contacts, string rowFilter, string sortExpr)
        {
            using (SqlConnection con = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet favoritesDs = Mcsp.McAddressBookFavoriteSelectByUser(con, this._domainUserId);

                // Filtering and sorting run in memory on the rows already fetched for this user,
                // not in the database query.
                DataRow[] rows = favoritesDs.Tables[0].Select(rowFilter, sortExpr);
                contacts = new Contact[rows.Length];
                for (int i = 0; i < rows.Length; i++)
                {
                    DataRow row = rows[i];
                    Contact ct = new Contact((Guid)row["ct_id"]);
                    ct.Type = (Contact.ContactType)row["ct_type"];
                    ct.DisplayName = (string)row["ct_display"];
                    ct.Title = (string)row["ct_title"];
                    ct.Email = (string)row["ct_email"];
                    ct.HomePhone = (string)row["ct_home_phone"];
                    ct.HomeMobile = (string)row["ct_home_mobile"];
                    ct.JobStreet = (string)row["ct_job_street"];
                    ct.JobCity = (string)row["ct_job_city"];
                    ct.JobState = (string)row["ct_job_state"];
                    ct.JobPhone = (string)row["ct_job_phone"];
                    ct.JobFax = (string)row["ct_job_fax"];
                    ct.JobCompany = (string)row["ct_job_company"];
                    ct.JobDepartment = (string)row["ct_job_department"];
                    // ExistImage is set only when imglen is greater than 1, so a length of 0 or 1
                    // counts as no image.
                    ct.ExistImage = ((int)row["imglen"] > 1) ? true : false;

                    contacts[i] = ct;
                }
            }
        }
        #endregion

        #region Member variable
        /// <summary>
        /// User whose favorites every instance method reads or changes.
        /// </summary>
        private Guid _domainUserId;
        #endregion
    }
}
