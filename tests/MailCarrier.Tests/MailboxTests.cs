/*
 * Tests the WebSDK.Mail mailbox and folder classes on a fresh user and the mailboxes CreateUser
 * makes for it. Messages are seeded through AuxLib.MailboxMsg with chosen received times, and
 * results are checked against the tables directly. The constructor runs for every test, so each
 * test has its own domain, user and INBOX root folder. Store gives each message a distinct subject
 * and time, so sorting, paging and search results have a fixed order. The sent-mail rules are
 * reached by reflection on the FilterMailRule type.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;
using SortColumn = TORVINIA.MailCarrier.WebSDK.Mail.MailboxFolder.SortColumn;
using SortOrder = TORVINIA.MailCarrier.WebSDK.Mail.MailboxFolder.SortOrder;
using Field = TORVINIA.MailCarrier.WebSDK.Mail.MailboxFolder.QuickSearchField;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Mailboxes, their folders and message lists, searches, sent-mail rules and import
	/// registration (WebSDK.Mail), on a new user "mia" with the mailboxes CreateUser makes.</summary>
	public class MailboxTests
	{
		/// <summary>
		/// _mia is the user id and _inbox the id of the root folder of its INBOX mailbox.
		/// </summary>
		private readonly Guid _mia, _inbox;

		public MailboxTests()
		{
			TestData.AddFileGroups();
			_mia = TestData.CreateUser(TestData.CreateDomain(), "mia");
			_inbox = MailboxFolder.GetRootFolderID(_mia, Mailbox.INBOX);
		}

		private static string MakeEml(string subject, string fromName = "Park", string fromAddr = "park@example.test", string to = "kim@example.test")
		{
			AuxMailMaker maker = new AuxMailMaker(false);
			maker.To.Add(new AuxRcpt(to, ""));
			maker.FromAddress = fromAddr;
			maker.FromName = fromName;
			maker.Charset = "utf-8";
			maker.Subject = subject;
			maker.BodyFormat = AuxMailMaker.BodyFormatType.Html;
			maker.Encoding = AuxMailMaker.EncodingType.Base64;
			// Every message has the same HTML body, so body searches for "there" match all of
			// them.
			maker.Body = "<p>Hello <b>there</b></p>";
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
			int size = 0;
			Assert.True(maker.CreateSaveMsg(path, ref size));
			return path;
		}

		/// <summary>Stores a message received minutesAgo into the folder.</summary>
		private static Guid Store(Guid folderId, string subject, int minutesAgo, bool read = false, string fromName = "Park", string fromAddr = "park@example.test")
		{
			Guid id = Guid.NewGuid();
			AuxLib.MailboxMsg store = new AuxLib.MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);
			// The received time is UtcNow minus minutesAgo, so a larger value sorts older: m1 at 9
			// minutes is older than m5 at 5.
			Assert.True(store.SaveIntoFolder(MakeEml(subject, fromName, fromAddr), id, folderId, read ? Mcsp.MsgNewFlag.Read : Mcsp.MsgNewFlag.NotRead,
				Mcsp.MsgActionFlag.NoAction, "", DateTime.UtcNow.AddMinutes(-minutesAgo)), store.ErrorMessage);
			return id;
		}

		private static object FolderOf(Guid msgId)
		{
			// Null once the message row is gone, which lets tests tell a deletion apart from a
			// move.
			return TestData.Scalar("SELECT md_id FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId);
		}

		[Fact]
		public void MailboxLoadsGrantsOrdersAndRemovesOnlyUserMailboxes()
		{
			Guid inboxId = new MailboxFolder(_inbox).MailboxID, projectsId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// A second mailbox for the same user, with display order 6 and All access granted
				// on it.
				projectsId = Mcsp.McRsMailboxInsert(conn, null, _mia, "Projects", "", (int)Mcsp.ResourceType.User, 6);
				Mcsp.McResourceDomainUserInsert(conn, null, _mia, projectsId, (int)Mailbox.RsAccessFlag.All);
			}
			Guid projectsRoot = (Guid)TestData.Scalar("SELECT md_id FROM dbo.McMailboxFolder WHERE mb_id = @p0", projectsId);
			// The message lies in a subfolder, yet the mailbox's SpaceUsed equals its file length.
			Guid msg = Store(new MailboxFolder(projectsRoot).CreateSubFolder("2027"), "plans", 1);
			Mailbox inbox = new Mailbox(inboxId), projects = new Mailbox(projectsId);

			Assert.Equal(new object[] { Mailbox.INBOX, _mia, true, false, new FileInfo(GlobalConfig.FileGroup.GetMsgFilePath(TestData.MsgGroup, msg)).Length },
				new object[] { inbox.Name, inbox.OwnerID, inbox.Reserved, projects.Reserved, projects.SpaceUsed });
			Assert.Equal(Mailbox.RsAccessFlag.All, Mailbox.GetAccessFlag(_mia, inboxId));
			// An unrelated user from another domain gets None on mia's INBOX.
			Assert.Equal(Mailbox.RsAccessFlag.None, Mailbox.GetAccessFlag(TestData.CreateUser(TestData.CreateDomain(), "max"), inboxId));

			// 200 and 50 leave the stored orders at 1 and 6, while 150 is written.
			inbox.SetDisplayOrder(200);
			projects.SetDisplayOrder(50);
			Assert.Equal(new object[] { 1, 6 }, new[] { inboxId, projectsId }.Select(id => TestData.Scalar("SELECT mb_order FROM dbo.McRsMailbox WHERE mb_id = @p0", id)));
			projects.SetDisplayOrder(150);
			Assert.Equal(150, TestData.Scalar("SELECT mb_order FROM dbo.McRsMailbox WHERE mb_id = @p0", projectsId));

			// A reserved mailbox throws, while removing a user mailbox deletes its mailbox row,
			// its folders, its access grants and the messages in its subfolders.
			Assert.Throws<ReservedNameException>(() => inbox.Remove());
			projects.Remove();
			Assert.Equal(new object[] { 0, 0, 0 }, new[] { "McRsMailbox WHERE mb_id", "McMailboxFolder WHERE mb_id", "McResourceDomainUser WHERE resourceId" }
				.Select(q => TestData.Scalar("SELECT COUNT(*) FROM dbo." + q + " = @p0", projectsId)));
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxFolder WHERE mb_id = @p0", inboxId));
			Assert.Null(FolderOf(msg));
		}

		[Fact]
		public void UserMailboxListsOwnAndSharedMailboxesWithTheirFolderTrees()
		{
			Guid max = TestData.CreateUser(TestData.CreateDomain(), "max"), shared = new MailboxFolder(MailboxFolder.GetRootFolderID(max, Mailbox.INBOX)).MailboxID;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// The other user's INBOX is granted to mia with Read access, so it lists as a
				// shared mailbox.
				Mcsp.McResourceDomainUserInsert(conn, null, _mia, shared, (int)Mailbox.RsAccessFlag.Read);
			}
			Guid work = new MailboxFolder(_inbox).CreateSubFolder("Work"), old = new MailboxFolder(work).CreateSubFolder("Old");
			UserMailbox mine = new UserMailbox(_mia);

			// The five mailboxes from CreateUser are compared as sorted names, so their order does
			// not matter.
			Assert.Equal(new[] { Mailbox.INBOX, Mailbox.SENTBOX, Mailbox.TEMPBOX, Mailbox.SPAMBOX, Mailbox.TRASHBOX }.OrderBy(x => x), mine.MyMailboxes.Select(x => x.Name).OrderBy(x => x));
			Assert.Equal(new object[] { shared, max }, new object[] { mine.ShareMailboxes.Single().ID, mine.ShareMailboxes[0].OwnerID });
			// FindFolder searches the shared trees too and returns the same object that is in the
			// tree.
			Assert.Same(mine.ShareMailboxes[0].RootFolder, mine.FindFolder(MailboxFolder.GetRootFolderID(max, Mailbox.INBOX)));
			Mailbox inbox = mine.MyMailboxes.Single(x => x.Name == Mailbox.INBOX);
			Assert.Equal(new object[] { _inbox, "Work", work }, new object[] { inbox.RootFolder.ID, inbox.RootFolder.SubFolders.Single().Name, mine.FindFolder(old).ParentID });
			Assert.Same(inbox.RootFolder.SubFolders[0].SubFolders[0], mine.FindFolder(old));

			MailboxFolder spam = mine.MyMailboxes.Single(x => x.Name == Mailbox.SPAMBOX).RootFolder;
			// The reserved spam root can be neither renamed nor removed, and its stored name is
			// unchanged afterwards.
			Assert.Throws<ReservedNameException>(() => spam.Rename("Junk"));
			Assert.Throws<ReservedNameException>(() => spam.Remove());
			Assert.Equal(Mailbox.SPAMBOX, new MailboxFolder(spam.ID).Name);
		}

		[Fact]
		public void FoldersAreCreatedRenamedFlaggedEmptiedAndRemoved()
		{
			Guid work = new MailboxFolder(_inbox).CreateSubFolder("Work");
			Guid old = new MailboxFolder(work).CreateSubFolder("Old");
			new MailboxFolder(work).Rename("Job");
			Guid a = Store(work, "a", 0), b = Store(work, "b", 2, read: true), c = Store(old, "c", 1);
			MailboxFolder job = new MailboxFolder(work);

			// b is read and c lies in the subfolder, so Job counts 2 messages and 1 new.
			Assert.Equal(new object[] { "Job", work, 2, 1 }, new object[] { job.Name, new MailboxFolder(old).ParentID, job.MessageCount, job.NewMessageCount });
			Store(work, "yesterday", 24 * 60);
			// An unread message a day old is left out, so GetNewMessages selects by received time
			// as well as by the unread state.
			Assert.Equal(new[] { a }, job.GetNewMessages().Select(m => m.ID));

			job.SetViewType(true);
			job.SetWebPush(true);
			job.SetViewType(false);
			job.SetDisplayOrder(3);
			// Turning the view type on and off with WebPush set in between leaves only
			// WebPushSubscribed, and a folder never given an order reads -1.
			Assert.Equal(MailboxFolder.FolderFlag.WebPushSubscribed, new MailboxFolder(work).Flag);
			Assert.Equal(new[] { -1, 3 }, new[] { old, work }.Select(id => new MailboxFolder(id).DisplayOrder));

			Guid trash = MailboxFolder.GetRootFolderID(_mia, Mailbox.TRASHBOX);
			job.MoveAllMessagesToTrash(_mia);
			new MailboxFolder(old).RemoveAllMessages();
			// a, b and the day-old message go to trash, which gives trash 3, while
			// RemoveAllMessages deletes c outright.
			Assert.Equal(new object[] { trash, trash, null }, new[] { a, b, c }.Select(FolderOf));
			Assert.Equal(new[] { 3, 0 }, new[] { trash, work }.Select(id => new MailboxFolder(id).MessageCount));

			Guid d = Store(old, "d", 1);
			// RemoveEx sends d, which lies in the subfolder Old, to trash, while plain Remove
			// below deletes e.
			new MailboxFolder(work).RemoveEx(_mia);
			Assert.Equal(trash, FolderOf(d));
			Guid tmp = new MailboxFolder(_inbox).CreateSubFolder("Tmp"), e = Store(tmp, "e", 1);
			new MailboxFolder(tmp).Remove();
			Assert.Null(FolderOf(e));
			// Old is gone along with its parent.
			Assert.Equal(0, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxFolder WHERE md_id IN (@p0, @p1, @p2)", work, old, tmp));
		}

		[Fact]
		public void FolderNamesWithPathCharactersOrReservedNamesAreRefused()
		{
			MailboxFolder inbox = new MailboxFolder(_inbox);
			Guid work = inbox.CreateSubFolder("Work (2027)");

			// Each of the characters / \ * : ? " < > | and each reserved name, in any letter case,
			// is refused on both create and rename.
			foreach (string name in new[] { "a/b", "a\\b", "a*", "Q3: plans", "what?", "\"a\"", "<a>", "a|b", "MCINBOX", "mcSent", "McTemp", "mcspam", "mcTrash", "mcSearch" })
			{
				Assert.Throws<InvalidNameException>(() => inbox.CreateSubFolder(name));
				Assert.Throws<InvalidNameException>(() => new MailboxFolder(work).Rename(name));
			}
			// A reserved name followed by more text is allowed, and so are the parentheses in
			// "Work (2027)".
			new MailboxFolder(work).Rename("mcInbox old");

			// Only the root and Work exist, so no refused name left a row.
			Assert.Equal(2, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxFolder WHERE mb_id = @p0", inbox.MailboxID));
			Assert.Equal("mcInbox old", new MailboxFolder(work).Name);
		}

		[Fact]
		public void PagesCountAllMessagesAndPrevNextFollowsTheStoredList()
		{
			Guid folderId = new MailboxFolder(_inbox).CreateSubFolder("Paging"), subId = new MailboxFolder(folderId).CreateSubFolder("Sub");
			// m1..m5 are 9..5 minutes old, so newest first is m5,m4,m3,m2,m1; with page size 2,
			// page 1 is m5,m4, page 3 is m1 alone, and page 4 is empty but still reports 5.
			Guid[] m = Enumerable.Range(1, 5).Select(i => Store(folderId, "m" + i, 10 - i)).ToArray();
			Guid s = Store(subId, "s", 0);
			MailboxFolder folder = new MailboxFolder(folderId);
			int total;

			Assert.Equal(new[] { m[4], m[3] }, folder.GetMessages(1, 2, SortColumn.RecvTime, SortOrder.Descending, out total).Select(x => x.ID));
			Assert.Equal(5, total);
			Assert.Equal(new[] { m[0] }, folder.GetMessages(3, 2, SortColumn.RecvTime, SortOrder.Descending, out total).Select(x => x.ID));
			Assert.Empty(folder.GetMessages(4, 2, SortColumn.RecvTime, SortOrder.Descending, out total));
			Assert.Equal(5, total);
			// Ascending subject gives m1..m5 in order.
			Assert.Equal(m, folder.GetMessages(1, 9, SortColumn.Subject, SortOrder.Ascending, out total).Select(x => x.ID));

			// Page 2 is m3,m2; prev and next are then taken over the whole descending order, prev
			// being the newer neighbour, so m5 has Guid.Empty as prev.
			Assert.Equal(new[] { m[2], m[1] }, folder.GetMessagesEx(2, 2, SortColumn.RecvTime, SortOrder.Descending, true, out total).Select(x => x.ID));
			Guid prev, next;
			folder.GetPrevNextMessageID(m[2], out prev, out next);
			Assert.Equal(new[] { m[3], m[1] }, new[] { prev, next });
			folder.GetPrevNextMessageID(m[4], out prev, out next);
			Assert.Equal(new[] { Guid.Empty, m[3] }, new[] { prev, next });

			// With subfolders the total is 6, and each message reports its folder's name; s, at 0
			// minutes, comes first.
			Message[] withSub = folder.GetMessagesExWithSubFolder(1, 2, SortColumn.RecvTime, SortOrder.Descending, false, out total);
			Assert.Equal(6, total);
			Assert.Equal(new object[] { s, "Sub", m[4], "Paging" }, withSub.SelectMany(x => new object[] { x.ID, x.FolderName }));
		}

		[Fact]
		public void SearchFindsWordsInSubjectOrSenderOfTheFolderOrItsSubfolders()
		{
			Guid folderId = new MailboxFolder(_inbox).CreateSubFolder("Search"), subId = new MailboxFolder(folderId).CreateSubFolder("Sub");
			Guid plan = Store(folderId, "Budget plan", 4), office = Store(folderId, "Holiday", 3, fromName: "Budget Office", fromAddr: "office@example.test");
			Guid review = Store(subId, "budget review", 2);
			Store(folderId, "Lunch", 1, fromName: "Kim", fromAddr: "kim@example.test");
			MailboxFolder folder = new MailboxFolder(folderId);
			int total;
			Func<Message[], Guid[]> ids = list => list.Select(x => x.ID).ToArray();

			// Field picks the columns: Subject finds only plan, Sender finds the from-name "Budget
			// Office", and both together give office then plan, newest first; case is ignored.
			Assert.Equal(new[] { plan }, ids(folder.SearchEx(1, 9, SortColumn.RecvTime, SortOrder.Descending, Field.Subject, "budget", false, false, out total)));
			Assert.Equal(new[] { office }, ids(folder.SearchEx(1, 9, SortColumn.RecvTime, SortOrder.Descending, Field.Sender, "budget", false, false, out total)));
			Assert.Equal(new[] { office, plan }, ids(folder.SearchEx(1, 9, SortColumn.RecvTime, SortOrder.Descending, Field.Subject | Field.Sender, "BUDGET", false, false, out total)));
			// With Field.All, budget and park, split by two spaces, must both match, so only plan
			// (subject Budget, sender Park) qualifies.
			Assert.Equal(new[] { plan }, ids(folder.SearchEx(1, 9, SortColumn.RecvTime, SortOrder.Descending, Field.All, "budget  park", false, false, out total)));
			Assert.Equal(1, total);
#pragma warning disable 618
			// The obsolete Search matches subject or sender here, and an empty keyword returns
			// this folder's three messages but not the subfolder's.
			Assert.Equal(new[] { office, plan }, ids(folder.Search(1, 9, SortColumn.RecvTime, SortOrder.Descending, "Budget", false, out total)));
			// no keyword: no condition
			Assert.Equal(3, folder.Search(1, 9, SortColumn.RecvTime, SortOrder.Descending, "", false, out total).Length);
			Assert.Equal(3, total);
#pragma warning restore 618
			// Page size 1 with subfolders: the total counts plan and review, and the newer one,
			// review, is returned with its folder name.
			Message[] withSub = folder.SearchExWithSubFolder(1, 1, SortColumn.RecvTime, SortOrder.Descending, Field.Subject, "budget", false, false, out total);
			Assert.Equal(new object[] { 2, review, "Sub" }, new object[] { total, withSub.Single().ID, withSub[0].FolderName });
		}

		[Fact]
		public void SearchKeywordsMatchLiterallyAndWithoutCase()
		{
			Guid folderId = new MailboxFolder(_inbox).CreateSubFolder("Escapes");
			// Each pair differs only where %, _, [, a quote or a backslash would act specially in
			// LIKE, and each keyword must find just its own subject.
			string[] subjects = { "100% sure", "1000 sure", "a_b", "axb", "[draft] v2", "d draft", "it's", "its", "C:\\temp", "C:temp" };
			foreach (string subject in subjects)
				Store(folderId, subject, 1);
			MailboxFolder folder = new MailboxFolder(folderId);
			int total;
			Func<string, Field, bool, string[]> search = (kw, field, fulltext) =>
				folder.SearchEx(1, 20, SortColumn.Subject, SortOrder.Ascending, field, kw, fulltext, false, out total).Select(x => x.Subject).OrderBy(x => x, StringComparer.Ordinal).ToArray();

			foreach (string kw in new[] { "100%", "a_b", "[draft]", "it's", "C:\\temp" })
				Assert.Equal(new[] { subjects.Single(x => x.StartsWith(kw)) }, search(kw, Field.Subject, false));
			// Matching is a case-insensitive substring, so SURE finds both sure subjects.
			Assert.Equal(new[] { "100% sure", "1000 sure" }, search("SURE", Field.Subject, false));
			// full text: CONTAINS on the body text beside LIKE on the other fields
			Assert.Equal(new[] { "it's" }, search("it's", Field.All, true));
			// Every stored body contains "there" and none contains "where".
			Assert.Equal(subjects.Length, search("THERE", Field.Body, true).Length);
			Assert.Empty(search("where", Field.Body, true));
		}

		[Fact]
		public void SentMailRulesPickTheFolderOfAStoredMessage()
		{
			Guid sent = MailboxFolder.GetRootFolderID(_mia, Mailbox.SENTBOX);
			Guid reports = new MailboxFolder(sent).CreateSubFolder("Reports"), other = new MailboxFolder(sent).CreateSubFolder("Other");
			Guid gone = new MailboxFolder(sent).CreateSubFolder("Gone");
			new MailboxFolder(gone).Remove();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// This rule, with 0 where the others have 1, would match "Monthly report", yet the
				// result below is the reports folder; the reports rule matches REPORT ignoring
				// case.
				Mcsp.McUserFilter2Insert(conn, null, _mia, "off", 0, (int)MailRule.CompareFieldType.Subject, "report", (int)MailRule.OperatorType.Contain, (int)MailRule.ActionType.Move, other.ToString(), 1);
				Mcsp.McUserFilter2Insert(conn, null, _mia, "reports", 1, (int)MailRule.CompareFieldType.Subject, "REPORT", (int)MailRule.OperatorType.Contain, (int)MailRule.ActionType.Move, reports.ToString(), 2);
				Mcsp.McUserFilter2Insert(conn, null, _mia, "lee", 1, (int)MailRule.CompareFieldType.To, "lee@", (int)MailRule.OperatorType.StartWith, (int)MailRule.ActionType.Move, gone.ToString(), 3);
			}
			// The type is built by reflection with non-public constructors allowed, and
			// Run(userId, emlPath) returns the target folder id.
			object rules = Activator.CreateInstance(typeof(Mailbox).Assembly.GetType("TORVINIA.MailCarrier.WebSDK.Mail.FilterMailRule"), true);
			Func<string, object> run = eml => rules.GetType().GetMethod("Run").Invoke(rules, new object[] { _mia, eml });

			Assert.Equal(reports, run(MakeEml("Monthly report")));
			// The lee rule points at the removed Gone folder, so the result falls back to the sent
			// root, just as when no rule matches.
			Assert.Equal(sent, run(MakeEml("Lunch", to: "lee@example.test")));
			Assert.Equal(sent, run(MakeEml("Lunch")));
		}

		[Fact]
		public void RegisterImportStoresTheFileInTheImportFolderAndRegistersIt()
		{
			Guid folderId = new MailboxFolder(_inbox).CreateSubFolder("Imported");
			// The 60-character local part makes the address 73 characters long, and fl_creator
			// keeps only the first 64.
			string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mbox"), addr = new string('m', 60) + "@example.test";
			File.WriteAllText(src, "From mia\nhello\n");

			new MailboxFolder(folderId).RegisterImport(addr, src);

			Guid fileId = (Guid)TestData.Scalar("SELECT fl_id FROM dbo.McMailboxImport WHERE md_id = @p0 AND md_name = 'Imported' AND mi_mailAddr = @p1 AND mi_flag = 0", folderId, addr);
			// The file lands under a fixed filebox folder id and keeps the source's name and size,
			// and the data file read below holds the exact source contents.
			Assert.Equal(new object[] { new Guid("d1195527-8790-43c5-926d-3718548502bb"), Path.GetFileName(src), new FileInfo(src).Length, addr.Substring(0, 64) },
				new[] { "fd_id", "fl_name", "fl_size", "fl_creator" }.Select(c => TestData.Scalar("SELECT " + c + " FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId)));
			Guid fg = (Guid)TestData.Scalar("SELECT fg_id FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId);
			Assert.Equal("From mia\nhello\n", File.ReadAllText(GlobalConfig.FileGroup.GetDataFilePath(fg, fileId)));
		}
	}
}
