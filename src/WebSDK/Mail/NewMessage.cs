using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// Composes a message with AuxMailMaker and hands it to the server's SMTP sender
	/// (McSmtpsMsgQueue through AuxLib.MailboxMsg).
	/// </summary>
	public class NewMessage {
		public enum MessageFormat {
			Text,
			Html
		}

		public enum MessageEncoding {
			Base64
		}

		private List<Recipient> _to = new List<Recipient>();

		public MessageFormat Format { private get; set; }
		public MessageEncoding Encoding { private get; set; }
		public string Charset { private get; set; }
		public string FromName { private get; set; }
		public string FromAddr { private get; set; }
		public string ReplyTo { private get; set; }
		public string Subject { private get; set; }
		public string TextBody { private get; set; }
		/// <summary>A second form of the body, e.g. an iCalendar.</summary>
		public string AlterTextBody { private get; set; }
		/// <summary>The alternative part's header line "Content-Type: ..." (it may be folded).</summary>
		public string AlterTextContentType { private get; set; }

		/// <summary>Whether the recipients go into the sender's recently used addresses (no such list is kept here).</summary>
		public bool AddRecentUsed { private get; set; }

		public List<Recipient> To {
			get { return _to; }
		}

		/// <summary>
		/// Queues the message for the default SMTP sender. With saveToSent a copy is also stored in
		/// the sender's Sent folder; inReplyTo, where not "", is the Message-ID answered; masterAddr
		/// is handed to the sender's queue; with requestReceipt a read receipt is asked for.
		/// </summary>
		public void Send(bool saveToSent, string inReplyTo, Guid domainUserId, string masterAddr, bool requestReceipt) {
			AuxMailMaker maker = new AuxMailMaker(GlobalConfig.SupportSmtpUtf8);
			List<string> toAddrs = new List<string>();
			foreach(Recipient rcpt in _to) {
				maker.To.Add(new AuxRcpt(rcpt.Address, rcpt.Name));
				toAddrs.Add(rcpt.Address);
			}
			maker.FromAddress = FromAddr;
			maker.FromName = FromName;
			maker.Charset = Charset ?? "utf-8";
			maker.Subject = Subject;
			maker.Body = TextBody;
			maker.BodyFormat = Format == MessageFormat.Html ? AuxMailMaker.BodyFormatType.Html : AuxMailMaker.BodyFormatType.Text;
			maker.Encoding = AuxMailMaker.EncodingType.Base64;
			if(!string.IsNullOrEmpty(ReplyTo))
				maker.AddExtHeader("Reply-To", ReplyTo);
			if(!string.IsNullOrEmpty(inReplyTo))
				maker.AddExtHeader("In-Reply-To", inReplyTo);
			if(requestReceipt)
				maker.AddExtHeader("Disposition-Notification-To", FromAddr);
			if(!string.IsNullOrEmpty(AlterTextBody)) {
				maker.AlterBody = AlterTextBody;
				maker.AlterContentType = AlterTextContentType.Replace("\r\n", "").Replace("\t", " ").Trim().Substring("Content-Type:".Length);
			}

			Guid msgId = Guid.NewGuid();
			string emlPath = string.Format("{0}\\{1}.eml", GlobalConfig.WebTempPath, msgId);
			int size = 0;
			if(!maker.CreateSaveMsg(emlPath, ref size))
				throw new IOException("The message could not be written: " + size);
			try {
				MailboxMsg store = new MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);
				if(!store.SendToSmtpSender(new Guid(Mcsp.DEFAULT_SMTPS_ID), emlPath, msgId, FromAddr, string.Join(",", toAddrs.ToArray()), masterAddr, DateTime.Now))
					throw new IOException(store.ErrorMessage);
				if(saveToSent) {
					using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
						DataTable root = Mcsp.McMailboxFolderSelectRoot(conn, domainUserId, Mcsp.MAILBOX_SENT).Tables[0];
						if(root.Rows.Count > 0)
							store.SaveIntoFolder(emlPath, Guid.NewGuid(), (Guid)root.Rows[0]["md_id"], Mcsp.MsgNewFlag.Read, Mcsp.MsgActionFlag.Sent, "");
					}
				}
			}
			finally {
				File.Delete(emlPath);
			}
		}
	}
}
