using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// Reads and writes one contact as a vCard (.vcf) file. Save writes vCard 3.0 as ASCII text, a
	/// value outside ASCII as vCard 2.1 does (UTF-8, QUOTED-PRINTABLE), CRLF lines folded at 75
	/// octets. Load reads the first card of a file and also takes
	/// vCard 2.1 (bare type words, QUOTED-PRINTABLE, CHARSET) and group prefixes ("item1.TEL").
	/// Structured values use ';' between parts: Name "last;first;middle;prefix;suffix" (trailing
	/// empty parts dropped on Load), Organization "company;department", AddressHome/AddressWork
	/// always 7 parts "pobox;ext;street;state;city;zip;country" - state before city, the layout
	/// Contact.cs splits and joins; the ADR line itself keeps the standard locality;region order.
	/// Strings are never null: "" where the file has no value. BirthDay is DateTime.MinValue
	/// when there is none, and Save writes no BDAY for a year of 1900 or earlier.
	/// </summary>
	public class AuxVCardNet
	{
		private Dictionary<string, string> _values = new Dictionary<string, string>();
		private DateTime _birthDay = DateTime.MinValue;

		public AuxVCardNet()
		{
		}

		public string Name { get { return Get("N"); } set { Set("N", value); } }
		public string FormattedName { get { return Get("FN"); } set { Set("FN", value); } }
		public string Organization { get { return Get("ORG"); } set { Set("ORG", value); } }
		public string Title { get { return Get("TITLE"); } set { Set("TITLE", value); } }
		public string Note { get { return Get("NOTE"); } set { Set("NOTE", value); } }
		public string TelWork { get { return Get("TEL.WORK"); } set { Set("TEL.WORK", value); } }
		public string TelHome { get { return Get("TEL.HOME"); } set { Set("TEL.HOME", value); } }
		public string TelCell { get { return Get("TEL.CELL"); } set { Set("TEL.CELL", value); } }
		public string FaxWork { get { return Get("FAX.WORK"); } set { Set("FAX.WORK", value); } }
		public string FaxHome { get { return Get("FAX.HOME"); } set { Set("FAX.HOME", value); } }
		public string Email { get { return Get("EMAIL1"); } set { Set("EMAIL1", value); } }
		public string Email2 { get { return Get("EMAIL2"); } set { Set("EMAIL2", value); } }
		public string Email3 { get { return Get("EMAIL3"); } set { Set("EMAIL3", value); } }
		public string AddressHome { get { return Get("ADR.HOME"); } set { Set("ADR.HOME", value); } }
		public string AddressWork { get { return Get("ADR.WORK"); } set { Set("ADR.WORK", value); } }
		public string UrlHome { get { return Get("URL.HOME"); } set { Set("URL.HOME", value); } }
		public string UrlWork { get { return Get("URL.WORK"); } set { Set("URL.WORK", value); } }

		public DateTime BirthDay
		{
			get { return _birthDay; }
			set { _birthDay = value; }
		}

		/// <summary>
		/// Replaces every value with those of the first card in the file. Returns false when the
		/// file cannot be read or has no BEGIN:VCARD line.
		/// </summary>
		public bool Load(string vcfPath)
		{
			_values.Clear();
			_birthDay = DateTime.MinValue;

			try
			{
				bool inCard = false;
				bool v21 = false;
				List<string> emails = new List<string>();
				bool prefSeen = false;
				// Values whose type says neither WORK nor HOME: { first slot, second slot, value },
				// placed after all typed values so a typed value always keeps its own slot.
				List<string[]> untyped = new List<string[]>();

				foreach(string line in Unfold(ReadText(vcfPath)))
				{
					int colon = FindColon(line);
					if(colon <= 0) continue;

					string[] parms = line.Substring(0, colon).Split(';');
					string name = parms[0].Trim().ToUpperInvariant();
					int dot = name.LastIndexOf('.');
					if(dot >= 0) name = name.Substring(dot + 1);
					string value = line.Substring(colon + 1);

					if(!inCard)
					{
						if(name == "BEGIN" && value.Trim().ToUpperInvariant() == "VCARD") inCard = true;
						continue;
					}
					if(name == "END") break;

					List<string> types = new List<string>();
					bool qp = false;
					string charset = null;
					for(int i = 1; i < parms.Length; i++)
					{
						string p = parms[i].Trim();
						int eq = p.IndexOf('=');
						string key = (eq >= 0) ? p.Substring(0, eq).Trim().ToUpperInvariant() : p.ToUpperInvariant();
						string val = (eq >= 0) ? p.Substring(eq + 1).Trim().Trim('"') : null;

						if(val == null)
						{
							if(key == "QUOTED-PRINTABLE") qp = true;
							else types.Add(key);
						}
						else if(key == "ENCODING") qp = (val.ToUpperInvariant() == "QUOTED-PRINTABLE");
						else if(key == "CHARSET") charset = val;
						else if(key == "TYPE")
						{
							foreach(string t in val.Split(','))
								types.Add(t.Trim().ToUpperInvariant());
						}
						else if(key == "PREF") types.Add("PREF");
					}

					if(qp) value = DecodeQP(value, charset);

					string kind = types.Contains("WORK") ? "WORK" : (types.Contains("HOME") ? "HOME" : null);
					string text;

					switch(name)
					{
						case "VERSION":
							v21 = (value.Trim() == "2.1");
							break;
						case "N":
						case "ORG":
							List<string> parts = SplitParts(value, v21);
							while(parts.Count > 0 && parts[parts.Count - 1].Trim() == "")
								parts.RemoveAt(parts.Count - 1);
							SetFirst(name, string.Join(";", parts.ToArray()));
							break;
						case "FN":
						case "TITLE":
						case "NOTE":
							SetFirst(name, Unescape(value, v21));
							break;
						case "BDAY":
							string d = value.Trim();
							if(d.IndexOf('T') >= 0) d = d.Substring(0, d.IndexOf('T'));
							d = d.Replace("-", "").Replace("/", "").Replace(".", "");
							DateTime bd;
							if(d.Length == 8 && DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bd))
								_birthDay = bd;
							break;
						case "TEL":
							text = Unescape(value, v21).Trim();
							if(text == "" || types.Contains("PAGER")) break;
							if(types.Contains("FAX"))
							{
								if(kind != null) SetFirst("FAX." + kind, text);
								else untyped.Add(new string[] { "FAX.WORK", "FAX.HOME", text });
							}
							else if(types.Contains("CELL")) SetFirst("TEL.CELL", text);
							else if(kind != null) SetFirst("TEL." + kind, text);
							else untyped.Add(new string[] { "TEL.WORK", "TEL.HOME", text });
							break;
						case "EMAIL":
							text = Unescape(value, v21).Trim();
							if(text == "") break;
							if(types.Contains("PREF") && !prefSeen)
							{
								emails.Insert(0, text);
								prefSeen = true;
							}
							else emails.Add(text);
							break;
						case "URL":
							text = Unescape(value, v21).Trim();
							if(text == "") break;
							if(kind != null) SetFirst("URL." + kind, text);
							else untyped.Add(new string[] { "URL.WORK", "URL.HOME", text });
							break;
						case "ADR":
							// File order pobox;ext;street;locality;region;code;country, the
							// property order pobox;ext;street;region;locality;code;country.
							List<string> a = SplitParts(value, v21);
							while(a.Count < 7) a.Add("");
							text = string.Join(";", new string[] { a[0], a[1], a[2], a[4], a[3], a[5], a[6] });
							if(text.Replace(";", "").Trim() == "") break;
							if(kind != null) SetFirst("ADR." + kind, text);
							else untyped.Add(new string[] { "ADR.WORK", "ADR.HOME", text });
							break;
					}
				}

				if(!inCard)
					return false;

				foreach(string[] u in untyped)
				{
					if(Get(u[0]) == "") Set(u[0], u[2]);
					else if(Get(u[1]) == "") Set(u[1], u[2]);
				}
				for(int i = 0; i < emails.Count && i < 3; i++)
					Set("EMAIL" + (i + 1), emails[i]);

				return true;
			}
			catch
			{
				_values.Clear();
				_birthDay = DateTime.MinValue;
				return false;
			}
		}

		/// <summary>
		/// Writes the values as a vCard 3.0 file. N and FN are always written; other lines only
		/// when they have a value. I/O errors propagate.
		/// </summary>
		public void Save(string vcfPath)
		{
			StringBuilder sb = new StringBuilder();

			AddLine(sb, "BEGIN:VCARD");
			AddLine(sb, "VERSION:3.0");
			AddLine(sb, "N:" + JoinEscaped(Name.Split(';'), 5));
			AddLine(sb, "FN:" + Escape(FormattedName));
			if(Organization != "") AddLine(sb, "ORG:" + JoinEscaped(Organization.Split(';'), 0));
			if(Title != "") AddLine(sb, "TITLE:" + Escape(Title));
			if(TelWork != "") AddLine(sb, "TEL;TYPE=WORK,VOICE:" + Escape(TelWork));
			if(TelHome != "") AddLine(sb, "TEL;TYPE=HOME,VOICE:" + Escape(TelHome));
			if(TelCell != "") AddLine(sb, "TEL;TYPE=CELL:" + Escape(TelCell));
			if(FaxWork != "") AddLine(sb, "TEL;TYPE=WORK,FAX:" + Escape(FaxWork));
			if(FaxHome != "") AddLine(sb, "TEL;TYPE=HOME,FAX:" + Escape(FaxHome));

			bool pref = true;
			foreach(string e in new string[] { Email, Email2, Email3 })
			{
				if(e.Trim() == "") continue;
				AddLine(sb, (pref ? "EMAIL;TYPE=INTERNET,PREF:" : "EMAIL;TYPE=INTERNET:") + Escape(e.Trim()));
				pref = false;
			}

			foreach(string kind in new string[] { "HOME", "WORK" })
			{
				string adr = Get("ADR." + kind);
				if(adr.Replace(";", "").Trim() == "") continue;
				List<string> a = new List<string>(adr.Split(';'));
				while(a.Count < 7) a.Add("");
				AddLine(sb, "ADR;TYPE=" + kind + ":" + JoinEscaped(new string[] { a[0], a[1], a[2], a[4], a[3], a[5], a[6] }, 0));
			}

			// URL is a uri value in vCard 3.0, so it is written without text escaping.
			if(UrlHome != "") AddLine(sb, "URL;TYPE=HOME:" + UrlHome.Trim());
			if(UrlWork != "") AddLine(sb, "URL;TYPE=WORK:" + UrlWork.Trim());
			if(_birthDay.Year > 1900) AddLine(sb, "BDAY:" + _birthDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			if(Note != "") AddLine(sb, "NOTE:" + Escape(Note));
			AddLine(sb, "END:VCARD");

			File.WriteAllText(vcfPath, sb.ToString(), new UTF8Encoding(false));
		}

		private string Get(string key)
		{
			string v;
			return _values.TryGetValue(key, out v) ? v : "";
		}

		private void Set(string key, string value)
		{
			_values[key] = (value != null) ? value : "";
		}

		// Load keeps the first value a file gives for a slot.
		private void SetFirst(string key, string value)
		{
			if(Get(key) == "") Set(key, value);
		}

		// UTF-8 (BOM or not) or UTF-16 with a BOM. Other bytes use the first CHARSET= the file
		// names (vCard 2.1 writes e.g. EUC-KR), else the system code page.
		private static string ReadText(string path)
		{
			byte[] data = File.ReadAllBytes(path);

			if(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				return Encoding.UTF8.GetString(data, 3, data.Length - 3);
			if(data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
				return Encoding.Unicode.GetString(data, 2, data.Length - 2);
			if(data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
				return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);

			try
			{
				return new UTF8Encoding(false, true).GetString(data);
			}
			catch(DecoderFallbackException)
			{
			}

			string latin = Encoding.GetEncoding(28591).GetString(data);
			int at = latin.ToUpperInvariant().IndexOf("CHARSET=");
			if(at >= 0)
			{
				int end = at + 8;
				while(end < latin.Length && latin[end] != ';' && latin[end] != ':') end++;
				Encoding enc = GetEncoding(latin.Substring(at + 8, end - at - 8).Trim('"', ' '));
				if(enc != null) return enc.GetString(data);
			}
			return Encoding.Default.GetString(data);
		}

		private static Encoding GetEncoding(string charset)
		{
			try
			{
				return Encoding.GetEncoding(charset);
			}
			catch
			{
				return null;
			}
		}

		// Joins folded lines: a line starting with a space or tab continues the previous one (that
		// one character dropped, but kept in vCard 2.1, which folds at existing white space), and a
		// QUOTED-PRINTABLE line ending in '=' continues on the next.
		private static List<string> Unfold(string text)
		{
			List<string> lines = new List<string>();
			bool v21 = text.ToUpperInvariant().Replace(" ", "").IndexOf("VERSION:2.1") >= 0;

			foreach(string p in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
			{
				int last = lines.Count - 1;
				if(last >= 0 && lines[last].EndsWith("=") && IsQP(lines[last]))
					lines[last] = lines[last].Substring(0, lines[last].Length - 1) + p;
				else if(last >= 0 && p.Length > 0 && (p[0] == ' ' || p[0] == '\t'))
					lines[last] += v21 ? p : p.Substring(1);
				else if(p.Trim() != "")
					lines.Add(p);
			}

			return lines;
		}

		private static bool IsQP(string line)
		{
			int colon = FindColon(line);
			return colon > 0 && line.Substring(0, colon).ToUpperInvariant().IndexOf("QUOTED-PRINTABLE") >= 0;
		}

		// The ':' between name and value; a quoted parameter value may hold a ':'.
		private static int FindColon(string line)
		{
			bool quoted = false;
			for(int i = 0; i < line.Length; i++)
			{
				if(line[i] == '"') quoted = !quoted;
				else if(line[i] == ':' && !quoted) return i;
			}
			return -1;
		}

		private static string DecodeQP(string value, string charset)
		{
			List<byte> bytes = new List<byte>();

			for(int i = 0; i < value.Length; i++)
			{
				if(value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
				{
					bytes.Add((byte)Convert.ToInt32(value.Substring(i + 1, 2), 16));
					i += 2;
				}
				else if(value[i] != '=')
					bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
			}

			Encoding enc = (charset != null) ? GetEncoding(charset) : null;
			return (enc != null ? enc : Encoding.UTF8).GetString(bytes.ToArray());
		}

		// Splits a structured value at each unescaped ';' and unescapes the parts. A ';' inside a
		// part becomes ',' so the caller's Split(';') keeps the part positions.
		private static List<string> SplitParts(string value, bool v21)
		{
			List<string> parts = new List<string>();
			int start = 0;

			for(int i = 0; i <= value.Length; i++)
			{
				if(i == value.Length || value[i] == ';')
				{
					parts.Add(Unescape(value.Substring(start, i - start), v21).Replace(';', ',').Trim());
					start = i + 1;
				}
				else if(value[i] == '\\' && i + 1 < value.Length)
					i++;
			}

			return parts;
		}

		// vCard 3.0: \n or \N is a line break (read as CRLF), \x is x. vCard 2.1 escapes only ';'.
		private static string Unescape(string value, bool v21)
		{
			StringBuilder sb = new StringBuilder();

			for(int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if(c == '\\' && i + 1 < value.Length && (!v21 || value[i + 1] == ';'))
				{
					c = value[++i];
					if(c == 'n' || c == 'N') sb.Append("\r\n");
					else sb.Append(c);
				}
				else sb.Append(c);
			}

			return sb.ToString();
		}

		private static string Escape(string value)
		{
			return value.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;")
				.Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
		}

		// Escapes each part and joins them with ';', padded to at least count parts.
		private static string JoinEscaped(string[] parts, int count)
		{
			List<string> list = new List<string>();
			foreach(string p in parts)
				list.Add(Escape(p.Trim()));
			while(list.Count < count)
				list.Add("");
			return string.Join(";", list.ToArray());
		}

		// Appends one content line with CRLF. An ASCII line is folded so no line passes 75 octets; a
		// line outside ASCII gets its value in UTF-8 QUOTED-PRINTABLE, folded by soft line breaks
		// ('=' at the end) between encoded octets.
		private static void AddLine(StringBuilder sb, string line)
		{
			int octets = 0;

			if(Encoding.UTF8.GetByteCount(line) > line.Length)
			{
				int colon = line.IndexOf(':');
				string qp = line.Substring(0, colon) + ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:";
				foreach(byte b in Encoding.UTF8.GetBytes(line.Substring(colon + 1)))
				{
					string s = (b > 32 && b < 127 && b != '=') ? ((char)b).ToString() : "=" + b.ToString("X2");
					if(qp.Length + s.Length > 74)
					{
						sb.Append(qp + "=\r\n");
						qp = "";
					}
					qp += s;
				}
				sb.Append(qp + "\r\n");
				return;
			}

			for(int i = 0; i < line.Length; i++)
			{
				if(octets == 75)
				{
					sb.Append("\r\n ");
					octets = 1;
				}
				sb.Append(line[i]);
				octets++;
			}

			sb.Append("\r\n");
		}
	}
}
