/*
 * Sends one text message with a calendar alternative to two recipients through NewMessage.Send. It
 * then finds the queued row in McSmtpsMsgQueue by the joined recipient list and the default SMTP
 * sender id, reads that message's file from the message file group and parses it back with
 * AuxMailParser. Last, it counts the messages in the user's mcSent mailbox to check that a sent
 * copy was kept.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class MailTests
	{
		[Fact]
		public void NewMessageQueuesARealMessageWithItsPartsAndKeepsASentCopy()
		{
			// The file groups are set up first, because the queued file is located through
			// GlobalConfig.FileGroup below.
			TestData.AddFileGroups();
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "frank");
			NewMessage message = new NewMessage();
			message.Format = NewMessage.MessageFormat.Text;
			message.Encoding = NewMessage.MessageEncoding.Base64;
			message.Charset = "utf-8";
			message.FromName = "Frank";
			message.FromAddr = "frank@example.test";
			message.ReplyTo = "frank@example.test";
			message.Subject = "Planning " + Guid.NewGuid().ToString("N");
			message.TextBody = "See you there";
			message.AlterTextBody = "BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n";
			// A full, folded header for the alternative part; its media type and method must
			// appear in the written file.
			message.AlterTextContentType = "Content-Type: text/calendar;\r\n\tcharset=utf-8;method=REQUEST;\r\n\tname=\"meeting.ics\"\r\n";
			message.To.Add(new Recipient("Kim", "kim@example.test"));
			message.To.Add(new Recipient("Lee", "lee@example.test"));

			message.Send(true, "", userId, "", false);

			Guid msgId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// sq_to holds the recipients comma-joined, and ordering by sq_schedule descending
				// takes the newest row if earlier runs queued the same recipients.
				SqlCommand cmd = new SqlCommand("SELECT sq_msgid FROM dbo.McSmtpsMsgQueue WHERE sq_to = @to AND ss_id = @ss ORDER BY sq_schedule DESC", conn);
				cmd.Parameters.AddWithValue("@to", "kim@example.test,lee@example.test");
				cmd.Parameters.AddWithValue("@ss", new Guid(Mcsp.DEFAULT_SMTPS_ID));
				msgId = (Guid)cmd.ExecuteScalar();
			}
			string eml = GlobalConfig.FileGroup.GetMsgFilePath(TestData.MsgGroup, msgId);
			string text = File.ReadAllText(eml);
			Assert.Contains("multipart/alternative", text);
			Assert.Contains("text/calendar", text);
			Assert.Contains("method=REQUEST", text);
			Assert.Contains("Reply-To: frank@example.test", text);
			AuxMailParser parser = new AuxMailParser(false);
			// The parse must succeed, see both To addresses and find the plain body text.
			Assert.True(parser.ParseAll(eml, null, null, AuxMailParser.AttachFlag.AF_CountOnly));
			Assert.Equal(2, parser.To.Count);
			Assert.Contains("See you there", parser.Text);

			// The kept copy is found by joining message, folder and mailbox down to the owner's
			// mcSent mailbox.
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McMailboxMsg m JOIN dbo.McMailboxFolder f ON f.md_id = m.md_id JOIN dbo.McRsMailbox b ON b.mb_id = f.mb_id WHERE b.mb_owner_id = @p0 AND b.mb_name = 'mcSent'", userId));
		}
	}
}
