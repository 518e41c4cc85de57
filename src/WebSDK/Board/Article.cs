using System;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
  /// <summary>
  /// A board article (thread) as the cross-board lists of UserBoard and the notices of BoardNotice
  /// use it.
  /// </summary>
  public class Article
  {
    /// <summary>bt_flag.</summary>
    [Flags]
    public enum AttrFlag
    {
      None = 0
    }

    public Article(int threadId)
    {
      _id = threadId;
    }

    public int ID
    {
      get { return _id; }
    }

    public Guid BoardID { get; set; }
    public string BoardName { get; set; } = "";
    public Board.BoardFlag BoardFlag { get; set; }
    public int Depth { get; set; }
    public string AuthorID { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.MinValue;
    public int ReadCount { get; set; }
    public int CommentCount { get; set; }
    public int AttachCount { get; set; }
    public int RecommendCount { get; set; }
    public bool Read { get; set; }
    public AttrFlag Flag { get; set; }

    private int _id;
  }
}
