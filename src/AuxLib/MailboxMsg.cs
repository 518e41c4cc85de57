/*
 * Copies a raw .eml file into a file-group folder and then records it in SQL Server through the
 * Mcsp helpers, either as a mailbox folder message or as an entry in an SMTP sender queue or
 * reservation table. Each public entry point copies the file first (SaveEmlFileIntoFileGroup, or
 * OverwriteEmlFileIntoFileGroup for updates), then derives header, size and search fields from an
 * AuxMailParser, then writes the rows. In the save and queue paths, a SqlException deletes the
 * copied file so no file is left without a row. Most failures come back as a return value, with
 * the reason in ErrorMessage. The web-push and reply-group ids are set beforehand and stay on the
 * instance for every later save.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.StgBase;
using MsgNewFlag = TORVINIA.MailCarrier.StgBase.Mcsp.MsgNewFlag;
using MsgActionFlag = TORVINIA.MailCarrier.StgBase.Mcsp.MsgActionFlag;
using SenderQueueFlag = TORVINIA.MailCarrier.StgBase.Mcsp.SenderQueueFlag;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class MailboxMsg
    {
        protected string _connString;
        protected FileGroup _fileGroup;
        /// <summary>
        /// Guid.Empty means no web-push notification row is written; AddToWebPush sets it.
        /// </summary>
        private Guid _duId4WebPush = Guid.Empty;
        /// <summary>
        /// Guid.Empty skips the reply-group Message-ID insert on schema 745 and later;
        /// SetInReplyToGroup sets it.
        /// </summary>
        private Guid _duId4InReplyToGroup = Guid.Empty;
        private string _errorMsg = "";

        public MailboxMsg(string connString, FileGroup fileGroup)
        {
            _connString = connString;
            _fileGroup = fileGroup;
        }

        /// <summary>
        /// Holds the reason for the last failed call; nested failures build a chain of prefixes,
        /// e.g. "SendToSmtpSender:SaveEmlFileIntoFileGroup --&gt; " followed by the copy
        /// exception's message.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMsg; }
        }

        /// <summary>
        /// Only stores the id; the notification row is written inside the transaction of each later
        /// InnerSaveIntoFolder call, and only when SchemaVersion is at least 744.
        /// </summary>
        public void AddToWebPush(Guid duId)
        {
            _duId4WebPush = duId;
        }

        /// <summary>
        /// Only stores the id; each later InnerSaveIntoFolder call uses it to link Message-ID and
        /// In-Reply-To, and only when SchemaVersion is at least 745.
        /// </summary>
        public void SetInReplyToGroup(Guid duId)
        {
            _duId4InReplyToGroup = duId;
        }

        /// <summary>
        /// Takes an already parsed message and passes no received time, so the parser's sent time
        /// is stored; unlike the other overloads it does not clear ErrorMessage first.
        /// </summary>
        public bool SaveIntoFolder(AuxMailParser mailParser, string emlPath, Guid msgId, Guid folderId, MsgNewFlag newMsg, MsgActionFlag action, string etcConfig)
        {
            return InnerSaveIntoFolder(mailParser, emlPath, msgId, folderId, newMsg, action, etcConfig, null);
        }

        /// <summary>
        /// Parses the file itself with AF_CountOnly; if parsing fails it returns false before any
        /// file is copied.
        /// </summary>
        public bool SaveIntoFolder(string emlPath, Guid msgId, Guid folderId, MsgNewFlag newMsg, MsgActionFlag action, string etcConfig)
        {
            _errorMsg = "";
            AuxMailParser mailParser = new AuxMailParser(GlobalConfig.SupportSmtpUtf8);
            if (mailParser.ParseAll(emlPath, null, null, AuxMailParser.AttachFlag.AF_CountOnly))
                return InnerSaveIntoFolder(mailParser, emlPath, msgId, folderId, newMsg, action, etcConfig, null);
            else
            {
                _errorMsg = "SaveIntoFolder:ParseAll";
                return false;
            }
        }

        /// <summary>
        /// Same as the overload above, except that recvTimeUtc is stored as the sent time in place
        /// of the header date.
        /// </summary>
        public bool SaveIntoFolder(string emlPath, Guid msgId, Guid folderId, MsgNewFlag newMsg, MsgActionFlag action, string etcConfig, DateTime recvTimeUtc)
        {
            _errorMsg = "";
            AuxMailParser mailParser = new AuxMailParser(GlobalConfig.SupportSmtpUtf8);
            if (mailParser.ParseAll(emlPath, null, null, AuxMailParser.AttachFlag.AF_CountOnly))
                return InnerSaveIntoFolder(mailParser, emlPath, msgId, folderId, newMsg, action, etcConfig, recvTimeUtc);
            else
            {
                _errorMsg = "SaveIntoFolder:ParseAll";
                return false;
            }
        }

        /// <summary>
        /// Copies the file first so that byteSize can be measured on the stored copy. It then
        /// gathers display and search fields and writes the message row plus the optional
        /// Message-ID and web-push rows in one transaction. It returns true only after Commit
        /// succeeds.
        /// </summary>
        private bool InnerSaveIntoFolder(AuxMailParser mailParser, string emlPath, Guid msgId, Guid folderId, MsgNewFlag newMsg, MsgActionFlag action, string etcConfig, DateTime? recvTimeUtc)
        {
            bool returnVal = false;

            Guid fgId;
            string newPath;
            if (SaveEmlFileIntoFileGroup(emlPath, msgId, false, out fgId, out newPath))
            {
                string fromName = mailParser.FromName;
                string fromAddress = mailParser.FromAddress;
                string displayToList = GetDiaplayToList(mailParser);
                string subject = mailParser.Subject;
                string html = mailParser.HtmlText;
                int priority = mailParser.Priority;

                // Counts attachments not referenced inline: one with no ContentId counts, and one
                // whose "cid:" reference is missing from the HTML counts. Example: ContentIds "a"
                // (with "cid:a" in the HTML), "b" (not in the HTML) and "" give 2.
                int embededAttachCount = 0;
                foreach (AuxAttachContent attachment in mailParser.Attachments)
                {
                    if (attachment.ContentId != "")
                    {
                        string cidText = "cid:" + attachment.ContentId;
                        if (html.IndexOf(cidText) == -1)
                            embededAttachCount++;
                    }
                    else
                        embededAttachCount++;
                }

                DateTime sentTimeUTC;
                // An explicit received time wins. Otherwise the header time is used, and if
                // reading SentTimeUTC throws, the current UTC time is used instead.
                if (recvTimeUtc != null)
                {
                    sentTimeUTC = recvTimeUtc.Value;
                }
                else
                {
                    try
                    {
                        sentTimeUTC = mailParser.SentTimeUTC;
                    }
                    catch (Exception)
                    {
                        sentTimeUTC = DateTime.Now.ToUniversalTime();
                    }
                }
                int lineCount = 0;
                DateTime rdtUTC = DateTime.Now.ToUniversalTime();
                // Size is taken from the copied file at newPath and cast to int.
                int byteSize = (int)new FileInfo(newPath).Length;
                string searchText;

                HtmlStripper stripper = new HtmlStripper();
                // HTML bodies are stripped through HtmlStripper before being stored as search
                // text; plain-text messages use Text as is.
                if (mailParser.HtmlText != "")
                    searchText = stripper.Strip(mailParser.HtmlText, false, 4000);
                else
                    searchText = mailParser.Text;

                // Empty recipient lists give "", which is sent as SqlString.Null below, as is an
                // empty etcConfig.
                string toSearchText = GetRecipientSearchString(mailParser.To);
                string ccSearchText = GetRecipientSearchString(mailParser.Cc);

                SqlConnection conn = new SqlConnection(_connString);
                SqlTransaction trans = null;
                try
                {
                    conn.Open();
                    // The message row and any Message-ID or web-push rows share this transaction,
                    // so either all of them are stored or none are.
                    trans = conn.BeginTransaction();
                    Mcsp.McMailboxMsgInsert(conn, trans, fgId, msgId, folderId, fromName, fromAddress, displayToList, priority, embededAttachCount,
                        (int)newMsg, sentTimeUTC, byteSize, Guid.Empty, subject, lineCount, (int)action, rdtUTC, SqlString.Null,
                        (SqlString)searchText,
                        (toSearchText != "") ? toSearchText : SqlString.Null,
                        (ccSearchText != "") ? ccSearchText : SqlString.Null,
                        (etcConfig != "") ? etcConfig : SqlString.Null);

                    // Schema gating picks at most one Message-ID insert. At 745 or higher, the
                    // grouped insert with In-Reply-To runs only when a reply group is set. From
                    // 740 to 744, the plain insert always runs. Below 740, neither runs. Example:
                    // at 744 the plain insert runs, and so does the web-push insert below.
                    if(GlobalConfig.SchemaVersion >= 745)
                    {
                        if (_duId4InReplyToGroup != Guid.Empty)
                        {
                            // FindFieldValue returns an empty string when the header is absent; in
                            // that case no mapping row is written.
                            string messageId = mailParser.FindFieldValue("Message-ID:");
                            string inReplyTo = mailParser.FindFieldValue("In-Reply-To:");
                            if (messageId.Length > 0)
                                Mcsp.McMessageId2MidInsert2(conn, trans, _duId4InReplyToGroup, messageId, msgId, inReplyTo);
                        }
                    }
                    else if (GlobalConfig.SchemaVersion >= 740)
                    {
                        string messageId = mailParser.FindFieldValue("Message-ID:");
                        if (messageId.Length > 0)
                            Mcsp.McMessageId2MidInsert(conn, trans, messageId, msgId);
                    }

                    if(GlobalConfig.SchemaVersion >= 744 && _duId4WebPush != Guid.Empty)
                    {
                        // The sender is shown as "Name(Address)" with the same sent time as the
                        // message row.
                        Mcsp.WpuMailNotifyListInsert(conn, trans, _duId4WebPush, msgId, sentTimeUTC, string.Format("{0}({1})", fromName, fromAddress), subject);
                    }

                    trans.Commit();
                    returnVal = true;
                }
                catch (SqlException ex)
                {
                    if (trans != null)
                    {
                        try { trans.Rollback(); }
                        catch { }
                    }
                    DeleteFile(newPath);
                    _errorMsg = string.Format("SaveIntoFolder:InnerSaveIntoFolder:{0}", ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            else
            {
                // _errorMsg here already holds the copy exception text from
                // SaveEmlFileIntoFileGroup, so the prefix is prepended to it.
                _errorMsg = "SaveIntoFolder:InnerSaveIntoFolder:SaveEmlFileIntoFileGroup --> " + _errorMsg;
            }
            return returnVal;
        }

        /// <summary>
        /// Returns 0 when the row was updated. It returns 1 when the stored file or the message row
        /// does not exist, and 2 on a SqlException. Only an existing stored file is overwritten; no
        /// new file is created.
        /// </summary>
        public int UpdateFromFolder(AuxMailParser mailParser, string emlPath, Guid msgId, MsgNewFlag newMsg, string etcConfig)
        {
            // Starts at 2 so that a SqlException, which sets no other value, reports failure.
            int updateResult = 2;
            _errorMsg = "";

            string newPath;
            if (OverwriteEmlFileIntoFileGroup(emlPath, msgId, out newPath))
            {
                string fromName = mailParser.FromName;
                string fromAddress = mailParser.FromAddress;
                string displayToList = GetDiaplayToList(mailParser);
                string subject = mailParser.Subject;
                string html = mailParser.HtmlText;
                int priority = mailParser.Priority;

                int embededAttachCount = 0;
                foreach (AuxAttachContent attachment in mailParser.Attachments)
                {
                    if (attachment.ContentId != "")
                    {
                        string cidText = "cid:" + attachment.ContentId;
                        if (html.IndexOf(cidText) == -1)
                            embededAttachCount++;
                    }
                    else
                        embededAttachCount++;
                }

                DateTime sentTimeUTC;
                try
                {
                    sentTimeUTC = mailParser.SentTimeUTC;
                }
                catch (Exception)
                {
                    sentTimeUTC = DateTime.Now.ToUniversalTime();
                }
                int lineCount = 0;
                DateTime rdtUTC = DateTime.Now.ToUniversalTime();
                int byteSize = (int)new FileInfo(newPath).Length;
                string searchText;

                HtmlStripper stripper = new HtmlStripper();
                if (mailParser.HtmlText != "")
                    searchText = stripper.Strip(mailParser.HtmlText, false, 4000);
                else
                    searchText = mailParser.Text;

                string toSearchText = GetRecipientSearchString(mailParser.To);
                string ccSearchText = GetRecipientSearchString(mailParser.Cc);

                SqlConnection conn = new SqlConnection(_connString);
                try
                {
                    conn.Open();
                    int rows;
                    // Runs without a transaction (null) and reports the affected row count through
                    // rows.
                    Mcsp.McMailboxMsgUpdate(conn, null, msgId, fromName, fromAddress, displayToList, priority, embededAttachCount,
                        (int)newMsg, sentTimeUTC, byteSize, subject, lineCount, 0x10000, rdtUTC, SqlString.Null,
                        (SqlString)searchText,
                        (toSearchText != "") ? toSearchText : SqlString.Null,
                        (ccSearchText != "") ? ccSearchText : SqlString.Null,
                        (etcConfig != "") ? etcConfig : SqlString.Null, out rows);

                    // Zero rows means no message row matched msgId. The file at newPath is then
                    // deleted and the call reports 1.
                    if (rows > 0)
                        updateResult = 0;	// Updated
                    else
                    {
                        DeleteFile(newPath);
                        updateResult = 1;	// Not exits
                    }
                }
                catch (SqlException ex)
                {
                    _errorMsg = string.Format("UpdateFromFolder:{0}", ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            else
                updateResult = 1;	// Not exits

            return updateResult;
        }

        /// <summary>
        /// Parses the file itself; a parse failure returns 2, the same code as a database error.
        /// </summary>
        public int UpdateFromFolder(string emlPath, Guid msgId, MsgNewFlag newMsg, string etcConfig)
        {
            _errorMsg = "";
            AuxMailParser mailParser = new AuxMailParser(GlobalConfig.SupportSmtpUtf8);
            if (mailParser.ParseAll(emlPath, null, null, AuxMailParser.AttachFlag.AF_CountOnly))
                return UpdateFromFolder(mailParser, emlPath, msgId, newMsg, etcConfig);
            else
            {
                _errorMsg = "UpdateFromFolder:ParseAll";
                return 2;
            }
        }

        /// <summary>
        /// Copies the file into the current file group, then queues one row for the sender. The row
        /// is flagged Master when masterAddr is non-empty. A SqlException deletes the copy and
        /// returns false.
        /// </summary>
        public bool SendToSmtpSender(Guid smtpsServerId, string emlPath, Guid msgId, string fromAddr, string toAddr, string masterAddr, DateTime schedule)
        {
            bool returnVal = false;
            _errorMsg = "";

            Guid fgId;
            string newPath;
            if (SaveEmlFileIntoFileGroup(emlPath, msgId, false, out fgId, out newPath))
            {
                SqlConnection conn = new SqlConnection(_connString);
                try
                {
                    conn.Open();
                    SenderQueueFlag sqFlag = (masterAddr != "") ? SenderQueueFlag.Master : SenderQueueFlag.None;
                    Mcsp.McSmtpsMsgQueueInsert(conn, null, smtpsServerId, fgId, msgId, fromAddr, toAddr, masterAddr, schedule, (int)sqFlag);
                    returnVal = true;
                }
                catch (SqlException ex)
                {
                    DeleteFile(newPath);
                    _errorMsg = string.Format("SendToSmtpSender:{0}", ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            else
            {
                _errorMsg = "SendToSmtpSender:SaveEmlFileIntoFileGroup --> " + _errorMsg;
            }
            return returnVal;
        }

        /// <summary>
        /// Same flow as SendToSmtpSender, but it writes a reservation row that also carries
        /// rrGroupId.
        /// </summary>
        public bool ReserveToSmtpSender(Guid smtpsServerId, string emlPath, Guid rrGroupId, Guid msgId, string fromAddr, string toAddr, string masterAddr, DateTime schedule)
        {
            bool returnVal = false;
            _errorMsg = "";

            Guid fgId;
            string newPath;
            if (SaveEmlFileIntoFileGroup(emlPath, msgId, false, out fgId, out newPath))
            {
                SqlConnection conn = new SqlConnection(_connString);
                try
                {
                    conn.Open();
                    SenderQueueFlag sqFlag = (masterAddr != "") ? SenderQueueFlag.Master : SenderQueueFlag.None;
                    Mcsp.McSmtpsMsgReserveInsert(conn, null, smtpsServerId, fgId, rrGroupId, msgId, fromAddr, toAddr, masterAddr, schedule, (int)sqFlag);
                    returnVal = true;
                }
                catch (SqlException ex)
                {
                    DeleteFile(newPath);
                    _errorMsg = string.Format("ReserveToSmtpSender:{0}", ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            else
            {
                _errorMsg = "ReserveToSmtpSender:SaveEmlFileIntoFileGroup --> " + _errorMsg;
            }
            return returnVal;
        }

        /// <summary>
        /// Always uses the current file group. fgId and destEmlPath are set even when the copy
        /// fails. When the target folder is missing, it creates the folder and retries the copy
        /// once. Any other copy error still returns true if the destination file exists, e.g. when
        /// overwrite is false and the file is already there.
        /// </summary>
        protected bool SaveEmlFileIntoFileGroup(string srcEmlPath, Guid msgId, bool overwrite, out Guid fgId, out string destEmlPath)
        {
            bool returnVal = false;

            fgId = _fileGroup.GetMsgFileGroupId();
            destEmlPath = _fileGroup.GetMsgFilePath(fgId, msgId);
            bool dirCreated = false;

            while (true)
            {
                try
                {
                    File.Copy(srcEmlPath, destEmlPath, overwrite);
                    returnVal = true;
                }
                catch (DirectoryNotFoundException) when (!dirCreated)
                {
                    try
                    {
                        Directory.CreateDirectory(_fileGroup.GetMsgFileFolder(fgId, msgId));
                        dirCreated = true;
                        continue;
                    }
                    catch
                    {}
                }
                catch (Exception ex)
                {
                    _errorMsg = ex.Message;
                    if (File.Exists(destEmlPath))
                    {
                        returnVal = true;
                    }
                }
                break;
            }
            return returnVal;
        }

        /// <summary>
        /// Targets the file group recorded for msgId. It returns true only when that file already
        /// exists and the copy over it succeeds; copy errors are swallowed and give false.
        /// </summary>
        protected bool OverwriteEmlFileIntoFileGroup(string srcEmlPath, Guid msgId, out string destEmlPath)
        {
            bool returnVal = false;
            Guid fgId = GetFileGroupId(msgId);
            destEmlPath = _fileGroup.GetMsgFilePath(fgId, msgId);

            if (File.Exists(destEmlPath))
            {
                try
                {
                    File.Copy(srcEmlPath, destEmlPath, true);
                    returnVal = true;
                }
                catch { }
            }
            return returnVal;
        }

        /// <summary>
        /// Looks up the message's stored file group and falls back to the current group when the
        /// lookup returns Guid.Empty. Exceptions from opening the connection or from the lookup are
        /// not caught.
        /// </summary>
        private Guid GetFileGroupId(Guid msgId)
        {
            Guid fgId = Guid.Empty;
            SqlConnection conn = new SqlConnection(_connString);
            try
            {
                conn.Open();
                int byteSize;
                DateTime rdtUTC;
                Mcsp.McMailboxMsgGetFileGroup(conn, msgId, out fgId, out byteSize, out rdtUTC);
                if (fgId == Guid.Empty)
                    fgId = _fileGroup.GetMsgFileGroupId();
            }
            finally
            {
                conn.Close();
            }
            return fgId;
        }

        /// <summary>
        /// Errors are swallowed, so a missing or locked file is simply left as is.
        /// </summary>
        protected void DeleteFile(string delFile)
        {
            try { File.Delete(delFile); }
            catch { }
        }

        /// <summary>
        /// Builds a short To label from the first recipient only. One recipient with both name and
        /// address gives "Ann(a@x)"; with two or more it gives "Ann(a@x)...". A name-only recipient
        /// gives the name, and an address-only recipient gives the address. An empty To list gives
        /// "".
        /// </summary>
        protected string GetDiaplayToList(AuxMailParser mailParser)
        {
            string displayToList = "";
            if (mailParser.To.Count == 1)
            {
                AuxRecipient aRecipient = mailParser.To[0];
                if (aRecipient.Name != "" && aRecipient.Address != "")
                    displayToList = string.Format("{0}({1})", aRecipient.Name, aRecipient.Address);
                else if (aRecipient.Name != "")
                    displayToList = aRecipient.Name;
                else
                    displayToList = aRecipient.Address;
            }
            else if (mailParser.To.Count > 1)
            {
                AuxRecipient aRecipient = mailParser.To[0];
                if (aRecipient.Name != "" && aRecipient.Address != "")
                    displayToList = string.Format("{0}({1})...", aRecipient.Name, aRecipient.Address);
                else if (aRecipient.Name != "")
                    displayToList = aRecipient.Name;
                else
                    displayToList = aRecipient.Address + "...";
            }

            return displayToList;
        }

        /// <summary>
        /// Joins every recipient with a trailing ';'. Example: ("Ann","a@x") and ("","b@y") give
        /// "Ann(a@x);b@y;", and an empty list gives "".
        /// </summary>
        protected string GetRecipientSearchString(List<AuxRecipient> recipients)
        {
            StringBuilder addressText = new StringBuilder();
            foreach (AuxRecipient recipient in recipients)
            {
                string text;
                if (recipient.Name != "" && recipient.Address != "")
                    text = string.Format("{0}({1});", recipient.Name, recipient.Address);
                else if (recipient.Name != "")
                    text = recipient.Name + ";";
                else
                    text = recipient.Address + ";";
                addressText.Append(text);
            }
            return addressText.ToString();
        }
    }
}
