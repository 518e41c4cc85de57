using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.Parser
{
	/// <summary>
	/// Reads an iCalendar stream (RFC 5545) and reports every content line
	/// NAME[;PARAM=value[,value]...]:value to an IEmitter (see IEmitter for the call sequences).
	/// Lines are unfolded first: a line starting with a space or tab continues the previous one
	/// (CRLF, LF or CR line ends). Blank lines are skipped. A line with an error is recorded and
	/// skipped as a whole, and parsing goes on with the next line.
	/// Errors: no BEGIN:VCALENDAR, anything outside the one VCALENDAR block, an END that does not
	/// close the innermost open BEGIN, a BEGIN without END, a component not directly inside
	/// VCALENDAR, a name not starting with a letter, a parameter without '=' or with a bad quote,
	/// a line without the ':' before its value, and an RRULE part without '='.
	/// </summary>
	public class Parser
	{
		private static readonly string[] ruleProps = { "rrule", "exrule" };
		private static readonly string[] mailtoProps = { "attendee", "organizer" };
		private static readonly string[] valueProps = { "dtstart", "dtend", "dtstamp", "due", "completed", "created", "lastModified", "recurrenceId", "exdate", "rdate", "trigger" };
		private static readonly string[] symbolicProps = { "action", "calscale", "class", "status", "transp" };
		private static readonly string[] uriProps = { "url", "tzurl" };
		private static readonly string[] components = { "Vevent", "Vtodo", "Vjournal", "Vfreebusy", "Vtimezone" };
		private static readonly string[] resources = { "Valarm", "standard", "daylight" };
		private static readonly Regex durationRegex = new Regex(@"^([+-]?)P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$", RegexOptions.IgnoreCase);

		private TextReader source;
		private IEmitter emitter;
		private List<string> errors = new List<string>();
		private Stack<string> open = new Stack<string>();	// element names of the open BEGIN blocks
		private bool calendarSeen;
		private string pending;		// physical line read ahead
		private int physical;		// number of the last physical line read
		private int lineNo;			// number of the line where the current logical line starts

		public Parser(TextReader source, IEmitter emitter)
		{
			this.source = source;
			this.emitter = emitter;
			emitter.VParser = this;
		}

		public bool HasErrors
		{
			get { return this.errors.Count > 0; }
		}

		public void Parse()
		{
			this.emitter.doIntro();
			string line;
			while ((line = ReadLogicalLine()) != null)
			{
				if (line.Trim().Length > 0)
					ParseLine(line);
			}
			if (!this.calendarSeen)
				Error("no BEGIN:VCALENDAR");
			foreach (string name in this.open)
				Error("BEGIN:" + name + " has no END");
			this.emitter.doOutro();
		}

		private void Error(string message)
		{
			this.errors.Add("line " + this.lineNo + ": " + message);
		}

		private bool Advance()
		{
			this.pending = this.source.ReadLine();
			if (this.pending == null)
				return false;
			if (this.physical++ == 0 && this.pending.Length > 0 && this.pending[0] == '\uFEFF')
				this.pending = this.pending.Substring(1);
			return true;
		}

		private string ReadLogicalLine()
		{
			if (this.pending == null && !Advance())
				return null;
			StringBuilder sb = new StringBuilder(this.pending);
			this.lineNo = this.physical;
			while (Advance() && this.pending.Length > 0 && (this.pending[0] == ' ' || this.pending[0] == '\t'))
				sb.Append(this.pending, 1, this.pending.Length - 1);
			return sb.ToString();
		}

		private void ParseLine(string line)
		{
			int pos = 0;
			string name = ReadName(line, ref pos);
			if (name == null)
			{
				Error("a name starting with a letter was expected: " + line);
				return;
			}

			List<string[]> parms = new List<string[]>();
			while (pos < line.Length && line[pos] == ';')
			{
				pos++;
				string key = ReadName(line, ref pos);
				if (key == null || pos >= line.Length || line[pos] != '=')
				{
					Error("PARAM=value expected after ';' in " + name);
					return;
				}
				StringBuilder val = new StringBuilder();
				do
				{
					pos++;	// skips the '=' or the ','
					if (pos < line.Length && line[pos] == '"')
					{
						int close = line.IndexOf('"', pos + 1);
						if (close < 0)
						{
							Error("unterminated quoted value of " + key + " in " + name);
							return;
						}
						val.Append(line, pos + 1, close - pos - 1);
						pos = close + 1;
					}
					else
					{
						int start = pos;
						while (pos < line.Length && line[pos] != ';' && line[pos] != ':' && line[pos] != ',' && line[pos] != '"')
							pos++;
						val.Append(line, start, pos - start);
					}
					if (pos < line.Length && line[pos] == ',')
						val.Append(',');
				} while (pos < line.Length && line[pos] == ',');
				parms.Add(new string[] { key, Caret(val.ToString()) });
			}
			if (pos >= line.Length || line[pos] != ':')
			{
				Error("':' expected before the value of " + name);
				return;
			}
			string value = line.Substring(pos + 1);

			string upper = name.ToUpperInvariant();
			if (upper == "BEGIN" || upper == "END")
			{
				int vpos = 0;
				string block = ReadName(value, ref vpos);
				if (block == null || vpos != value.Length || parms.Count > 0)
				{
					Error("bad " + line);
					return;
				}
				block = ElementName(block);
				if (block[0] == 'v')
					block = "V" + block.Substring(1);
				if (upper == "BEGIN")
					Begin(block);
				else
					End(block);
				return;
			}
			if (this.open.Count == 0)
			{
				Error(name + " outside BEGIN:VCALENDAR ... END:VCALENDAR");
				return;
			}

			Token id = new Token(ElementName(name));
			Token iprop = null;
			List<Token[]> attrs = new List<Token[]>();
			foreach (string[] p in parms)
			{
				string key = ElementName(p[0]);
				if (key == "value")
					iprop = new Token(Xml(p[1]));
				else
					attrs.Add(new Token[] { new Token(key), new Token(Xml(p[1])) });
			}
			string kind = id.TokenText;

			if (Array.IndexOf(ruleProps, kind) >= 0)
			{
				List<Token[]> parts = new List<Token[]>();
				foreach (string part in value.Split(';'))
				{
					if (part.Length == 0)
						continue;
					int eq = part.IndexOf('=');
					int kpos = 0;
					string key = eq > 0 ? ReadName(part.Substring(0, eq), ref kpos) : null;
					if (key == null || kpos != eq)
					{
						Error("NAME=value expected in " + name + ": " + part);
						return;
					}
					parts.Add(new Token[] { new Token(ElementName(key)), new Token(Xml(part.Substring(eq + 1))) });
				}
				parts.AddRange(attrs);
				this.emitter.doResourceBegin(id);
				Attributes(parts);
				this.emitter.doEnd(id);
			}
			else if (Array.IndexOf(mailtoProps, kind) >= 0)
			{
				this.emitter.doID(id);
				this.emitter.doMailto(new Token(Xml(value.Trim())));
				Attributes(attrs);
				this.emitter.doEnd(id);
			}
			else if (Array.IndexOf(valueProps, kind) >= 0)
			{
				// DURATION is TRIGGER's default type: the emitter reads a duration when no type is
				// given, in the [-]PT form that Duration produces.
				if (iprop != null && iprop.TokenText.ToUpperInvariant() == "DURATION")
					iprop = null;
				this.emitter.doID(id);
				this.emitter.doValueProperty(new Token(Xml(iprop == null ? Duration(value.Trim()) : value.Trim())), iprop);
				Attributes(attrs);
				this.emitter.doEnd(id);
			}
			else if (Array.IndexOf(symbolicProps, kind) >= 0)
			{
				int vpos = 0;
				this.emitter.doID(id);
				if (ReadName(value, ref vpos) != null && vpos == value.Length)
					this.emitter.doSymbolic(new Token(value));
				else
					this.emitter.doResource(new Token(Xml(value)));
			}
			else if (iprop != null ? iprop.TokenText.ToUpperInvariant() == "URI" : Array.IndexOf(uriProps, kind) >= 0)
			{
				this.emitter.doID(id);
				this.emitter.doURIResource(new Token(Xml(value.Trim())));
			}
			else
			{
				Token val = new Token(Xml(Unescape(value)));
				this.emitter.doID(id);
				if (iprop != null)
					this.emitter.doIprop(val, iprop);
				this.emitter.doRest(val, id);
			}
		}

		private void Begin(string block)
		{
			Token t = new Token(block);
			if (block == "Vcalendar")
			{
				if (this.open.Count > 0 || this.calendarSeen)
				{
					Error(this.open.Count > 0 ? "VCALENDAR inside " + this.open.Peek() : "a second VCALENDAR");
					return;
				}
				this.calendarSeen = true;
				this.emitter.doComponentBegin(t);
			}
			else if (this.open.Count == 0)
			{
				Error("BEGIN:" + block + " outside VCALENDAR");
				return;
			}
			else if (Array.IndexOf(components, block) >= 0)
			{
				if (this.open.Peek() != "Vcalendar")
				{
					Error(block + " inside " + this.open.Peek());
					return;
				}
				this.emitter.doComponent();
				this.emitter.doComponentBegin(t);
			}
			else if (Array.IndexOf(resources, block) >= 0)
			{
				this.emitter.doResourceBegin(t);
			}
			else
			{
				this.emitter.doBegin(t);
			}
			this.open.Push(block);
		}

		private void End(string block)
		{
			if (this.open.Count == 0 || this.open.Peek() != block)
			{
				Error("END:" + block + (this.open.Count == 0 ? " without BEGIN" : " while " + this.open.Peek() + " is open"));
				return;
			}
			this.open.Pop();
			this.emitter.doEnd(new Token(block));
			if (Array.IndexOf(components, block) >= 0)
				this.emitter.doEndComponent();
		}

		private void Attributes(List<Token[]> list)
		{
			foreach (Token[] kv in list)
				this.emitter.doAttribute(kv[0], kv[1]);
		}

		// Letters, digits and '-', starting with a letter; null when there is none at pos.
		private static string ReadName(string s, ref int pos)
		{
			int start = pos;
			while (pos < s.Length && (Char.IsLetterOrDigit(s[pos]) && s[pos] < 128 || s[pos] == '-'))
				pos++;
			if (pos == start || !Char.IsLetter(s[start]))
				return null;
			return s.Substring(start, pos - start);
		}

		// "X-MICROSOFT-CDO-BUSYSTATUS" gives "x_microsoftCdoBusystatus", "TZID" gives "tzid".
		private static string ElementName(string name)
		{
			string s = name.ToLowerInvariant();
			if (s.StartsWith("x-"))
				s = "x_" + s.Substring(2);
			return Token.CamelCase(s);
		}

		// Rewrites a duration as [-]PT{days}D{hours}H{minutes}M (weeks as days, seconds dropped);
		// other text is returned unchanged. "-P1W" gives "-PT7D0H0M".
		private static string Duration(string s)
		{
			Match m = durationRegex.Match(s);
			if (!m.Success || s.EndsWith("T", StringComparison.OrdinalIgnoreCase))
				return s;
			int days = (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) * 7 : 0) + (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
			return (m.Groups[1].Value == "-" ? "-" : "") + "PT" + days + "D" + (m.Groups[4].Success ? m.Groups[4].Value : "0") + "H" + (m.Groups[5].Success ? m.Groups[5].Value : "0") + "M";
		}

		// TEXT escapes: \n \N give a line feed, \, \; \: \\ the character itself; \r (written by
		// iCalendar.WriteMultiLine) gives a carriage return. Other backslashes are kept.
		private static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					string rep = null;
					switch (s[i + 1])
					{
						case 'n': case 'N': rep = "\n"; break;
						case 'r': case 'R': rep = "\r"; break;
						case ',': case ';': case ':': case '\\': rep = s[i + 1].ToString(); break;
					}
					if (rep != null)
					{
						sb.Append(rep);
						i++;
						continue;
					}
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		// RFC 6868 parameter value escapes: ^n line feed, ^' double quote, ^^ caret.
		private static string Caret(string s)
		{
			return s.IndexOf('^') < 0 ? s : Regex.Replace(s, @"\^[n'^]", delegate(Match m) { return m.Value[1] == 'n' ? "\n" : m.Value[1] == '\'' ? "\"" : "^"; });
		}

		// Escapes for element text and single-quoted attributes; CR is kept as a character
		// reference, other control characters that XML forbids are dropped.
		private static string Xml(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&apos;"); break;
					case '\r': sb.Append("&#13;"); break;
					default:
						if (c >= ' ' && c != '\uFFFE' && c != '\uFFFF' || c == '\n' || c == '\t')
							sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}
	}
}
