/*
 * Lists, counts and writes approval documents for one user in one domain. Counting loads all of
 * the user's person rows once, through LoadApprovalPersonCount, into a cached DataSet and then
 * filters it in memory; the paged listing methods instead send a filter string to the paged select
 * on each call. Both paths use GetSubQueryByDocumentType, which turns a document category into a
 * filter over person step, document status, person status and rights. AddDocument and
 * ModifyDocument write a document and its person rows in one transaction, building approvers from
 * the PersonXml steps and referees through SetRefrees, and notify the step-1 people by mail and
 * web push. ModifyDocument4Suspend resumes a suspended approver, and SaveFile moves attachment
 * files into the file store.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.Personal;
using TORVINIA.MailCarrier.WebSDK.User;
using TORVINIA.MailCarrier.WebSDK.Contact;
using TORVINIA.MailCarrier.AuxLib;
using DomainUser = TORVINIA.MailCarrier.WebSDK.User.DomainUser;
using System.Timers;
using System.Web.UI;

namespace TORVINIA.MailCarrier.WebSDK.Approval
{
    /// <summary>
    /// ApprovalDocuments에 대한 요약 설명입니다.
    /// </summary>
    public class ApprovalDocuments
    {
        /// <summary>
        /// List categories a caller can ask for. Each value except NONE has its own filter in
        /// GetSubQueryByDocumentType. NONE has no branch there, so it falls back to the filter that
        /// matches no rows.
        /// </summary>
        public enum EnumDocumentType
        {
            NONE = -1,
            DRAFT = 0,
            DRAFT_APPROVED = 1,
            DRAFT_REJECTED = 2,
            DRAFT_CANCELED = 3,
            APPROVAL = 4,
            APPROVAL_ING = 5,
            APPROVAL_APPROVED = 6,
            APPROVAL_REJECTED = 7,
            REFEREE = 8,
            REFEREE_APPROVED = 9,
            REFEREE_REJECTED = 10,
            REFEREE_CANCELED = 11,
            CIRCULATION = 12,
            CIRCULATION_APPROVED = 13,
            CIRCULATION_REJECTED = 14,
            TEMP = 15,
            DRAFT_SUSPENDED = 16,
        };

        /// <summary>
        /// ApprovalDocuments 생성자입니다. userId가 null이면 빈 문자열로 사용합니다.
        /// </summary>
        public ApprovalDocuments(Guid domainId, string userId)
        {
            // The domain and user set here are passed to every count and page query and to
            // AddDocument's insert, so one instance serves one user.
            this._domainId = domainId;
            this._userId = userId;
            // A null user id becomes an empty string, so the stored procedures never receive null
            // for it.
            if (_userId == null)
                _userId = "";
        }

        /// <summary>
        /// Holds the rows read by LoadApprovalPersonCount. It stays null until that method runs,
        /// and both GetApprovalPersonCount overloads read Tables[0] of it.
        /// </summary>
        private DataSet _ds;
        private Guid _domainId = Guid.Empty;
        private string _userId = "";
        /// <summary>
        /// Replaces the &lt;%website%&gt; placeholder in notice mail templates. It is empty unless
        /// set through WebsiteAppUrl, and an empty value removes the placeholder from the mail.
        /// </summary>
        private string _websiteAppUrl = "";
        /// <summary>
        /// Replaces the &lt;%website1%&gt; placeholder in the same templates.
        /// </summary>
        private string _websiteAppUrl1 = "";

        public string WebsiteAppUrl
        {
            get { return _websiteAppUrl; }
            set { _websiteAppUrl = value; }
        }

        public string WebsiteAppUrl1
        {
            get { return _websiteAppUrl1; }
            set { _websiteAppUrl1 = value; }
        }

        /// <summary>
        /// Counts cached rows that match the category's filter, using DataTable.Select.
        /// LoadApprovalPersonCount must have run first. Here unReadCount defaults to true, unlike
        /// the private filter builder, so by default only unread rows are counted; for DRAFT the
        /// filter is "app_step=0 AND apd_status=1 AND app_readdate IS NULL".
        /// </summary>
        public int GetApprovalPersonCount(EnumDocumentType type, bool unReadCount = true)
        {
            return _ds.Tables[0].Select(GetSubQueryByDocumentType(type, unReadCount)).Length;
        }

        /// <summary>
        /// Same count, narrowed to one folder by app_parent. An empty folderId means rows with no
        /// parent, not all folders.
        /// </summary>
        public int GetApprovalPersonCount(EnumDocumentType type, Guid folderId, bool unReadCount = true)
        {
            string subQuery = GetSubQueryByDocumentType(type, unReadCount);
            // The Guid is formatted in its default hyphenated form inside quotes. For example,
            // DRAFT in folder X gives "app_step=0 AND apd_status=1 AND app_readdate IS NULL AND
            // app_parent='X'".
            if (folderId != Guid.Empty)
                subQuery += string.Format(" AND app_parent='{0}'", folderId);
            else
                subQuery += " AND app_parent IS NULL";

            return _ds.Tables[0].Select(subQuery).Length;
        }

        /// <summary>
        /// Reads the user's person rows for the domain into _ds once. Later counts filter this
        /// snapshot, so they do not see changes until this method is called again.
        /// </summary>
        public void LoadApprovalPersonCount()
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                _ds = Mcsp.ApvDocumentGetPersonCount(conn, this._domainId, this._userId);
        }

        /// <summary>
        /// Returns one page of the category's documents for this user. The filter never includes
        /// the unread condition, and totalCount receives the full match count, not the page length.
        /// </summary>
        public ApprovalDocPerson[] GetApprovalDocuments(EnumDocumentType documentType, int pageIndex, int pageSize, out int totalCount)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                string subQuery = GetSubQueryByDocumentType(documentType);

                // The result holds two tables: Tables[0] has the total in its first cell, and
                // Tables[1] has the rows of the requested page.
                DataSet ds = Mcsp.ApvDocumentSelectPage(conn, this._domainId, this._userId, pageIndex, pageSize, subQuery);

                totalCount = (int)ds.Tables[0].Rows[0][0];
                // The array is sized from the page table, so an empty page gives an empty array
                // while totalCount may still be positive.
                ApprovalDocPerson[] array = new ApprovalDocPerson[ds.Tables[1].Rows.Count];

                int i = 0;

                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    ApprovalDocPerson apDoc = new ApprovalDocPerson();
                    apDoc.DocumentID = (Guid)row["apd_id"];
                    apDoc.PersonID = (Guid)row["app_id"];
                    apDoc.DomainID = (Guid)row["dm_id"];
                    apDoc.Subject = (string)row["apd_subject"];
                    apDoc.Code = (string)row["apd_code"];
                    // A missing create date becomes DateTime.MinValue, not null. Callers compare
                    // against MinValue to detect it.
                    apDoc.CreateDate = (row["apd_createdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["apd_createdate"];
                    // Only the approval date is nullable. A DBNull gives null here, unlike the
                    // create and read dates.
                    apDoc.ApvDate = (row["apd_apvdate"] is DBNull) ? (DateTime?)null : (DateTime)row["apd_apvdate"];
                    apDoc.Status = (ApprovalDocument.ApdStatus)row["apd_status"];
                    apDoc.CompleteStep = (int)row["apd_completestep"];
                    apDoc.AttachCount = (int)row["apd_filecount"];
                    apDoc.PersonStep = (int)row["app_step"];
                    apDoc.KeepDays = (int)row["apd_keepdays"];
                    apDoc.PersonRights = (int)row["app_rights"];
                    // A row that was never read gets DateTime.MinValue. This matches the
                    // app_readdate IS NULL condition used for unread counts.
                    apDoc.ReadDate = (row["app_readdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["app_readdate"];
                    apDoc.Drafter = (string)row["apd_username"];

                    array[i++] = apDoc;
                }

                return array;
            }
        }

        /// <summary>
        /// Same paging as the overload above, limited to one parent folder with the same app_parent
        /// rule as the folder count: an empty id selects rows whose parent is null.
        /// </summary>
        public ApprovalDocPerson[] GetApprovalDocuments(EnumDocumentType documentType, int pageIndex, int pageSize, out int totalCount, Guid parentId)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                string subQuery = GetSubQueryByDocumentType(documentType);
                if (parentId != Guid.Empty)
                    subQuery += string.Format(" AND app_parent='{0}'", parentId);
                else
                    subQuery += " AND app_parent IS NULL";

                DataSet ds = Mcsp.ApvDocumentSelectPage(conn, this._domainId, this._userId, pageIndex, pageSize, subQuery);

                totalCount = (int)ds.Tables[0].Rows[0][0];
                ApprovalDocPerson[] array = new ApprovalDocPerson[ds.Tables[1].Rows.Count];

                int i = 0;

                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    ApprovalDocPerson apDoc = new ApprovalDocPerson();
                    apDoc.DocumentID = (Guid)row["apd_id"];
                    apDoc.PersonID = (Guid)row["app_id"];
                    apDoc.DomainID = (Guid)row["dm_id"];
                    apDoc.Subject = (string)row["apd_subject"];
                    apDoc.Code = (string)row["apd_code"];
                    apDoc.CreateDate = (row["apd_createdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["apd_createdate"];
                    apDoc.ApvDate = (row["apd_apvdate"] is DBNull) ? (DateTime?)null : (DateTime)row["apd_apvdate"];
                    apDoc.Status = (ApprovalDocument.ApdStatus)row["apd_status"];
                    apDoc.CompleteStep = (int)row["apd_completestep"];
                    apDoc.AttachCount = (int)row["apd_filecount"];
                    apDoc.PersonStep = (int)row["app_step"];
                    apDoc.KeepDays = (int)row["apd_keepdays"];
                    apDoc.PersonRights = (int)row["app_rights"];
                    apDoc.ReadDate = (row["app_readdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["app_readdate"];
                    apDoc.Drafter = (string)row["apd_username"];

                    array[i++] = apDoc;
                }

                return array;
            }
        }

        /// <summary>
        /// Returns one page that mixes two categories. It has the APPROVAL condition, limited here
        /// to apd_status=1 without status 5, and any rights-4 row whose document status is below 2.
        /// </summary>
        public ApprovalDocPerson[] GetApprovalDocuments4ApprovalAndReferee(int pageIndex, int pageSize, out int totalCount)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // A row qualifies as an approver when its step is the one right after the
                // completed step. For example, with apd_completestep=2, only app_step=3 rows with
                // app_status 0 or 1 match.
                string subQuery = "app_step<>0 AND ((apd_status=1 AND apd_completestep+1=app_step AND app_status <= 1 AND app_rights <> 4) OR (app_rights=4 AND apd_status < 2))";

                DataSet ds = Mcsp.ApvDocumentSelectPage(conn, this._domainId, this._userId, pageIndex, pageSize, subQuery);

                totalCount = (int)ds.Tables[0].Rows[0][0];
                ApprovalDocPerson[] array = new ApprovalDocPerson[ds.Tables[1].Rows.Count];

                int i = 0;

                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    ApprovalDocPerson apDoc = new ApprovalDocPerson();
                    apDoc.DocumentID = (Guid)row["apd_id"];
                    apDoc.PersonID = (Guid)row["app_id"];
                    apDoc.DomainID = (Guid)row["dm_id"];
                    apDoc.Subject = (string)row["apd_subject"];
                    apDoc.Code = (string)row["apd_code"];
                    apDoc.CreateDate = (row["apd_createdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["apd_createdate"];
                    apDoc.ApvDate = (row["apd_apvdate"] is DBNull) ? (DateTime?)null : (DateTime)row["apd_apvdate"];
                    apDoc.Status = (ApprovalDocument.ApdStatus)row["apd_status"];
                    apDoc.CompleteStep = (int)row["apd_completestep"];
                    apDoc.AttachCount = (int)row["apd_filecount"];
                    apDoc.PersonStep = (int)row["app_step"];
                    apDoc.KeepDays = (int)row["apd_keepdays"];
                    apDoc.PersonRights = (int)row["app_rights"];
                    apDoc.ReadDate = (row["app_readdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["app_readdate"];
                    apDoc.Drafter = (string)row["apd_username"];

                    array[i++] = apDoc;
                }

                return array;
            }
        }

        /// <summary>
        /// Pages through matches of a caller-built filter combined with the category filter. The
        /// row mapping has the same DBNull rules as the listing methods.
        /// </summary>
        public ApprovalDocPerson[] Search(EnumDocumentType documentType, int pageIndex, int pageSize, string subQuery, out int totalCount, Guid parentId)
        {
            // The category filter is appended directly after the caller's text, with nothing
            // inserted between them, so subQuery must already end in a form that joins to it.
            subQuery += GetSubQueryByDocumentType(documentType);
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.ApvDocumentSelectPage(conn, this._domainId, this._userId, pageIndex, pageSize, subQuery);

                totalCount = (int)ds.Tables[0].Rows[0][0];
                ApprovalDocPerson[] array = new ApprovalDocPerson[ds.Tables[1].Rows.Count];

                int i = 0;

                foreach (DataRow row in ds.Tables[1].Rows)
                {
                    ApprovalDocPerson apDoc = new ApprovalDocPerson();
                    apDoc.DocumentID = (Guid)row["apd_id"];
                    apDoc.PersonID = (Guid)row["app_id"];
                    apDoc.DomainID = (Guid)row["dm_id"];
                    apDoc.Subject = (string)row["apd_subject"];
                    apDoc.Code = (string)row["apd_code"];
                    apDoc.CreateDate = (row["apd_createdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["apd_createdate"];
                    apDoc.ApvDate = (row["apd_apvdate"] is DBNull) ? (DateTime?)null : (DateTime)row["apd_apvdate"];
                    apDoc.Status = (ApprovalDocument.ApdStatus)row["apd_status"];
                    apDoc.CompleteStep = (int)row["apd_completestep"];
                    apDoc.AttachCount = (int)row["apd_filecount"];
                    apDoc.KeepDays = (int)row["apd_keepdays"];
                    apDoc.PersonRights = (int)row["app_rights"];
                    apDoc.ReadDate = (row["app_readdate"] is DBNull) ? DateTime.MinValue : (DateTime)row["app_readdate"];
                    apDoc.Drafter = (string)row["apd_username"];

                    array[i++] = apDoc;
                }

                return array;
            }
        }

        /// <summary>
        /// 결재 기안 문서를 수정합니다.
        /// </summary>
        /// <param name="added">추가된 첨부파일 목록</param>
        /// <param name="removed">삭제된 첨부파일 목록</param>
        /// <param name="responseHandler">ClientScriptManager 객체, null이면 ScriptManager로 스크립트를 등록합니다.</param>
        /// <param name="page">Control.Page 속성</param>
        public void ModifyDocument(ApprovalDocument document, List<Attachment> added, List<Attachment> removed, 
            string reject, string mailTemplateFile, object responseHandler, Page page)
        {
            // The connection is opened inside the try, so the finally block can close it whether
            // or not the transaction started.
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlTransaction tran = null;

            try
            {
                conn.Open();
                // Every Mcsp write below receives this transaction. Person rows, the create date,
                // web-push rows and referees are committed or rolled back together.
                tran = conn.BeginTransaction();

                // apdStatus
                document.Status = ApprovalDocument.ApdStatus.Wait;

                // 1. ApprovalDocument를 수정한다.
                document.Update(added, removed);

                // Runs after document.Update, so the stored create date is the one on the document
                // object when the edit is saved.
                Mcsp.ApvDocumentCreateDateUpdate(conn, tran, document.ID, document.CreateDate);

                // 2. apvPerson을 모두 지운다.
                Mcsp.ApvPersonDeleteAllByApdId(conn, tran, document.ID);

                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(document.PersonXml);
                // PersonXml is expected to have a steps root whose step children are in order.
                // Step 0's first child is the drafter. Each child carries duid, name and type
                // attributes and an optional department.
                XmlNodeList stepNodeList = xdoc.DocumentElement.SelectSingleNode("/steps").SelectNodes("step");

                XmlNode personNode = stepNodeList[0].ChildNodes[0];
                // drafter info
                DomainUser drafter = new DomainUser(new Guid(personNode.Attributes["duid"].Value));
                string drafterAccount = drafter.Account;
                string drafterName = drafter.Name;
                string drafterDepartment = personNode.Attributes["department"] != null ? personNode.Attributes["department"].Value : "";
                string createdUserName = personNode.Attributes["name"].Value;
                string drafterDisplayName = createdUserName;
                // The type attribute must parse as an integer, or int.Parse throws a
                // FormatException.
                int drafterType = int.Parse(personNode.Attributes["type"].Value);

                // The drafter is re-inserted at step 0 with the current UTC time and the reject
                // text. This row is what the app_step=0 DRAFT filters match.
                Mcsp.ApvPersonInsert(conn, tran, document.ID, drafterAccount, drafterDisplayName, DateTime.UtcNow, 0, drafterType, drafterDepartment, reject);
                // The subject is cut to at most 255 characters for the autocomplete record. For
                // example, a 300-character subject keeps only its first 255.
                Mcsp.ApvAutoCmplPersonStepInsert2(conn, tran, drafter.DomainUserID, document.PersonXml, document.Subject.Substring(0, Math.Min(255, document.Subject.Length)), DateTime.UtcNow);

                // notice contents
                string head = "";
                string subject = "";

                // A missing or empty template leaves head empty. The head != "" test below then
                // skips every mail, but person rows and web push still proceed.
                if (mailTemplateFile != null && mailTemplateFile != "")
                {
                    string contentName = "";
                    string body = ApprovalNotice.GetMailTemplate(mailTemplateFile, out contentName);

                    if (body != "")
                    {
                        subject = string.Format("{0} {1}", contentName, document.Subject);

                        // Builds the writer value as name|address, with each part URI-escaped, so
                        // the separator bar stays unambiguous.
                        string writer = string.Format("{0}|{1}", Uri.EscapeUriString(drafter.Name), Uri.EscapeUriString(drafter.MailAddress));

                        head = body.Replace("<%writer%>", writer);
                        // Name and subject are HTML-encoded because they are placed into the HTML
                        // template. The <%type%> placeholder is left for the per-recipient step
                        // below.
                        head = head.Replace("<%name%>", HttpUtility.HtmlEncode(createdUserName));
                        head = head.Replace("<%subject%>", HttpUtility.HtmlEncode(document.Subject));
                        head = head.Replace("<%website%>", _websiteAppUrl);
                        head = head.Replace("<%website1%>", _websiteAppUrl1);
                        // The create date is converted with the server's local time zone and
                        // formatted with "g", the short date and short time of the current
                        // culture.
                        head = head.Replace("<%wdate%>", TimeZone.CurrentTimeZone.ToLocalTime(document.CreateDate).ToString("g"));
                    }
                }

                bool apvEmailEnable = GlobalConfig.ApprovalEmailNotifyEnable;
                bool webPushApply = GlobalConfig.WebPushApply;

                // 3. 결재자, 참조자 추가
                for (int i = 1; i < stepNodeList.Count; i++)
                {
                    foreach (XmlNode node in stepNodeList[i].ChildNodes)
                    {
                        DomainUser dUser = new DomainUser(new Guid(node.Attributes["duid"].Value));

                        // These variables, declared for the drafter, are reused for each approver.
                        // After the loop they hold the last person's values.
                        drafterDepartment = node.Attributes["department"] != null ? node.Attributes["department"].Value : "";
                        createdUserName = node.Attributes["name"].Value;
                        drafterAccount = dUser.Account;
                        drafterType = int.Parse(node.Attributes["type"].Value);

                        // Approvers get a null read date and an empty reject text. Only the
                        // drafter row carries the reject text.
                        Mcsp.ApvPersonInsert(conn, tran, document.ID, drafterAccount, createdUserName, SqlDateTime.Null, i, drafterType, drafterDepartment, "");

                        // Mail goes only to step-1 people, and only when mail notify is on, a
                        // template was loaded, and the user does not have the NoApprovalMail flag
                        // set.
                        if (apvEmailEnable && head != "" && i == 1 && (dUser.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                        {
                            string msg = "";
                            // The <%type%> placeholder receives one of two fixed identifiers. Type
                            // 4 picks the first, and any other type picks the second.
                            if (drafterType == 4)
                                msg = head.Replace("<%type%>", "deba262f-79c4-4d12-8b7b-721c5e193a2d");
                            else
                                msg = head.Replace("<%type%>", "3d2074a6-c591-40bd-b8d5-f92072936dac");

                            // The sender is PostMaster at the recipient's own mail domain. An
                            // address without '@' makes the [1] index throw.
                            string from = string.Format("PostMaster@{0}", dUser.MailAddress.Split('@')[1]);
                            ApprovalNotice.SendMessage(dUser.DomainUserID, subject, msg, from, dUser.MailAddress, createdUserName);
                        }

                        // Web-push rows are written only when the schema version is at least 754
                        // and web push is on. As with mail, only step-1 people get one, with the
                        // same identifier choice by type.
                        if (GlobalConfig.SchemaVersion >= 754 && webPushApply)
                        {
                            if(i == 1)
                            {
                                string notifyType = (drafterType == 4) ? "deba262f-79c4-4d12-8b7b-721c5e193a2d" : "3d2074a6-c591-40bd-b8d5-f92072936dac";
                                Mcsp.WpuApvNotifyListInsert(conn, tran, dUser.DomainUserID, document.ID, drafter.Name, document.Subject, "", 1, notifyType);
                            }
                        }
                    }
                }

                // referee
                SetRefrees(conn, tran, document, document.ID);

                // The commit comes before the license check, so the edit is saved even when the
                // alert script is then sent.
                tran.Commit();

                // 사용기간 만료 체크
                string script = "";
                // When the license check fails, a script is prepared that shows an alert and sends
                // the browser to the list page.
                if (!LicenseCheck.IsValid())
                {
                    script = "alert ('메일캐리어 유지보수 라이선스 기간이 만료되었습니다. 라이선스를 갱신하시기 바랍니다.'); location.href='List.aspx?type=916501ec-b226-4436-a49d-590b34a1f4a8';";
                }
                
                if (script != "")
                {
                    // A ClientScriptManager handler registers the block once under the key
                    // Script1. A null handler uses ScriptManager.RegisterStartupScript for the
                    // page. A handler of any other type registers nothing.
                    ClientScriptManager manager = responseHandler as ClientScriptManager;
                    if (manager != null)
                    {
                        if (!manager.IsClientScriptBlockRegistered(page.GetType(), "Script1"))
                            manager.RegisterClientScriptBlock(page.GetType(), "Script1", script, true);
                    }
                    else if (responseHandler == null)
                    {
                        ScriptManager.RegisterStartupScript(page, page.GetType(), "Script1", script, true);
                    }
                }
            }
            catch (SqlException)
            {
                // Only a SqlException triggers the explicit rollback. tran stays null if the
                // failure happened before BeginTransaction, and the exception is rethrown
                // unchanged.
                if (tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 결재 상신 중지 시
        /// </summary>
        public void ModifyDocument4Suspend(ApprovalDocument document, List<Attachment> added, List<Attachment> removed, string comment, string mailTemplateFile)
        {
            // Resumes a document after suspension. The drafter's comment is updated, and the first
            // suspended person is set back to status 1 and notified.
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlTransaction tran = null;

            try
            {
                // Status and attachment changes go through document.Update before the connection
                // opens, so they are not part of the transaction below.
                document.Status = ApprovalDocument.ApdStatus.Wait;
                
                // 1. ApprovalDocument를 수정한다.
                document.Update(added, removed);

                conn.Open();
                tran = conn.BeginTransaction();

                bool apvEmailEnable = GlobalConfig.ApprovalEmailNotifyEnable;
                bool webPushApply = GlobalConfig.WebPushApply;
                ApprovalPerson drafter = null;
                // Persons are visited in the order GetApprovalPersons returns. The drafter must
                // come before the suspended person, or drafter is still null and both notices are
                // skipped.
                foreach (ApprovalPerson ap in document.GetApprovalPersons())
                {
                    // drafter - comment update
                    if (ap.Step == 0)
                    {
                        drafter = ap;
                        // The comment parameter is written onto the drafter's step-0 row.
                        Mcsp.ApvPersonUpdateComment(conn, tran, drafter.Id, comment);
                    }
                    // first approval - comment update & send mail
                    else if (ap.Status == ApprovalPerson.AppStatus.Suspended)
                    {
                        // Status 1 returns this person to the waiting state that the APPROVAL
                        // filter accepts through app_status <= 1.
                        Mcsp.ApvPersonUpdateStatus(conn, tran, ap.Id, 1);

                        // No template means no mail and no web push here, because the push step
                        // sits inside this block too.
                        if (mailTemplateFile != null && mailTemplateFile != "")
                        {
                            string contentName = "";
                            string body = ApprovalNotice.GetMailTemplate(mailTemplateFile, out contentName);
                            DomainUser dUser = null;
                            DomainUser dUser1 = null;

                            if (apvEmailEnable && body != "" && drafter != null)
                            {
                                // dUser is the drafter, used for the sender domain and the writer
                                // value. dUser1 is the suspended person, who receives the notice.
                                dUser = new DomainUser(drafter.UserId, document.DomainID);
                                dUser1 = new DomainUser(ap.UserId, document.DomainID);
                                string from = string.Format("PostMaster@{0}", dUser.MailAddress.Split('@')[1]);
                                string subject = string.Format("{0} {1}", contentName, document.Subject);
                                string writer = string.Format("{0}|{1}", Uri.EscapeUriString(dUser.Name), Uri.EscapeUriString(dUser.MailAddress));
                                string body1 = body.Replace("<%writer%>", writer);
                                body1 = body1.Replace("<%name%>", HttpUtility.HtmlEncode(drafter.Name));
                                body1 = body1.Replace("<%subject%>", HttpUtility.HtmlEncode(document.Subject));
                                body1 = body1.Replace("<%website%>", _websiteAppUrl);
                                body1 = body1.Replace("<%website1%>", _websiteAppUrl1);
                                body1 = body1.Replace("<%wdate%>", TimeZone.CurrentTimeZone.ToLocalTime(document.CreateDate).ToString("g"));
                                // This path always uses the second of the two <%type%>
                                // identifiers, the one chosen for non-type-4 people in the other
                                // methods.
                                body1 = body1.Replace("<%type%>", "3d2074a6-c591-40bd-b8d5-f92072936dac");
                                ApprovalNotice.SendMessage(dUser1.DomainUserID, subject, body1, from, dUser1.MailAddress, ap.Name);
                            }

                            if (GlobalConfig.SchemaVersion >= 754 && webPushApply && drafter != null)
                            {
                                // The users are looked up here only if the mail branch did not
                                // already create them, which happens when mail is off or the
                                // template body is empty.
                                if (dUser == null)
                                    dUser = new DomainUser(drafter.UserId, document.DomainID);

                                if (dUser1 == null)
                                    dUser1 = new DomainUser(ap.UserId, document.DomainID);

                                Mcsp.WpuApvNotifyListInsert(conn, tran, dUser1.DomainUserID, document.ID, dUser.Name, document.Subject, "", 1, "3d2074a6-c591-40bd-b8d5-f92072936dac");
                            }
                        }

                        // finish
                        break;
                    }
                }

                tran.Commit();
            }
            catch (SqlException)
            {
                if (tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Inserts a new document with its persons, referees and files. When isSaveTemp is true,
        /// the document is stored with status 0, only the drafter row is written, and no notices or
        /// referees are sent.
        /// </summary>
        public void AddDocument(ApprovalDocument document, bool isSaveTemp, string reject, string mailTemplateFile,
            object responseHandler, Page page)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlTransaction tran = null;

            try
            {
                conn.Open();
                tran = conn.BeginTransaction();
                
                string txt = "";

                // An empty content leaves txt empty. Otherwise HtmlStripper produces a plain-text
                // form, with 4000 passed as its limit argument, and it is stored beside the HTML.
                if (document.Content != "")
                {
                    HtmlStripper hs = new HtmlStripper();
                    txt = hs.Strip(document.Content, false, 4000);
                }
                
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(document.PersonXml);
                // The same steps XML shape as in ModifyDocument. Step 0's first child must be the
                // drafter, or the attribute reads below throw.
                XmlNodeList stepNodeList = xdoc.DocumentElement.SelectSingleNode("/steps").SelectNodes("step");

                XmlNode personNode = stepNodeList[0].ChildNodes[0];
                
                // drafter info
                DomainUser drafter = new DomainUser(new Guid(personNode.Attributes["duid"].Value));
                string drafterAccount = drafter.Account;
                string drafterName = drafter.Name;

                string drafterDepartment = personNode.Attributes["department"] != null ? personNode.Attributes["department"].Value : "";
                string createdUserName = personNode.Attributes["name"].Value;
                string drafterDisplayName = createdUserName;
                int drafterType = int.Parse(personNode.Attributes["type"].Value);

                // 1. ApprovalDocument를 추가한다.
                Guid apdId = Mcsp.ApvDocumentInsert(conn, tran, this._domainId, document.Subject, document.Content, txt, 
                    document.CreateDate, isSaveTemp ? 0 : 1 , document.KeepDays, 
                    document.Code, document.SecurityLevel, document.PersonXml, document.Referees, drafterAccount, drafterDisplayName);

                // The new id is set on the document before any later use of document.ID, such as
                // the web-push insert below.
                document.SetID(apdId);

                // 2. Document를 추가한 후 상신자를 결제자로 등록한다.
                Mcsp.ApvPersonInsert(conn, tran, apdId, drafterAccount, drafterDisplayName, DateTime.UtcNow, 0, 
                    drafterType, drafterDepartment, reject);

                // 3. Autocomplete를 갱신한다.
                Mcsp.ApvAutoCmplPersonStepInsert2(conn, tran, drafter.DomainUserID, document.PersonXml, document.Subject.Substring(0, Math.Min(255, document.Subject.Length)), DateTime.UtcNow);

                if (!isSaveTemp)
                {
                    string head = "";
                    string subject = "";

                    if (mailTemplateFile != null && mailTemplateFile != "")
                    {
                        string contentName = "";
                        string body = ApprovalNotice.GetMailTemplate(mailTemplateFile, out contentName);

                        if (body != "")
                        {
                            subject = string.Format("{0} {1}", contentName, document.Subject);

                            string writer = string.Format("{0}|{1}", Uri.EscapeUriString(drafter.Name), Uri.EscapeUriString(drafter.MailAddress));

                            // The same placeholder filling as ModifyDocument, with name replaced
                            // before writer.
                            head = body.Replace("<%name%>", HttpUtility.HtmlEncode(createdUserName));
                            head = head.Replace("<%writer%>", writer);
                            head = head.Replace("<%subject%>", HttpUtility.HtmlEncode(document.Subject));
                            head = head.Replace("<%website%>", _websiteAppUrl);
                            head = head.Replace("<%website1%>", _websiteAppUrl1);
                            head = head.Replace("<%wdate%>", TimeZone.CurrentTimeZone.ToLocalTime(document.CreateDate).ToString("g"));
                        }
                    }

                    bool apvEmailEnable = GlobalConfig.ApprovalEmailNotifyEnable;
                    bool webPushApply = GlobalConfig.WebPushApply;

                    // 3. 결재자, 참조자 추가
                    for (int i = 1; i < stepNodeList.Count; i++)
                    {
                        foreach (XmlNode node in stepNodeList[i].ChildNodes)
                        {
                            DomainUser dUser = new DomainUser(new Guid(node.Attributes["duid"].Value));

                            drafterDepartment = node.Attributes["department"] != null ? node.Attributes["department"].Value : "";
                            createdUserName = node.Attributes["name"].Value;
                            drafterAccount = dUser.Account;
                            drafterType = int.Parse(node.Attributes["type"].Value);

                            Mcsp.ApvPersonInsert(conn, tran, apdId, drafterAccount, createdUserName, SqlDateTime.Null, i, drafterType, drafterDepartment, "");

                            // 메일 캐리어 내부 메일로 알림
                            if (apvEmailEnable && head != "" && i == 1 && (dUser.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                            {
                                string msg = "";
                                if (drafterType == 4)
                                    msg = head.Replace("<%type%>", "deba262f-79c4-4d12-8b7b-721c5e193a2d");
                                else
                                    msg = head.Replace("<%type%>", "3d2074a6-c591-40bd-b8d5-f92072936dac");

                                string from = string.Format("PostMaster@{0}", dUser.MailAddress.Split('@')[1]);
                                ApprovalNotice.SendMessage(dUser.DomainUserID, subject, msg, from, dUser.MailAddress, createdUserName);
                            }

                            if (GlobalConfig.SchemaVersion >= 754 && webPushApply)
                            {
                                if (i == 1)
                                {
                                    string notifyType = (drafterType == 4) ? "deba262f-79c4-4d12-8b7b-721c5e193a2d" : "3d2074a6-c591-40bd-b8d5-f92072936dac";
                                    // Uses document.ID, which SetID has already set to apdId.
                                    Mcsp.WpuApvNotifyListInsert(conn, tran, dUser.DomainUserID, document.ID, drafter.Name, document.Subject, "", 1, notifyType);
                                }
                            }                            
                        }
                    }

                    // referee
                    SetRefrees(conn, tran, document, apdId);
                }

                // 4. 첨부파일저장(fileId를 alias로 한다.)
                if (document.Attachments.Count > 0)
                {
                    // These writes run for temporary saves too, so a draft keeps its files.
                    foreach (Attachment file in document.Attachments)
                    {
                        Guid fgId = GlobalConfig.FileGroup.GetDataFileGroupId();

                        Guid fileId = Mcsp.ApvFileInsert(conn, tran, apdId, fgId, file.FileName, file.Size, SqlString.Null);

                        SaveFile(fgId, fileId, file.FilePath);
                    }
                }

                // inline
                if (document.Inlines.Count > 0)
                {
                    foreach (Attachment file in document.Inlines)
                    {
                        Guid fgId = GlobalConfig.FileGroup.GetDataFileGroupId();

                        Mcsp.ApvFileInsertInline(conn, tran, apdId, fgId, file.ID, file.FileName, file.Size);

                        SaveFile(fgId, file.ID, file.FilePath);
                    }
                }

                tran.Commit();

                // 사용기간 만료 체크
                string script = "";
                // The license alert is only prepared for submitted documents. A temporary save
                // never shows it.
                if (!isSaveTemp && !LicenseCheck.IsValid())
                {
                    script = "alert ('메일캐리어 유지보수 라이선스 기간이 만료되었습니다. 라이선스를 갱신하시기 바랍니다.'); location.href='List.aspx?type=916501ec-b226-4436-a49d-590b34a1f4a8';";
                }

                if (script != "")
                {
                    ClientScriptManager manager = responseHandler as ClientScriptManager;
                    if (manager != null)
                    {
                        // The key ScriptXYZ is used here, while ModifyDocument uses Script1, so
                        // both can be registered on one page.
                        if (!manager.IsClientScriptBlockRegistered(page.GetType(), "ScriptXYZ"))
                            manager.RegisterClientScriptBlock(page.GetType(), "ScriptXYZ", script, true);
                    }
                    else if (responseHandler == null)
                    {
                        ScriptManager.RegisterStartupScript(page, page.GetType(), "ScriptXYZ", script, true);
                    }
                }
            }
            catch (SqlException)
            {
                if (tran != null)
                    tran.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Moves srcFile to the store path for the group and file id. The source no longer exists
        /// afterwards. File.Move throws if the target already exists.
        /// </summary>
        internal static void SaveFile(Guid fgId, Guid fileId, string srcFile)
        {
            string trgFile = GlobalConfig.FileGroup.GetDataFilePath(fgId, fileId);
            bool isLoop = true;
            bool dirCreated = false;

            // The loop runs at most twice. The first missing-directory error creates the folder
            // and retries the move, and a second one is rethrown.
            while (isLoop)
            {
                try
                {
                    System.IO.File.Move(srcFile, trgFile);
                    isLoop = false;
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                    // After the folder has been created once, another DirectoryNotFoundException
                    // is rethrown rather than looping again.
                    if (dirCreated)
                        throw;
                    try
                    {
                        System.IO.Directory.CreateDirectory(GlobalConfig.FileGroup.GetDataFileFolder(fgId, fileId));
                        dirCreated = true;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Recursively adds the members of every sub-part below part as step-1, type-4 persons.
        /// Members directly in part itself are left to the caller, which inserts them before
        /// calling.
        /// </summary>
        private void TraversePart(SqlConnection conn, SqlTransaction tran, Guid id, OrganizationPart part)
        {
            foreach (OrganizationPart p in part.Parts)
            {
                foreach (OrganizationMember om in p.Members)
                {
                    DomainUser dUser = new DomainUser(om.MemberID);
                    // The display name is the member's name and title joined by a space, for
                    // example "Kim Manager".
                    string strName = string.Format("{0} {1}", om.Name, om.Title);
                    string strAccount = dUser.Account;
                    // The department comes from the user's info record rather than from the
                    // organization tree.
                    DomainUserInfo dui = new DomainUserInfo(om.MemberID);
                    Mcsp.ApvPersonInsert(conn, tran, id, strAccount, strName, SqlDateTime.Null, 1, 4, dui.JobDepartment, "");
                }

                // Recursion goes depth-first. Each sub-part's members are inserted before those of
                // its own children.
                TraversePart(conn, tran, id, p);
            }
        }

        /// <summary>
        /// Maps a category to a filter string over app_step, apd_status, app_status and app_rights.
        /// The same text is used with DataTable.Select and passed to the paged select.
        /// </summary>
        private string GetSubQueryByDocumentType(EnumDocumentType documentType, bool unReadCount=false)
        {
            // "1>2" is always false. NONE and any value without a branch therefore match no rows
            // instead of all rows.
            string subQuery = "1>2";

            if (documentType == EnumDocumentType.DRAFT)
                subQuery = "app_step=0 AND apd_status=1";
            else if (documentType == EnumDocumentType.DRAFT_APPROVED)
                subQuery = "app_step=0 AND apd_status=2";
            else if (documentType == EnumDocumentType.DRAFT_REJECTED)
                subQuery = "app_step=0 AND apd_status=3";
            else if (documentType == EnumDocumentType.DRAFT_CANCELED)
                subQuery = "app_step=0 AND apd_status=4";
            else if (documentType == EnumDocumentType.DRAFT_SUSPENDED)
                subQuery = "app_step=0 AND apd_status=5";
            else if (documentType == EnumDocumentType.APPROVAL)
                subQuery = "app_step<>0 AND (apd_status=1 OR apd_status=5) AND apd_completestep+1=app_step AND app_status <= 1 AND app_rights <> 4";
            else if (documentType == EnumDocumentType.APPROVAL_ING)
                subQuery = "app_step<>0 AND (apd_status=1 OR apd_status=5) AND apd_completestep+1>=app_step AND app_status > 1  AND app_rights <> 4";
            else if (documentType == EnumDocumentType.APPROVAL_APPROVED)
                subQuery = "app_step<>0 AND apd_status=2 AND apd_completestep+1>=app_step AND app_rights <> 4";
            else if (documentType == EnumDocumentType.APPROVAL_REJECTED)
                subQuery = "app_step<>0 AND apd_status=3 AND apd_completestep+1>=app_step AND app_rights <> 4";
            else if (documentType == EnumDocumentType.REFEREE)
                subQuery = "app_step<>0 AND app_rights=4 AND (apd_status=1 OR apd_status=5)";
            else if (documentType == EnumDocumentType.REFEREE_APPROVED)
                subQuery = "app_step<>0 AND app_rights=4 AND apd_status=2";
            else if (documentType == EnumDocumentType.REFEREE_REJECTED)
                subQuery = "app_step<>0 AND app_rights=4 AND apd_status=3";
            else if (documentType == EnumDocumentType.REFEREE_CANCELED)
                subQuery = "app_step<>0 AND app_rights=4 AND apd_status=4";
            else if (documentType == EnumDocumentType.CIRCULATION)
                subQuery = "app_step<>0 AND app_rights=5 AND (apd_status <> 2 AND apd_status <> 3)";
            else if (documentType == EnumDocumentType.CIRCULATION_APPROVED)
                subQuery = "app_step<>0 AND app_rights=5 AND apd_status=2";
            else if (documentType == EnumDocumentType.CIRCULATION_REJECTED)
                subQuery = "app_step<>0 AND app_rights=5 AND apd_status=3";
            else if (documentType == EnumDocumentType.TEMP)
                subQuery = "app_step=0 AND apd_status=0";

            // Appended last, so the unread condition applies to whichever branch was chosen,
            // including "1>2".
            if (unReadCount)
            {
                subQuery += " AND app_readdate IS NULL";
            }

            return subQuery;
        }
        
        /// <summary>
        /// Inserts a referee person row for each referee element of document.Referees: a single
        /// user, a whole organization part with its sub-parts, or a fallback user when the
        /// organization entry is gone.
        /// </summary>
        private void SetRefrees(SqlConnection conn, SqlTransaction tran, ApprovalDocument document, Guid documentID)
        {
            XmlDocument xdoc = new XmlDocument();

            DomainUser dUser = null;

            try
            {
                string name;
                string account;
               
                // Organization lookups use this separate connection, outside the transaction,
                // while inserts go through conn and tran.
                using (SqlConnection readConn = new SqlConnection(GlobalConfig.ConnString))
                {
                    xdoc.LoadXml(document.Referees);

                    // The Referees XML is expected to have a referees root with referee children.
                    // Each has an id attribute, and an optional mid and label.
                    foreach (XmlNode node in xdoc.DocumentElement.SelectSingleNode("/referees").SelectNodes("referee"))
                    {
                        DataSet ds = Mcsp.McOrganizationSelectById2(readConn, new Guid(node.Attributes["id"].Value));

                        // 단독 참조자가 개인 주소록에서 삭제된 경우
                        if (ds.Tables[0].Rows.Count == 0)
                        {
                            XmlNode mid = node.Attributes["mid"];
                            if (mid != null)
                            {
                                // mid에 입력된 EAS 사용자 정보로 새로운 참조자 정보를 넣는다.
                                Guid duid = new Guid(mid.Value);
                                dUser = new DomainUser(duid);
                                // An empty account for that user id means no usable user, so
                                // nothing is inserted for this referee.
                                if (dUser.Account != "")
                                {
                                    name = node.Attributes["label"].Value;
                                    DomainUserInfo dui = new DomainUserInfo(duid);
                                    Mcsp.ApvPersonInsert(conn, tran, documentID, dUser.Account, name, SqlDateTime.Null, 1, 4, dui.JobDepartment, "");
                                }
                            }
                        }
                        else if ((int)ds.Tables[0].Rows[0]["orz_type"] == 2)
                        {
                            dUser = new DomainUser((Guid)ds.Tables[0].Rows[0]["orz_member_id"]);
                            // When ort_name is null the name is orz_name alone. Otherwise it is
                            // ort_name, a space, then orz_name.
                            name = McspUtil.IsNull(ds.Tables[0].Rows[0]["ort_name"]) ? (string)ds.Tables[0].Rows[0]["orz_name"] : (string)ds.Tables[0].Rows[0]["ort_name"] + " " + (string)ds.Tables[0].Rows[0]["orz_name"];
                            account = dUser.Account;
                            DomainUserInfo dui = new DomainUserInfo((Guid)ds.Tables[0].Rows[0]["orz_member_id"]);
                            Mcsp.ApvPersonInsert(conn, tran, documentID, account, name, SqlDateTime.Null, 1, 4, dui.JobDepartment, "");
                        }
                        else
                        {
                            OrganizationPart op = new OrganizationPart(new Guid(node.Attributes["id"].Value));
                            op.Load();

                            foreach (OrganizationMember om in op.Members)
                            {
                                dUser = new DomainUser(om.MemberID);
                                name = string.Format("{0} {1}", om.Name, om.Title);
                                account = dUser.Account;
                                DomainUserInfo dui = new DomainUserInfo(om.MemberID);
                                // Every referee row uses step 1, type 4, a null read date and an
                                // empty reject text, like the rows TraversePart writes.
                                Mcsp.ApvPersonInsert(conn, tran, documentID, account, name, SqlDateTime.Null, 1, 4, dui.JobDepartment, "");
                            }

                            foreach (OrganizationPart p in op.Parts)
                            {
                                foreach (OrganizationMember om in p.Members)
                                {
                                    dUser = new DomainUser(om.MemberID);
                                    name = string.Format("{0} {1}", om.Name, om.Title);
                                    account = dUser.Account;
                                    DomainUserInfo dui = new DomainUserInfo(om.MemberID);
                                    Mcsp.ApvPersonInsert(conn, tran, documentID, account, name, SqlDateTime.Null, 1, 4, dui.JobDepartment, "");
                                }

                                TraversePart(conn, tran, documentID, p);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
