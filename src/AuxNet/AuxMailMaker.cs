using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// Builds a message (plain text or HTML body, with an alternative form where AlterBody is set)
	/// and writes it as an .eml file.
	/// The MIME work is handed on to MimeKit. The file has CRLF line ends and the headers Date,
	/// From, To, Subject, Message-ID, MIME-Version, the extra headers of AddExtHeader, then
	/// Content-Type and Content-Transfer-Encoding of the body.
	/// </summary>
	public class AuxMailMaker
	{
		/// <summary>
		/// The body's format. Html and HTML are the same (callers use both spellings).
		/// </summary>
		public enum BodyFormatType
		{
			Text,
			Html,
			HTML
		}

		/// <summary>
		/// The body's Content-Transfer-Encoding: Encoding8Bit writes the text as it is under
		/// "8bit"; Base64 encodes it; Raw writes the text as it is and labels it by what it holds
		/// ("7bit" for ASCII only, "8bit" otherwise, "binary" where a line is longer than 998 bytes
		/// or a NUL byte occurs).
		/// </summary>
		public enum EncodingType
		{
			Encoding8Bit,
			Base64,
			Raw
		}

		// Header fields that a transport prepends; AddExtHeader puts them on top of the message.
		private static readonly string[] TraceHeaders = new string[] { "Received", "Return-Path" };

		private const int MaxLineLength = 998;

		private bool _supportSmtpUtf8;
		private List<AuxRcpt> _to = new List<AuxRcpt>();
		private BodyFormatType _bodyFormat = BodyFormatType.Text;
		private EncodingType _encoding = EncodingType.Encoding8Bit;
		private string _fromAddress = "";
		private string _fromName = "";
		private string _charset = "utf-8";
		private string _subject = "";
		private string _body = "";
		private string _alterBody = "";
		private string _alterContentType = "text/plain";
		private List<KeyValuePair<string, string>> _extHeaders = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// Same as AuxMailMaker(false): non-ASCII header text is RFC 2047 encoded.
		/// </summary>
		public AuxMailMaker() : this(false)
		{
		}

		/// <summary>
		/// supportSmtpUtf8: when true, non-ASCII header text is written as raw UTF-8 (RFC 6532);
		/// when false, it is RFC 2047 encoded in Charset.
		/// </summary>
		public AuxMailMaker(bool supportSmtpUtf8)
		{
			_supportSmtpUtf8 = supportSmtpUtf8;
		}

		public List<AuxRcpt> To
		{
			get { return _to; }
		}

		public BodyFormatType BodyFormat
		{
			set { _bodyFormat = value; }
		}

		public EncodingType Encoding
		{
			set { _encoding = value; }
		}

		public string FromAddress
		{
			set { _fromAddress = (value != null) ? value.Trim() : ""; }
		}

		public string FromName
		{
			set { _fromName = (value != null) ? value.Trim() : ""; }
		}

		/// <summary>
		/// The charset of the body and of the RFC 2047 encoded header text; "utf-8" unless set.
		/// </summary>
		public string Charset
		{
			set { _charset = (value != null && value.Trim() != "") ? value.Trim() : "utf-8"; }
		}

		public string Subject
		{
			set { _subject = (value != null) ? value : ""; }
		}

		public string Body
		{
			set { _body = (value != null) ? value : ""; }
		}

		/// <summary>
		/// A second form of the body (an iCalendar, say): when set, the message is
		/// multipart/alternative with the body first and this part, of AlterContentType, second.
		/// </summary>
		public string AlterBody
		{
			set { _alterBody = (value != null) ? value : ""; }
		}

		/// <summary>
		/// The Content-Type value of AlterBody, e.g. "text/calendar; method=REQUEST".
		/// </summary>
		public string AlterContentType
		{
			set { _alterContentType = value; }
		}

		/// <summary>
		/// Adds one more header field (a trailing ':' on the name is dropped). Fields are written
		/// in the order added, after the standard ones; Received and Return-Path go on top of the
		/// message, as a transport puts them.
		/// </summary>
		public void AddExtHeader(string name, string value)
		{
			_extHeaders.Add(new KeyValuePair<string, string>(name.TrimEnd(':'), (value != null) ? value : ""));
		}

		/// <summary>
		/// Writes the message to emlPath (created or overwritten). On success returns true and n
		/// is the size of the file in bytes. On failure returns false and n is a negative error
		/// code: the HResult of the exception (e.g. 0x80070003 path not found, 0x80070005 access
		/// denied), or -1 where that is not negative; a partly written file is deleted.
		/// </summary>
		public bool CreateSaveMsg(string emlPath, ref int n)
		{
			MimeMessage message;
			try
			{
				message = BuildMessage();
			}
			catch (Exception ex)
			{
				n = ErrorCode(ex);
				return false;
			}

			FormatOptions options = FormatOptions.Default.Clone();
			options.NewLineFormat = NewLineFormat.Dos;
			options.International = _supportSmtpUtf8;

			FileStream stream = null;
			try
			{
				stream = new FileStream(emlPath, FileMode.Create, FileAccess.Write, FileShare.None);
			}
			catch (Exception ex)
			{
				n = ErrorCode(ex);
				return false;
			}

			try
			{
				using (stream)
				{
					message.WriteTo(options, stream);
					stream.Flush();
					n = (int)stream.Length;
				}
				return true;
			}
			catch (Exception ex)
			{
				n = ErrorCode(ex);
				try { File.Delete(emlPath); }
				catch { }
				return false;
			}
		}

		private MimeMessage BuildMessage()
		{
			System.Text.Encoding headerEncoding = System.Text.Encoding.GetEncoding(_charset);
			MimeMessage message = new MimeMessage();

			message.Date = DateTimeOffset.Now;
			if (_fromAddress != "" || _fromName != "")
				message.From.Add(new MailboxAddress(headerEncoding, _fromName, _fromAddress));
			foreach (AuxRcpt rcpt in _to)
			{
				if (rcpt != null && (rcpt.Address != "" || rcpt.Name != ""))
					message.To.Add(new MailboxAddress(headerEncoding, rcpt.Name, rcpt.Address));
			}
			message.Headers.Replace(HeaderId.Subject, headerEncoding, _subject);
			string domain = GetDomain(_fromAddress);
			message.MessageId = (domain != null) ? MimeUtils.GenerateMessageId(domain) : MimeUtils.GenerateMessageId();
			message.MimeVersion = new Version(1, 0);

			int traceCount = 0;
			foreach (KeyValuePair<string, string> ext in _extHeaders)
			{
				Header header = new Header(headerEncoding, ext.Key, ext.Value);
				if (IsTraceHeader(ext.Key))
					message.Headers.Insert(traceCount++, header);
				else
					message.Headers.Add(header);
			}

			bool html = (_bodyFormat == BodyFormatType.Html || _bodyFormat == BodyFormatType.HTML);
			TextPart body = new TextPart(html ? "html" : "plain");
			// Text goes in its canonical form, CRLF line ends, whatever the transfer encoding.
			body.SetText(headerEncoding, ToCrLf(_body));
			body.ContentTransferEncoding = GetContentEncoding(headerEncoding);
			message.Body = body;
			if (_alterBody != "")
			{
				ContentType type = ContentType.Parse(_alterContentType);
				TextPart alter = new TextPart(type.MediaSubtype);
				alter.SetText(headerEncoding, ToCrLf(_alterBody));
				foreach (Parameter param in type.Parameters)
					alter.ContentType.Parameters[param.Name] = param.Value;
				alter.ContentTransferEncoding = body.ContentTransferEncoding;
				message.Body = new MultipartAlternative(body, alter);
			}

			return message;
		}

		private ContentEncoding GetContentEncoding(System.Text.Encoding charsetEncoding)
		{
			if (_encoding == EncodingType.Base64)
				return ContentEncoding.Base64;
			if (_encoding == EncodingType.Encoding8Bit)
				return ContentEncoding.EightBit;

			// Raw: the text as it is, labelled by what it holds.
			byte[] bytes = charsetEncoding.GetBytes(ToCrLf(_body));
			bool eightBit = false;
			int lineLength = 0;
			foreach (byte b in bytes)
			{
				if (b == 0)
					return ContentEncoding.Binary;
				if (b == (byte)'\n')
				{
					lineLength = 0;
					continue;
				}
				if (b != (byte)'\r' && ++lineLength > MaxLineLength)
					return ContentEncoding.Binary;
				if (b > 127)
					eightBit = true;
			}
			return eightBit ? ContentEncoding.EightBit : ContentEncoding.SevenBit;
		}

		private static string ToCrLf(string text)
		{
			return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
		}

		private static bool IsTraceHeader(string name)
		{
			foreach (string trace in TraceHeaders)
			{
				if (string.Compare(trace, name, StringComparison.OrdinalIgnoreCase) == 0)
					return true;
			}
			return false;
		}

		// The domain of the sender's address names the Message-ID; MimeKit takes the host name
		// where there is none.
		private static string GetDomain(string address)
		{
			int at = address.LastIndexOf('@');
			if (at < 0)
				return null;
			string domain = address.Substring(at + 1).Trim('>', ' ');
			return (domain != "") ? domain : null;
		}

		private static int ErrorCode(Exception ex)
		{
			return (ex.HResult < 0) ? ex.HResult : -1;
		}
	}
}
