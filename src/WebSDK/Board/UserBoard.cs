/*
 * Gives one domain user's board lists and cross-board article pages. ShareBoards and
 * ShareGeneralBoards both read one cached array filled by LoadBoards, which reloads whenever the
 * requested type filter differs from the last one. SubscribedBoards is cached separately on first
 * access. The three article methods each call a paging stored procedure whose first table holds
 * the total count and whose second holds the page rows. The database schema version decides which
 * columns are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
  public class UserBoard
  {
    /// <summary>
    /// No unread counts are loaded for boards.
    /// </summary>
    public UserBoard(Guid domainUserId)
    {
      _domainUserId = domainUserId;
    }

    /// <summary>
    /// When unreadCount is true, each board load also runs a second query for per-board new-thread
    /// counts.
    /// </summary>
    public UserBoard(Guid domainUserId, bool unreadCount)
    {
      _domainUserId = domainUserId;
      _unreadCount = unreadCount;
    }

    /// <summary>
    /// 共享版块（包括作用域为部门和个人的非订阅版块）
    /// </summary>
    public Board[] ShareBoards
    {
      get
      {
        // LoadBoards reloads when the requested board type differs from the cached one, so
        // ShareBoards and ShareGeneralBoards each return their own list.
        LoadBoards(null);

        // The getter hands out the field itself. A later call with another filter assigns a new
        // array to the field rather than changing this one.
        return _shareBoardArray;
      }
    }

    /// <summary>
    /// 共享讨论版块
    /// </summary>
    public Board[] ShareGeneralBoards
    {
      get
      {
        // Only boards whose b_boardType equals General are kept in the cached array.
        LoadBoards(Board.BoardType.General);

        return _shareBoardArray;
      }
    }

    /// <summary>
    /// 已订阅版块
    /// </summary>
    public Board[] SubscribedBoards
    {
      get
      {
        // Loaded once per instance and never refreshed, even if the user's subscriptions change
        // afterwards.
        if (_subscribeBoardArray == null)
        {
          int boardCount = 0;

          using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
          {
            DataSet dataSet = Mcsp.McBoardSubscribeSelectByUser(cn, _domainUserId);

            _subscribeBoardArray = new Board[dataSet.Tables[0].Rows.Count];

            // From schema 744 on, b_foldername is read, with null becoming ""; older schemas pass
            // "". Every subscribed board gets Read access whatever the user's real rights are.
            if (GlobalConfig.SchemaVersion >= 744)
            {
              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                // b_id, b_name, b_desc, b_boardType, b_usedSize, b_articleNum and b_flag are cast
                // directly, so a null in any of them throws.
                Board board = new Board(
                  (Guid)dr["b_id"],
                  (string)dr["b_name"],
                  (string)dr["b_desc"],
                  (Board.BoardType)dr["b_boardType"],
                  (long)dr["b_usedSize"],
                  (int)dr["b_articleNum"],
                  Board.RsAccessFlag.Read,
                  (Board.BoardFlag)dr["b_flag"], McspUtil.IsNull(dr["b_foldername"],""));

                this._subscribeBoardArray[boardCount++] = board;
              }
            }
            else
            {
              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                Board board = new Board(
                  (Guid)dr["b_id"],
                  (string)dr["b_name"],
                  (string)dr["b_desc"],
                  (Board.BoardType)dr["b_boardType"],
                  (long)dr["b_usedSize"],
                  (int)dr["b_articleNum"],
                  Board.RsAccessFlag.Read,
                  (Board.BoardFlag)dr["b_flag"],                  
                  "");

                this._subscribeBoardArray[boardCount++] = board;
              }
            }
            Array.Resize(ref this._subscribeBoardArray, boardCount);
          }
        }

        return _subscribeBoardArray;
      }
    }

    /// <summary>
    /// Opens the connection itself and closes it in finally, so it is closed even when the call
    /// throws. The exception still reaches the caller.
    /// </summary>
    public static void GetSpaceInfo(Guid domainId, out long spaceAllowed, out long spaceUsed)
    {
      spaceAllowed = -1;
      spaceUsed = 0;

      SqlConnection cn = new SqlConnection(GlobalConfig.ConnString);
      try
      {
        cn.Open();

        Mcsp.McDomainGetBoardInfo(cn, domainId, out spaceAllowed, out spaceUsed);
      }
      finally
      {
        cn.Close();
      }      
    }

    /// <summary>
    /// The nDays window and the paging values are passed to the stored procedure unchanged.
    /// </summary>
    public Article[] GetAllRecentArticles(int nDays, int pageIndex, int pageSize,
      out int totalCount)
    {
      Article[] threadArray;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        DataSet dataSet = Mcsp.McBoardAllRecentThreadSelectPage(cn, this._domainUserId,
          nDays, pageIndex, pageSize);

        // The first table must have at least one row, otherwise this index throws. The count
        // covers all pages, not just this one.
        totalCount = (int)dataSet.Tables[0].Rows[0][0];

        threadArray = new Article[dataSet.Tables[1].Rows.Count];
        int nArticle = 0;
        // From schema 758 on, each article also gets its board's b_flag; on older schemas
        // BoardFlag keeps the Article default.
        if (GlobalConfig.SchemaVersion >= 758)
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            // Only the value 1 counts as read; any other integer gives false.
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];
            thread.BoardFlag = (Board.BoardFlag)dr["b_flag"];

            threadArray[nArticle++] = thread;
          }
        }
        else
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];

            threadArray[nArticle++] = thread;
          }
        }
      }

      return threadArray;
    }

    /// <summary>
    /// Same mapping as GetAllRecentArticles, but the stored procedure selects unread threads and
    /// takes no day window.
    /// </summary>
    public Article[] GetAllUnreadArticles(int pageIndex, int pageSize,
      out int totalCount)
    {
      Article[] threadArray;

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        DataSet dataSet = Mcsp.McBoardAllUnreadThreadSelectPage(cn, this._domainUserId,
          pageIndex, pageSize);

        totalCount = (int)dataSet.Tables[0].Rows[0][0];

        threadArray = new Article[dataSet.Tables[1].Rows.Count];
        int nArticle = 0;
        if (GlobalConfig.SchemaVersion >= 758)
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];
            thread.BoardFlag = (Board.BoardFlag)dr["b_flag"];

            threadArray[nArticle++] = thread;
          }
        }
        else
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];
            
            threadArray[nArticle++] = thread;
          }
        }
      }

      return threadArray;
    }

    public Article[] GetAllSearchedArticles(int pageIndex, int pageSize,
      string subjectKeywords, string authorKeyword, string bodyKeywords, bool useFulltextSearch,
      out int totalCount)
    {
      Article[] threadArray;
      // Guid.Empty is passed as the board so the condition is not limited to one board.
      string query = Board.GetSearchQuery(subjectKeywords, authorKeyword, bodyKeywords, useFulltextSearch, Guid.Empty);

      // When no keyword yields a condition, the always-true "(1=1)" is sent so the procedure still
      // gets a valid filter.
      if (query == "")
        query = "(1=1)";

      using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
      {
        DataSet dataSet = Mcsp.McBoardAllSearchThreadSelectPage(cn, this._domainUserId,
          pageIndex, pageSize, query);

        totalCount = (int)dataSet.Tables[0].Rows[0][0];

        threadArray = new Article[dataSet.Tables[1].Rows.Count];
        int nArticle = 0;
        if (GlobalConfig.SchemaVersion >= 758)
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];

            threadArray[nArticle++] = thread;

            // Setting BoardFlag after the array store still takes effect, because the array holds
            // a reference to the same Article object.
            thread.BoardFlag = (Board.BoardFlag)dr["b_flag"];
          }
        }
        else
        {
          foreach (DataRow dr in dataSet.Tables[1].Rows)
          {
            Article thread = new Article((int)dr["bt_id"]);

            thread.BoardID = (Guid)dr["b_id"];
            thread.BoardName = (string)dr["b_name"];
            thread.Depth = (int)dr["bt_depth"];
            thread.AuthorID = (string)dr["bt_writer_id"];
            thread.AuthorName = (string)dr["bt_writer_name"];
            thread.Subject = (string)dr["bt_title"];
            thread.ReadCount = (int)dr["bt_readcount"];
            thread.Date = (DateTime)dr["bt_write_date"];
            thread.CommentCount = (int)dr["bt_commentcount"];
            thread.AttachCount = (int)dr["bt_filecount"];
            thread.Read = ((int)dr["bt_read"] == 1);
            thread.Flag = (Article.AttrFlag)(dr["bt_flag"]);
            thread.RecommendCount = (int)dr["bt_recommend"];

            threadArray[nArticle++] = thread;
          }
        }
      }

      return threadArray;
    }

    /// <summary>
    /// Rebuilds _shareBoardArray when nothing is loaded yet or when the filter differs from the one
    /// cached; a null filter keeps boards of every type. From schema 744 on, the Mcsp procedure is
    /// used and folder names are read; older schemas use McspEx and pass "". Shared boards always
    /// get an empty description.
    /// </summary>
    private void LoadBoards(Board.BoardType? boardType)
    {
      if (!this._loaded || this._loadedBoardType != boardType)
      {
        using (SqlConnection cn = new SqlConnection(GlobalConfig.ConnString))
        {
          DataSet dataSet = (GlobalConfig.SchemaVersion >= 744) ? (Mcsp.McRsBoardSelectByUser(cn, _domainUserId)) : (McspEx.McRsBoardSelectByUser(cn, _domainUserId));

          List<Board> boardList;
          if (GlobalConfig.SchemaVersion >= 744)
          {
            if (!boardType.HasValue)
            {
              boardList = new List<Board>(dataSet.Tables[0].Rows.Count);

              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                Board board = new Board(
                  (Guid)dr["resourceId"],
                  (string)dr["b_name"],
                  "",
                  (Board.BoardType)dr["b_boardType"],
                  (long)dr["b_usedSize"],
                  (int)dr["b_articleNum"],
                  (Board.RsAccessFlag)dr["accessFlag"],
                  (Board.BoardFlag)dr["b_flag"],
                  McspUtil.IsNull(dr["b_foldername"], ""));

                boardList.Add(board);
              }
            }
            else
            {
              boardList = new List<Board>(dataSet.Tables[0].Rows.Count);

              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                Board.BoardType newBoardType = (Board.BoardType)dr["b_boardType"];

                //返回符合要求的记录
                if (newBoardType == boardType)
                {
                  Board board = new Board(
                    (Guid)dr["resourceId"],
                    (string)dr["b_name"],
                    "",
                    newBoardType,
                    (long)dr["b_usedSize"],
                    (int)dr["b_articleNum"],
                    (Board.RsAccessFlag)dr["accessFlag"],
                    (Board.BoardFlag)dr["b_flag"],
                    McspUtil.IsNull(dr["b_foldername"], ""));

                  boardList.Add(board);
                }
              }
            }
          }
          else
          {
            if (!boardType.HasValue)
            {
              boardList = new List<Board>(dataSet.Tables[0].Rows.Count);

              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                Board board = new Board(
                  (Guid)dr["resourceId"],
                  (string)dr["b_name"],
                  "",
                  (Board.BoardType)dr["b_boardType"],
                  (long)dr["b_usedSize"],
                  (int)dr["b_articleNum"],
                  (Board.RsAccessFlag)dr["accessFlag"],
                  (Board.BoardFlag)dr["b_flag"],                  
                  "");

                boardList.Add(board);
              }
            }
            else
            {
              boardList = new List<Board>(dataSet.Tables[0].Rows.Count);

              foreach (DataRow dr in dataSet.Tables[0].Rows)
              {
                Board.BoardType newBoardType = (Board.BoardType)dr["b_boardType"];

                //返回符合要求的记录
                if (newBoardType == boardType)
                {
                  Board board = new Board(
                    (Guid)dr["resourceId"],
                    (string)dr["b_name"],
                    "",
                    newBoardType,
                    (long)dr["b_usedSize"],
                    (int)dr["b_articleNum"],
                    (Board.RsAccessFlag)dr["accessFlag"],
                    (Board.BoardFlag)dr["b_flag"],
                    "");

                  boardList.Add(board);
                }
              }
            }
          }

          // The cache fields are set before the unread query. If that query throws, the boards
          // stay cached without counts, and the next call with the same filter does not reload
          // them.
          this._shareBoardArray = boardList.ToArray();
          this._loaded = true;
          this._loadedBoardType = boardType;

          if (this._unreadCount)
          {
            // The counts cover threads since midnight 14 days before today, local time. Rows for
            // boards not in the array, for example boards removed by the type filter, are ignored,
            // and boards with no row keep their existing count.
            dataSet = Mcsp.McRsBoardSelectByUserEx(cn, _domainUserId, DateTime.Today.AddDays(-14));

            foreach (DataRow dr in dataSet.Tables[0].Rows)
            {
              Guid boardId = (Guid)dr["b_id"];
              int nUnreadCount = (int)dr["newthread"];

              // Compares every count row with every cached board, so the work grows with rows
              // times boards.
              foreach (Board board in this._shareBoardArray)
              {
                if (board.ID == boardId)
                {
                  board.SetUnreadCount(nUnreadCount);
                }
              }
            }
          }
        }
      }
    }

    private Guid _domainUserId;

    private Board[] _shareBoardArray;
    private Board[] _subscribeBoardArray;

    /// <summary>
    /// Needed because the initial _loadedBoardType is null, the same as the ShareBoards filter;
    /// without this flag the first ShareBoards call would skip loading.
    /// </summary>
    private bool _loaded = false;
    /// <summary>
    /// Null means the cache holds boards of all types; otherwise it holds only boards of this type.
    /// </summary>
    private Board.BoardType? _loadedBoardType = null;
    private bool _unreadCount = false;
  }
}
