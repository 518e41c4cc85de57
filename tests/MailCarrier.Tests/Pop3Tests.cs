/*
 * Runs the POP3 client and the external-account fetcher against a live POP3 server fixture that
 * all tests of the class share. Each test adds its own server user, so mailboxes never mix. The
 * account tests create a domain user with a chosen quota, store an account row that points at the
 * fixture, then call GetMails through Fetch. They check the user's folder, the server's maildir
 * and the stored UIDL list. Fetch asserts success, so a failing run stops the test with the
 * returned error text.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.Crypt;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// AuxLib.Pop3Client and WebSDK.User.ExternalPop3 against dovecot (Pop3Server). ExternalPop3
	/// scans fetched mail through the anti-virus daemon on its fixed port, so these tests share
	/// the AntiVirusTests' collection: the two classes never start the daemon at once.
	/// </summary>
	[Collection("Anti-virus daemon")]
	public class Pop3Tests : IClassFixture<Pop3Server>, IClassFixture<AntiVirusDaemon>
	{
		private readonly Pop3Server _server;

		/// <summary>
		/// xunit builds both fixtures once for the class; only the POP3 server is taken here, and
		/// the anti-virus daemon just has to be running.
		/// </summary>
		public Pop3Tests(Pop3Server server)
		{
			_server = server;
			TestData.AddFileGroups();
		}

		/// <summary>
		/// A minimal message with a fresh Message-ID on every call, so two messages with the same
		/// subject still differ. Its lines end in CRLF.
		/// </summary>
		private static string Message(string subject, string body)
		{
			return $"From: Park <park@example.test>\r\nTo: kim@example.test\r\nSubject: {subject}\r\n" +
				$"Message-ID: <{Guid.NewGuid():N}@example.test>\r\nDate: Mon, 4 Mar 2024 10:00:00 +0900\r\n\r\n{body}\r\n";
		}

		/// <summary>
		/// A two-part message whose second part carries content in base64, so the scan has to
		/// decode the attachment to see it.
		/// </summary>
		private static string WithAttachment(string subject, string content)
		{
			return $"From: park@example.test\r\nTo: kim@example.test\r\nSubject: {subject}\r\nMIME-Version: 1.0\r\n" +
				"Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
				"--b1\r\nContent-Type: text/plain\r\n\r\nsee the file\r\n" +
				"--b1\r\nContent-Type: application/octet-stream; name=\"a.txt\"\r\nContent-Disposition: attachment; filename=\"a.txt\"\r\n" +
				"Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes(content)) + "\r\n--b1--\r\n";
		}

		// The EICAR test signature, put together here so that no file of the repository holds it whole.
		private static readonly string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-" + "TEST-FILE!$H+H*";

		/// <summary>A user with the given mailbox quota, and the root folder of its inbox.</summary>
		private static Guid CreateUser(long mboxSize, out Guid inbox)
		{
			Guid domainId = TestData.CreateDomain();
			AuxLib.DomainUser users = new AuxLib.DomainUser(GlobalConfig.ConnString);
			Guid userId = users.CreateUser(domainId, "kim", "Kim", "secret", Mcsp.UserForwardFlag.None, "", Mcsp.UserSpamFlag.None,
				Mcsp.UserServiceFlag.WebMail, mboxSize, 1 << 20, users.GetDomainUsersAccessGroup(domainId));
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				// The inbox's root folder ID is read from the first row returned. Fetched mail
				// goes into whatever folderId the account row names.
				inbox = (Guid)Mcsp.McMailboxFolderSelectRoot(conn, userId, "mcInbox").Tables[0].Rows[0]["md_id"];
			}
			return userId;
		}

		/// <summary>Stores an account the way the web pages do (the password encrypted, as
		/// UseEncryptExtPop3Password is set in App.config) and finds it in the user's list.</summary>
		private static ExternalPop3 AddAccount(Guid userId, string pop3User, string password, Guid folderId, ExternalPop3.Pop3Option option,
			string server = Pop3Server.Host, int port = Pop3Server.Port)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// The password goes in encrypted, and ExternalPop3 reads it back as plain text, as
				// the settings test shows.
				Mcsp.McExternalPop3Insert(conn, null, userId, "Old mail", 1, server, port, pop3User, CryptPassword.Encrypt(password), folderId, (int)option);
			}
			// Assert.Single fails unless the user has exactly one account. That holds because each
			// test makes a new user and removes an account before adding the next.
			return new ExternalPop3(Assert.Single(new WebSDK.User.DomainUser(userId).GetExternalPop3List()).ID);
		}

		private static int MessagesIn(Guid folderId)
		{
			return (int)TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxMsg WHERE md_id = @p0", folderId);
		}

		/// <summary>
		/// 30 and 100 are passed to GetMails as they are. The result is the count fetched, and
		/// virusCount is the number of messages kept out as infected.
		/// </summary>
		private static int Fetch(ExternalPop3 account, Guid userId, out int virusCount)
		{
			int fetched;
			string error;
			Assert.True(account.GetMails(userId, 30, 100, out fetched, out virusCount, out error), error);
			Assert.Equal("", error);
			return fetched;
		}

		[Fact]
		public void Pop3ClientRetrievesAndDeletes()
		{
			string user = _server.AddUser("s3cret");
			// Over the client's 32 KB buffer, with lines that the server dot-stuffs.
			string body = string.Join("\r\n", Enumerable.Range(0, 3000).Select(i => i % 7 == 0 ? ".line " + i : "line " + i)) + "\r\n.";
			string first = Message("big", body), second = Message("small", "hello");
			_server.AddMessage(user, first);
			_server.AddMessage(user, second);

			Pop3Client client = new Pop3Client(10000);
			string greeting;
			client.Connect(Pop3Server.Host, Pop3Server.Port, out greeting);
			Assert.Contains("Dovecot", greeting);
			client.UserCommand(user);
			client.PassCommand("s3cret");
			int count;
			client.StatCommand(out count);
			Assert.Equal(2, count);
			string uidl1, uidl2;
			client.UidlCommand(1, out uidl1);
			client.UidlCommand(2, out uidl2);
			// Each message has its own UIDL; the second one's is kept to check that it survives
			// the first one's deletion.
			Assert.NotEqual(uidl1, uidl2);

			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
			using (FileStream fs = File.Create(path))
				client.RetrCommand(1, fs);
			// The end mark "\r\n.\r\n" is cut whole, so the file lacks the message's last line break.
			Assert.Equal(first.Substring(0, first.Length - 2), File.ReadAllText(path));
			File.Delete(path);

			// POP3 only marks a message at DELE and removes it at QUIT, so the maildir holds one
			// message after QuitCommand.
			client.DeleCommand(1);
			client.QuitCommand();
			client.Close();
			Assert.Equal(1, _server.MessageCount(user));

			// In a new session the former message 2 is numbered 1 but keeps its UIDL.
			client = new Pop3Client(10000);
			client.Connect(Pop3Server.Host, Pop3Server.Port, out greeting);
			client.UserCommand(user);
			client.PassCommand("s3cret");
			client.StatCommand(out count);
			Assert.Equal(1, count);
			string uidl;
			client.UidlCommand(1, out uidl);
			Assert.Equal(uidl2, uidl);
			client.QuitCommand();
			client.Close();
		}

		[Fact]
		public void Pop3ClientWrongPasswordAndNoServer()
		{
			string user = _server.AddUser("s3cret");
			Pop3Client client = new Pop3Client(10000);
			string greeting;
			client.Connect(Pop3Server.Host, Pop3Server.Port, out greeting);
			client.UserCommand(user);
			// A refused PASS throws with Source "POP3" and the server's reply text without its
			// status word.
			Pop3ClientException e = Assert.Throws<Pop3ClientException>(() => client.PassCommand("wrong"));
			Assert.Equal("POP3", e.Source);
			Assert.Equal("[AUTH] Authentication failed.", e.Message);
			client.Close();

			// Nothing listens on a free port, so Connect throws with Source "Socket" and a message
			// that starts with the socket error name.
			e = Assert.Throws<Pop3ClientException>(() => new Pop3Client(10000).Connect(Pop3Server.Host, StandIn.FreePort(), out greeting));
			Assert.Equal("Socket", e.Source);
			Assert.StartsWith("ConnectionRefused:", e.Message);
		}

		[Fact]
		public void ExternalPop3SettingsAreSavedWithTheEncryptedPassword()
		{
			Guid inbox;
			Guid userId = CreateUser(1 << 20, out inbox);
			ExternalPop3 account = AddAccount(userId, "ann", "pa55", inbox, ExternalPop3.Pop3Option.NoRemove);
			Assert.Equal("Old mail", account.Name);
			Assert.Equal("pa55", account.Password);
			Assert.Equal(ExternalPop3.Pop3Option.NoRemove, account.Option);

			account.Name = "Work";
			account.Apply = false;
			account.Server = "pop.example.test";
			account.Port = 995;
			account.UserID = "ann.lee";
			account.Password = "n3w-pa55";
			account.Option = ExternalPop3.Pop3Option.Remove;
			account.Update();

			// The stored column differs from the new password yet decrypts to it, so Update
			// encrypts the changed password too.
			string stored = (string)TestData.Scalar("SELECT ep_pop3Pwd FROM dbo.McExternalPop3 WHERE ep_id = @p0", account.ID);
			Assert.NotEqual("n3w-pa55", stored);
			Assert.Equal("n3w-pa55", CryptPassword.Decrypt(stored));
			ExternalPop3 reloaded = new ExternalPop3(account.ID);
			Assert.Equal("Work", reloaded.Name);
			Assert.False(reloaded.Apply);
			Assert.Equal("pop.example.test", reloaded.Server);
			Assert.Equal(995, reloaded.Port);
			Assert.Equal("ann.lee", reloaded.UserID);
			Assert.Equal("n3w-pa55", reloaded.Password);
			Assert.Equal(inbox, reloaded.FolderID);
			Assert.Equal(ExternalPop3.Pop3Option.Remove, reloaded.Option);

			// After Remove the list is empty, and loading the removed ID gives an empty name
			// rather than throwing.
			reloaded.Remove();
			Assert.Empty(new WebSDK.User.DomainUser(userId).GetExternalPop3List());
			Assert.Equal("", new ExternalPop3(account.ID).Name);
		}

		[Fact]
		public void GetMailsFetchesEachMessageOnce()
		{
			Guid inbox;
			Guid userId = CreateUser(1 << 20, out inbox);
			string user = _server.AddUser("pw");
			_server.AddMessage(user, Message("first", "one"));
			_server.AddMessage(user, Message("second", "two"));
			// NoRemove leaves the messages on the server, while the UIDLs fetched are stored with
			// the account.
			ExternalPop3 account = AddAccount(userId, user, "pw", inbox, ExternalPop3.Pop3Option.NoRemove);

			int virusCount;
			Assert.Equal(2, Fetch(account, userId, out virusCount));
			Assert.Equal(0, virusCount);
			Assert.Equal(2, MessagesIn(inbox));
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxMsg WHERE md_id = @p0 AND mm_subject = 'second'", inbox));
			// Each delivered message adds one notify-list row for the user: 2 here.
			Assert.Equal(2, TestData.Scalar("SELECT COUNT(*) FROM dbo.WpuMailNotifyList WHERE du_id = @p0", userId));

			// The fetched UIDLs are kept: a new run fetches only what came since.
			_server.AddMessage(user, Message("third", "three"));
			Assert.Equal(1, Fetch(new ExternalPop3(account.ID), userId, out virusCount));
			Assert.Equal(3, MessagesIn(inbox));
			Assert.Equal(3, _server.MessageCount(user));

			// With Remove, the known messages are deleted on the server and dropped from the list.
			account = new ExternalPop3(account.ID);
			account.Option = ExternalPop3.Pop3Option.Remove;
			account.Update();
			// Nothing is new, so 0 are fetched. All three known messages are deleted on the server
			// and the stored list becomes empty, while the inbox keeps its three.
			Assert.Equal(0, Fetch(new ExternalPop3(account.ID), userId, out virusCount));
			Assert.Equal(0, _server.MessageCount(user));
			Assert.Equal("", TestData.Scalar("SELECT ep_msgList FROM dbo.McExternalPop3 WHERE ep_id = @p0", account.ID));
			Assert.Equal(3, MessagesIn(inbox));
		}

		[Fact]
		public void GetMailsStopsAtTheQuota()
		{
			Guid inbox;
			// With a quota of 1500 bytes the first message fits and the second, with its 2000-byte
			// body, does not. The fetch stops there, so the small third message is not fetched
			// either.
			Guid userId = CreateUser(1500, out inbox);
			string user = _server.AddUser("pw");
			_server.AddMessage(user, Message("fits", "short"));
			_server.AddMessage(user, Message("too big", new string('x', 2000)));
			_server.AddMessage(user, Message("after", "short"));
			ExternalPop3 account = AddAccount(userId, user, "pw", inbox, ExternalPop3.Pop3Option.NoRemove);

			int virusCount;
			Assert.Equal(1, Fetch(account, userId, out virusCount));
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxMsg WHERE md_id = @p0 AND mm_subject = 'fits'", inbox));
			Assert.Equal(1, MessagesIn(inbox));
			// The message over the quota is not recorded, so the next run stops at it again.
			Assert.Equal(0, Fetch(new ExternalPop3(account.ID), userId, out virusCount));
			Assert.Equal(1, MessagesIn(inbox));
		}

		[Fact]
		public void GetMailsKeepsOutInfectedMessages()
		{
			Guid inbox;
			Guid userId = CreateUser(1 << 20, out inbox);
			string user = _server.AddUser("pw");
			_server.AddMessage(user, WithAttachment("infected", Eicar));
			_server.AddMessage(user, WithAttachment("clean", "Quarterly report"));
			ExternalPop3 account = AddAccount(userId, user, "pw", inbox, ExternalPop3.Pop3Option.NoRemove);

			int virusCount;
			// Both messages count as fetched, but only the clean one lands in the inbox, and
			// virusCount is 1.
			Assert.Equal(2, Fetch(account, userId, out virusCount));
			Assert.Equal(1, virusCount);
			Assert.Equal(1, MessagesIn(inbox));
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxMsg WHERE md_id = @p0 AND mm_subject = 'clean'", inbox));
			// The infected message is recorded too, and not fetched again.
			Assert.Equal(0, Fetch(new ExternalPop3(account.ID), userId, out virusCount));
			Assert.Equal(0, virusCount);
		}

		[Fact]
		public void GetMailsWithAWrongPasswordOrNoServerFails()
		{
			Guid inbox;
			Guid userId = CreateUser(1 << 20, out inbox);
			string user = _server.AddUser("pw");
			_server.AddMessage(user, Message("unread", "one"));
			int fetched, virusCount;
			string error;

			// With a wrong stored password GetMails returns false, the error is the exception's
			// source and message joined, and nothing is fetched.
			ExternalPop3 account = AddAccount(userId, user, "wrong", inbox, ExternalPop3.Pop3Option.NoRemove);
			Assert.False(account.GetMails(userId, 30, 100, out fetched, out virusCount, out error));
			Assert.Equal("POP3 [AUTH] Authentication failed.", error);
			Assert.Equal(0, fetched);
			account.Remove();

			// The same user on a port with nothing listening: the error starts with the socket
			// source, the inbox stays empty and the message stays on the server.
			account = AddAccount(userId, user, "pw", inbox, ExternalPop3.Pop3Option.NoRemove, port: StandIn.FreePort());
			Assert.False(account.GetMails(userId, 30, 100, out fetched, out virusCount, out error));
			Assert.StartsWith("Socket ConnectionRefused:", error);
			Assert.Equal(0, MessagesIn(inbox));
			Assert.Equal(1, _server.MessageCount(user));
		}
	}
}
