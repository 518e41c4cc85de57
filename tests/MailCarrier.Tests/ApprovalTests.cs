/*
 * Drives the approval workflow end to end against the database and the message files. xUnit makes
 * a new instance per test, so the constructor gives every test its own domain, three users and a
 * three-step line. Tests submit through Submit and decide through Decide. They then read results
 * back from storage with Load, State, Listed and Notices rather than from the objects they hold.
 * Notices finds the user's inbox through the stored procedure wrappers and reads each stored .eml
 * whole, so assertions on notices check the mail text as written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.Util;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Approval;
using Xunit;
using Box = TORVINIA.MailCarrier.WebSDK.Approval.ApprovalDocuments.EnumDocumentType;
using Doc = TORVINIA.MailCarrier.WebSDK.Approval.ApprovalDocument.ApdStatus;
using Status = TORVINIA.MailCarrier.WebSDK.Approval.ApprovalPerson.AppStatus;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// The approval workflow. A domain with a writer and two approvers: a document goes from the
	/// writer (step 0) to First (step 1) and then to Second (step 2). Notices go into inboxes with
	/// the template the caller names: its title heads the subject, the body shows the placeholders.
	/// </summary>
	[Collection("System.Web")]
	public class ApprovalTests
	{
		/// <summary>
		/// Set by the constructor for each test, so no test sees another test's documents or
		/// notices.
		/// </summary>
		private readonly Guid _domain, _writer, _first, _second;
		/// <summary>
		/// Two template files with different titles let a test tell a request notice ([Approval])
		/// from a completion notice ([Done]) by its subject prefix.
		/// </summary>
		private readonly string _line, _newTemplate = Template("[Approval]"), _doneTemplate = Template("[Done]");

		static ApprovalTests()
		{
			// HttpUtility gets an encoder (as in PermitSendTests), so it leaves the configuration alone,
			// and the first Page is made with the appSettings kept (see TestData.KeepingAppSettings).
			HttpEncoder.Current = new HttpEncoder();
			TestData.KeepingAppSettings(() => new Page());
		}

		public ApprovalTests()
		{
			TestData.AddFileGroups();
			_domain = TestData.CreateDomain();
			_writer = TestData.CreateUser(_domain, "apvwriter");
			_first = TestData.CreateUser(_domain, "apvfirst");
			_second = TestData.CreateUser(_domain, "apvsecond");
			// The writer's entry passes rights 1 and the others take the default 2, which the
			// People strings show as Draft and Decision; the writer lands on step 0, First on 1
			// and Second on 2.
			_line = Line(P(_writer, "Writer", 1), P(_first, "First"), P(_second, "Second"));
		}

		private static string Template(string title)
		{
			// The placeholders are separated by '|', so an assertion such as 'Writer|Budget|...|'
			// matches the filled-in name, subject, type and reject fields in that order.
			return TempFile("<html><head><title>" + title + "</title></head><body><%name%>|<%subject%>|<%type%>|<%reject%>|<%comment_table%></body></html>");
		}

		private static string TempFile(string text)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			File.WriteAllText(path, text);
			return path;
		}

		private static string P(Guid user, string name, int type = 2)
		{
			// Department is always Sales, which comes back as a field of every People string built
			// from this line.
			return ApvLineTests.Person(name, "Sales", user, (ApprovalPerson.AppRights)type);
		}

		private static string Line(params string[] steps)
		{
			return ApvLineTests.Line(steps);
		}

		private ApprovalDocuments Documents(string account = "apvwriter")
		{
			return new ApprovalDocuments(_domain, account);
		}

		/// <summary>A document the writer submits (or saves for later) through AddDocument.</summary>
		private ApprovalDocument Submit(string subject, string line = null, bool temp = false, Page page = null, DateTime? created = null, Action<ApprovalDocument> setup = null)
		{
			// Content and KeepDays are fixed, so documents differ only by subject, line, creation
			// date and setup; the creation date lets the paging test order documents.
			ApprovalDocument doc = new ApprovalDocument { Subject = subject, Content = "<p>" + subject + "</p>", CreateDate = created ?? DateTime.UtcNow, KeepDays = 365, PersonXml = line ?? _line };
			// The Code setter turns a prefix into a year, the prefix and a counter, as the Code
			// test shows with HR giving year-HR-0001.
			doc.Code = "AP";
			// Setup runs after the defaults, so it can replace Content or add referees,
			// attachments and inline images before AddDocument stores them.
			setup?.Invoke(doc);
			// A fresh Page is used unless the test passes one, so that it can check which client
			// script blocks AddDocument registered on it.
			page = page ?? new Page();
			// The writer's ApprovalDocuments stores the document; with temp set it is only saved,
			// so it shows in TEMP and First is not asked.
			Documents().AddDocument(doc, temp, "", _newTemplate, page.ClientScript, page);
			return doc;
		}

		private static ApprovalDocument Load(Guid id)
		{
			ApprovalDocument doc = new ApprovalDocument(id);
			doc.Load();
			return doc;
		}

		private static ApprovalPerson Person(ApprovalDocument doc, string account)
		{
			// Single throws if the account is missing or appears twice, so each lookup also
			// asserts that the account is on the line exactly once.
			return doc.GetApprovalPersons().Single(p => p.UserId == account);
		}

		private void Decide(ApprovalDocument doc, string account, Status status, string comment)
		{
			// Every decision passes both the request and the completion template with a final 1,
			// because a decision may lead to either kind of notice.
			Person(doc, account).SetStatusUpdate(status, comment, DateTime.UtcNow, _newTemplate, _doneTemplate, 1);
		}

		private static object[] State(ApprovalDocument doc)
		{
			// Reloads from storage, so the pair shows what was saved rather than the in-memory
			// document.
			ApprovalDocument stored = Load(doc.ID);
			// For example, after First approves this is Wait with step 1, and after Second
			// approves it is Apply with step 2.
			return new object[] { stored.Status, stored.CompleteStep };
		}

		private Guid[] Listed(string account, Box box, Guid? folder = null)
		{
			int total;
			// The folder overload runs only when a folder is given, so passing Guid.Empty asks for
			// the documents at the top level of the box.
			ApprovalDocPerson[] rows = folder == null ? Documents(account).GetApprovalDocuments(box, 1, 10, out total)
				: Documents(account).GetApprovalDocuments(box, 1, 10, out total, folder.Value);
			return rows.Select(d => d.DocumentID).ToArray();
		}

		/// <summary>The messages in the user's inbox, each as "subject: the .eml".</summary>
		private static string[] Notices(Guid user)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				// Takes the user's root inbox id (md_id) from the first row, and throws if the
				// user has no such folder.
				Guid inbox = (Guid)Mcsp.McMailboxFolderSelectRoot(conn, user, "mcInbox").Tables[0].Rows[0]["md_id"];
				// Each row's file group and message id locate the stored message file, which is
				// read whole so assertions can search the rendered template.
				return Mcsp.McMailboxMsgSelectByFolderId(conn, inbox).Tables[0].Rows.Cast<DataRow>()
					.Select(r => r["mm_subject"] + ": " + File.ReadAllText(GlobalConfig.FileGroup.GetMsgFilePath((Guid)r["fg_id"], (Guid)r["mm_id"]))).ToArray();
			}
		}

		private static string[] People(ApprovalDocument doc)
		{
			// Empty fields such as a missing reject comment are dropped, so an entry reads like
			// 'apvfirst First 1 Decision Wait Sales' with single spaces.
			return doc.GetApprovalPersons().Select(p => string.Join(" ", new object[] { p.UserId, p.Name, p.Step, p.Rights, p.Status, p.Department, p.Reject }.Where(x => x.ToString() != ""))).ToArray();
		}

		[Fact]
		public void BoxesListCountAndSearchEachUsersPlaceOnTheDocuments()
		{
			// Budget is sent and Memo only saved: the writer has Budget in DRAFT and Memo in TEMP,
			// First has only Budget to approve, and Second has nothing until First decides.
			ApprovalDocument budget = Submit("Budget"), memo = Submit("Memo", temp: true);
			int total;

			Assert.Equal(new[] { budget.ID }, Listed("apvwriter", Box.DRAFT));
			Assert.Equal(new[] { memo.ID }, Listed("apvwriter", Box.TEMP));
			Assert.Equal(new[] { budget.ID }, Listed("apvfirst", Box.APPROVAL));
			Assert.Empty(Listed("apvsecond", Box.APPROVAL));
			ApprovalDocuments first = Documents("apvfirst");
			Assert.Equal(new[] { budget.ID }, first.GetApprovalDocuments4ApprovalAndReferee(1, 10, out total).Select(d => d.DocumentID));
			// The condition is passed as SQL text ending in 'AND '; the upper-case pattern still
			// finds 'Budget'.
			Assert.Equal(new[] { budget.ID }, first.Search(Box.APPROVAL, 1, 10, "apd_subject LIKE '%BUDGET%' AND ", out total, Guid.Empty).Select(d => d.DocumentID));
			Assert.Empty(first.Search(Box.APPROVAL, 1, 10, "apd_subject LIKE '%memo%' AND ", out total, Guid.Empty));

			// Counts are loaded once by LoadApprovalPersonCount, so it is called again after the
			// read date changes and before the counts are read.
			first.LoadApprovalPersonCount();
			Assert.Equal(new[] { 1, 1, 0 }, new[] { first.GetApprovalPersonCount(Box.APPROVAL), first.GetApprovalPersonCount(Box.APPROVAL, Guid.Empty), first.GetApprovalPersonCount(Box.DRAFT, false) });
			Person(budget, "apvfirst").SetReadDate(DateTime.UtcNow);
			first.LoadApprovalPersonCount();
			// After First reads the document, the one-argument APPROVAL count drops to 0 while the
			// overload given false still gives 1.
			Assert.Equal(new[] { 0, 1 }, new[] { first.GetApprovalPersonCount(Box.APPROVAL), first.GetApprovalPersonCount(Box.APPROVAL, false) });
			ApprovalDocPerson row = first.GetApprovalDocuments(Box.APPROVAL, 1, 10, out total).Single();
			// The listing row carries the drafter's name, First's step and rights as an int, the
			// document status, the attachment count and the read date now set.
			Assert.Equal(new object[] { "Budget", budget.Code, "Writer", 1, (int)ApprovalPerson.AppRights.Decision, Doc.Wait, 0, true },
				new object[] { row.Subject, row.Code, row.Drafter, row.PersonStep, row.PersonRights, row.Status, row.AttachCount, row.ReadDate > DateTime.MinValue });
		}

		[Fact]
		public void PagesCountEveryMatchingRowAndHoldOnlyTheirPageNewestFirst()
		{
			// Three documents dated 1, 2 and 3 January 2024, so newest first means day 3, day 2,
			// day 1.
			Guid[] ids = Enumerable.Range(1, 3).Select(day => Submit("Report " + day, created: new DateTime(2024, 1, day)).ID).ToArray();
			ApprovalDocuments writer = Documents();
			int total;

			// Page 1 of size 2 holds days 3 and 2 and page 2 holds day 1, while total stays 3 on
			// each page; page 3 is empty.
			Assert.Equal(new[] { ids[2], ids[1] }, writer.GetApprovalDocuments(Box.DRAFT, 1, 2, out total).Select(d => d.DocumentID));
			Assert.Equal(3, total);
			Assert.Equal(new[] { ids[0] }, writer.GetApprovalDocuments(Box.DRAFT, 2, 2, out total).Select(d => d.DocumentID));
			Assert.Equal(3, total);
			Assert.Empty(writer.GetApprovalDocuments(Box.DRAFT, 3, 2, out total));
		}

		[Fact]
		public void AddDocumentStoresTheDocumentItsPeopleAndFilesAndTellsTheFirstStep()
		{
			// The reader becomes a referee through an organisation chart node, so their entry
			// takes its name and title from the chart and Sales from its part.
			Guid reader = TestData.CreateUser(_domain, "apvreader"), readerNode = Chart.Member(Chart.Part("Sales"), reader, "Reader", "Manager");
			Guid imageId = Guid.NewGuid();
			string attached = TempFile("plan"), image = TempFile("png");
			ApprovalDocument doc = Submit("Budget", setup: d =>
			{
				// The content refers to the inline image by the same id as the Attachment added
				// below.
				d.Content = "<p>Budget <img src='Image.aspx?id=" + imageId + "'/></p>";
				d.Referees = "<referees><referee id=\"" + readerNode + "\" label=\"Reader\"/></referees>";
				d.Attachments.Add(new Attachment("plan.txt", attached));
				d.Inlines.Add(new Attachment(imageId, "chart.png", image));
			});

			// The referee sits on step 1 beside First with Refer rights, and the order is writer,
			// First, referee, Second.
			Assert.Equal(new[] { "apvwriter Writer 0 Draft Apply Sales", "apvfirst First 1 Decision Wait Sales", "apvreader Manager Reader 1 Refer Wait Sales",
				"apvsecond Second 2 Decision Wait Sales" }, People(doc));
			ApprovalDocument stored = Load(doc.ID);
			Assert.Equal(new object[] { "Budget", Doc.Wait, "Writer", doc.Code }, new object[] { stored.Subject, stored.Status, stored.Drafter, stored.Code });
			Assert.Equal("plan.txt", stored.Attachments.Single().FileName);
			Assert.Equal("plan", File.ReadAllText(stored.Attachments[0].FilePath));
			// The attached temporary file is gone from its old path after AddDocument, while its
			// content is read back from the stored path.
			Assert.False(File.Exists(attached));
			Assert.Equal(imageId, stored.Inlines.Single().ID);
			Assert.Equal("png", File.ReadAllText(stored.Inlines[0].FilePath));

			// Submitting tells only the first step: First gets one notice, and Second and the
			// referee get none.
			string notice = Notices(_first).Single();
			Assert.StartsWith("[Approval] Budget: ", notice);
			Assert.Contains("Writer|Budget|3d2074a6-c591-40bd-b8d5-f92072936dac|", notice);
			Assert.Empty(Notices(_second));
			Assert.Empty(Notices(reader));
		}

		[Fact]
		public void ModifyDocumentResubmitsARejectedDocumentAndModifyDocument4SuspendResumesAHeldOne()
		{
			Guid id = Submit("Budget").ID;
			// After First rejects, a reloaded copy gets a new subject and line and ModifyDocument
			// resubmits it with a comment.
			Decide(Load(id), "apvfirst", Status.Reject, "too much");
			ApprovalDocument doc = Load(id);
			doc.Subject = "Budget v2";
			// The new line drops First, so Second moves up to step 1.
			doc.PersonXml = Line(P(_writer, "Writer", 1), P(_second, "Second"));
			Page page = new Page();
			Documents().ModifyDocument(doc, new List<Attachment>(), new List<Attachment>(), "cut by 10%", _newTemplate, page.ClientScript, page);

			// The writer's entry now carries the resubmission comment, Second waits on step 1 and
			// CompleteStep is back to 0.
			Assert.Equal(new[] { "apvwriter Writer 0 Draft Apply Sales cut by 10%", "apvsecond Second 1 Decision Wait Sales" }, People(doc));
			Assert.Equal(new object[] { Doc.Wait, 0 }, State(doc));
			Assert.StartsWith("[Approval] Budget v2: ", Notices(_second).Single());

			// A hold sets Suspended and keeps CompleteStep at 0; ModifyDocument4Suspend then
			// resumes the document and Second's entry keeps the hold comment.
			Decide(doc, "apvsecond", Status.Suspended, "after Q3");
			Assert.Equal(new object[] { Doc.Suspended, 0 }, State(doc));
			doc = Load(id);
			Documents().ModifyDocument4Suspend(doc, new List<Attachment>(), new List<Attachment>(), "Q3 is in", _newTemplate);

			Assert.Equal(new[] { "apvwriter Writer 0 Draft Apply Sales Q3 is in", "apvsecond Second 1 Decision Wait Sales after Q3" }, People(doc));
			Assert.Equal(new object[] { Doc.Wait, 0 }, State(doc));
			// The resubmission and the resumption each sent Second a new request notice under the
			// new subject.
			Assert.Equal(2, Notices(_second).Count(n => n.StartsWith("[Approval] Budget v2: ")));
		}

		[Fact]
		public void WithoutALicenceKeyTheSavedDocumentGetsTheAlertScript()
		{
			// One page per save path, so each page shows only the script blocks its own call
			// registered.
			Page temp = new Page(), sent = new Page(), modified = new Page();
			Submit("Memo", temp: true, page: temp);
			ApprovalDocument doc = Submit("Budget", page: sent);
			Documents().ModifyDocument(Load(doc.ID), new List<Attachment>(), new List<Attachment>(), "", _newTemplate, modified.ClientScript, modified);

			// A saved temp document registers no ScriptXYZ block, a sent one does, and
			// ModifyDocument registers Script1; the sent document is still stored as waiting.
			Assert.False(temp.ClientScript.IsClientScriptBlockRegistered(typeof(Page), "ScriptXYZ"));
			Assert.True(sent.ClientScript.IsClientScriptBlockRegistered(typeof(Page), "ScriptXYZ"));
			Assert.True(modified.ClientScript.IsClientScriptBlockRegistered(typeof(Page), "Script1"));
			Assert.Equal(new object[] { Doc.Wait, 0 }, State(doc));
		}

		[Fact]
		public void ApprovalDocumentLoadsUpdatesItsFilesAndPeopleAndIsCancelledResetAndRemoved()
		{
			ApprovalDocument coded = new ApprovalDocument();
			coded.Code = "HR";
			// Setting the prefix HR gives the current year, HR and the counter 0001, and setting
			// it again moves the counter to 0002.
			Assert.Matches(@"^" + DateTime.Now.Year + "-HR-0001$", coded.Code);
			coded.Code = "HR";
			Assert.EndsWith("-HR-0002", coded.Code);

			Guid imageId = Guid.NewGuid();
			// A temp document whose content refers to its one inline image.
			Guid id = Submit("Memo", temp: true, setup: d => { d.Content = "<p>Memo <img src='" + imageId + "'/></p>"; d.Inlines.Add(new Attachment(imageId, "a.png", TempFile("png"))); }).ID;
			ApprovalDocument memo = Load(id);
			Assert.Equal(new object[] { "Memo", Doc.Edit, 365, imageId }, new object[] { memo.Subject, memo.Status, memo.KeepDays, memo.Inlines.Single().ID });
			// The new content no longer refers to the image, so after Update the inline is gone,
			// one new attachment is stored and the search text is the content without tags.
			memo.Content = "<p>Memo, no image</p>";
			memo.Update(new List<Attachment> { new Attachment("notes.txt", TempFile("notes")) }, new List<Attachment>());
			memo = Load(id);
			Assert.Empty(memo.Inlines);
			Assert.Equal("Memo, no image", memo.SearchText.Trim());
			Attachment notes = new Attachment(memo.Attachments.Single().ID);
			// The size 5 is the byte length of the text 'notes' written to the attachment file.
			Assert.Equal(new object[] { "notes.txt", 5L, Attachment.AttachType.Attachment }, new object[] { notes.FileName, notes.Size, notes.Type });

			memo.AddApprovalPerson("apvfirst", "First", 1, 2, "Sales");
			ApprovalPerson first = Person(memo, "apvfirst");
			first.SetOpenDate(DateTime.UtcNow);
			// ResetApprovalPerson clears the open date stored by SetOpenDate back to
			// DateTime.MinValue.
			memo.ResetApprovalPerson(first.Id);
			Assert.Equal(DateTime.MinValue, Person(memo, "apvfirst").OpenDate);
			memo.RemoveApprovalPerson(first.Id);
			Assert.Equal(new[] { "apvwriter" }, memo.GetApprovalPersons().Select(p => p.UserId));

			memo.Cancel();
			// Cancel sets Cancel status and Reset(false) brings it back to Wait, both with
			// CompleteStep 0.
			Assert.Equal(new object[] { Doc.Cancel, 0 }, State(memo));
			memo.Reset(false);
			Assert.Equal(new object[] { Doc.Wait, 0 }, State(memo));
			// Plain Remove leaves this document loadable with its subject, while RemoveForce
			// deletes it and its attachment so both load as empty strings; a temp document is
			// deleted by plain Remove.
			memo.Remove();
			Assert.Equal("Memo", Load(id).Subject);
			memo.RemoveForce();
			Assert.Equal(new object[] { "", "" }, new object[] { Load(id).Subject, new Attachment(notes.ID).FileName });
			ApprovalDocument temp = Submit("Draft", temp: true);
			temp.Remove();
			Assert.Equal("", Load(temp.ID).Subject);
		}

		[Fact]
		public void ApprovalPersonKeepsItsDatesDecidesAndIsFiled()
		{
			ApprovalDocument doc = Submit("Budget");
			Guid reader = TestData.CreateUser(_domain, "apvreader");
			// The reader is added on step 1 with Refer rights only after submitting, and gets no
			// notice.
			Load(doc.ID).AddApprovalPerson("apvreader", "Reader", 1, (int)ApprovalPerson.AppRights.Refer, "");
			// A separate ApprovalPerson built from the id, so its Load re-reads what SetOpenDate
			// wrote.
			ApprovalPerson first = new ApprovalPerson(Person(doc, "apvfirst").Id);
			DateTime opened = new DateTime(2024, 5, 1, 9, 30, 0);
			first.SetOpenDate(opened);
			first.Load();
			Assert.Equal(new object[] { 1, ApprovalPerson.AppRights.Decision, Status.Wait, opened, "First" }, new object[] { first.Step, first.Rights, first.Status, first.OpenDate, first.Name });

			// A referee's approval through SetStatusUpdate2 keeps its comment but does not move
			// the document: CompleteStep stays 0.
			Person(doc, "apvreader").SetStatusUpdate2(Status.Apply, "seen", DateTime.UtcNow, _newTemplate, _doneTemplate, 1);
			Assert.Equal(new object[] { Doc.Wait, 0 }, State(doc));
			Assert.Equal("apvreader Reader 1 Refer Apply seen", People(doc)[2]);
			// First's approval moves CompleteStep to 1 and sends Second the next request notice.
			first.SetStatusUpdate(Status.Apply, "fine", DateTime.UtcNow, _newTemplate, _doneTemplate, 1);
			first.Load();
			Assert.Equal(new object[] { Status.Apply, "fine" }, new object[] { first.Status, first.Reject });
			Assert.Equal(new object[] { Doc.Wait, 1 }, State(doc));
			Assert.Contains("Writer|Budget|3d2074a6-c591-40bd-b8d5-f92072936dac|", Notices(_second).Single());
			Assert.Empty(Notices(reader));

			// A subfolder for First under a fixed box folder id; Move files First's copy there and
			// SqlGuid.Null takes it back to the top level of APPROVAL_ING.
			Guid folder = new ApprovalUserFolder(new Guid("b7c32ed6-8dc5-475b-b577-06322adfa4f7"), _first).CreateSubFolder("2024");
			first.Move(folder);
			Assert.Equal(new[] { doc.ID }, Listed("apvfirst", Box.APPROVAL_ING, folder));
			Assert.Empty(Listed("apvfirst", Box.APPROVAL_ING, Guid.Empty));
			first.Move(SqlGuid.Null);
			Assert.Equal(new[] { doc.ID }, Listed("apvfirst", Box.APPROVAL_ING, Guid.Empty));
		}

		[Fact]
		public void ApprovingTheLastStepCompletesTheDocumentAndTellsEveryoneElse()
		{
			ApprovalDocument doc = Submit("Budget");
			Decide(doc, "apvfirst", Status.Apply, "fine");
			Assert.Equal(new object[] { Doc.Wait, 1 }, State(doc));
			Decide(doc, "apvsecond", Status.Apply, "go");

			// Approving the last step sets Apply, CompleteStep 2 and an approval date.
			Assert.Equal(new object[] { Doc.Apply, 2 }, State(doc));
			Assert.NotEqual(DateTime.MinValue, Load(doc.ID).ApvDate);
			// The writer gets one completion notice whose comment table lists each approver's
			// step, name and comment in step order.
			string writer = Notices(_writer).Single();
			Assert.StartsWith("[Done] Budget: ", writer);
			Assert.Contains("Writer|Budget|070510e7-33e8-4de4-b326-bc787cad7914|", writer);
			Assert.Contains("<tr><td>Approver(Approval step 1)</td><td>First</td><td>fine</td></tr><tr><td>Approver(Approval step 2)</td><td>Second</td><td>go</td></tr>", writer);
			// First, who approved earlier, also gets a completion notice, while Second, who
			// approved last, gets none.
			Assert.Contains("b7c32ed6-8dc5-475b-b577-06322adfa4f7", Notices(_first).Single(n => n.StartsWith("[Done]")));
			Assert.DoesNotContain(Notices(_second), n => n.StartsWith("[Done]"));
			Assert.Equal(new[] { doc.ID }, Listed("apvwriter", Box.DRAFT_APPROVED));
		}

		[Fact]
		public void RejectingOrHoldingStopsTheDocumentAtItsStepAndTellsTheDrafter()
		{
			ApprovalDocument rejected = Submit("Budget"), held = Submit("Memo");
			Decide(rejected, "apvfirst", Status.Apply, "fine");
			// Second's rejection leaves CompleteStep at 1, the step First had approved, and
			// First's hold on Memo leaves it at 0.
			Decide(rejected, "apvsecond", Status.Reject, "no money");
			Decide(held, "apvfirst", Status.Suspended, "after Q3");

			Assert.Equal(new object[] { Doc.Reject, 1 }, State(rejected));
			Assert.Equal(new object[] { Doc.Suspended, 0 }, State(held));
			// The writer gets one notice per stopped document; a rejection comment is prefixed by
			// the rejecter's name and ' : ', and a hold comment is not.
			string[] writer = Notices(_writer);
			Assert.Equal(2, writer.Length);
			Assert.Contains(writer, n => n.StartsWith("[Approval] Budget: ") && n.Contains("|17257b51-7f35-4955-9015-ab314ab75d84|Second : no money|"));
			Assert.Contains(writer, n => n.StartsWith("[Approval] Memo: ") && n.Contains("|bf7750b6-f7ee-4adf-ae26-eb6bec9cc073|after Q3|"));
			// First, who approved before the rejection, is told of it too.
			Assert.Contains(Notices(_first), n => n.Contains("|76a4976d-4f58-4c88-8895-0f5c6a909fdc|Second : no money|"));
			Assert.Equal(new[] { rejected.ID }, Listed("apvwriter", Box.DRAFT_REJECTED));
			Assert.Equal(new[] { held.ID }, Listed("apvwriter", Box.DRAFT_SUSPENDED));
		}

		[Fact]
		public void WebPushNoticesAreWrittenForSubscribersOnly()
		{
			// Only First gets a subscription row, and the insert is then called for both users;
			// the count shows one notice row.
			TestData.Scalar("INSERT INTO dbo.WpuUserSubscription (du_id, ud_endpoint, ud_service) VALUES (@p0, 'https://push.test/1', 256)", _first);
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.WpuApvNotifyListInsert(conn, null, _first, Guid.NewGuid(), "Writer", "Budget", "", 1, "3d2074a6-c591-40bd-b8d5-f92072936dac");
				Mcsp.WpuApvNotifyListInsert(conn, null, _second, Guid.NewGuid(), "Writer", "Budget", "", 1, "3d2074a6-c591-40bd-b8d5-f92072936dac");
			}
			Assert.Equal(1, TestData.Scalar("SELECT count(*) FROM dbo.WpuApvNotifyList WHERE du_id IN (@p0, @p1)", _first, _second));
		}

		[Fact]
		public void PersonalFoldersSitUnderTheirBoxAndGiveTheirDocumentsBackWhenRemoved()
		{
			Guid draftBox = new Guid("916501ec-b226-4436-a49d-590b34a1f4a8");
			// Year and May are nested under the writer's draft-box folder id, one more folder goes
			// under another box's id, and Rename renames the year folder.
			Guid year = new ApprovalUserFolder(draftBox, _writer).CreateSubFolder("2024");
			Guid may = new ApprovalUserFolder(year, _writer).CreateSubFolder("May");
			new ApprovalUserFolder(new Guid("3d2074a6-c591-40bd-b8d5-f92072936dac"), _writer).CreateSubFolder("To approve");
			new ApprovalUserFolder(year, _writer).Rename("Year 2024");
			ApprovalUserFolder folders = new ApprovalUserFolder(draftBox, _writer);
			folders.LoadApprovalSubFolders();
			// GetSubFolders sorts folders by box: DRAFT lists only its top-level child, APPROVAL
			// lists the folder made under the other id, and TEMP lists none.
			Assert.Equal(new[] { "Year 2024" }, folders.GetSubFolders(Box.DRAFT).Select(f => f.Name));
			Assert.Equal(new[] { "To approve" }, folders.GetSubFolders(Box.APPROVAL).Select(f => f.Name));
			Assert.Empty(folders.GetSubFolders(Box.TEMP));

			ApprovalDocument doc = Submit("Budget");
			Person(doc, "apvwriter").Move(may);
			Assert.Equal(new[] { doc.ID }, Listed("apvwriter", Box.DRAFT, may));
			Assert.Empty(Listed("apvwriter", Box.DRAFT, Guid.Empty));
			// Removing the year folder empties the DRAFT folders and brings the document moved
			// into its May child back to the top level.
			new ApprovalUserFolder(year, _writer).Remove();
			folders = new ApprovalUserFolder(draftBox, _writer);
			folders.LoadApprovalSubFolders();
			Assert.Empty(folders.GetSubFolders(Box.DRAFT));
			Assert.Equal(new[] { doc.ID }, Listed("apvwriter", Box.DRAFT, Guid.Empty));
		}

		[Fact]
		public void TemplatesListByCategoryAndLoadUpdateAndRemove()
		{
			ApprovalTemplates templates = new ApprovalTemplates(_domain);
			// The arguments run name, content, remark, code, keep days, an empty sixth value,
			// category, line XML and two flags, as Load reads them back.
			templates.AddTemplate("Leave", "<p>Leave</p>", "days off", "HR-L", 365, "", "HR", _line, 1, 0);
			templates.AddTemplate("Expense", "<p>Expense</p>", "", "FI-E", 730, "", "Finance", "", 0, 0);
			templates.AddTemplate("Secret", "", "", "BD-S", 30, "", "Board", "", 0, 1);

			// All templates come back sorted by name, but the category lists leave out Board,
			// whose last flag is 1.
			Assert.Equal(new[] { "Expense FI-E Finance", "Leave HR-L HR", "Secret BD-S Board" }, templates.GetAllTemplates().Select(t => t.Name + " " + t.Code + " " + t.Category));
			Assert.Equal(new[] { "Finance", "HR" }, templates.GetAllCategories().OrderBy(c => c));
			Assert.Empty(templates.GetTemplatesByCategory("Board"));
			ApprovalTemplate leave = new ApprovalTemplate(templates.GetTemplatesByCategory("HR").Single().ID);
			leave.Load();
			Assert.Equal(new object[] { "Leave", "<p>Leave</p>", "days off", "HR-L", 365, _line, 1, 0 },
				new object[] { leave.Name, leave.Content, leave.Remark, leave.Code, leave.KeepDays, leave.ApvLineXml, leave.ApvLineFlag, leave.ApvFlag });
			leave.Name = "Annual leave";
			// Setting ApvFlag to 1 drops HR from the categories in the same way Board is left out.
			leave.ApvFlag = 1;
			leave.Update();
			Assert.Equal(new[] { "Finance" }, templates.GetAllCategories());
			leave.Remove();
			Assert.Equal(new[] { "Expense", "Secret" }, templates.GetAllTemplates().Select(t => t.Name));
		}

		[Fact]
		public void RecentlyUsedLinesComeNewestFirstEachLineOnce()
		{
			string shortLine = Line(P(_writer, "Writer", 1), P(_second, "Second"));
			Submit("Budget");
			Submit("Memo", shortLine);
			Submit("Budget again");

			ApprovalAutoCmplPersonStep[] recent = new ApprovalAutoCmplPersonSteps(_writer).GetRecentUsedPersonXml();
			// Three submissions give two entries: the repeated full line appears once, under its
			// newest name, ahead of Memo's shorter line.
			Assert.Equal(new[] { "Budget again", "Memo" }, recent.Select(s => s.Name));
			ApprovalAutoCmplPersonStep memo = new ApprovalAutoCmplPersonStep(recent[1].ID);
			memo.Load();
			Assert.Equal(new[] { "Memo", shortLine }, new[] { memo.Name, memo.PersonXml });
		}

		[Fact]
		public void AbsenceListsTheApproverAndNoApprovalMailKeepsTheNoticesOut()
		{
			// The absence flag and the no-approval-mail flag are set on different users, so each
			// can be checked on its own.
			ApprovalOptions first = new ApprovalOptions(_first), second = new ApprovalOptions(_second);
			first.SetAbsenceFlag(true);
			second.SetNoApprovalMailFlag(true);
			Assert.Equal(new[] { true, false, false, true }, new[] { first.GetAbsenceFlag(), first.GetNoApprovalMailFlag(), second.GetAbsenceFlag(), second.GetNoApprovalMailFlag() });

			ApprovalDocument doc = Submit("Budget");
			// Only the absent approver is listed, with the step they hold.
			Assert.Equal(new[] { "apvfirst First 1" }, Load(doc.ID).GetAbsentPersons().Select(p => p.UserId + " " + p.Name + " " + p.Step));
			Decide(doc, "apvfirst", Status.Apply, "fine");
			Assert.Equal(new object[] { Doc.Wait, 1 }, State(doc));
			// Second turned off approval mail, so First's approval moves the document on without
			// putting a notice in Second's inbox.
			Assert.Empty(Notices(_second));
			first.SetAbsenceFlag(false);
			Assert.False(first.GetAbsenceFlag());
			Assert.Empty(Load(doc.ID).GetAbsentPersons());
		}

		[Fact]
		public void SignatureRowIsMadeWithoutAnImageAndRemoved()
		{
			ApprovalSignature signature = new ApprovalSignature(_writer);
			Assert.False(ApprovalSignature.Exists(_writer));
			// Update with an empty path makes the signature row without an image, so GetImage
			// returns null.
			signature.Update("");
			Assert.True(ApprovalSignature.Exists(_writer));
			Assert.Null(signature.GetImage());
			signature.Remove();
			Assert.False(ApprovalSignature.Exists(_writer));
		}

		[Fact]
		public void SignatureImageIsStoredInChunksAndReadBack()
		{
			// 40000 bytes cycling through 0 to 255, so any lost or misplaced piece changes the
			// image read back.
			byte[] image = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			File.WriteAllBytes(file, image);
			ApprovalSignature signature = new ApprovalSignature(_writer);
			signature.Update(file);
			Assert.Equal(image, signature.GetImage());
		}
	}
}
