using System;
using System.Collections.Generic;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
  /// <summary>
  /// A board as a user's board lists show it (UserBoard): its id, name, type, space used, article
  /// count, the user's rights on it, its flags and folder, and the user's unread count.
  /// </summary>
  public class Board
  {
    /// <summary>b_boardType.</summary>
    public enum BoardType
    {
      General = 1
    }

    /// <summary>A user's rights on a board (accessFlag of McResourceDomainUser/McResourceAccessGroup).</summary>
    [Flags]
    public enum RsAccessFlag
    {
      None = 0,
      Read = 0x00000001,
      Write = 0x00000008,
      Admin = 0x00000010,
      All = 0x0FFFFFFF
    }

    /// <summary>b_flag, the same bits as Mcsp.BoardFlag.</summary>
    [Flags]
    public enum BoardFlag
    {
      None = 0,
      Push = 0x00000001,
      NoComment = 0x00000002,
      ExcludeFromGlobalSearch = 0x00000004
    }

    public Board(Guid id, string name, string desc, BoardType boardType, long usedSize, int articleNum,
      RsAccessFlag accessFlag, BoardFlag flag, string folderName)
    {
      _id = id;
      _name = name;
      _desc = desc;
      _boardType = boardType;
      _usedSize = usedSize;
      _articleNum = articleNum;
      _accessFlag = accessFlag;
      _flag = flag;
      _folderName = folderName;
    }

    public Guid ID
    {
      get { return _id; }
    }

    public string Name
    {
      get { return _name; }
    }

    public string Description
    {
      get { return _desc; }
    }

    public BoardType Type
    {
      get { return _boardType; }
    }

    public long SpaceUsed
    {
      get { return _usedSize; }
    }

    public int ArticleCount
    {
      get { return _articleNum; }
    }

    public RsAccessFlag AccessFlag
    {
      get { return _accessFlag; }
    }

    public BoardFlag Flag
    {
      get { return _flag; }
    }

    public string FolderName
    {
      get { return _folderName; }
    }

    public int UnreadCount
    {
      get { return _unreadCount; }
    }

    internal void SetUnreadCount(int count)
    {
      _unreadCount = count;
    }

    /// <summary>
    /// The WHERE condition on board threads (columns bt_title, bt_writer_id, bt_writer_name,
    /// bt_searchtext, b_id) for a search: every space-separated subject and body keyword must match,
    /// and the author keyword must match the writer's name or id. Body keywords go through
    /// CONTAINS when useFulltextSearch, LIKE otherwise. A boardId other than Guid.Empty keeps the
    /// search to that board. Returns "" when there is no keyword.
    /// </summary>
    public static string GetSearchQuery(string subjectKeywords, string authorKeyword, string bodyKeywords,
      bool useFulltextSearch, Guid boardId)
    {
      List<string> terms = new List<string>();

      foreach (string kw in (subjectKeywords ?? "").Split(' '))
      {
        if (kw.Length > 0)
          terms.Add(string.Format("bt_title LIKE '%{0}%'", McspUtil.GetKeyword4Like(kw)));
      }
      if (!string.IsNullOrEmpty(authorKeyword))
        terms.Add(string.Format("(bt_writer_name LIKE '%{0}%' OR bt_writer_id LIKE '%{0}%')", McspUtil.GetKeyword4Like(authorKeyword)));
      foreach (string kw in (bodyKeywords ?? "").Split(' '))
      {
        if (kw.Length == 0)
          continue;
        if (useFulltextSearch)
          terms.Add(string.Format("CONTAINS(bt_searchtext, '{0}')", McspUtil.GetKeyword4FullText(kw)));
        else
          terms.Add(string.Format("bt_searchtext LIKE '%{0}%'", McspUtil.GetKeyword4Like(kw)));
      }

      if (terms.Count == 0)
        return "";
      if (boardId != Guid.Empty)
        terms.Add(string.Format("b_id='{0}'", boardId));

      return "(" + string.Join(" AND ", terms.ToArray()) + ")";
    }

    private Guid _id;
    private string _name;
    private string _desc;
    private BoardType _boardType;
    private long _usedSize;
    private int _articleNum;
    private RsAccessFlag _accessFlag;
    private BoardFlag _flag;
    private string _folderName;
    private int _unreadCount = 0;
  }
}
