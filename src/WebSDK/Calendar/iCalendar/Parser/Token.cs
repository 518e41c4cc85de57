using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.Parser
{
	/// <summary>
	/// One name or value that the Parser hands to an IEmitter (see IEmitter for the forms).
	/// </summary>
	public class Token
	{
		// yyyyMMdd, optionally followed by THHmm[ss] and Z or a +hhmm/-hhmm offset.
		private static readonly Regex dateRegex = new Regex(@"^(\d{4})(\d{2})(\d{2})(?:T(\d{2})(\d{2})(\d{2})?(Z|[+-]\d{4})?)?$", RegexOptions.IgnoreCase);
		private string tokenText;

		internal Token(string text)
		{
			this.tokenText = text;
		}

		public string TokenText
		{
			get { return this.tokenText; }
		}

		/// <summary>
		/// Drops each '-' and upper-cases the character after it; other characters keep their case.
		/// "date-time" gives "dateTime", "x_microsoft-cdo-busystatus" gives "x_microsoftCdoBusystatus".
		/// </summary>
		public static string CamelCase(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			bool upper = false;
			foreach (char c in s)
			{
				if (c == '-')
				{
					upper = true;
				}
				else
				{
					sb.Append(upper ? Char.ToUpperInvariant(c) : c);
					upper = false;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// "20240304" (or the date part of a date-time) gives "2024-03-04". A comma-separated list
		/// is converted item by item. Text that is not a valid iCalendar date comes back unchanged.
		/// </summary>
		public static string ParseDate(string s)
		{
			return Reformat(s, false);
		}

		/// <summary>
		/// "20240304T100000" gives "2024-03-04T10:00:00" (floating or TZID time, read back by
		/// DateTime.Parse with Kind Unspecified), "20240304T100000Z" gives "2024-03-04T10:00:00Z",
		/// "20240304T100000+0900" gives "2024-03-04T10:00:00+09:00", a date alone gives midnight.
		/// A comma-separated list is converted item by item; anything else comes back unchanged.
		/// </summary>
		public static string ParseDateTime(string s)
		{
			return Reformat(s, true);
		}

		private static string Reformat(string s, bool withTime)
		{
			if (s == null)
				return "";
			if (s.IndexOf(',') >= 0)
			{
				string[] parts = s.Split(',');
				for (int i = 0; i < parts.Length; i++)
					parts[i] = Reformat(parts[i], withTime);
				return string.Join(",", parts);
			}

			Match m = dateRegex.Match(s.Trim());
			if (!m.Success)
				return s;
			int year = int.Parse(m.Groups[1].Value), month = int.Parse(m.Groups[2].Value), day = int.Parse(m.Groups[3].Value);
			int hour = 0, minute = 0, second = 0;
			if (m.Groups[4].Success)
			{
				hour = int.Parse(m.Groups[4].Value);
				minute = int.Parse(m.Groups[5].Value);
				if (m.Groups[6].Success)
					second = Math.Min(int.Parse(m.Groups[6].Value), 59);	// a leap second 60 becomes 59
			}
			if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59)
				return s;

			string date = year.ToString("D4") + "-" + month.ToString("D2") + "-" + day.ToString("D2");
			if (!withTime)
				return date;
			string zone = m.Groups[7].Value.ToUpperInvariant();
			if (zone.Length == 5)
				zone = zone.Substring(0, 3) + ":" + zone.Substring(3);
			return date + "T" + hour.ToString("D2") + ":" + minute.ToString("D2") + ":" + second.ToString("D2") + zone;
		}
	}
}
