/*
 * Exercises AuxLib.MailboxMsg on messages built by AuxMailMaker: storing a file with its
 * McMailboxMsg row, updating it, counting attachments, refusing a non-message, queuing and
 * reserving outgoing mail, and grouping a reply with its original. Each test instance registers
 * the file groups and builds one FileGroup over TestData.Store, which is handed to every
 * MailboxMsg and also used by the assertions to find stored files, so both sides resolve the same
 * paths. MakeMessage writes each message to a new temp file.
 */
using System;
using System.IO;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class MailboxMsgTests
	{
		/// <summary>
		/// One instance serves both the stores under test and the path lookups in the assertions.
		/// </summary>
		private readonly FileGroup _groups;

		public MailboxMsgTests()
		{
			TestData.AddFileGroups();
			_groups = new FileGroup(GlobalConfig.ConnString, TestData.Store);
		}

		private static string MakeMessage(string subject, string extraHeader = null)
		{
			AuxMailMaker maker = new AuxMailMaker(false);
			maker.To.Add(new AuxRcpt("kim@example.test", "Kim"));
			maker.To.Add(new AuxRcpt("lee@example.test", "Lee"));
			maker.FromAddress = "park@example.test";
			maker.FromName = "Park";
			maker.Charset = "utf-8";
			maker.Subject = subject;
			maker.BodyFormat = AuxMailMaker.BodyFormatType.Html;
			maker.Encoding = AuxMailMaker.EncodingType.Base64;
			maker.Body = "<p>Hello <b>there</b></p>";
			// When extraHeader is given it becomes the In-Reply-To header, which the reply test
			// uses.
			if (extraHeader != null)
				maker.AddExtHeader("In-Reply-To", extraHeader);
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
			int size = 0;
			// CreateSaveMsg reports the written size through ref, and that size must equal the
			// file's length on disk.
			Assert.True(maker.CreateSaveMsg(path, ref size));
			Assert.Equal(new FileInfo(path).Length, size);
			return path;
		}

		[Fact]
		public void SaveIntoFolderStoresTheFileAndItsRow()
		{
			Guid msgId = Guid.NewGuid(), folderId = Guid.NewGuid();
			// The non-ASCII subject must come back decoded in mm_subject.
			string eml = MakeMessage("Quarterly report 보고서");
			MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, _groups);

			Assert.True(store.SaveIntoFolder(eml, msgId, folderId, Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, ""), store.ErrorMessage);

			string stored = _groups.GetMsgFilePath(TestData.MsgGroup, msgId);
			// The stored file is a byte-for-byte copy of the source.
			Assert.Equal(File.ReadAllBytes(eml), File.ReadAllBytes(stored));
			Assert.Equal("Park", TestData.Scalar("SELECT mm_fromName FROM dbo.McMailboxMsg WHERE mm_id = @p0 AND md_id = @p1", msgId, folderId));
			Assert.Equal("park@example.test", TestData.Scalar("SELECT mm_fromAddr FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
			Assert.Equal("Quarterly report 보고서", TestData.Scalar("SELECT mm_subject FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
			Assert.Equal((int)new FileInfo(stored).Length, TestData.Scalar("SELECT mm_size FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
			Assert.Equal(0, TestData.Scalar("SELECT mm_attachNum FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
			// The HTML tags are gone from mm_searchText, so the body appears there as "Hello
			// there".
			Assert.Contains("Hello there", (string)TestData.Scalar("SELECT mm_searchText FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));

			// UpdateFromFolder returns 0 and rewrites the row from the new file for a known id,
			// and returns 1 for an unknown one.
			Assert.Equal(0, store.UpdateFromFolder(MakeMessage("Quarterly report v2"), msgId, Mcsp.MsgNewFlag.Read, ""));
			Assert.Equal("Quarterly report v2", TestData.Scalar("SELECT mm_subject FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
			Assert.Equal(1, store.UpdateFromFolder(eml, Guid.NewGuid(), Mcsp.MsgNewFlag.Read, ""));
		}

		[Fact]
		public void AttachmentsCountUnlessTheHtmlShowsThemInline()
		{
			string eml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
			// Three parts: HTML that refers to cid:logo@x, a PNG with that Content-ID, and a PDF
			// marked as attachment; only the PDF counts, so mm_attachNum is 1.
			File.WriteAllText(eml, "From: a@example.test\r\nTo: b@example.test\r\nSubject: files\r\nMIME-Version: 1.0\r\n" +
				"Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
				"--b1\r\nContent-Type: text/html\r\n\r\n<img src=\"cid:logo@x\">\r\n" +
				"--b1\r\nContent-Type: image/png\r\nContent-ID: <logo@x>\r\nContent-Transfer-Encoding: base64\r\n\r\niVBORw0KGgo=\r\n" +
				"--b1\r\nContent-Type: application/pdf; name=\"a.pdf\"\r\nContent-Disposition: attachment; filename=\"a.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\nJVBERi0=\r\n" +
				"--b1--\r\n");
			Guid msgId = Guid.NewGuid();
			MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, _groups);

			Assert.True(store.SaveIntoFolder(eml, msgId, Guid.NewGuid(), Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, ""), store.ErrorMessage);
			Assert.Equal(1, TestData.Scalar("SELECT mm_attachNum FROM dbo.McMailboxMsg WHERE mm_id = @p0", msgId));
		}

		[Fact]
		public void AMalformedFileIsRefused()
		{
			string eml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eml");
			File.WriteAllText(eml, "this is not a message");
			MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, _groups);

			Assert.False(store.SaveIntoFolder(eml, Guid.NewGuid(), Guid.NewGuid(), Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, ""));
			// ErrorMessage names the method and the step that failed.
			Assert.Equal("SaveIntoFolder:ParseAll", store.ErrorMessage);
		}

		[Fact]
		public void QueuedMailCarriesTheMasterFlag()
		{
			MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, _groups);
			Guid withMaster = Guid.NewGuid(), plain = Guid.NewGuid(), reserved = Guid.NewGuid();

			// A non-empty address after the recipient gives the queue row the Master flag, and an
			// empty one leaves None.
			Assert.True(store.SendToSmtpSender(Guid.NewGuid(), MakeMessage("queued"), withMaster, "park@example.test", "kim@example.test", "boss@example.test", DateTime.Now));
			Assert.True(store.SendToSmtpSender(Guid.NewGuid(), MakeMessage("queued"), plain, "park@example.test", "kim@example.test", "", DateTime.Now));
			// ReserveToSmtpSender writes a scheduled send, here one day ahead, to
			// McSmtpsMsgReserve instead of the queue.
			Assert.True(store.ReserveToSmtpSender(Guid.NewGuid(), MakeMessage("later"), Guid.NewGuid(), reserved, "park@example.test", "kim@example.test", "", DateTime.Now.AddDays(1)));

			Assert.Equal((int)Mcsp.SenderQueueFlag.Master, TestData.Scalar("SELECT sq_flag FROM dbo.McSmtpsMsgQueue WHERE sq_msgid = @p0", withMaster));
			Assert.Equal((int)Mcsp.SenderQueueFlag.None, TestData.Scalar("SELECT sq_flag FROM dbo.McSmtpsMsgQueue WHERE sq_msgid = @p0", plain));
			Assert.Equal("kim@example.test", TestData.Scalar("SELECT sr_to FROM dbo.McSmtpsMsgReserve WHERE sr_msgid = @p0", reserved));
			Assert.True(File.Exists(_groups.GetMsgFilePath(TestData.MsgGroup, plain)));

			string nowhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "queued.eml");
			// The source sits in a directory that does not exist; running the call on a task with
			// a 10 second wait turns a hang into a failure instead of a blocked run, and the call
			// must return false.
			var missing = System.Threading.Tasks.Task.Run(() => store.SendToSmtpSender(Guid.NewGuid(), nowhere, Guid.NewGuid(), "park@example.test", "kim@example.test", "", DateTime.Now));
			Assert.True(missing.Wait(10000), "the copy of a file in a missing folder did not end");
			Assert.False(missing.Result);
		}

		[Fact]
		public void RepliesJoinTheirOriginalsGroupAndWebPushIsNoted()
		{
			Guid userId = Guid.NewGuid(), first = Guid.NewGuid(), reply = Guid.NewGuid();
			MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, _groups);
			// Both features are enabled for the user before saving, and the two saves below are
			// then expected to add two WebPush rows.
			store.SetInReplyToGroup(userId);
			store.AddToWebPush(userId);
			string original = MakeMessage("question");
			AuxMailParser parser = new AuxMailParser(false);
			Assert.True(parser.ParseAll(original, null, null, AuxMailParser.AttachFlag.AF_CountOnly));

			Assert.True(store.SaveIntoFolder(original, first, Guid.NewGuid(), Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, ""));
			// The reply carries the original's Message-ID as In-Reply-To, and both messages must
			// end up with the same grp_id in McMessageId2Mid.
			Assert.True(store.SaveIntoFolder(MakeMessage("Re: question", parser.FindFieldValue("Message-ID:")), reply, Guid.NewGuid(), Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, ""));

			Assert.Equal(TestData.Scalar("SELECT grp_id FROM dbo.McMessageId2Mid WHERE mm_id = @p0", first),
				TestData.Scalar("SELECT grp_id FROM dbo.McMessageId2Mid WHERE mm_id = @p0", reply));
			Assert.Equal(2, TestData.Scalar("SELECT COUNT(*) FROM dbo.WpuMailNotifyList WHERE du_id = @p0", userId));
		}
	}
}
