/*
 * Creates user mailboxes and finds a mailbox's root folder through the Mcsp helpers, opening a new
 * connection from the stored connection string on each call.
 */
using System;
using TORVINIA.MailCarrier.StgBase;
using System.Data.SqlClient;
using System.Data;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class MailboxFolder
    {
        protected string _connString;

        public MailboxFolder(string connString)
        {
            _connString = connString;
        }

        /// <summary>
        /// Creates a user-defined mailbox (type 2, order 100) granted to its owner. After a
        /// SqlException it returns Empty.
        /// </summary>
        public Guid CreateMailbox(Guid domainUserId, string folderName)
        {
            Guid folderId = Guid.Empty;
            SqlTransaction tran = null;
            SqlConnection conn = new SqlConnection(_connString);

            try
            {
                // If Open throws a SqlException, tran is still null, so the catch skips the
                // rollback and returns Empty.
                conn.Open();

                tran = conn.BeginTransaction();

                /* Other Mailbox */
                folderId = Mcsp.McRsMailboxInsert(conn, tran, domainUserId, folderName, "", 2, 100);
                // The insert and its grant share one transaction, so a SqlException in either
                // rolls both back.
                Mcsp.McResourceDomainUserInsert(conn, tran, domainUserId, folderId, 268435455);

                tran.Commit();

            }
            catch (SqlException)
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                folderId = Guid.Empty;
            }
            finally
            {
                conn.Close();
            }

            return folderId;
        }

        /// <summary>
        /// Returns the first folder whose md_parent is Guid.Empty, or Guid.Empty when the mailbox
        /// has no such folder.
        /// </summary>
        public Guid GetRootFolder(Guid mailboxId)
        {
            using (SqlConnection conn = new SqlConnection(_connString))
            {
                var rset = Mcsp.McMailboxFolderSelectByMbId(conn, mailboxId).Tables[0].Rows;
                foreach (System.Data.DataRow row in rset)
                {
                    if ((Guid)row["md_parent"] == Guid.Empty)
                    {
                        return (Guid)row["md_id"];
                    }
                }

                return System.Guid.Empty;
            }

        }
    }
}
