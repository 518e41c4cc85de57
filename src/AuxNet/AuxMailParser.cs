using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// Reads one .eml file (MIME parsing is handed on to MimeKit): sender, recipients, subject,
	/// plain and HTML text, priority, sent time, header fields, and the attachments, which it can
	/// also save as files.
	/// </summary>
	public class AuxMailParser
	{
		/// <summary>
		/// AF_CountOnly lists the attachments only; AttachFile also saves the content of each into
		/// the attachDir given to ParseAll.
		/// </summary>
		public enum AttachFlag
		{
			AF_CountOnly,
			AttachFile
		}

		// Priority: X-Priority's scale, 3 ("Normal") for a message that states none.
		private const int NormalPriority = 3;
		private const int HighestPriority = 1;
		private const int LowestPriority = 5;

		// Korean legacy charset, used for raw 8-bit header text that is not UTF-8 where the server
		// does not speak SMTPUTF8.
		private const int LegacyCodePage = 949;

		private bool _supportSmtpUtf8;
		private string _fromName = "";
		private string _fromAddress = "";
		private string _subject = "";
		private string _htmlText = "";
		private string _text = "";
		private int _priority = NormalPriority;
		private bool _hasSentTime = false;
		private DateTime _sentTimeUtc = DateTime.MinValue;
		private List<AuxRecipient> _to = new List<AuxRecipient>();
		private List<AuxRecipient> _cc = new List<AuxRecipient>();
		private List<AuxAttachContent> _attachments = new List<AuxAttachContent>();
		private List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// supportSmtpUtf8: raw (not RFC 2047 encoded) 8-bit header text is UTF-8 (RFC 6532). When
		/// false, such text that is not valid UTF-8 is read as the Korean legacy charset (CP949).
		/// </summary>
		public AuxMailParser(bool supportSmtpUtf8)
		{
			_supportSmtpUtf8 = supportSmtpUtf8;
		}

		/// <summary>
		/// Parses emlPath. Returns false when the file cannot be read or is not a message: MimeKit
		/// finds no header block at its start (empty, plain text, HTML, binary data), or none of
		/// its header fields is one MimeKit knows (From, To, Subject, Date, Message-ID, Received,
		/// Content-Type, X-Priority, ...). With AttachFile each attachment is saved into attachDir
		/// (created where missing) as "{attachNamePrefix}_{n}{.ext}", n counting from 1 and .ext
		/// taken from the attachment's file name or its MIME type; false also when a save fails
		/// (the files saved so far are deleted then). attachDir and attachNamePrefix are not used
		/// with AF_CountOnly.
		/// </summary>
		public bool ParseAll(string emlPath, string attachDir, string attachNamePrefix, AttachFlag flag)
		{
			Reset();

			MimeMessage message;
			try
			{
				using (FileStream stream = new FileStream(emlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					message = MimeMessage.Load(CreateParserOptions(), stream);
				}
			}
			catch (Exception)
			{
				return false;
			}

			if (!HasKnownHeader(message.Headers))
				return false;

			foreach (Header header in message.Headers)
				_fields.Add(new KeyValuePair<string, string>(header.Field, (header.Value != null) ? header.Value.Trim() : ""));

			MailboxAddress from = FirstMailbox(message.From);
			if (from == null)
				from = message.Sender;
			if (from != null)
			{
				_fromName = (from.Name != null) ? from.Name : "";
				_fromAddress = (from.Address != null) ? from.Address : "";
			}
			AddRecipients(_to, message.To);
			AddRecipients(_cc, message.Cc);

			_subject = (message.Subject != null) ? message.Subject : "";
			_htmlText = (message.HtmlBody != null) ? message.HtmlBody : "";
			_text = (message.TextBody != null) ? message.TextBody : "";
			_priority = ReadPriority(message.Headers);

			string date = message.Headers[HeaderId.Date];
			DateTimeOffset sent;
			if (date != null && DateUtils.TryParse(date, out sent))
			{
				_sentTimeUtc = sent.UtcDateTime;
				_hasSentTime = true;
			}

			List<MimeEntity> parts = new List<MimeEntity>();
			CollectAttachments(message.Body, parts);

			if (flag != AttachFlag.AttachFile)
			{
				foreach (MimeEntity part in parts)
					_attachments.Add(new AuxAttachContent(part.ContentId, "", FileNameOf(part)));
				return true;
			}

			string prefix = MakeSafeName(attachNamePrefix);
			if (prefix == "")
				prefix = "attach";

			List<string> saved = new List<string>();
			try
			{
				if (parts.Count > 0)
					Directory.CreateDirectory(attachDir);
				int n = 0;
				foreach (MimeEntity part in parts)
				{
					n++;
					string fileName = string.Format("{0}_{1}{2}", prefix, n, GetExtension(part));
					string path = Path.Combine(attachDir, fileName);
					saved.Add(path);
					SaveContent(part, path);
					_attachments.Add(new AuxAttachContent(part.ContentId, fileName, FileNameOf(part)));
				}
			}
			catch (Exception)
			{
				foreach (string path in saved)
				{
					try { File.Delete(path); }
					catch { }
				}
				Reset();
				return false;
			}
			return true;
		}

		/// <summary>
		/// The value of the first header field of that name ("Message-ID:" or "Message-ID", any
		/// case), unfolded and trimmed; "" when the message has no such field.
		/// </summary>
		public string FindFieldValue(string fieldName)
		{
			if (fieldName == null)
				return "";
			string name = fieldName.Trim();
			if (name.EndsWith(":"))
				name = name.Substring(0, name.Length - 1).TrimEnd();
			foreach (KeyValuePair<string, string> field in _fields)
			{
				if (string.Compare(field.Key, name, StringComparison.OrdinalIgnoreCase) == 0)
					return field.Value;
			}
			return "";
		}

		public List<AuxAttachContent> Attachments
		{
			get { return _attachments; }
		}

		public List<AuxRecipient> To
		{
			get { return _to; }
		}

		public List<AuxRecipient> Cc
		{
			get { return _cc; }
		}

		public string FromName
		{
			get { return _fromName; }
		}

		public string FromAddress
		{
			get { return _fromAddress; }
		}

		public string Subject
		{
			get { return _subject; }
		}

		/// <summary>
		/// The HTML body; "" when the message has none.
		/// </summary>
		public string HtmlText
		{
			get { return _htmlText; }
		}

		/// <summary>
		/// The plain text body; "" when the message has none.
		/// </summary>
		public string Text
		{
			get { return _text; }
		}

		/// <summary>
		/// 1 (highest) to 5 (lowest), read from X-Priority, else from Importance, Priority or
		/// X-MSMail-Priority (high/urgent 1, normal 3, low/non-urgent 5); 3 when none is given.
		/// </summary>
		public int Priority
		{
			get { return _priority; }
		}

		/// <summary>
		/// The Date header as UTC. Throws FormatException when the message has no Date header or
		/// one that cannot be read, InvalidOperationException when nothing was parsed.
		/// </summary>
		public DateTime SentTimeUTC
		{
			get
			{
				if (!_hasSentTime)
				{
					if (_fields.Count == 0)
						throw new InvalidOperationException("No message has been parsed.");
					throw new FormatException("The message has no valid Date header.");
				}
				return _sentTimeUtc;
			}
		}

		private void Reset()
		{
			_fromName = "";
			_fromAddress = "";
			_subject = "";
			_htmlText = "";
			_text = "";
			_priority = NormalPriority;
			_hasSentTime = false;
			_sentTimeUtc = DateTime.MinValue;
			_to = new List<AuxRecipient>();
			_cc = new List<AuxRecipient>();
			_attachments = new List<AuxAttachContent>();
			_fields = new List<KeyValuePair<string, string>>();
		}

		private ParserOptions CreateParserOptions()
		{
			ParserOptions options = ParserOptions.Default.Clone();
			// MimeKit tries UTF-8 first and uses CharsetEncoding for raw 8-bit text that is not.
			if (_supportSmtpUtf8)
				options.CharsetEncoding = System.Text.Encoding.UTF8;
			else
			{
				try
				{
					options.CharsetEncoding = System.Text.Encoding.GetEncoding(LegacyCodePage);
				}
				catch (Exception)
				{
					// No CP949 in this runtime: MimeKit's own fallback stays.
				}
			}
			return options;
		}

		private static bool HasKnownHeader(HeaderList headers)
		{
			foreach (Header header in headers)
			{
				if (header.Id != HeaderId.Unknown)
					return true;
			}
			return false;
		}

		private static MailboxAddress FirstMailbox(InternetAddressList list)
		{
			foreach (MailboxAddress mailbox in list.Mailboxes)
				return mailbox;
			return null;
		}

		// Members of a group ("team: a@x, b@y;") are listed one by one.
		private static void AddRecipients(List<AuxRecipient> recipients, InternetAddressList list)
		{
			foreach (MailboxAddress mailbox in list.Mailboxes)
				recipients.Add(new AuxRecipient(mailbox.Name, mailbox.Address));
		}

		private static int ReadPriority(HeaderList headers)
		{
			string value = headers["X-Priority"];
			if (value != null)
			{
				value = value.Trim();
				int digits = 0;
				while (digits < value.Length && digits < 9 && char.IsDigit(value[digits]))
					digits++;
				if (digits > 0)
				{
					int priority = int.Parse(value.Substring(0, digits));
					if (priority < HighestPriority)
						return HighestPriority;
					if (priority > LowestPriority)
						return LowestPriority;
					return priority;
				}
			}

			foreach (string name in new string[] { "Importance", "Priority", "X-MSMail-Priority" })
			{
				value = headers[name];
				if (value == null)
					continue;
				value = value.Trim().ToLowerInvariant();
				if (value == "high" || value == "urgent")
					return HighestPriority;
				if (value == "low" || value == "non-urgent")
					return LowestPriority;
				if (value == "normal")
					return NormalPriority;
			}
			return NormalPriority;
		}

		// Every part that is not the message's text: parts marked as attachments, inline images
		// and other non-text parts, attached messages, and text parts that carry a file name.
		private static void CollectAttachments(MimeEntity entity, List<MimeEntity> parts)
		{
			if (entity == null)
				return;

			Multipart multipart = entity as Multipart;
			if (multipart != null)
			{
				foreach (MimeEntity child in multipart)
					CollectAttachments(child, parts);
				return;
			}

			TextPart text = entity as TextPart;
			if (text != null && (text.IsPlain || text.IsHtml) && !text.IsAttachment && string.IsNullOrEmpty(text.FileName))
				return;

			parts.Add(entity);
		}

		private static void SaveContent(MimeEntity entity, string path)
		{
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				MessagePart messagePart = entity as MessagePart;
				if (messagePart != null)
				{
					if (messagePart.Message != null)
					{
						FormatOptions options = FormatOptions.Default.Clone();
						options.NewLineFormat = NewLineFormat.Dos;
						messagePart.Message.WriteTo(options, stream);
					}
					return;
				}

				MimePart part = entity as MimePart;
				if (part != null && part.Content != null)
					part.Content.DecodeTo(stream);
			}
		}

		// ".ext" from the part's file name where that is short and plain, else from its MIME type;
		// "" when neither gives one.
		private static string GetExtension(MimeEntity entity)
		{
			string fileName = null;
			MimePart part = entity as MimePart;
			if (part != null)
				fileName = part.FileName;
			else if (entity.ContentDisposition != null)
				fileName = entity.ContentDisposition.FileName;
			if (fileName == null)
				fileName = entity.ContentType.Name;

			if (fileName != null)
			{
				int dot = fileName.LastIndexOf('.');
				if (dot >= 0 && dot < fileName.Length - 1)
				{
					string ext = fileName.Substring(dot + 1);
					if (ext.Length <= 10 && IsPlainName(ext))
						return "." + ext;
				}
			}

			if (entity is MessagePart)
				return ".eml";
			string mimeExt;
			if (MimeTypes.TryGetExtension(entity.ContentType.MimeType, out mimeExt))
				return mimeExt;
			return "";
		}

		private static string FileNameOf(MimeEntity part)
		{
			MimePart mimePart = part as MimePart;
			return (mimePart != null) ? mimePart.FileName : null;
		}

		private static bool IsPlainName(string text)
		{
			foreach (char c in text)
			{
				if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
					return false;
			}
			return true;
		}

		private static string MakeSafeName(string text)
		{
			if (text == null)
				return "";
			StringBuilder name = new StringBuilder();
			foreach (char c in text.Trim())
			{
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.')
					name.Append(c);
				else
					name.Append('_');
			}
			return name.ToString();
		}
	}
}
