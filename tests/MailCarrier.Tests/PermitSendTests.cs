/*
 * Exercises the outgoing-mail approval class against the test database. Each test builds a fresh
 * domain with an approver and a sender, writes the rule, sender and held-mail rows directly, then
 * calls the approval class and checks its answers against what it reads back from the tables. Hold
 * is the shared path for held mail: it adds a confirm-list row and, per recipient, a queued
 * message flagged 32 plus a link row, so the list queries and the licence-gated actions have real
 * queue rows to work on. WithConnection opens one connection per call and hands it to the work
 * delegate.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Util;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using Xunit;
using Ps = TORVINIA.MailCarrier.WebSDK.Mail.PermitSendEx;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// Outgoing-mail approval. Approver rules, their senders and the held mails of the confirm list
	/// are made by the product's admin tool and SMTP sender, so the tests write those rows
	/// themselves; the queued messages go in through Mcsp.McSmtpsMsgQueueInsert, held (flag 32).
	/// </summary>
	public class PermitSendTests
	{
		/// <summary>
		/// Only _delegate has an initializer here; the other three are set in the constructor. The
		/// delegate ID is a fresh random value that no user row is created for.
		/// </summary>
		private readonly Guid _domain, _approver, _sender, _delegate = Guid.NewGuid();
		private readonly Ps _ps;

		/// <summary>
		/// Runs once, before any instance is built, so the encoder is in place before the first
		/// notice is encoded.
		/// </summary>
		static PermitSendTests()
		{
			// Under Mono, in xunit's AppDomain, the first HttpUtility.HtmlEncode (the notices encode the
			// approver's comment) reads its encoder from System.Web's configuration, and from then on
			// ConfigurationManager.AppSettings, and so GlobalConfig, reads empty; given an encoder
			// first, HttpUtility leaves the configuration alone.
			HttpEncoder.Current = new HttpEncoder();
		}

		/// <summary>
		/// xunit builds a new instance for each test, so each test gets its own domain and users
		/// and sees no rule or held mail of another test.
		/// </summary>
		public PermitSendTests()
		{
			TestData.AddFileGroups();
			_domain = TestData.CreateDomain();
			_approver = TestData.CreateUser(_domain, "boss");
			_sender = TestData.CreateUser(_domain, "clerk");
			_ps = new Ps(_domain);
		}

		/// <summary>
		/// The rule row is keyed by the approver's own ID, which is why IsConfirmer and
		/// LoadApproverConfig are asked with _approver. The sender row links _sender to that rule
		/// and stores senderFlag as its int value.
		/// </summary>
		private void AddRule(Ps.PsNotifyMailFlag senderFlag = Ps.PsNotifyMailFlag.None)
		{
			TestData.Scalar("INSERT INTO dbo.PsConfirmRule (cr_id, cr_name) VALUES (@p0, 'boss')", _approver);
			TestData.Scalar("INSERT INTO dbo.PsConfirmRuleSender (cr_senderid, cr_id, cr_sender_notifyflag) VALUES (@p0, @p1, @p2)", _sender, _approver, (int)senderFlag);
		}

		/// <summary>A mail of the sender held for ruler, one queued message per recipient.</summary>
		private Guid Hold(Guid ruler, string subject, params string[] to)
		{
			// The confirm-list row is written with cl_flag 0, which the wait list and wait count
			// treat as waiting, and with cl_count set to the recipient count. The same joined
			// string fills cl_to and cl_searchto, so two recipients give "a, b" and a count of 2.
			Guid clId = Guid.NewGuid();
			TestData.Scalar("INSERT INTO dbo.PsConfirmList (cl_id, cl_rulerid, cl_senderid, cl_from, cl_to, cl_searchto, cl_subject, cl_date, cl_flag, cl_count, cl_fl_id) " +
				"VALUES (@p0, @p1, @p2, 'clerk@example.test', @p3, @p3, @p4, @p5, 0, @p6, @p7)", clId, ruler, _sender, string.Join(", ", to), subject, DateTime.UtcNow, to.Length, Guid.NewGuid());
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Each recipient becomes its own queued message with flag 32, the held state the
				// licence test checks for afterwards. A PsConfirmListMsg row ties each message
				// back to clId.
				foreach (string rcpt in to)
				{
					Guid msgId = Guid.NewGuid();
					Mcsp.McSmtpsMsgQueueInsert(conn, null, new Guid(Mcsp.DEFAULT_SMTPS_ID), TestData.MsgGroup, msgId, "clerk@example.test", rcpt, "", DateTime.Now, 32);
					TestData.Scalar("INSERT INTO dbo.PsConfirmListMsg (cl_id, cm_msgid, cm_to) VALUES (@p0, @p1, @p2)", clId, msgId, rcpt);
				}
			}
			return clId;
		}

		/// <summary>
		/// Opens a fresh connection for each call and disposes it when work returns. A returned
		/// DataSet is disconnected, so it stays readable afterwards, but work must not keep conn.
		/// </summary>
		private static T WithConnection<T>(Func<SqlConnection, T> work)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				return work(conn);
			}
		}

		private static void WithConnection(Action<SqlConnection> work)
		{
			// The void form reuses the generic one by returning a dummy 0, so the connection
			// handling lives in one place.
			WithConnection(conn => { work(conn); return 0; });
		}

		/// <summary>
		/// Reads one column of the first table as strings, in row order. Two rows with cl_subject
		/// Budget and Lunch give { "Budget", "Lunch" }; callers that cannot rely on the order sort
		/// the result first.
		/// </summary>
		private static string[] Column(DataSet ds, string name) => ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[name].ToString()).ToArray();

		[Fact]
		public void ConfigStartsFromDefaultsAndIsSavedAsTheDomainsOneRow()
		{
			// Before any save the domain has no config row, so IsApplied is false, yet LoadConfig
			// still succeeds with defaults. The admin address is postmaster at the domain's own
			// name, and the filter takes all mail.
			Assert.False(_ps.IsApplied());
			Assert.True(_ps.LoadConfig());
			Assert.Equal("postmaster@" + TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", _domain), _ps.NotifyAdminAddr);
			Assert.Equal(Ps.PsFilterFlag.AllMsg, _ps.FilterFlag);

			_ps.Apply = true;
			_ps.FilterFlag = Ps.PsFilterFlag.Attach | Ps.PsFilterFlag.RegExp;
			_ps.FilterRegExps = "secret.*";
			_ps.AllowToAddrs = "partner.test";
			_ps.PermitMail.Apply = true;
			_ps.PermitMail.FormatText = true;
			Assert.True(_ps.SaveConfig());
			_ps.RejectMailEx.Subject = "Declined: <$src_subject$>";
			// The second save must update the domain's single row, not add another; the count at
			// the end of the test checks for exactly one row.
			Assert.True(_ps.SaveConfig());

			// A new instance reads everything back from the database, so the asserts below test
			// the stored row and not _ps's fields. The loaded RejectMail carries the subject that
			// was set only on RejectMailEx.
			Ps loaded = new Ps(_domain);
			Assert.True(loaded.IsApplied());
			Assert.True(loaded.LoadConfig());
			Assert.Equal(Ps.PsFilterFlag.Attach | Ps.PsFilterFlag.RegExp, loaded.FilterFlag);
			Assert.Equal("secret.*", loaded.FilterRegExps);
			Assert.Equal("partner.test", loaded.AllowToAddrs);
			Assert.True(loaded.PermitMail.Apply && loaded.PermitMail.FormatText);
			// ConfirmMail was never touched, so both of its flags stay false.
			Assert.False(loaded.ConfirmMail.Apply || loaded.ConfirmMail.FormatText);
			Assert.Equal("Declined: <$src_subject$>", loaded.RejectMailEx.Subject);
			Assert.Equal("Declined: <$src_subject$>", loaded.RejectMail.Subject);
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.PsConfig WHERE dm_id = @p0", _domain));
		}

		[Fact]
		public void ApproverConfigReadsDefaultsForAnEmptyRuleAndSavesBack()
		{
			// With no rule row there is no approver config at all (null), and the approver is not
			// a confirmer.
			Assert.Null(_ps.LoadApproverConfig(_approver));
			Assert.False(_ps.IsConfirmer(_approver));
			AddRule();
			Assert.True(_ps.IsConfirmer(_approver));

			// An empty rule row still loads, filled with defaults: a 20-minute auto-send wait, an
			// empty decline comment and no delegate.
			Ps.PsApproverConfig cfg = _ps.LoadApproverConfig(_approver);
			Assert.Equal(20, cfg.AutoSendWaitMin);
			Assert.Equal("", cfg.AutoDeclineComment);
			Assert.Equal(Guid.Empty, cfg.DelegateID);

			cfg.Flag = Ps.PsApproverFlag.AutoDecline;
			cfg.AutoDeclineWaitMin = 45;
			cfg.AutoDeclineComment = "too late";
			cfg.DelegateID = _delegate;
			cfg.DelegateOption = 1;
			cfg.DelegateOptionBegin = new DateTime(2030, 5, 1);
			cfg.DelegateOptionEnd = new DateTime(2030, 5, 5);
			cfg.NotifyMailFlag = Ps.PsNotifyMailFlag.Pending;
			_ps.SaveApproverConfig(cfg);

			Ps.PsApproverConfig back = _ps.LoadApproverConfig(_approver);
			Assert.Equal(Ps.PsApproverFlag.AutoDecline, back.Flag);
			Assert.Equal(45, back.AutoDeclineWaitMin);
			Assert.Equal("too late", back.AutoDeclineComment);
			Assert.Equal(_delegate, back.DelegateID);
			Assert.Equal(new DateTime(2030, 5, 5), back.DelegateOptionEnd);
			Assert.Equal(Ps.PsNotifyMailFlag.Pending, back.NotifyMailFlag);
		}

		[Fact]
		public void SenderInfoKeepsTheSendersNoticeFlags()
		{
			Ps.PsNotifyMailFlag flag;
			// IsConfirmed asks whether a user sends under some rule. It is false for the sender
			// before AddRule and true after, and false for the approver, who only owns the rule.
			Assert.False(_ps.IsConfirmed(_sender));
			Assert.False(_ps.GetSenderInfo(_sender, out flag));
			AddRule(Ps.PsNotifyMailFlag.Authority);
			Assert.True(_ps.IsConfirmed(_sender));
			Assert.False(_ps.IsConfirmed(_approver));

			// SetSenderInfo replaces the Authority flag that AddRule stored rather than adding to
			// it, as the read-back holds only Approval | Decline.
			Assert.True(_ps.SetSenderInfo(_sender, Ps.PsNotifyMailFlag.Approval | Ps.PsNotifyMailFlag.Decline));
			Assert.True(_ps.GetSenderInfo(_sender, out flag));
			Assert.Equal(Ps.PsNotifyMailFlag.Approval | Ps.PsNotifyMailFlag.Decline, flag);
		}

		[Fact]
		public void ADelegateActsAlwaysOrWithinItsWindowToTheEndOfTheLastDay()
		{
			AddRule();
			Guid clId = Hold(_approver, "Budget", "kim@example.test");
			Ps.PsApproverConfig cfg = _ps.LoadApproverConfig(_approver);
			cfg.DelegateID = _delegate;
			// Saves a dated window, then checks two things agree: whether the approver shows in
			// the delegate's approver list, with account and name both the rule's name, and
			// whether CanConfirmByDelegate allows the held mail. It returns that shared answer.
			Func<DateTime, DateTime, bool> allowed = (begin, end) =>
			{
				cfg.DelegateOption = 1;
				cfg.DelegateOptionBegin = begin;
				cfg.DelegateOptionEnd = end;
				_ps.SaveApproverConfig(cfg);
				bool listed = _ps.GetApproverInfoByDelegate(_delegate).Any(a => a.ID == _approver && a.Account == "boss" && a.Name == "boss");
				Assert.Equal(listed, _ps.CanConfirmByDelegate(clId, _delegate));
				return listed;
			};

			// Windows are in whole UTC days. One that ends today still counts, since its end runs
			// to the end of that day; one that ended yesterday or starts tomorrow does not.
			DateTime today = DateTime.UtcNow.Date;
			Assert.True(allowed(today.AddDays(-3), today));
			Assert.False(allowed(today.AddDays(-3), today.AddDays(-1)));
			Assert.False(allowed(today.AddDays(1), today.AddDays(3)));
			// Option 0 drops the window, so the delegate may act at any time and has the approver
			// as its only entry. The sender, who is no delegate, gets false and an empty list.
			cfg.DelegateOption = 0;
			_ps.SaveApproverConfig(cfg);
			Assert.True(_ps.CanConfirmByDelegate(clId, _delegate));
			Assert.Single(_ps.GetApproverInfoByDelegate(_delegate));
			Assert.False(_ps.CanConfirmByDelegate(clId, _sender));
			Assert.Empty(_ps.GetApproverInfoByDelegate(_sender));
		}

		[Fact]
		public void ConfirmListsSelectByConfirmerSenderAndId()
		{
			AddRule();
			Guid budget = Hold(_approver, "Budget", "kim@example.test", "lee@example.test");
			Guid lunch = Hold(_approver, "Lunch", "park@example.test");
			// approved by the delegate (PsConfirmListConfirm itself is behind the licence check)
			TestData.Scalar("UPDATE dbo.PsConfirmList SET cl_flag = 1, cl_approver = 'deputy', cl_comment = 'ok' WHERE cl_id = @p0", lunch);

			WithConnection(conn =>
			{
				// ListWait shows only mails still at flag 0, so the approved Lunch drops out,
				// while ListAll returns both rows.
				Assert.Equal(new[] { "Budget" }, Column(_ps.PsConfirmListSelectByConfirmer(conn, _approver, "ListWait", "", ""), "cl_subject"));
				Assert.Equal(2, _ps.PsConfirmListSelectByConfirmer(conn, _approver, "ListAll", "", "").Tables[0].Rows.Count);
				// A search field and text narrow the list: "receiver" matches the recipients and
				// "subject" matches the subject, here with a different case. The wait-list search
				// for Lun finds nothing because Lunch is approved.
				Assert.Equal(new[] { "Lunch" }, Column(_ps.PsConfirmListSelectByConfirmer(conn, _approver, "ListAll", "receiver", "park"), "cl_subject"));
				Assert.Equal(new[] { "Budget" }, Column(_ps.PsConfirmListSelectByConfirmer(conn, _approver, "ListAll", "subject", "budget"), "cl_subject"));
				Assert.Empty(Column(_ps.PsConfirmListSelectByConfirmer(conn, _approver, "ListWait", "subject", "Lun"), "cl_subject"));

				// The subject search "u" matches both mails. The ruler name is the rule name, with
				// "/" and the acting approver's name added once someone else approved, so the
				// names are boss and boss/deputy.
				DataSet mine = _ps.PsConfirmListSelectBySender(conn, _sender, "subject", "u");
				Assert.Equal(new[] { "boss", "boss/deputy" }, Column(mine, "cl_rulername").OrderBy(n => n));

				Assert.Equal("ok", _ps.PsConfirmListSelectById(conn, lunch).Tables[0].Rows[0]["cl_comment"]);
				// Hold never sets a comment, and the untouched mail reads back with an empty
				// string rather than null.
				Assert.Equal("", _ps.PsConfirmListSelectById(conn, budget).Tables[0].Rows[0]["cl_comment"]);
				Assert.Equal(new[] { "kim@example.test", "lee@example.test" }, Column(_ps.PsConfirmListMsgSelect(conn, budget), "cm_to").OrderBy(t => t));
				// GetEmlFileID returns the cl_fl_id that Hold stored, and Guid.Empty for an ID
				// with no row.
				Assert.Equal(TestData.Scalar("SELECT cl_fl_id FROM dbo.PsConfirmList WHERE cl_id = @p0", budget), _ps.GetEmlFileID(conn, budget));
				Assert.Equal(Guid.Empty, _ps.GetEmlFileID(conn, Guid.NewGuid()));
			});
		}

		[Fact]
		public void TheWaitCountCountsOnlyTheApproversWaitingMails()
		{
			AddRule();
			Hold(_approver, "one", "kim@example.test");
			Hold(_approver, "two", "kim@example.test");
			TestData.Scalar("UPDATE dbo.PsConfirmList SET cl_flag = 2 WHERE cl_id = @p0", Hold(_approver, "three", "kim@example.test"));
			Hold(Guid.NewGuid(), "other approver's", "kim@example.test");

			// Of four held mails, only the two at flag 0 under this approver are counted; the
			// flag-2 mail and the other ruler's mail are left out, giving 2. Asked with the
			// sender's ID, the count is 0.
			Assert.Equal(2, WithConnection(conn => _ps.PsConfirmListGetWaitCount(conn, _approver)));
			Assert.Equal(0, WithConnection(conn => _ps.PsConfirmListGetWaitCount(conn, _sender)));
		}

		[Fact]
		public void WithoutAMaintenanceLicenceConfirmRejectAndCancelRefuseAndTheMailStaysHeld()
		{
			AddRule();
			Guid clId = Hold(_approver, "Budget", "kim@example.test", "lee@example.test");
			WithConnection(conn =>
			{
				// Every confirm, reject and cancel overload returns 2 without the licence. The
				// asserts after the block show nothing changed: cl_flag stays 0 and both queued
				// messages keep flag 32.
				Assert.Equal(2, _ps.PsConfirmListConfirm(conn, null, clId));
				Assert.Equal(2, _ps.PsConfirmListConfirm(conn, null, clId, "ok", "boss"));
				Assert.Equal(2, _ps.PsConfirmListReject(conn, null, clId));
				Assert.Equal(2, _ps.PsConfirmListReject(conn, null, clId, "no", "boss"));
				Assert.Equal(2, _ps.PsConfirmListCancel(conn, null, clId));
			});
			Assert.Equal(0, TestData.Scalar("SELECT cl_flag FROM dbo.PsConfirmList WHERE cl_id = @p0", clId));
			Assert.Equal(2, TestData.Scalar("SELECT COUNT(*) FROM dbo.McSmtpsMsgQueue q JOIN dbo.PsConfirmListMsg m ON m.cm_msgid = q.sq_msgid WHERE m.cl_id = @p0 AND q.sq_flag = 32", clId));
		}

		[Fact]
		public void NoticesGoToTheSendersInboxWhenTheTemplateAndTheSendersFlagAskForThem()
		{
			AddRule(Ps.PsNotifyMailFlag.Approval);
			Guid clId = Hold(_approver, "Budget", "kim@example.test", "lee@example.test");
			// LoadConfig fills in the defaults first, so SaveConfig writes them together with the
			// permit and reject templates switched on.
			_ps.LoadConfig();
			_ps.PermitMail.Apply = true;
			_ps.RejectMailEx.Apply = true;
			// The bodies are saved as SqlDbType.Text, code-page text (the Korean collation's 949).
			_ps.RejectMailEx.Body = "<p><$rcpt_addr$> 거부 <$confirmer_name$>: <$confirmer_comment$></p>";
			_ps.SaveConfig();
			// Finds a message in the sender's mcInbox by exact subject and returns Guid.Empty when
			// there is none, so a missing notice fails the NotEqual asserts.
			Func<string, Guid> inbox = subject => TestData.Scalar("SELECT m.mm_id FROM dbo.McMailboxMsg m JOIN dbo.McMailboxFolder f ON f.md_id = m.md_id " +
				"JOIN dbo.McRsMailbox b ON b.mb_id = f.mb_id WHERE b.mb_owner_id = @p0 AND b.mb_name = 'mcInbox' AND m.mm_subject = @p1", _sender, subject) as Guid? ?? Guid.Empty;

			WithConnection(conn =>
			{
				// The permit notice goes out because its template is on and the sender's flag
				// holds Approval. The first reject does not, since the flag lacks Decline; after
				// the flag becomes Decline, the reject by deputy goes out. That makes two
				// notify-list rows.
				_ps.SendPermitMail(conn, clId, "fine", "");
				_ps.SendRejectMail(conn, clId, "no", "");
				_ps.SetSenderInfo(_sender, Ps.PsNotifyMailFlag.Decline);
				_ps.SendRejectMail(conn, clId, "not <b>now</b>", "deputy");
			});

			Assert.NotEqual(Guid.Empty, inbox("발송 승인: Budget"));
			Guid rejected = inbox("발송 거부: Budget");
			Assert.NotEqual(Guid.Empty, rejected);
			Assert.Equal(2, TestData.Scalar("SELECT COUNT(*) FROM dbo.WpuMailNotifyList WHERE du_id = @p0", _sender));
			// Parses the stored notice file and checks that the body template was filled in. The
			// recipients are joined with "; ", the confirmer name is the rule name plus "/deputy",
			// and the comment is HTML-encoded so its tags show as text.
			AuxMailParser parser = new AuxMailParser(false);
			Assert.True(parser.ParseAll(GlobalConfig.FileGroup.GetMsgFilePath((Guid)TestData.Scalar("SELECT fg_id FROM dbo.McMailboxMsg WHERE mm_id = @p0", rejected), rejected), null, null, AuxMailParser.AttachFlag.AF_CountOnly));
			Assert.Contains("kim@example.test; lee@example.test 거부 boss/deputy: not &lt;b&gt;now&lt;/b&gt;", parser.HtmlText);
		}
	}
}
