/*
 * Checks the web SDK's board code against a live database. The constructor writes a domain, two
 * users, three boards, rights, a subscription, four articles and a read mark through the
 * stored-procedure wrappers. xUnit builds a new instance for every test, so each test works on its
 * own fresh domain. The tests then read back through UserBoard, CommentEx, Attachment and the
 * internal BoardNotice. They reach the notice methods by reflection, and they shift stored dates
 * or limits with direct SQL.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Board;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class BoardTests
	{
		// A domain with users kim and lee; kim may read "General" (type General) and "Q&A" (another
		// type, subscribed), not "Hidden". lee wrote first, second (read by kim) and third.
		private readonly Guid _domain, _kim, _lee, _general, _qna, _hidden;
		/// <summary>
		/// Thread ids from McBoardThreadInsertQuestion, in writing order; the recent lists are
		/// expected newest first, so page 1 of size 2 is _third, _second.
		/// </summary>
		private readonly int _first, _second, _third;

		public BoardTests()
		{
			TestData.AddFileGroups();
			_domain = TestData.CreateDomain();
			_kim = TestData.CreateUser(_domain, "kim");
			_lee = TestData.CreateUser(_domain, "lee");
			using (SqlConnection conn = Open())
			{
				_general = Mcsp.McRsBoardInsert2(conn, null, _domain, "", "General", "", 1, (int)Board.BoardType.General, 0, 0);
				// Board type 2 is passed as a bare number and the first test expects it back as
				// (Board.BoardType)2 with folder name "Help". "questions" comes back only as the
				// Description of the subscribed-board entry; the shared entry's Description is
				// empty.
				_qna = Mcsp.McRsBoardInsert2(conn, null, _domain, "Help", "Q&A", "questions", 1, 2, 0, 0);
				_hidden = Mcsp.McRsBoardInsert2(conn, null, _domain, "", "Hidden", "", 1, (int)Board.BoardType.General, 0, 0);
				// kim gets Read on General and Q&A only; lee gets no board rights here, so in the
				// second test lee's boards come solely from the domain's access group.
				Mcsp.McResourceDomainUserInsert(conn, null, _kim, _general, (int)Board.RsAccessFlag.Read);
				Mcsp.McResourceDomainUserInsert(conn, null, _kim, _qna, (int)Board.RsAccessFlag.Read);
				// This subscription is what puts Q&A, and only Q&A, into SubscribedBoards.
				Mcsp.McBoardSubscribeInsert(conn, null, _qna, _kim, 0);
				_first = Article(conn, _general, "first");
				_second = Article(conn, _general, "second");
				_third = Article(conn, _qna, "third");
				// Written but never visible to kim: the totals of 3 and 6 in the tests count only
				// articles on boards kim holds a right on.
				Article(conn, _hidden, "not for kim");
				// Marks _second read for kim, so the unread list holds _third and _first (total
				// 2), Q&A's UnreadCount is 1, and _second reports Read true.
				Mcsp.McBoardReadInsert(conn, null, _kim, _second);
			}
		}

		/// <summary>
		/// Returns an open connection that the caller must dispose; every use here wraps it in a
		/// using block.
		/// </summary>
		private static SqlConnection Open()
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Writes a thread as author id "lee", name "Lee", with a new Guid on each call, and
		/// returns the thread's int id.
		/// </summary>
		private static int Article(SqlConnection conn, Guid boardId, string title, string body = "")
		{
			return Mcsp.McBoardThreadInsertQuestion(conn, null, boardId, "lee", "Lee", 0, title, body, Guid.NewGuid());
		}

		[Fact]
		public void UserBoardListsBoardsAndArticlesAcrossBoardsByPage()
		{
			// The second constructor argument is compared below: with or without it,
			// ShareGeneralBoards yields the same single board.
			UserBoard boards = new UserBoard(_kim, true);
			int total;

			// Shared boards come back as General then Q&A, without Hidden; ShareGeneralBoards
			// keeps only those of type General.
			Assert.Equal(new[] { _general, _qna }, boards.ShareBoards.Select(b => b.ID));
			Assert.Equal(new[] { _general }, boards.ShareGeneralBoards.Select(b => b.ID));
			Assert.Equal(new[] { _general }, new UserBoard(_kim).ShareGeneralBoards.Select(b => b.ID));
			Assert.Equal(new[] { _qna }, new UserBoard(_kim).SubscribedBoards.Select(b => b.ID));
			// Index 1 is Q&A only because of the order asserted just above.
			Board qna = boards.ShareBoards[1];
			// SpaceUsed is a long 0 with no attachment yet, ArticleCount is 1 for "third", and
			// UnreadCount is 1 since kim has not read it.
			Assert.Equal(new object[] { "Q&A", "", (Board.BoardType)2, 0L, 1, Board.RsAccessFlag.Read, Board.BoardFlag.None, "Help", 1, "questions" },
				new object[] { qna.Name, qna.Description, qna.Type, qna.SpaceUsed, qna.ArticleCount, qna.AccessFlag, qna.Flag, qna.FolderName, qna.UnreadCount,
					new UserBoard(_kim).SubscribedBoards[0].Description });

			// Arguments are a day window, page number and page size. total counts every match
			// across all pages, here 3 with Hidden's article left out, while page 1 holds only
			// two.
			Article[] page1 = boards.GetAllRecentArticles(7, 1, 2, out total);
			Assert.Equal(3, total);
			Assert.Equal(new[] { _third, _second }, page1.Select(a => a.ID));
			// Page 2 of size 2 holds the one remaining article.
			Assert.Equal(new[] { _first }, boards.GetAllRecentArticles(7, 2, 2, out total).Select(a => a.ID));
			Article second = page1[1];
			// BoardName is filled from the board row, and Read reflects the read mark written in
			// the constructor.
			Assert.Equal(new object[] { _general, "General", "Lee", "lee", "second", true }, new object[] { second.BoardID, second.BoardName, second.AuthorName, second.AuthorID, second.Subject, second.Read });

			// Page 1 of size 10; read articles drop out, leaving the two unread ones newest first.
			Article[] unread = boards.GetAllUnreadArticles(1, 10, out total);
			Assert.Equal(2, total);
			Assert.Equal(new[] { _third, _first }, unread.Select(a => a.ID));
			Assert.False(unread[1].Read);

			// Subject matching ignores case: "FIRST" finds "first".
			Assert.Equal(new[] { _first }, boards.GetAllSearchedArticles(1, 10, "FIRST", "", "", false, out total).Select(a => a.ID));
			// Empty criteria match every article kim can search; a page size of 1 returns one row
			// while total still reports 3.
			Assert.Single(boards.GetAllSearchedArticles(1, 1, "", "", "", false, out total));
			Assert.Equal(3, total);
		}

		[Fact]
		public void RightsRecentDaysUnreadCountsAndSpaceFollowTheData()
		{
			using (SqlConnection conn = Open())
			{
				// the higher of the user's own right and his group's counts
				const int readWrite = (int)(Board.RsAccessFlag.Read | Board.RsAccessFlag.Write);
				// Rights inserted for this group reach both kim and lee, as the two checks below
				// show.
				Guid group = new AuxLib.DomainUser(GlobalConfig.ConnString).GetDomainUsersAccessGroup(_domain);
				// Gives the group Read|Write on General directly by SQL.
				TestData.Scalar("INSERT INTO dbo.McResourceAccessGroup VALUES (@p0, @p1, @p2)", group, _general, readWrite);
				DataRow[] rights = Mcsp.McRsBoardSelectByUser(conn, _kim).Tables[0].Select();
				// Expected rows: General, now Read|Write, then Q&A with Read only.
				Assert.Equal(new[] { readWrite, (int)Board.RsAccessFlag.Read }, rights.Select(r => (int)r["accessFlag"]));
				// lee holds no right of his own, so General reaches him only through the group.
				Assert.Equal(new[] { _general }, Mcsp.McRsBoardSelectByUser(conn, _lee).Tables[0].Select().Select(r => (Guid)r["resourceId"]));

				// Per-board counts of threads new since 14 days ago; General's newthread is 1,
				// because kim has read _second of its two articles.
				DataTable unread = Mcsp.McRsBoardSelectByUserEx(conn, _kim, DateTime.Today.AddDays(-14)).Tables[0];
				// DataTable.Select filter: the Guid is formatted into a quoted literal to compare
				// with the b_id column.
				Assert.Equal(1, unread.Select(string.Format("b_id='{0}'", _general)).Single()["newthread"]);

				// 300 bytes attached to _first, the only attachment in the domain, which
				// GetSpaceInfo reports as used below.
				Mcsp.McBoardFileInsert(conn, null, _first, TestData.DataGroup, "a.pdf", 300);
			}
			// Ages _first by 10 days so that it falls outside the 7-day window used next.
			TestData.Scalar("UPDATE dbo.McBoardThread SET bt_write_date = bt_write_date - interval '10 days' WHERE bt_id = @p0", _first);
			int total;
			// Total drops to 2, counting only the articles inside the window.
			Assert.Equal(new[] { _third, _second }, new UserBoard(_kim).GetAllRecentArticles(7, 1, 10, out total).Select(a => a.ID));
			Assert.Equal(2, total);

			long allowed, used;
			// allowed is -1 while the domain has no board limit set, and used is the 300 bytes
			// attached above.
			UserBoard.GetSpaceInfo(_domain, out allowed, out used);
			Assert.Equal(new[] { -1L, 300L }, new[] { allowed, used });
			// Once dm_maxBoard is set, allowed reports its value.
			TestData.Scalar("UPDATE dbo.McDomain SET dm_maxBoard = 1000 WHERE dm_id = @p0", _domain);
			UserBoard.GetSpaceInfo(_domain, out allowed, out used);
			Assert.Equal(1000L, allowed);
		}

		[Fact]
		public void SearchMatchesTitleAuthorAndBodyWithoutCaseAndKeepsOutExcludedBoards()
		{
			int pct, body, excluded;
			using (SqlConnection conn = Open())
			{
				// Pairs with "1000 done" to show that % in a search term is matched literally, not
				// as a wildcard.
				pct = Article(conn, _general, "100% done");
				Article(conn, _general, "1000 done");
				// Only the HTML body holds "Quarterly numbers", so the text searches below must
				// look into bodies.
				body = Article(conn, _qna, "plain", "<p>Quarterly numbers</p>");
				// A type 1 board flagged ExcludeFromGlobalSearch; kim gets Read on it next, so
				// only the flag keeps its article out of results.
				Guid noSearch = Mcsp.McRsBoardInsert2(conn, null, _domain, "", "Private", "", 1, 1, (int)Board.BoardFlag.ExcludeFromGlobalSearch, 0);
				Mcsp.McResourceDomainUserInsert(conn, null, _kim, noSearch, (int)Board.RsAccessFlag.Read);
				excluded = Article(conn, noSearch, "100% secret");
			}
			UserBoard boards = new UserBoard(_kim);
			int total;
			// Runs one search on page 1 of size 10; total is overwritten by every call and is not
			// checked here.
			Func<string, string, string, bool, int[]> search = (subject, author, text, fulltext) =>
				boards.GetAllSearchedArticles(1, 10, subject, author, text, fulltext, out total).Select(a => a.ID).ToArray();

			Assert.Equal(new[] { pct }, search("100%", "", "", false));
			// The whole subject "100% DONE" matches "100% done" regardless of case.
			Assert.Equal(new[] { pct }, search("100% DONE", "", "", false));
			Assert.Equal(new[] { body }, search("", "", "quarterly", false));
			// The last argument switches to full-text matching, which also finds the body word in
			// another case.
			Assert.Equal(new[] { body }, search("", "", "NUMBERS", true));
			// Author matching looks at the writer, and every article here is lee's.
			Assert.Empty(search("", "kim", "", false));
			// 6 = General's first, second, "100% done" and "1000 done", plus Q&A's third and the
			// body article; Hidden's and Private's articles stay out.
			Assert.Equal(6, search("", "LEE", "", false).Length);
			Assert.DoesNotContain(excluded, search("", "", "", false));
			// Blank criteria, even whitespace-only text, build an empty query string.
			Assert.Equal("", Board.GetSearchQuery("", "", " ", false, _general));
			using (SqlConnection conn = Open())
			{
				// A query built with a board id limits the page query to that board: "first" lives
				// on General, so Q&A's count is 0 and General's is 1.
				Assert.Equal(0, (int)Mcsp.McBoardAllSearchThreadSelectPage(conn, _kim, 1, 10, Board.GetSearchQuery("first", "", "", false, _qna)).Tables[0].Rows[0][0]);
				Assert.Equal(1, (int)Mcsp.McBoardAllSearchThreadSelectPage(conn, _kim, 1, 10, Board.GetSearchQuery("first", "", "", false, _general)).Tables[0].Rows[0][0]);
			}
		}

		[Fact]
		public void CommentExLoadReadsTheCommentAndTheQuestionItAnswers()
		{
			int question, answer;
			using (SqlConnection conn = Open())
			{
				// A top-level question: parent id 0 and empty question-author fields.
				question = Mcsp.McBoardCommentExInsert(conn, null, _first, "kim", "Kim", "How?", 0, "", "");
				// The answer names the question's id as its parent and kim as the question author.
				answer = Mcsp.McBoardCommentExInsert(conn, null, _first, "lee", "Lee", "Like this", question, "kim", "Kim");
			}
			CommentEx comment = new CommentEx(answer);
			comment.Load();
			CommentEx top = new CommentEx(question);
			top.Load();
			// An id with no row: Load leaves the fields at their defaults instead of throwing, so
			// AuthorID is "".
			CommentEx missing = new CommentEx(-1);
			missing.Load();

			// TopQuestionID is the question's id, and TopLevel is false because the comment has a
			// parent.
			Assert.Equal(new object[] { "lee", "Lee", "Like this", question, "kim", "Kim", false }, new object[] { comment.AuthorID, comment.AuthorName, comment.Subject, comment.TopQuestionID, comment.QuestionAuthorID, comment.QuestionAuthorName, comment.TopLevel });
			Assert.NotEqual(DateTime.MinValue, comment.Date);
			Assert.True(top.TopLevel);
			Assert.Equal("", missing.AuthorID);
		}

		[Fact]
		public void AttachmentPathComesFromItsFileGroup()
		{
			Guid fileId;
			using (SqlConnection conn = Open())
				fileId = Mcsp.McBoardFileInsert(conn, null, _first, TestData.DataGroup, "plan.pdf", 1234);

			Attachment file = new Attachment(fileId);
			Attachment missing = new Attachment(Guid.NewGuid());

			// The path is the store root, "/data\\", the hash of the file id as four zero-padded
			// digits, "\\", then the id with ".dat". For example, a hash of 7 gives
			// "...\\0007\\<id>.dat".
			Assert.Equal(string.Format("{0}/data\\{1:d4}\\{2}.dat", TestData.Store, McspUtil.GetHashValueFromGuid(fileId), fileId), file.FilePath);
			Assert.Equal(new object[] { "plan.pdf", 1234L, Attachment.AttachType.Attachment }, new object[] { file.FileName, file.Size, file.Type });
			// An unknown file id yields an empty path rather than an exception.
			Assert.Equal("", missing.FilePath);
		}

		/// <summary>
		/// BoardNotice is internal to the SDK, so it is looked up by full name and built through
		/// its non-public constructor.
		/// </summary>
		private static object Notice()
		{
			Type type = typeof(UserBoard).Assembly.GetType("TORVINIA.MailCarrier.WebSDK.Board.BoardNotice");
			return Activator.CreateInstance(type, true);
		}

		/// <summary>
		/// Joins each message's sender address and subject as "from subject", separated by '|', for
		/// the user's root inbox folder "mcInbox".
		/// </summary>
		private static string Inbox(Guid userId)
		{
			using (SqlConnection conn = Open())
				return TestData.Scalar("SELECT string_agg(mm_fromAddr || ' ' || mm_subject, '|') FROM dbo.McMailboxMsg WHERE md_id = @p0",
					(Guid)Mcsp.McMailboxFolderSelectRoot(conn, userId, "mcInbox").Tables[0].Rows[0]["md_id"]) as string;
		}

		[Fact]
		public void ANoticeIsFiledUnreadIntoTheSubscribersInbox()
		{
			// SendMail4Comment's delivery, below its subscriber query (the next test goes through the query).
			object notice = Notice();
			// Arguments in order: recipient user id, sender address and name, recipient address
			// and name, subject, HTML body.
			notice.GetType().GetMethod("SendMessage", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(notice, new object[] { _kim, "lee@example.test", "Lee", "kim@example.test", "Kim", "[Board] first", "<p>Lee answered</p>" });

			Assert.Equal("lee@example.test [Board] first", Inbox(_kim));
			// The delivered message is also listed for kim in WpuMailNotifyList and is still
			// flagged not read.
			Assert.Equal((int)Mcsp.MsgNewFlag.NotRead, TestData.Scalar("SELECT m.mm_new FROM dbo.McMailboxMsg m JOIN dbo.WpuMailNotifyList w ON w.mm_id = m.mm_id WHERE w.du_id = @p0", _kim));
		}

		[Fact]
		public void CommentNoticesReachTheArticleWriterAndTheQuestionAuthor()
		{
			string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
			// The inbox checks below expect the subject to be this template's title followed by
			// the article subject, "[Board] first".
			File.WriteAllText(template, "<html><head><title>[Board]</title></head><body><%comment_writer%> on <%title%> in <%boardname%></body></html>");
			using (SqlConnection conn = Open())
			{
				Mcsp.McDomainUserUpdateFlag(conn, null, _lee, (int)Mcsp.UserEtcFlag.BoardCommentMail, true);
				Mcsp.McDomainUserUpdateFlag(conn, null, _kim, (int)Mcsp.UserEtcFlag.BoardCommentMail, true);
			}
			// Built in memory, not loaded, with only the board, author and subject filled in.
			Article article = new Article(_first) { BoardID = _general, AuthorID = "lee", AuthorName = "Lee", Subject = "first" };
			// Outside ASP.NET, Mono's HttpUtility finds its encoder through the web configuration,
			// which leaves this process's appSettings (ConnString) empty; the plain encoder avoids that.
			System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
			object notice = Notice();
			MethodInfo send = notice.GetType().GetMethod("SendMail4Comment"), sendEx = notice.GetType().GetMethod("SendMail4CommentEx");

			// kim comments on lee's article, so lee is expected to receive this notice.
			send.Invoke(notice, new object[] { article, new Comment { AuthorID = "kim", AuthorName = "Kim", Subject = "Nice" }, template, "", "" });
			// lee answers a question by kim, so kim is expected to receive this one.
			sendEx.Invoke(notice, new object[] { article, new CommentEx { AuthorID = "lee", AuthorName = "Lee", Subject = "See above", QuestionAuthorID = "kim" }, template, "", "" });

			// The sender is the commenter's id, "@", and the domain name.
			Assert.Equal("kim@" + TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", _domain) + " [Board] first", Inbox(_lee));
			Assert.StartsWith("lee@", Inbox(_kim));
		}
	}
}
