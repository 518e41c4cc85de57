/*
 * Each test makes a fresh domain and user, writes settings through the SDK objects or raw Mcsp
 * calls, then reloads through a new DomainUser so every assertion reads what was stored, not what
 * the object holds in memory. Execute gives each raw call its own opened connection, and
 * TestData.Scalar counts rows directly in the tables.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>A user's settings through WebSDK.User.DomainUser and the objects it hands out.</summary>
	public class UserOptionTests
	{
		[Fact]
		public void DomainUserLoadsByIdByAccountAndByMailAddress()
		{
			Guid domainId = TestData.CreateDomain();
			AuxLib.DomainUser users = new AuxLib.DomainUser(GlobalConfig.ConnString);
			// The name differs from the account so Name and Account can be told apart.
			Guid userId = users.CreateUser(domainId, "frank", "Frank Miller", "secret", Mcsp.UserForwardFlag.None, "",
				Mcsp.UserSpamFlag.None, Mcsp.UserServiceFlag.WebMail, 1 << 20, 1 << 20, users.GetDomainUsersAccessGroup(domainId));
			// CreateDomain picks a random name, so it is read back to build the addresses below.
			string domain = (string)TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", domainId);
			Execute(conn => Mcsp.McDomainUserUpdateFlag(conn, null, userId, (int)Mcsp.UserEtcFlag.NoArchive, true));
			// A second argument of 1 turns the domain's spam notifier on, which is what
			// SpamOption.UseSpamNotifier reports for the domain's users.
			Execute(conn => Mcsp.McDomainSpamNotifyUpdate(conn, domainId, 1, 0x7F, "09:00", "postmaster@" + domain, "Postmaster", "Discarded mail", "", 24));

			// The three constructors load by id, by account and domain, and by address; the
			// address is given as "Frank@" plus the upper-case domain, so the lookup by address
			// must ignore case.
			foreach (DomainUser user in new[] { new DomainUser(userId), new DomainUser("frank", domainId), new DomainUser("Frank@" + domain.ToUpperInvariant()) })
			{
				Assert.Equal(userId, user.DomainUserID);
				Assert.Equal("frank", user.Account);
				Assert.Equal("Frank Miller", user.Name);
				// The address comes back in lower case whatever case was used to load it.
				Assert.Equal("frank@" + domain, user.MailAddress);
				Assert.Equal(Mcsp.UserEtcFlag.NoArchive, user.EtcFlag);
				Assert.True(user.SpamOption.UseSpamNotifier);
			}
			// An unknown address gives an empty id rather than an exception.
			Assert.Equal(Guid.Empty, new DomainUser("nobody@" + domain).DomainUserID);
		}

		[Fact]
		public void SignatureIsSavedAndUpdateExLeavesTheBodies()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "grace");
			Signature signature = new DomainUser(userId).Signature;
			Assert.False(signature.Apply);
			signature.Apply = true;
			signature.ApplyForReplyForward = true;
			signature.Html = "<b>Grace</b>";
			signature.Text = "Grace";
			signature.Update();

			signature = new DomainUser(userId).Signature;
			Assert.True(signature.Apply);
			Assert.True(signature.ApplyForReplyForward);
			Assert.Equal("<b>Grace</b>", signature.Html);
			Assert.Equal("Grace", signature.Text);

			signature.Apply = false;
			signature.ApplyForReplyForward = false;
			signature.Html = "changed";
			signature.Text = "changed";
			// UpdateEx saves the two flags only: the reload below still has the bodies saved by
			// Update, not "changed".
			signature.UpdateEx();
			signature = new DomainUser(userId).Signature;
			Assert.False(signature.Apply);
			Assert.False(signature.ApplyForReplyForward);
			Assert.Equal("<b>Grace</b>", signature.Html);
			Assert.Equal("Grace", signature.Text);
		}

		[Fact]
		public void ReplyForwardSignatureSetsAndClearsOnlyItsOwnFlagBit()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "heidi");
			// Two other bits are set first so the checks below can see that only AddSignReplyFwd
			// moves.
			Execute(conn => Mcsp.McDomainUserUpdateFlag(conn, null, userId, (int)(Mcsp.UserEtcFlag.Absence | Mcsp.UserEtcFlag.BoardCommentMail), true));

			Signature signature = new DomainUser(userId).Signature;
			Assert.False(signature.ApplyForReplyForward);
			signature.ApplyForReplyForward = true;
			signature.Update();
			// Update adds AddSignReplyFwd and keeps Absence and BoardCommentMail.
			Assert.Equal(Mcsp.UserEtcFlag.Absence | Mcsp.UserEtcFlag.AddSignReplyFwd | Mcsp.UserEtcFlag.BoardCommentMail, new DomainUser(userId).EtcFlag);

			signature.ApplyForReplyForward = false;
			signature.UpdateEx();
			// UpdateEx clears the bit again and leaves the other two.
			Assert.Equal(Mcsp.UserEtcFlag.Absence | Mcsp.UserEtcFlag.BoardCommentMail, new DomainUser(userId).EtcFlag);
		}

		[Fact]
		public void NamedSignaturesAreListedLoadedUpdatedAndRemoved()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "ivan");
			Execute(conn => McspUserSignature.McUserSignatureInsert(conn, null, userId, "work", (int)SignatureEx.SigFlagType.Default, "<i>Ivan, ACME</i>", "Ivan, ACME"));
			Execute(conn => McspUserSignature.McUserSignatureInsert(conn, null, userId, "home", 0, "<i>Ivan</i>", "Ivan"));

			SignatureEx[] list = new DomainUser(userId).GetSignatureExList();
			// The list is ordered by name: "home" comes first although inserted second, so list[1]
			// is "work".
			Assert.Equal(new[] { "home", "work" }, list.Select(s => s.Name));
			// Loaded afresh by id, not taken from the list entry, so the fields come from the
			// store.
			SignatureEx work = new SignatureEx(list[1].ID);
			Assert.Equal(SignatureEx.SigFlagType.Default, work.Flag);
			Assert.Equal("<i>Ivan, ACME</i>", work.Html);
			Assert.Equal("Ivan, ACME", work.Text);

			work.Name = "office";
			work.Flag = SignatureEx.SigFlagType.None;
			work.Html = "<i>Ivan, ACME Ltd</i>";
			work.Text = "Ivan, ACME Ltd";
			work.Update();
			SignatureEx office = new SignatureEx(work.ID);
			Assert.Equal("office", office.Name);
			Assert.Equal(SignatureEx.SigFlagType.None, office.Flag);
			Assert.Equal("<i>Ivan, ACME Ltd</i>", office.Html);
			Assert.Equal("Ivan, ACME Ltd", office.Text);
			// ">=" because the update can fall within the same clock tick as the insert.
			Assert.True(office.UpdateTime >= list[1].UpdateTime);

			list[0].Remove();
			// Removing "home" leaves only the row that was renamed to "office", still under its
			// old id.
			Assert.Equal(new[] { work.ID }, new DomainUser(userId).GetSignatureExList().Select(s => s.ID));
		}

		[Fact]
		public void AutoResponseGetsADefaultRowAndStoresEveryField()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "judy");
			Assert.Equal(AutoResponse.AutoResponseType.NotUse, new DomainUser(userId).AutoResponse.ApplyType);
			// The first read leaves exactly one row for the user.
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McAutoResponse WHERE du_id = @p0", userId));

			AutoResponse reply = new DomainUser(userId).AutoResponse;
			Assert.Equal("", reply.Subject);
			// Times are held as DateTime on the date 2011-01-01, so the times set below use that
			// date as well to compare equal.
			Assert.Equal(new DateTime(2011, 1, 1, 9, 0, 0), reply.BeginTime);
			Assert.Equal(new DateTime(2011, 1, 1, 18, 0, 0), reply.EndTime);
			reply.ApplyType = AutoResponse.AutoResponseType.UseWeek;
			reply.Subject = "Out of office";
			reply.Message = "Back on Monday.";
			reply.BeginDate = new DateTime(2026, 8, 1);
			reply.EndDate = new DateTime(2026, 8, 15);
			reply.BeginTime = new DateTime(2011, 1, 1, 8, 30, 0);
			reply.EndTime = new DateTime(2011, 1, 1, 17, 45, 0);
			reply.Week = AutoResponse.AutoResponseWeek.Saturday | AutoResponse.AutoResponseWeek.Sunday;
			reply.Update();

			reply = new DomainUser(userId).AutoResponse;
			Assert.Equal(AutoResponse.AutoResponseType.UseWeek, reply.ApplyType);
			Assert.Equal("Out of office", reply.Subject);
			Assert.Equal("Back on Monday.", reply.Message);
			Assert.Equal(new DateTime(2026, 8, 1), reply.BeginDate);
			Assert.Equal(new DateTime(2026, 8, 15), reply.EndDate);
			Assert.Equal(new DateTime(2011, 1, 1, 8, 30, 0), reply.BeginTime);
			Assert.Equal(new DateTime(2011, 1, 1, 17, 45, 0), reply.EndTime);
			Assert.Equal(AutoResponse.AutoResponseWeek.Saturday | AutoResponse.AutoResponseWeek.Sunday, reply.Week);
			// Update changes the existing row; there is still only one.
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McAutoResponse WHERE du_id = @p0", userId));
		}

		[Fact]
		public void ForwardOptionStoresTheFlagsAndTheAddresses()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "kate");
			ForwardOption forward = new DomainUser(userId).ForwardOption;
			Assert.Equal(ForwardOption.ForwardFlag.None, forward.Use);
			Assert.Empty(forward.GetForwardAddresses());

			forward.Use = ForwardOption.ForwardFlag.Apply | ForwardOption.ForwardFlag.Copy;
			// The flags and the addresses are stored by the same Update call.
			forward.Update(new[] { new ForwardAddress("kate@example.org"), new ForwardAddress("k@example.net") });
			forward = new DomainUser(userId).ForwardOption;
			Assert.Equal(ForwardOption.ForwardFlag.Apply | ForwardOption.ForwardFlag.Copy, forward.Use);
			Assert.Equal(new[] { "kate@example.org", "k@example.net" }, forward.GetForwardAddresses().Select(a => a.MailAddress));

			forward.Use = ForwardOption.ForwardFlag.None;
			// An empty array removes every stored address.
			forward.Update(new ForwardAddress[0]);
			Assert.Empty(new DomainUser(userId).ForwardOption.GetForwardAddresses());
		}

		[Fact]
		public void SpamOptionStoresTheFlagBitsAndReadsTheDomainNotifier()
		{
			Guid domainId = TestData.CreateDomain();
			Guid userId = TestData.CreateUser(domainId, "leo");
			SpamOption spam = new DomainUser(userId).SpamOption;
			Assert.Equal(SpamOption.SpamOptionFlag.None, spam.Flag);
			Assert.False(spam.UseSpamNotifier);

			spam.Flag = SpamOption.SpamOptionFlag.Subject | SpamOption.SpamOptionFlag.CharsetJP | SpamOption.SpamOptionFlag.CharsetRU;
			// The user's flag bits are saved before the domain notifier is switched on.
			spam.Update();
			Execute(conn => Mcsp.McDomainSpamNotifyUpdate(conn, domainId, 1, 0x7F, "09:00", "postmaster@example.org", "Postmaster", "Discarded mail", "<p>list</p>", 24));
			spam = new DomainUser(userId).SpamOption;
			// The OR of Subject, CharsetJP and CharsetRU is 0x0A01, so the stored value
			// round-trips bit for bit.
			Assert.Equal(0x0A01, (int)spam.Flag);
			// The notifier was set on the domain, not the user, and the reloaded SpamOption still
			// reports it.
			Assert.True(spam.UseSpamNotifier);

			Execute(conn => Mcsp.McDomainSpamNotifyUpdate(conn, domainId, 0, 0x7F, "09:00", "postmaster@example.org", "Postmaster", "Discarded mail", "<p>list</p>", 24));
			// A second argument of 0 switches the domain notifier off again.
			Assert.False(new DomainUser(userId).SpamOption.UseSpamNotifier);
		}

		[Fact]
		public void SafeAndBlockedSendersAreListedLoadedAndRemoved()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "mia");
			Execute(conn => Mcsp.McUserBwListInsert(conn, null, userId, (int)Sender.SenderType.Safe, (int)Sender.AddressType.Domain, "example.org"));
			Execute(conn => Mcsp.McUserBwListInsert(conn, null, userId, (int)Sender.SenderType.Safe, (int)Sender.AddressType.MailAddress, "boss@example.net"));
			Execute(conn => Mcsp.McUserBwListInsert(conn, null, userId, (int)Sender.SenderType.Block, (int)Sender.AddressType.Domain, "spam.example"));
			DomainUser user = new DomainUser(userId);

			Sender[] safe = user.GetSenderList(Sender.SenderType.Safe);
			Assert.Equal(new[] { "boss@example.net", "example.org" }, safe.Select(s => s.Value));
			Assert.Equal(Sender.AddressType.MailAddress, safe[0].AddrType);
			Assert.Equal(Sender.AddressType.Domain, safe[1].AddrType);
			// Single also checks there is exactly one blocked entry, which is then loaded again by
			// id.
			Sender blocked = new Sender(user.GetSenderList(Sender.SenderType.Block).Single().ID);
			Assert.Equal(Sender.SenderType.Block, blocked.Type);
			Assert.Equal(Sender.AddressType.Domain, blocked.AddrType);
			Assert.Equal("spam.example", blocked.Value);

			blocked.Remove();
			safe[0].Remove();
			Assert.Empty(user.GetSenderList(Sender.SenderType.Block));
			// The same DomainUser gives fresh lists on each call, so the removals show up without
			// a reload.
			Assert.Equal(new[] { safe[1].ID }, user.GetSenderList(Sender.SenderType.Safe).Select(s => s.ID));
		}

		/// <summary>
		/// Opens and disposes a connection per raw call, so the calls share no connection state.
		/// </summary>
		static void Execute(Action<SqlConnection> call)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				call(conn);
			}
		}
	}
}
