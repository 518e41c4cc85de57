/*
 * Holds one board comment together with the ID and author of the question it belongs to.
 * BoardNotice.SendMail4CommentEx takes this type. Load fills the fields from a single database row
 * selected by the comment ID.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
  /// <summary>
  /// 扩充的回复信息（仅用于发送订阅通知的内部操作）
  /// </summary>
  public class CommentEx
  {
    /// <summary>
    /// A bit set; Deleted is the only defined bit.
    /// </summary>
    [Flags]
    public enum CommentFlag
    {
      None = 0x00, Deleted = 0x01
    }

    /// <summary>
    /// Leaves the ID at 0, and ID has no setter, so Load on such an object queries comment 0.
    /// </summary>
    public CommentEx()
      : base()
    {
    }

    public CommentEx(int commentId)
    {
      _id = commentId;
    }

    public int ID
    {
      get { return _id; }
    }

    public string AuthorID
    {
      get { return _authorId; }
      set { _authorId = value; }
    }

    public string AuthorName
    {
      get { return _authorName; }
      set { _authorName = value; }
    }

    public DateTime Date
    {
      get { return _writeDate; }
      set { _writeDate = value; }
    }

    public string Subject
    {
      get { return _subject; }
      set { _subject = value; }
    }

    /// <summary>
    /// True when the comment's own ID equals its question ID; for example, ID 5 with TopQuestionID
    /// 5 is top level. A default-built object has 0 for both and also reports true.
    /// </summary>
    public bool TopLevel
    {
      get { return _id == _topQuestionId; }
    }

    public int TopQuestionID
    {
      get { return _topQuestionId; }
      set { _topQuestionId = value; }
    }

    public string QuestionAuthorID
    {
      get { return _questionAuthorId; }
      set { _questionAuthorId = value; }
    }

    public string QuestionAuthorName
    {
      get { return _questionAuthorName; }
      set { _questionAuthorName = value; }
    }

    public CommentFlag Flag
    {
      get { return _flag; }
      set { _flag = value; }
    }

    /// <summary>
    /// Fills the fields only when exactly one row matches; otherwise they keep their defaults and
    /// no error is raised. The question author columns and bc_flag fall back to "" and 0 when null,
    /// while the other columns are cast directly. Exceptions are not caught here.
    /// </summary>
    public void Load()
    {
      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        DataSet dataSet = McspEx.McBoardCommentSelectById(cn, this._id);

        if (dataSet.Tables[0].Rows.Count == 1)
        {
          DataRow dataRow = dataSet.Tables[0].Rows[0];

          this.AuthorID = (string)dataRow["bc_writer_id"];
          this.AuthorName = (string)dataRow["bc_writer_name"];
          this.Date = (DateTime)dataRow["bc_write_date"];
          this.Subject = (string)dataRow["bc_comment"];
          this.TopQuestionID = (int)dataRow["bc_qid"];
          this.QuestionAuthorID = McspUtil.IsNull(dataRow["bc_qwriter_id"], "");
          this.QuestionAuthorName = McspUtil.IsNull(dataRow["bc_qwriter_name"], "");
          this.Flag = (CommentFlag)McspUtil.IsNull(dataRow["bc_flag"], 0);
        }
      }
    }

    /// <summary>
    /// Assigned only by the constructor; the defaults below are what Load leaves in place when it
    /// finds no row.
    /// </summary>
    private int _id;
    private string _authorId = "";
    private string _authorName = "";
    private string _subject = "";
    private DateTime _writeDate = DateTime.MinValue;
    private int _topQuestionId = 0;
    private string _questionAuthorId = "";
    private string _questionAuthorName = "";
    private CommentFlag _flag = CommentFlag.None;
  }
}
