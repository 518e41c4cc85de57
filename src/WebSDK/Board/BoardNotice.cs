/*
 * Sends board notification mail into users' webmail inboxes. A public method first reads an HTML
 * template file and uses its title as the subject prefix. It then asks a stored procedure for the
 * recipients, fills the template placeholders from the article or comment, and passes each
 * finished body to SendMessage. SendMessage finds the recipient's inbox, builds a UTF-8 HTML
 * message, writes it to a temporary .eml file and stores that file in the inbox folder. It then
 * deletes the temporary file. Failures in every step are caught and dropped without being
 * reported.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
  /// <summary>
  /// Has no fields, so calls do not share state; each call opens its own connections and reads the
  /// template file again.
  /// </summary>
  class BoardNotice
  {
    /// <summary>
    /// Notifies every subscriber row returned for the article's board, one message per row, using
    /// the same template for all of them.
    /// </summary>
    private void SendMail4NewArticle(Article article, string mailTemplateFile,
      string websiteAppUrl, string websiteAppUrl1)
    {
      string strSubjectPrefix;
      string strBodyTemplate;

      strBodyTemplate = GetMailTemplate(mailTemplateFile, out strSubjectPrefix);
      // GetMailTemplate returns "" both for an empty file and for a read failure, so in either
      // case nothing is queried or sent.
      if (strBodyTemplate == "")
        return;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        // Any exception, for example a DBNull cast in one row, ends the whole loop, and
        // subscribers after that row get no mail.
        try
        {
          // Each row must carry du_id, du_userId, du_name and dm_name; all four are cast directly.
          DataSet subSet = Mcsp.McBoardSubscribeSelectByBoard(cn, article.BoardID);

          foreach (DataRow subRow in subSet.Tables[0].Rows)
          {
            Guid duId, dmId;
            string userId, userName, mailDomain;
            string fromAddr, toAddr, subject, body;

            duId = (Guid)subRow["du_id"];
            userId = (string)subRow["du_userId"];
            userName = (string)subRow["du_name"];
            mailDomain = (string)subRow["dm_name"];

            toAddr = string.Format("{0}@{1}", userId, mailDomain);
            // The sender address pairs the article author's ID with the subscriber's domain from
            // the row, not with a domain of the author's own.
            fromAddr = string.Format("{0}@{1}", article.AuthorID, mailDomain);
            // With no title in the template the prefix is "", and the subject then starts with a
            // single space.
            subject = strSubjectPrefix + " " + article.Subject;

            // Text that users entered is HTML-encoded because the body is HTML; IDs and the two
            // URLs go in unencoded. Replace changes every occurrence of a placeholder.
            // Placeholders not handled here, such as <%boardname%>, stay in the mail as literal
            // text.
            body = strBodyTemplate.Replace("<%writer%>", HttpUtility.HtmlEncode(article.AuthorName));
            body = body.Replace("<%title%>", HttpUtility.HtmlEncode(article.Subject));
            body = body.Replace("<%boardid%>", article.BoardID.ToString());
            body = body.Replace("<%threadid%>", article.ID.ToString());
            body = body.Replace("<%website%>", websiteAppUrl);
            body = body.Replace("<%website1%>", websiteAppUrl1);
            // "g" gives the short date and short time in the current thread's culture.
            body = body.Replace("<%wdate%>", article.Date.ToString("g"));

            SendMessage(duId, fromAddr, article.AuthorName, toAddr, userName, subject, body);
          }
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// 发送新跟帖回复消息（根据绑定的模板文件从模板中确定标题和邮件内容格式）.
    /// </summary>
    /// <param name="article">新跟帖对象，本方法使用的属性：<see cref="Article.ID"/>，<see cref="Article.BoardID"/>，
    /// <see cref="Article.AuthorID"/>，<see cref="Article.AuthorName"/>，<see cref="Article.Subject"/>，<see cref="Article.Date"/>。</param>
    /// <param name="comment">新回复对象，本方法使用的属性：<see cref="Comment.ID"/>，<see cref="Comment.AuthorID"/>，
    /// <see cref="Comment.AuthorName"/>，<see cref="Comment.Subject"/>，<see cref="Comment.Date"/>.</param>
    /// <param name="mailTemplateFile">决定邮件标题，邮件内容格式的模板文件名。</param>
    /// <param name="websiteAppUrl">Webmail应用路径（供拼接超链接使用）</param>
    /// <param name="websiteAppUrl1">Webmail主机应用路径（供拼接超链接使用）</param>
    public void SendMail4Comment(Article article, Comment comment, string mailTemplateFile,
      string websiteAppUrl, string websiteAppUrl1)
    {
      string strSubjectPrefix;
      string strBodyTemplate;

      strBodyTemplate = GetMailTemplate(mailTemplateFile, out strSubjectPrefix);
      if (strBodyTemplate == "")
        return;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        try
        {
          DataSet subSet;
          // Mail goes out only when exactly one subscription row comes back for the article; with
          // zero rows or several rows nothing is sent.
          subSet = Mcsp.McBoardSubscriptionSelect4Comment(cn, article.ID);

          if (subSet.Tables[0].Rows.Count == 1)
          {
            DataRow subRow = subSet.Tables[0].Rows[0];
            string userId, userName, mailDomain, boardName;
            string fromAddr, toAddr, subject, body;
            Guid duId;

            duId = (Guid)subRow["du_id"];
            userId = (string)subRow["du_userId"];
            // The ID comparison is an ordinary case-sensitive string equality.
            if (userId == comment.AuthorID)//此版块订阅用户不通知回复人自己
              return;
            userName = (string)subRow["du_name"];
            mailDomain = (string)subRow["dm_name"];

            toAddr = string.Format("{0}@{1}", userId, mailDomain);
            fromAddr = string.Format("{0}@{1}", comment.AuthorID, mailDomain);
            // The subject uses the article's subject, not the comment's.
            subject = strSubjectPrefix + " " + article.Subject;
            boardName = (string)subRow["b_name"];

            // <%writer%> and <%title%> describe the article, while the comment author and comment
            // text go into <%comment_writer%> and <%comment_subject%>. <%wdate%> is not filled in
            // this method.
            body = strBodyTemplate.Replace("<%writer%>", HttpUtility.HtmlEncode(article.AuthorName));
            body = body.Replace("<%title%>", HttpUtility.HtmlEncode(article.Subject));
            body = body.Replace("<%boardid%>", article.BoardID.ToString());
            body = body.Replace("<%boardname%>", HttpUtility.HtmlEncode(boardName));
            body = body.Replace("<%threadid%>", article.ID.ToString());
            body = body.Replace("<%comment_writer%>", HttpUtility.HtmlEncode(comment.AuthorName));
            body = body.Replace("<%comment_subject%>", HttpUtility.HtmlEncode(comment.Subject));
            body = body.Replace("<%website%>", websiteAppUrl);
            body = body.Replace("<%website1%>", websiteAppUrl1);

            SendMessage(duId, fromAddr, comment.AuthorName, toAddr, userName, subject, body);
          }
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// 发送跟踪回复消息（根据绑定的模板文件从模板中确定标题和邮件内容格式）.
    /// </summary>
    /// <param name="article">跟帖对象，本方法使用的属性：<see cref="Article.ID"/>，<see cref="Article.BoardID"/>，
    /// <see cref="Article.AuthorID"/>，<see cref="Article.AuthorName"/>，<see cref="Article.Subject"/>，<see cref="Article.Date"/>。</param>
    /// <param name="comment">回复对象（扩展对象），本方法使用的属性：<see cref="Comment.ID"/>，<see cref="Comment.AuthorID"/>，
    /// <see cref="Comment.AuthorName"/>，<see cref="Comment.Subject"/>，<see cref="Comment.Date"/><see cref="CommentEx.TopQuestionID"/>，
    /// <see cref="CommentEx.QuestionAuthorID"/>，<see cref="CommentEx.QuestionAuthorName"/>.</param>
    /// <param name="mailTemplateFile">决定邮件标题，邮件内容格式的模板文件名。</param>
    /// <param name="websiteAppUrl">Webmail应用路径（供拼接超链接使用）</param>
    /// <param name="websiteAppUrl1">Webmail主机应用路径（供拼接超链接使用）</param>
    public void SendMail4CommentEx(Article article, CommentEx comment, string mailTemplateFile,
      string websiteAppUrl, string websiteAppUrl1)
    {
      string strSubjectPrefix;
      string strBodyTemplate;

      strBodyTemplate = GetMailTemplate(mailTemplateFile, out strSubjectPrefix);
      if (strBodyTemplate == "")
        return;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        try
        {
          DataSet subSet;
          // Passes the question author's ID to the subscription lookup as well. The rest of the
          // method builds the same message as SendMail4Comment, and TopQuestionID and
          // QuestionAuthorName are not read.
          subSet = Mcsp.McBoardSubscriptionSelect4Comment(cn, article.ID, comment.QuestionAuthorID);

          if (subSet.Tables[0].Rows.Count == 1)
          {
            DataRow subRow = subSet.Tables[0].Rows[0];
            string userId, userName, mailDomain, boardName;
            string fromAddr, toAddr, subject, body;
            Guid duId;

            duId = (Guid)subRow["du_id"];
            userId = (string)subRow["du_userId"];
            if (userId == comment.AuthorID)//此版块订阅用户不通知回复人自己
              return;
            userName = (string)subRow["du_name"];
            mailDomain = (string)subRow["dm_name"];

            toAddr = string.Format("{0}@{1}", userId, mailDomain);
            fromAddr = string.Format("{0}@{1}", comment.AuthorID, mailDomain);
            subject = strSubjectPrefix + " " + article.Subject;
            boardName = (string)subRow["b_name"];

            body = strBodyTemplate.Replace("<%writer%>", HttpUtility.HtmlEncode(article.AuthorName));
            body = body.Replace("<%title%>", HttpUtility.HtmlEncode(article.Subject));
            body = body.Replace("<%boardid%>", article.BoardID.ToString());
            body = body.Replace("<%boardname%>", HttpUtility.HtmlEncode(boardName));
            body = body.Replace("<%threadid%>", article.ID.ToString());
            body = body.Replace("<%comment_writer%>", HttpUtility.HtmlEncode(comment.AuthorName));
            body = body.Replace("<%comment_subject%>", HttpUtility.HtmlEncode(comment.Subject));
            body = body.Replace("<%website%>", websiteAppUrl);
            body = body.Replace("<%website1%>", websiteAppUrl1);

            SendMessage(duId, fromAddr, comment.AuthorName, toAddr, userName, subject, body);
          }
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Returns the whole template text and sets title to the text of the first
    /// &lt;title&gt;...&lt;/title&gt; pair. The tag match ignores case and stops at the first
    /// closing tag. Because "." does not match a newline here, a title split across lines is not
    /// found and title stays "". On any read error both values are "".
    /// </summary>
    private string GetMailTemplate(string mailTemplateFile, out string title)
    {
      string strTemplate = "";
      title = "";

      try
      {
        // ReadAllText detects the encoding from a byte-order mark and otherwise reads the file as
        // UTF-8.
        strTemplate = File.ReadAllText(mailTemplateFile);
        Regex newRegEx = new Regex(@"<title>(.*?)</title>", RegexOptions.IgnoreCase);
        Match m = newRegEx.Match(strTemplate);
        if (m.Success)
        {
          // Group 1 holds only the text between the tags; it is used as-is, with no HTML decoding
          // and no trimming.
          title = m.Groups[1].Value;
        }
      }
      catch
      {
      }

      return strTemplate;
    }

    /// <summary>
    /// If the user has no inbox, GetInbox returns Guid.Empty and the message is dropped without
    /// notice.
    /// </summary>
    private void SendMessage(Guid duId, string fromAddr, string fromName, string toAddr, string toName,
      string subject, string htmlBody)
    {
      Guid inbox = GetInbox(duId);

      if (inbox != Guid.Empty)
      {
        AuxMailMaker maker = new AuxMailMaker(GlobalConfig.SupportSmtpUtf8);
        int nMailSize = 0;
        string saveFile;
        // This single GUID both names the temporary file and is passed to SaveIntoFolder as the
        // message's location ID.
        Guid msgLocId = Guid.NewGuid();

        maker.To.Add(new AuxRcpt(toAddr, toName));

        maker.BodyFormat = AuxMailMaker.BodyFormatType.Html;
        maker.Encoding = AuxMailMaker.EncodingType.Raw;
        maker.FromAddress = fromAddr;
        maker.FromName = fromName;
        maker.Charset = "utf-8";
        maker.Subject = subject;
        maker.Body = htmlBody;

        // Adds a custom type header with the value "system" and a Received trace line stamped with
        // the current UTC time in RFC 1123 ("R") format.
        maker.AddExtHeader("X-MC-MsgType", "system");
        maker.AddExtHeader("Received", string.Format("by MailCarrier WebMail; {0}",
          DateTime.UtcNow.ToString("R")));

        // The path is joined with a backslash under the web temp folder, giving a file named after
        // msgLocId with an .eml extension.
        saveFile = string.Format(@"{0}\{1}.eml", GlobalConfig.FileGroup.GetWebTemp(), msgLocId);
        if (maker.CreateSaveMsg(saveFile, ref nMailSize))
        {
          MailboxMsg msg = new MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);

          msg.AddToWebPush(duId);
          // The message is stored as unread with no action flag, under the GUID and folder found
          // above.
          msg.SaveIntoFolder(saveFile, msgLocId, inbox, Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, "");

          // The temporary file is deleted only after a successful build and save; when
          // CreateSaveMsg returns false, this step is skipped.
          DeleteFile(saveFile);
        }
      }
    }

    /// <summary>
    /// Looks up the user's root folder named "mcInbox". It returns that folder's md_id only when
    /// exactly one row matches; with no match, several matches or any exception it returns
    /// Guid.Empty.
    /// </summary>
    private Guid GetInbox(Guid duId)
    {
      Guid retInbox = Guid.Empty;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        try
        {
          DataSet dataSet = Mcsp.McMailboxFolderSelectRoot(cn, duId, "mcInbox");

          if (dataSet.Tables[0].Rows.Count == 1)
          {
            retInbox = (Guid)dataSet.Tables[0].Rows[0]["md_id"];
          }
        }
        catch
        {
        }
      }

      return retInbox;
    }

    /// <summary>
    /// Swallows delete errors so that a temporary file that is missing or locked does not break the
    /// send path.
    /// </summary>
    private void DeleteFile(string delFile)
    {
      try
      {
        File.Delete(delFile);
      }
      catch
      {
      }
    }
  }
}
