/*
 * Represents one mail message, either a stored message known by its id or an .eml file on disk.
 * For a file, Load runs AuxMailParser with the SupportSmtpUtf8 and WebTempPath settings from
 * GlobalConfig. It copies the parsed headers and bodies into the properties, and fills To, Cc and
 * Attachments. For a stored message, Move calls the server's move procedure with the id and then
 * records the new folder in FolderID.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// A message of a folder (by id, its list fields set by the folder) or of an .eml file (read
	/// by Load).
	/// </summary>
	public class Message {
		/// <summary>
		/// Stays Guid.Empty for a message built from an .eml path, since only the id constructor
		/// sets it.
		/// </summary>
		private Guid _id = Guid.Empty;
		private string _emlPath = "";
		private List<Recipient> _to = new List<Recipient>();
		private List<Recipient> _cc = new List<Recipient>();
		private AttachmentCollection _attachments = new AttachmentCollection();

		public Message(Guid messageId) {
			_id = messageId;
		}

		public Message(string emlPath) {
			_emlPath = emlPath;
			// The text fields start as "" here, so they are non-null before Load runs; the id
			// constructor leaves them null until a caller sets them.
			FromName = FromAddress = Subject = HtmlBody = TextBody = "";
		}

		public Guid ID { get { return _id; } }
		public Guid FgID { get; set; }
		public Guid FolderID { get; set; }
		public string FolderName { get; set; }
		public string FromName { get; set; }
		public string FromAddress { get; set; }
		public string SentTo { get; set; }
		public string Subject { get; set; }
		public string Summary { get; set; }
		public string HtmlBody { get; private set; }
		public string TextBody { get; private set; }
		public int Priority { get; set; }
		public int AttachCount { get; set; }
		public int Size { get; set; }
		public int Flag { get; set; }
		public bool New { get; set; }
		public DateTime RecvTime { get; set; }
		public DateTime SentTime { get; set; }
		public DateTime ActionTime { get; set; }
		public DateTime GroupCode { get; set; }
		public Mcsp.MsgActionFlag ActionFlag { get; set; }

		public List<Recipient> To {
			get { return _to; }
		}

		public List<Recipient> Cc {
			get { return _cc; }
		}

		public AttachmentCollection Attachments {
			get { return _attachments; }
		}

		/// <summary>
		/// Reads the headers, bodies and attachment names of the .eml file. With saveAttachments
		/// the attachments are also written into the web temp folder, and Attachments point at them.
		/// </summary>
		public void Load(bool saveAttachments) {
			AuxMailParser parser = new AuxMailParser(GlobalConfig.SupportSmtpUtf8);
			// A new GUID is made on each call and passed to the parser as the prefix for its
			// output in the shared web temp folder.
			string prefix = Guid.NewGuid().ToString();
			// Without saveAttachments the parser is only asked to count attachments. A false
			// result throws LoadFailException carrying the path, before any property is touched.
			if(!parser.ParseAll(_emlPath, GlobalConfig.WebTempPath, prefix, saveAttachments ? AuxMailParser.AttachFlag.AttachFile : AuxMailParser.AttachFlag.AF_CountOnly))
				throw new LoadFailException(_emlPath);

			FromName = parser.FromName;
			FromAddress = parser.FromAddress;
			Subject = parser.Subject;
			HtmlBody = parser.HtmlText;
			TextBody = parser.Text;
			Priority = parser.Priority;
			foreach(AuxRecipient rcpt in parser.To)
				_to.Add(new Recipient(rcpt.Name, rcpt.Address));
			foreach(AuxRecipient rcpt in parser.Cc)
				_cc.Add(new Recipient(rcpt.Name, rcpt.Address));
			foreach(AuxAttachContent attach in parser.Attachments)
				_attachments.Add(new Attachment(attach.FileName, attach.SaveFileName == "" ? "" : string.Format("{0}\\{1}", GlobalConfig.WebTempPath, attach.SaveFileName), ""));
			AttachCount = _attachments.Count;
		}

		public void Move(Guid folderId) {
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				conn.Open();
				// No transaction is passed (null). FolderID changes only after the call returns,
				// so an exception leaves the old value in place.
				Mcsp.McMailboxMsgMove(conn, null, _id, folderId);
			}
			FolderID = folderId;
		}
	}
}
