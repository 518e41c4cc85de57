/*
 * Manages the people on approval documents, the notices their decisions trigger, per-user approval
 * options and stored auto-complete person steps. ApprovalPerson reads and updates one person's row
 * through Mcsp wrappers. A status update returns the completed step and the highest step, and
 * those two numbers decide who is notified and with which template. Notices go out along two
 * independent paths, each switched on by GlobalConfig: HTML messages built from template files and
 * saved straight into each recipient's inbox folder by ApprovalNotice, and rows inserted into a
 * web push notification list. Every database method opens its own connection from
 * GlobalConfig.ConnString, and each update call passes a null transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Web;

using TORVINIA.MailCarrier;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using DomainUser = TORVINIA.MailCarrier.WebSDK.User.DomainUser;
using TORVINIA.MailCarrier.WebSDK.User;

namespace TORVINIA.MailCarrier.WebSDK.Approval 
{
    /// <summary>
    /// Static helpers that build a system notice, save it into a user's inbox folder rather than
    /// sending it through a mail server, and load HTML mail templates.
    /// </summary>
    internal class ApprovalNotice
    {
        /// <summary>
        /// Builds a UTF-8 HTML message for one recipient, writes it to a temporary .eml file,
        /// stores that file into the inbox of domain user duId as unread, then deletes the file. If
        /// the inbox cannot be found, or the message file cannot be created, nothing is stored and
        /// no error is raised.
        /// </summary>
        public static void SendMessage(Guid duId, string subject, string body,
            string fromAddr, string toAddr, string toName)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            using (connection)
            {
                // GetInbox returns Guid.Empty on any failure, so this check is the only guard
                // against storing the message into a folder that does not exist.
                Guid inboxId = GetInbox(duId);
                if (inboxId != Guid.Empty)
                {
                    AuxMailMaker msgMaker = new TORVINIA.MailCarrier.AuxNet.AuxMailMaker(GlobalConfig.SupportSmtpUtf8);

                    List<AuxRcpt> reciplist = new List<AuxRcpt>();

                    msgMaker.To.Add(new AuxRcpt(toAddr, toName));
                    msgMaker.BodyFormat = AuxMailMaker.BodyFormatType.HTML;
                    msgMaker.Encoding = AuxMailMaker.EncodingType.Encoding8Bit;
                    msgMaker.FromAddress = fromAddr;
                    msgMaker.Charset = "utf-8";
                    msgMaker.Subject = subject;
                    msgMaker.Body = body;
                    msgMaker.AddExtHeader("X-MC-MsgType", "system");
                    // The timestamp is written in UTC with the "R" pattern, which is the RFC 1123
                    // form that mail headers expect.
                    msgMaker.AddExtHeader("Received", string.Format("by MailCarrier WebMail; {0}",
                        DateTime.UtcNow.ToString("R")));

                    // One Guid names both the temporary file and the volume passed to
                    // SaveIntoFolder, so the stored message and its source file share an
                    // identifier.
                    Guid volName = Guid.NewGuid();
                    string tempFile = string.Format("{0}\\{1}.eml", GlobalConfig.FileGroup.GetWebTemp(), volName);
                    int nSize = 0;
                    // CreateSaveMsg writes the file and reports its size through nSize. On a false
                    // result the file is neither stored nor deleted.
                    if (msgMaker.CreateSaveMsg(tempFile, ref nSize))
                    {
                        MailboxMsg msg = new MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);
                        // The recipient is registered for web push before the message is saved
                        // into the folder.
                        msg.AddToWebPush(duId);
                        // Saved with the not-read flag and no action flag, so the recipient sees
                        // it as a new unread message.
                        msg.SaveIntoFolder(tempFile, volName, inboxId, Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, "");

                        // The temporary copy is no longer needed once it is stored, and a failed
                        // delete is ignored.
                        DeleteFile(tempFile);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a template file and returns its whole text, with the contents of its first
        /// &lt;title&gt; element in title. On any read error both the body and the title come back
        /// as "". Callers treat an empty body as "send nothing".
        /// </summary>
        public static string GetMailTemplate(string mailTempateFile, out string title)
        {
            string body = "";
            title = "";
            try
            {
                body = System.IO.File.ReadAllText(mailTempateFile);
                // The match is non-greedy and ignores case, so "<TITLE>Done</TITLE>" gives title
                // "Done". '.' does not match a newline, so a title split across lines leaves title
                // as "".
                Regex reg = new Regex(@"<title>(.*?)<\/title>", RegexOptions.IgnoreCase);
                Match m = reg.Match(body);
                if (m.Success)
                {
                    title = m.Groups[1].Value;
                }
            }
            catch
            {
            }
            return body;
        }

        /// <summary>
        /// Looks up the root folder named "mcInbox" for the user. It returns that folder's md_id
        /// only when exactly one row comes back. Zero rows, several rows or any exception all give
        /// Guid.Empty.
        /// </summary>
        private static Guid GetInbox(Guid duId)
        {
            Guid inboxId = Guid.Empty;

            using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
            {
                try
                {
                    DataSet ds = Mcsp.McMailboxFolderSelectRoot(connection, duId, "mcInbox");
                    if (ds.Tables[0].Rows.Count == 1)
                    {
                        inboxId = (Guid)ds.Tables[0].Rows[0]["md_id"];
                    }
                }
                catch { }
            }
            return inboxId;
        }

        /// <summary>
        /// Best-effort delete: a missing file or a locked file is ignored, so cleanup never fails
        /// the send.
        /// </summary>
        private static void DeleteFile(string delFile)
        {
            try
            {
                System.IO.File.Delete(delFile);
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads and sets two bits of the domain user's du_etcflag column: bit value 4 (absence) and
    /// bit value 8 (no approval mail).
    /// </summary>
    public class ApprovalOptions
    {
        /// <summary>
        /// Stays Guid.Empty when the parameterless constructor is used. In that case every getter
        /// and setter works on the user with that id.
        /// </summary>
        Guid _domainUserId;

        public ApprovalOptions()
        {
        }

        public ApprovalOptions(Guid domainUserId)
        {
            _domainUserId = domainUserId;
        }

        /// <summary>
        /// Tests bit 4 of du_etcflag, reading the column through McspUtil.IsNull with fallback 0.
        /// For example, a flag of 12 (8+4) gives true, and a flag of 8 gives false. It returns
        /// false when the user row is not found.
        /// </summary>
        public bool GetAbsenceFlag()
        {
            using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McDomainUserSelectById(connection, _domainUserId);
                if (ds.Tables[0].Rows.Count > 0)
                    return (((int)McspUtil.IsNull(ds.Tables[0].Rows[0]["du_etcflag"], 0) & 4) > 0);
            }
            return false;
        }

        /// <summary>
        /// Passes bit value 4 and the wanted state to the flag update procedure on a newly opened
        /// connection. The connection is closed in finally even if the update throws.
        /// </summary>
        public void SetAbsenceFlag(bool isAbsent)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);

            try
            {
                connection.Open();

                Mcsp.McDomainUserUpdateFlag(connection, null, _domainUserId, 4, isAbsent);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Same read as GetAbsenceFlag but tests bit 8. For example, a flag of 12 gives true, and a
        /// flag of 4 gives false.
        /// </summary>
        public bool GetNoApprovalMailFlag()
        {
            using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McDomainUserSelectById(connection, _domainUserId);
                if (ds.Tables[0].Rows.Count > 0)
                    return (((int)McspUtil.IsNull(ds.Tables[0].Rows[0]["du_etcflag"], 0) & 8) > 0);
            }
            return false;
        }

        /// <summary>
        /// Passes bit value 8, the same bit GetNoApprovalMailFlag tests, with the wanted state.
        /// </summary>
        public void SetNoApprovalMailFlag(bool noApprovalMail)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);

            try
            {
                connection.Open();

                Mcsp.McDomainUserUpdateFlag(connection, null, _domainUserId, 8, noApprovalMail);
            }
            finally
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// One participant on an approval document. It carries the step and rights that decide its
    /// place in the flow, and it sends the mail and web push notices that follow that participant's
    /// decision.
    /// </summary>
    public class ApprovalPerson
    {
        /// <summary>
        /// Load casts app_rights straight to this enum, so these numbers must match the stored
        /// values.
        /// </summary>
        public enum AppRights
        {
            Draft = 1,
            Decision = 2,
            Collaboration = 3,
            Refer = 4,
            Circulation = 5,
        }
        /// <summary>
        /// Cast to int when written by the status update and cast back from app_status by Load. No
        /// member has the value 5.
        /// </summary>
        public enum AppStatus
        {
            Defer = 0,
            Wait = 1,
            Apply = 2,
            Reject = 3,
            Replaced = 4,
            Suspended = 6,
        }

        Guid _id = Guid.Empty;
        Guid _documentId = Guid.Empty;
        string _userId = "";
        string _name = "";
        /// <summary>
        /// Defer (0) until Load or the setter assigns a value.
        /// </summary>
        AppStatus _status;
        /// <summary>
        /// DateTime.MinValue here and in _decisionDate means "no date". Load maps a database NULL
        /// to this value.
        /// </summary>
        DateTime _openDate = DateTime.MinValue;
        DateTime _decisionDate = DateTime.MinValue;
        /// <summary>
        /// The step this person acts at. The notification methods compare it with the completed
        /// step returned by the status update.
        /// </summary>
        int _step;
        AppRights _rights;
        string _reject = "";
        string _department = "";
        /// <summary>
        /// Load does not fill this field or _websiteAppUrl1. They must be set before a status
        /// update, and they are put unencoded into the &lt;%website%&gt; and &lt;%website1%&gt;
        /// placeholders.
        /// </summary>
        string _websiteAppUrl = "";
        string _websiteAppUrl1 = "";

        public ApprovalPerson()
        {
            AppResource = new ApprovalResource();
        }

        public ApprovalPerson(Guid appId)
        {
            _id = appId;
            AppResource = new ApprovalResource();
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public Guid DocumentId
        {
            get { return _documentId; }
            set { _documentId = value; }
        }

        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public AppStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public DateTime OpenDate
        {
            get { return _openDate; }
            set { _openDate = value; }
        }

        public DateTime DecisionDate
        {
            get { return _decisionDate; }
            set { _decisionDate = value; }
        }

        public int Step
        {
            get { return _step; }
            set { _step = value; }
        }

        public AppRights Rights
        {
            get { return _rights; }
            set { _rights = value; }
        }

        public string Reject 
        {
            get { return _reject; }
            set { _reject = value; }
        }

        public string Department
        {
            get { return _department; }
            set { _department = value; }
        }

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
        /// Supplies the AppStep format string and the Decision and Collaboration labels used in the
        /// completion mail's comment table.
        /// </summary>
        public ApprovalResource AppResource { get; set; }

        /// <summary>
        /// Fills every field from the row for _id when exactly one row is found. Otherwise the
        /// object is left as it was. Only app_opendate, app_decisiondate and app_department may be
        /// NULL. The other columns are cast directly, and a DBNull there throws
        /// InvalidCastException.
        /// </summary>
        public void Load()
        {
            using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.ApvPersonSelectById(connection, _id);
                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    _id = (Guid)row["app_id"];
                    _documentId = (Guid)row["apd_id"];
                    _userId = (string)row["app_userId"];
                    _name = (string)row["app_name"];
                    _status = (AppStatus)row["app_status"];
                    _openDate = row["app_opendate"] is DBNull ? DateTime.MinValue : (DateTime)row["app_opendate"];
                    _decisionDate = row["app_decisiondate"] is DBNull ? DateTime.MinValue : (DateTime)row["app_decisiondate"];
                    _step = (int)row["app_step"];
                    _rights = (AppRights)row["app_rights"];
                    _reject = (string)row["app_reject"];
                    _department = row["app_department"] is DBNull ? "" : (string)row["app_department"];
                }
            }
        }

        /// <summary>
        /// Stores openDate for this person through a newly opened connection, which is closed in
        /// finally.
        /// </summary>
        public void SetOpenDate(DateTime openDate)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                connection.Open();
                Mcsp.ApvPersonOpenDateUpdate(connection, null, _id, openDate);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Same pattern as SetOpenDate, but it writes the read date.
        /// </summary>
        public void SetReadDate(DateTime readDate)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                connection.Open();
                Mcsp.ApvPersonReadDateUpdate(connection, null, _id, readDate);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Writes the new status, comment and decision date, then sends the email notices and the
        /// web push notices, each only when its GlobalConfig switch is on. The notification methods
        /// load the document and open connections of their own.
        /// </summary>
        public void SetStatusUpdate(AppStatus status, string comment, DateTime decisionDate,
            string newMailTemplateFile, string applyMailTemplateFile, int applyOption)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                connection.Open();
                int completeStep, maxStep;
                // The procedure returns completeStep (the step now finished) and maxStep (the last
                // step). For example, 2 and 3 mean the step after 2 must be asked next, and 3 and
                // 3 mean the flow is complete.
                Mcsp.ApvPersonStatusUpdate(connection, null, _id, (int)status, (SqlString)comment, decisionDate, out completeStep, out maxStep);

                if (GlobalConfig.ApprovalEmailNotifyEnable)
                {
                    SendNotificationMails(status, comment, newMailTemplateFile, applyMailTemplateFile, applyOption, completeStep, maxStep);
                }

                if (GlobalConfig.WebPushApply)
                {
                    SendNotificationWebPush(status, comment, applyOption, completeStep, maxStep);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Identical to SetStatusUpdate except that the row is written by ApvPersonStatusUpdate2.
        /// The returned steps drive the same notices.
        /// </summary>
        public void SetStatusUpdate2(AppStatus status, string comment, DateTime decisionDate,
            string newMailTemplateFile, string applyMailTemplateFile, int applyOption)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                connection.Open();
                int completeStep, maxStep;
                Mcsp.ApvPersonStatusUpdate2(connection, null, _id, (int)status, (SqlString)comment, decisionDate, out completeStep, out maxStep);

                if (GlobalConfig.ApprovalEmailNotifyEnable)
                {
                    SendNotificationMails(status, comment, newMailTemplateFile, applyMailTemplateFile, applyOption, completeStep, maxStep);
                }

                if (GlobalConfig.WebPushApply)
                {
                    SendNotificationWebPush(status, comment, applyOption, completeStep, maxStep);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Sends template-based inbox messages after this person's decision. persons[0] is treated
        /// as the drafter and as the writer shown in every message. The branch is chosen from
        /// status, _step, completeStep and maxStep. Each &lt;%type%&gt; placeholder is filled with
        /// a fixed identifier string chosen by the recipient's role. Recipients other than the
        /// drafter are skipped when their NoApprovalMail flag bit is set.
        /// </summary>
        void SendNotificationMails(AppStatus status, string reject, string mailTemplateFile, string mailTemplateFile2, int applyOption, int completeStep, int maxStep)
        {
            if (_documentId == Guid.Empty)
                return;
            ApprovalDocument doc = new ApprovalDocument(_documentId);
            // Reloads the document so that the person list and the dates reflect the status just
            // written.
            doc.Load(true);

            ApprovalPerson[] persons = doc.GetApprovalPersons();
            if (persons.Length == 0)
                return;
            // The drafter's domain user supplies the sender domain and the writer text. The person
            // array must therefore not be empty, which the check above ensures.
            string fromUserId = persons[0].UserId;
            Guid domainId = doc.DomainID;
            DomainUser user = new DomainUser(fromUserId, domainId);
            string psAddress = string.Format("PostMaster@{0}", user.MailAddress.Split('@')[1]);
            string fromName = string.Format("{0}|{1}", Uri.EscapeUriString(user.Name), Uri.EscapeUriString(user.MailAddress));
            string title;

            // This branch is taken when the step just finished is this person's own step and the
            // decision is not a rejection, which includes Suspended. A Reject at any step, and any
            // other status at another step, go to the else branch.
            if (completeStep == _step && status != AppStatus.Reject)  // 상신일 때
            {
                if (completeStep == maxStep) // 모든 결재 완료일 때
                {
                    // The final-approval notice uses the second template file. The other branches
                    // all use the first.
                    string mailtemp = ApprovalNotice.GetMailTemplate(mailTemplateFile2, out title);
                    if (mailtemp == "")
                        return;

                    string subject = string.Format("{0} {1}", title, doc.Subject);
                    // <%name%> is always the drafter's name, not the recipient's.
                    string body = mailtemp.Replace("<%name%>", HttpUtility.HtmlEncode(persons[0].Name));
                    body = body.Replace("<%writer%>", fromName);
                    body = body.Replace("<%subject%>", HttpUtility.HtmlEncode(doc.Subject));
                    body = body.Replace("<%website%>", _websiteAppUrl);
                    body = body.Replace("<%website1%>", _websiteAppUrl1);
                    // The approval date is shown in the server's local time zone with the "g"
                    // short date and time pattern.
                    body = body.Replace("<%apvdate%>", TimeZone.CurrentTimeZone.ToLocalTime(doc.ApvDate).ToString("g"));

                    // 의견 조립
                    StringBuilder sbcomment = new StringBuilder();
                    sbcomment.Append("<table class='mc7-apv-comment'>");
                    foreach (ApprovalPerson p in persons)
                    {
                        // Only Decision and Collaboration participants give a row in the comment
                        // table. Each row shows role(step), name and comment, all HTML-encoded
                        // except the role label.
                        if (p.Rights == AppRights.Decision || p.Rights == AppRights.Collaboration)
                        {
                            // AppStep is a format string with one placeholder for the step number.
                            string sapp = string.Format(AppResource.AppStep, p.Step);
                            sbcomment.Append(string.Format("<tr><td>{0}({1})</td><td>{2}</td><td>{3}</td></tr>",
                                p.Rights == AppRights.Decision ? AppResource.AppRightsPerson_Decision : AppResource.AppRightsPerson_Collaboration,
                                sapp,
                                HttpUtility.HtmlEncode(p.Name), HttpUtility.HtmlEncode(p.Reject)));
                        }
                    }
                    sbcomment.Append("</table>");

                    body = body.Replace("<%comment_table%>", sbcomment.ToString());

                    // applyOption 1 notifies the drafter and everyone else. applyOption 2 notifies
                    // only the drafter. Any other value sends no completion mail.
                    if (applyOption == 1 || applyOption == 2)
                    {
                        //기안자(완료)
                        user = new DomainUser(persons[0].UserId, domainId);
                        string body2 = body.Replace("<%type%>", "070510e7-33e8-4de4-b326-bc787cad7914");
                        // The drafter is sent the message without the NoApprovalMail check that
                        // the other recipients get.
                        ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[0].Name);

                        if (applyOption == 1)
                        {
                            // 참조, 회람자, 협조
                            for (int i = 1; i < persons.Length; i++)
                            {
                                if (this._id == persons[i].Id)
                                    continue;
                                // No case matches Draft, so a person with Draft rights gets body2
                                // unchanged from the previous recipient.
                                switch (persons[i].Rights)
                                {
                                    case AppRights.Decision:
                                    case AppRights.Collaboration:
                                        body2 = body.Replace("<%type%>", "b7c32ed6-8dc5-475b-b577-06322adfa4f7");
                                        break;
                                    case AppRights.Refer:
                                        body2 = body.Replace("<%type%>", "f37ce85a-b2a2-42a0-b6ca-5cc4ed1e18d4");
                                        break;
                                    case AppRights.Circulation:
                                        body2 = body.Replace("<%type%>", "872b792b-0f12-4bb1-8be8-22bc302d6b80");
                                        break;
                                }
                                user = new DomainUser(persons[i].UserId, domainId);

                                // Users who set the no-approval-mail bit through
                                // ApprovalOptions.SetNoApprovalMailFlag are skipped.
                                if ((user.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                                {
                                    // web mail 을 보내야 하는 조건 중의 하나.
                                    ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[i].Name);
                                }
                            }
                            return;
                        }
                    }
                }
                else // 다음 결재자에게 결재요청
                {
                    // Intermediate step: only the people at the next step are told that their turn
                    // has come.
                    string mailtemp = ApprovalNotice.GetMailTemplate(mailTemplateFile, out title);
                    if (mailtemp == "")
                        return;
                    string subject = string.Format("{0} {1}", title, doc.Subject);
                    string body = mailtemp.Replace("<%name%>", HttpUtility.HtmlEncode(persons[0].Name));
                    body = body.Replace("<%writer%>", fromName);
                    body = body.Replace("<%subject%>", HttpUtility.HtmlEncode(doc.Subject));
                    body = body.Replace("<%website%>", _websiteAppUrl);
                    body = body.Replace("<%website1%>", _websiteAppUrl1);
                    // The request mail shows the document's creation date (<%wdate%>), where the
                    // other branches show the approval date.
                    body = body.Replace("<%wdate%>", TimeZone.CurrentTimeZone.ToLocalTime(doc.CreateDate).ToString("g"));

                    // The scan starts at array index completeStep, not at 0. Only entries from
                    // there on whose Step is completeStep+1 are notified. For example, with
                    // completeStep 2, only persons[2] onward that are at step 3 are mailed.
                    for (int i = completeStep; i < persons.Length; i++)
                    {
                        if (persons[i].Step == completeStep + 1)
                        {
                            string body2 = "";
                            // Refer participants get the reference identifier, and every other
                            // right gets the approval-request identifier.
                            if (persons[i].Rights == AppRights.Refer)
                            {
                                // 참조
                                body2 = body.Replace("<%type%>", "deba262f-79c4-4d12-8b7b-721c5e193a2d");
                            }
                            else
                            {
                                body2 = body.Replace("<%type%>", "3d2074a6-c591-40bd-b8d5-f92072936dac");
                                // 결재요청
                            }
                            user = new DomainUser(persons[i].UserId, domainId);
                            // web mail 을 보내야 하는 조건 중의 하나.
                            if ((user.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                            {
                                ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[i].Name);
                            }
                        }
                    }
                    return;
                }
            }
            else
            {
                // Rejection: the drafter and every other participant at or below the completed
                // step are told, except the person who rejected.
                if (status == AppStatus.Reject) // 반려할 때
                {
                    string mailtemp = ApprovalNotice.GetMailTemplate(mailTemplateFile, out title);
                    if (mailtemp == "")
                        return;
                    string subject = string.Format("{0} {1}", title, doc.Subject);
                    string body = mailtemp.Replace("<%name%>", HttpUtility.HtmlEncode(persons[0].Name));
                    body = body.Replace("<%writer%>", fromName);
                    body = body.Replace("<%subject%>", HttpUtility.HtmlEncode(doc.Subject));
                    body = body.Replace("<%website%>", _websiteAppUrl);
                    body = body.Replace("<%website1%>", _websiteAppUrl1);
                    body = body.Replace("<%apvdate%>", TimeZone.CurrentTimeZone.ToLocalTime(doc.ApvDate).ToString("g"));
                    // <%reject%> combines this person's name and the reason, both HTML-encoded.
                    // For example, name "Lee" and reason "late" give "Lee : late".
                    body = body.Replace("<%reject%>", string.Format("{0} : {1}", HttpUtility.HtmlEncode(Name), HttpUtility.HtmlEncode(reject)));

                    //  기안자
                    user = new DomainUser(persons[0].UserId, domainId);
                    string body2 = body.Replace("<%type%>", "17257b51-7f35-4955-9015-ab314ab75d84");
                    ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[0].Name);

                    //  참조, 협조, 회람자
                    for (int i = 1; i < persons.Length; i++)
                    {
                        // Only participants whose step has already been reached are told. Later
                        // steps never saw the document.
                        if (persons[i].Step <= completeStep)
                        {
                            if (this._id == persons[i].Id)
                                continue;
                            switch (persons[i].Rights)
                            {
                                case AppRights.Decision:
                                case AppRights.Collaboration:
                                    body2 = body.Replace("<%type%>", "76a4976d-4f58-4c88-8895-0f5c6a909fdc");
                                    break;
                                case AppRights.Refer:
                                    body2 = body.Replace("<%type%>", "6d93074a-87c1-4bbd-84e6-9ba374a0bcfe");
                                    break;
                                case AppRights.Circulation:
                                    body2 = body.Replace("<%type%>", "ecbb8dcb-dddd-4111-9b61-cabff15c7453");
                                    break;
                            }
                            user = new DomainUser(persons[i].UserId, domainId);
                            // web mail 을 보내야 하는 조건 중의 하나.
                            if ((user.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                            {
                                ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[i].Name);
                            }
                        }
                    }
                    return;
                }
                else if (status == AppStatus.Suspended) // 보류일 때
                {
                    // Suspension follows the same recipient rules as rejection, with its own
                    // identifiers.
                    string mailtemp = ApprovalNotice.GetMailTemplate(mailTemplateFile, out title);
                    if (mailtemp == "")
                        return;
                    string subject = string.Format("{0} {1}", title, doc.Subject);
                    string body = mailtemp.Replace("<%name%>", HttpUtility.HtmlEncode(persons[0].Name));
                    body = body.Replace("<%writer%>", fromName);
                    body = body.Replace("<%subject%>", HttpUtility.HtmlEncode(doc.Subject));
                    body = body.Replace("<%website%>", _websiteAppUrl);
                    body = body.Replace("<%website1%>", _websiteAppUrl1);
                    body = body.Replace("<%apvdate%>", TimeZone.CurrentTimeZone.ToLocalTime(doc.ApvDate).ToString("g"));
                    // Unlike the rejection branch, <%reject%> holds only the reason, without the
                    // person's name.
                    body = body.Replace("<%reject%>", HttpUtility.HtmlEncode(reject));

                    //  기안자
                    user = new DomainUser(persons[0].UserId, domainId);
                    string body2 = body.Replace("<%type%>", "bf7750b6-f7ee-4adf-ae26-eb6bec9cc073");
                    ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[0].Name);

                    //  참조, 협조, 회람자
                    for (int i = 1; i < persons.Length; i++)
                    {
                        if (persons[i].Step <= completeStep)
                        {
                            if (this._id == persons[i].Id)
                                continue;

                            switch (persons[i].Rights)
                            {
                                // Decision, Collaboration and Refer here reuse the same identifier
                                // strings that the intermediate request branch uses.
                                case AppRights.Decision:
                                case AppRights.Collaboration:
                                    body2 = body.Replace("<%type%>", "3d2074a6-c591-40bd-b8d5-f92072936dac");
                                    break;
                                case AppRights.Refer:
                                    body2 = body.Replace("<%type%>", "deba262f-79c4-4d12-8b7b-721c5e193a2d");
                                    break;
                                case AppRights.Circulation:
                                    body2 = body.Replace("<%type%>", "f496dec4-9fd4-4144-83a9-0c07521c0dba");
                                    break;
                            }
                            user = new DomainUser(persons[i].UserId, domainId);
                            // web mail 을 보내야 하는 조건 중의 하나.
                            if ((user.EtcFlag & Mcsp.UserEtcFlag.NoApprovalMail) == 0)
                            {
                                ApprovalNotice.SendMessage(user.DomainUserID, subject, body2, psAddress, user.MailAddress, persons[i].Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the mail routing as rows in the web push notification list, with no template
        /// files and no NoApprovalMail check. Each row records the recipient, the document, the
        /// drafter's name as sender, the subject, a comment cut to 255 characters, a kind code (2
        /// completion, 1 request, 3 rejection, 4 suspension) and a role identifier.
        /// </summary>
        void SendNotificationWebPush(AppStatus status, string reject, int applyOption, int completeStep, int maxStep)
        {
            // It does nothing on schemas below version 754, or for a person with no document.
            if (_documentId == Guid.Empty || GlobalConfig.SchemaVersion < 754)
                return;
            ApprovalDocument doc = new ApprovalDocument(_documentId);
            doc.Load(true);

            ApprovalPerson[] persons = doc.GetApprovalPersons();
            if (persons.Length == 0)
                return;
            // Unlike the mail path, the drafter's name is stored as the sender in every row. user
            // is never reassigned in this method.
            DomainUser user = new DomainUser(persons[0].UserId, doc.DomainID);
            string title = "";

            if (completeStep == _step && status != AppStatus.Reject)  // 상신일 때
            {
                if (completeStep == maxStep) // 모든 결재 완료일 때
                {
                    // For example, name "Lee" and reason "ok" give "Lee : ok". Longer text is cut
                    // to its first 255 characters.
                    string comment = StrLeft(string.Format("{0} : {1}", Name, reject), 255);
                    if (applyOption == 1 || applyOption == 2)
                    {
                        // All inserts of a branch share one connection, which is disposed when the
                        // using block ends.
                        using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
                        {
                            connection.Open();
                            //기안자(완료)
                            title = "070510e7-33e8-4de4-b326-bc787cad7914";
                            Mcsp.WpuApvNotifyListInsert(connection, null, user.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 2, title);
                            if (applyOption == 1)
                            {
                                for (int i = 1; i < persons.Length; i++)
                                {
                                    if (this._id == persons[i].Id)
                                        continue;
                                    // title is reset for each person, so a person with Draft
                                    // rights gets an empty identifier rather than the previous
                                    // person's.
                                    title = "";
                                    switch (persons[i].Rights)
                                    {
                                        case AppRights.Decision:
                                        case AppRights.Collaboration:
                                            title = "b7c32ed6-8dc5-475b-b577-06322adfa4f7";
                                            break;
                                        case AppRights.Refer:
                                            title = "f37ce85a-b2a2-42a0-b6ca-5cc4ed1e18d4";
                                            break;
                                        case AppRights.Circulation:
                                            title = "872b792b-0f12-4bb1-8be8-22bc302d6b80";
                                            break;
                                    }
                                    DomainUser user1 = new DomainUser(persons[i].UserId, doc.DomainID);
                                    Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 2, title);
                                }
                            }
                        }
                    }
                }
                else // 다음 결재자에게 결재요청
                {
                    using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
                    {
                        connection.Open();
                        // Same next-step selection as the mail path: from index completeStep, only
                        // entries at step completeStep+1.
                        for (int i = completeStep; i < persons.Length; i++)
                        {
                            if (persons[i].Step == completeStep + 1)
                            {
                                title = "";
                                if (persons[i].Rights == AppRights.Refer)
                                {
                                    // 참조
                                    title = "deba262f-79c4-4d12-8b7b-721c5e193a2d";
                                }
                                else
                                {
                                    title = "3d2074a6-c591-40bd-b8d5-f92072936dac";
                                    // 결재요청
                                }
                                DomainUser user1 = new DomainUser(persons[i].UserId, doc.DomainID);
                                // Request rows carry an empty comment and kind code 1.
                                Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, "", 1, title);
                            }
                        }
                    }
                }
            }
            else
            {
                if (status == AppStatus.Reject) // 반려할 때
                {
                    string comment = StrLeft(string.Format("{0} : {1}", Name, reject), 255);
                    using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
                    {
                        connection.Open();
                        //  기안자
                        title = "17257b51-7f35-4955-9015-ab314ab75d84";
                        DomainUser user1 = new DomainUser(persons[0].UserId, doc.DomainID);
                        Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 3, title);

                        //  참조, 협조, 회람자
                        for (int i = 1; i < persons.Length; i++)
                        {
                            // The same "step already reached, not self" filter as the rejection
                            // mail.
                            if (persons[i].Step <= completeStep)
                            {
                                if (this._id == persons[i].Id)
                                    continue;
                                title = "";
                                switch (persons[i].Rights)
                                {
                                    case AppRights.Decision:
                                    case AppRights.Collaboration:
                                        title = "76a4976d-4f58-4c88-8895-0f5c6a909fdc";
                                        break;
                                    case AppRights.Refer:
                                        title = "6d93074a-87c1-4bbd-84e6-9ba374a0bcfe";
                                        break;
                                    case AppRights.Circulation:
                                        title = "ecbb8dcb-dddd-4111-9b61-cabff15c7453";
                                        break;
                                }
                                user1 = new DomainUser(persons[i].UserId, doc.DomainID);
                                Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 3, title);
                            }
                        }
                    }
                }
                else if (status == AppStatus.Suspended) // 보류일 때
                {
                    string comment = StrLeft(string.Format("{0} : {1}", Name, reject), 255);
                    using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
                    {
                        connection.Open();
                        //  기안자
                        DomainUser user1 = new DomainUser(persons[0].UserId, doc.DomainID);
                        title = "bf7750b6-f7ee-4adf-ae26-eb6bec9cc073";
                        Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 4, title);

                        //  참조, 협조, 회람자
                        for (int i = 1; i < persons.Length; i++)
                        {
                            if (persons[i].Step <= completeStep)
                            {
                                if (this._id == persons[i].Id)
                                    continue;

                                title = "";
                                switch (persons[i].Rights)
                                {
                                    case AppRights.Decision:
                                    case AppRights.Collaboration:
                                        title = "3d2074a6-c591-40bd-b8d5-f92072936dac";
                                        break;
                                    case AppRights.Refer:
                                        title = "deba262f-79c4-4d12-8b7b-721c5e193a2d";
                                        break;
                                    case AppRights.Circulation:
                                        title = "f496dec4-9fd4-4144-83a9-0c07521c0dba";
                                        break;
                                }
                                user1 = new DomainUser(persons[i].UserId, doc.DomainID);
                                Mcsp.WpuApvNotifyListInsert(connection, null, user1.DomainUserID, doc.ID, user.Name, doc.Subject, comment, 4, title);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at most count leading characters. For example, StrLeft("abcdef", 4) gives
        /// "abcd", and a string shorter than count is returned whole.
        /// </summary>
        string StrLeft(string src, int count)
        {
            return src.Substring(0, (src.Length < count) ? src.Length : count);
        }

        /// <summary>
        /// Reassigns this person's parent to parentId through the ApvPersonParentUpdate procedure,
        /// on its own connection that is closed in finally.
        /// </summary>
        public void Move(SqlGuid parentId)
        {
            SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                connection.Open();
                Mcsp.ApvPersonParentUpdate(connection, null, _id, parentId);
            }
            finally
            {
                connection.Close();
            }
        }
    }

	/// <summary>
	/// A named person-step entry for auto-completion, with its person list held as an XML string.
	/// </summary>
	public class ApprovalAutoCmplPersonStep
	{
		Guid _id;
		string _name;
		string _personXml;

		public ApprovalAutoCmplPersonStep()
		{
		}

        public ApprovalAutoCmplPersonStep(Guid id)
		{
			_id = id;
		}

		public Guid ID
		{
            get { return _id; }
            set { _id = value; }
		}

		public string Name
		{
            get { return _name; }
            set { _name = value; }
		}

		public string PersonXml
		{
            get { return _personXml; }
            set { _personXml = value; }
		}

		/// <summary>
		/// Fills Name and PersonXml only when exactly one row matches _id. Otherwise both keep
		/// their previous values, which are null on a new object. A NULL in either column would
		/// throw on the string cast.
		/// </summary>
		public void Load()
		{
			SqlConnection connection = new SqlConnection(GlobalConfig.ConnString);
			using(connection)
			{
				DataSet ds = Mcsp.ApvAutoCmplPersonStepSelectById(connection, _id);
				if(ds.Tables[0].Rows.Count == 1)
				{
					DataRow row = ds.Tables[0].Rows[0];
					_name = (string)row["apa_name"];
					_personXml = (string)row["apa_personxml"];
				}
			}
		}
	}
}
