/*
 * Provisions domain user accounts through the Mcsp data-access helpers. It finds a domain's
 * DomainUsers access group, creates a user with default resources, and deletes or marks a user for
 * deletion. Only the connection string is stored; every method opens its own connection. In
 * CreateUser the id is checked against mailing lists and existing users first. The user, its group
 * membership, five mailboxes, an address book, two fileboxes and a calendar are then inserted in
 * one transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class DomainUser
    {
        protected string _connString;

        public DomainUser(string connString)
        {
            _connString = connString;
        }

        public Guid GetDomainUsersAccessGroup(Guid domainId)
        {
            using (SqlConnection conn = new SqlConnection(_connString))
            {
                // Returns the id of the first row of type DomainUsers, or Guid.Empty when the
                // domain has none.
                var rset = Mcsp.McAccessGroupSelectByDomain(conn, domainId).Tables[0].Rows;
                foreach (System.Data.DataRow row in rset)
                {
                    if ((Mcsp.AccessGroupType)row["ag_type"] == Mcsp.AccessGroupType.DomainUsers)
                    {
                        return (Guid)row["ag_id"];
                    }
                }

                return System.Guid.Empty;
            }
        }

        /// <summary>
        /// Returns Guid.Empty when the id is already used by a mailing list or a user. After a
        /// SqlException it returns Empty.
        /// </summary>
        public Guid CreateUser(Guid domainId, string userId, string userName, string password, Mcsp.UserForwardFlag fwFlag,
            string fwList, Mcsp.UserSpamFlag spamFlag, Mcsp.UserServiceFlag svcFlag, long mboxSize, long fboxSize, 
            Guid accessGroupId, bool mustChangePwdNextLogin = false)
        {
            Guid du_id = Guid.Empty;
            SqlConnection conn = new SqlConnection(_connString);
            SqlTransaction tran = null;

            try
            {
                conn.Open();

                // Both existence checks run before the transaction; returning here still reaches
                // the finally block, which closes the connection.
                if (Mcsp.McMailingListExistAccount(conn, domainId, userId))
                        return Guid.Empty;

                if (Mcsp.McDomainUserExistAccount2(conn, domainId, userId))
                        return Guid.Empty;

                tran = conn.BeginTransaction();

                // status flag
                Mcsp.UserStatusFlag status = Mcsp.UserStatusFlag.Use;
                if (mustChangePwdNextLogin)
                    status |= Mcsp.UserStatusFlag.ChangePwdNext;

                // Every insert passes tran, so all rows below are committed together or rolled
                // back on a SqlException.
                du_id = Mcsp.McDomainUserInsert(conn, tran, domainId, userId, userName, password, (int)status, (int)fwFlag, fwList, mboxSize, (int)spamFlag, (int)svcFlag, fboxSize);
                Mcsp.McAccessGroupUserInsert(conn, tran, accessGroupId, du_id);

                // The five system mailboxes get type 1 and order numbers 1 to 5; each resource is
                // then linked to the new user with the same last argument.
                Guid mb_id = Mcsp.McRsMailboxInsert(conn, tran, du_id, "mcInbox", "", 1, 1);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, mb_id, 268435455);

                mb_id = Mcsp.McRsMailboxInsert(conn, tran, du_id, "mcSent", "", 1, 2);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, mb_id, 268435455);

                mb_id = Mcsp.McRsMailboxInsert(conn, tran, du_id, "mcTemp", "", 1, 3);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, mb_id, 268435455);

                /* Spam Mailbox */
                mb_id = Mcsp.McRsMailboxInsert(conn, tran, du_id, "mcSpam", "", 1, 4);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, mb_id, 268435455);

                /* Trash Mailbox */
                mb_id = Mcsp.McRsMailboxInsert(conn, tran, du_id, "mcTrash", "", 1, 5);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, mb_id, 268435455);

                Guid ab_id = Mcsp.McRsAddressBookInsert(conn, tran, du_id, "개인 주소록", "", 1);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, ab_id, 268435455);

                Guid fb_id = Mcsp.McRsFileboxInsert(conn, tran, du_id, "개인 파일함", "", 1, -1, 0, "", 0);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, fb_id, 268435455);

                fb_id = Mcsp.McRsFileboxInsert(conn, tran, du_id, "Guest 파일함", "", 1, -1, 0, "", 0);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, fb_id, 268435455);

                Guid ca_id = Mcsp.McRsCalendarInsert(conn, tran, du_id, "개인 일정표", "", 1);
                Mcsp.McResourceDomainUserInsert(conn, tran, du_id, ca_id, 268435455);

                // du_etcflag is set to 0 as the last step before commit.
                McDomainUserUpdateFlag(conn, tran, du_id, 0);
                
                tran.Commit();
            }
            catch (SqlException)
            {
                // Only SqlException is caught; if Open itself failed, tran is still null and no
                // rollback is attempted. Other exceptions propagate after finally closes the
                // connection.
                if (tran != null)
                    tran.Rollback();
                du_id = Guid.Empty;
            }
            finally
            {
                conn.Close();
            }

            return du_id;
        }

        /// <summary>
        /// Runs on the caller's connection; cmd.Transaction must be set because SqlCommand will not
        /// execute on a connection with a pending local transaction otherwise.
        /// </summary>
        private void McDomainUserUpdateFlag(SqlConnection conn, SqlTransaction tran,
            Guid userId, int flag)
        {
            SqlCommand cmd = new SqlCommand("UPDATE dbo.McDomainUser SET du_etcflag=@flag WHERE du_id=@userid", conn)
            {
                Parameters =
				{
					{ "@flag", SqlDbType.Int },
					{ "@userid", SqlDbType.UniqueIdentifier }
				}
            };

            cmd.Parameters["@flag"].Value = flag;
            cmd.Parameters["@userid"].Value = userId;
            cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Any failure propagates to the caller; the finally block only guarantees the connection
        /// is closed.
        /// </summary>
        public void DeleteUser(Guid duId)
        {
            SqlConnection conn = new SqlConnection(_connString);
            try
            {
                conn.Open();
                Mcsp.McDomainUserDelete(conn, duId);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Same connection handling as DeleteUser, but calls McDomainUserTobeDeleted.
        /// </summary>
        public void ToBeDeleted(Guid duId)
        {
            SqlConnection conn = new SqlConnection(_connString);
            try
            {
                conn.Open();
                Mcsp.McDomainUserTobeDeleted(conn, duId);
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
