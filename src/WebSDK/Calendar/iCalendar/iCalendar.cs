/*
 * Reads and writes a calendar holding one event in iCalendar text form. Loading runs the file
 * through the Parser with an XmlEmitter, loads the emitted XML into an XmlDocument, and
 * ExtractInformation walks its Vcalendar, Vtimezone and Vevent nodes to fill the private fields.
 * Along the way it turns times into local time and maps text values onto the nested enums and the
 * iRecurrence object. Saving writes the same fields back as a VCALENDAR: a fixed time zone block,
 * one VEVENT, an RRULE when a recurrence type is set, and a display alarm. The fields are the only
 * state the two paths share, and loading appends attendees to the existing collection instead of
 * replacing it.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Globalization;
using TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.Parser;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar
{
	public class iCalendar
	{
		/// <summary>
		/// Written as PRODID whenever _productID is the empty string, including after a load whose
		/// source had no prodid.
		/// </summary>
		const string PRODUCT_ID = "TORVINIA MailCarrier Enterprise 6.7";

		private string _method = "";
		private string _description;
		private string _productID = "";
		private string _version = "2.0";
		private string _organizerName = "";
		private string _organizerEmail = "";
		private iAttendees _attendees = new iAttendees();		
		private string _summary = "";
		/// <summary>
		/// After a load, start and end hold local times produced by GetLocalDateTime, or 1900-01-01
		/// when the node was absent.
		/// </summary>
		private DateTime _dtstart;
		private DateTime _dtend;
		private string _uid = "";
		private int _priority;
		private DateTime _dtstamp;
		private int _sequence;
		private string _location = "";
		private iEventStatus _eventStatus = iEventStatus.Confirmed;
		/// <summary>
		/// Busy and intended status default to Busy, the enum's zero value, until set or loaded.
		/// </summary>
		private iBusyStatus _busyStatus;
		private iBusyStatus _intendedStatus;
		private bool _allDayEvent;
		private iImportance _importance = iImportance.Normal;
		private iInstanceType _instanceType;
		private iRecurrence _recurrence = new iRecurrence();
		/// <summary>
		/// Minutes before the start at which the alarm fires; WriteEvent subtracts it from
		/// _dtstart.
		/// </summary>
		private int _reminder;
		/// <summary>
		/// Overwritten by every TZID that GetLocalDateTime or GetUtcDateTime reads, so the last one
		/// read wins.
		/// </summary>
		private string _timezoneName = "";
		/// <summary>
		/// Biases are minutes east of UTC taken from TZOFFSET values, so +0900 gives 540.
		/// </summary>
		private DateTime _standardDate;
		private int _standardBias;
		private DateTime _daylightDate;
		private int _daylightBias;
		/// <summary>
		/// True when the standard block's TZOFFSETFROM and TZOFFSETTO differ; it is the branch
		/// ExtractTimeZone takes to read daylight data.
		/// </summary>
		private bool _summerTime;

		public iCalendar()
		{
			
		}

		/// <summary>
		/// Returns true only when parsing reported no errors and the emitted XML loaded and was
		/// extracted. An XmlException from loading the XML yields false. Other exceptions, such as
		/// a missing file or a FormatException from GetMonthlyDay, leave this method, and any
		/// fields already extracted stay set.
		/// </summary>
		public bool LoadFile(string icsFilePath, bool saveXml4Debug)
		{
			bool ret = false;
			using (TextReader iCalSource = new StreamReader(icsFilePath))
			{
				XmlEmitter xmlEmitter = new XmlEmitter();
				Parser.Parser p = new Parser.Parser(iCalSource,xmlEmitter);
				p.Parse();

				// On parser errors nothing is extracted and the fields keep their previous values.
				if (!p.HasErrors)
				{	
					XmlDocument xdoc = new XmlDocument();
					try
					{
						xdoc.LoadXml(xmlEmitter.ToXmlString());
						ExtractInformation(xdoc.DocumentElement);

						if (saveXml4Debug)
						{
							// The debug copy sits beside the source, so "a.ics" produces
							// "a.ics.xml".
							string path = icsFilePath + ".xml";
							xdoc.Save(path);
						}

                        ret = true;
					}
					catch (System.Xml.XmlException)
					{
					}
				}

                iCalSource.Close();
			}

			return ret;
		}

        /// <summary>
        /// Overwrites the file as UTF-8 without a byte order mark. Any exception is swallowed and
        /// reported as false, in which case the file may be partly written.
        /// </summary>
        public bool SaveFile(string icsPath)
        {
			bool ret = false;
			try
			{
				using (StreamWriter tw1 = new StreamWriter(icsPath, false, new UTF8Encoding(false)))
				{
					SaveFile(tw1);
					tw1.Close();
					ret = true;
				}
			}
			catch
			{
			}
			return ret;
        }

		/// <summary>
		/// Writes the whole calendar to a writer the caller owns and does not close it. The order
		/// is header lines, VTIMEZONE, VEVENT, then the closing line.
		/// </summary>
		public void SaveFile(TextWriter tw)
		{
			tw.WriteLine("BEGIN:VCALENDAR");
			tw.WriteLine("METHOD:" + _method);
			tw.WriteLine("PRODID:" + (_productID == "" ? PRODUCT_ID : _productID));
			tw.WriteLine("VERSION:" + _version);
			
			WriteTimeZone(tw);
			WriteEvent(tw);

			tw.WriteLine("END:VCALENDAR");
		}

		//
		// properties
		//

		public string Method
		{
			get { return _method; }
			set { _method = value; }
		}

		public string ProductID
		{
			get { return _productID; }
			set { _productID = value; }
		}

		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public bool SummerTime
		{
			get { return _summerTime; }
			set { _summerTime = value; }
		}

		public string TimezoneName
		{
			get { return _timezoneName; }
			set { _timezoneName = value; }
		}

		public DateTime StandardDate
		{
			get { return _standardDate; }
			set { _standardDate = value; }
		}

		public int StandardBias
		{
			get { return _standardBias; }
			set { _standardBias = value; }
		}

		public DateTime DaylightDate
		{
			get { return _daylightDate; }
			set { _daylightDate = value; }
		}

		public int DaylightBias
		{
			get { return _daylightBias; }
			set { _daylightBias = value; }
		}

		
		public string OrganizerName
		{
			get { return _organizerName; }
			set { _organizerName = value; }
		}

		public string OrganizerEmail
		{
			get { return _organizerEmail; }
			set { _organizerEmail = value; }
		}

		/// <summary>
		/// Read-only reference: callers add attendees to this same collection, which WriteEvent
		/// iterates and ExtractInformation appends to.
		/// </summary>
		public iAttendees Attendees
		{
			get { return _attendees; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		public string Summary
		{
			get { return _summary; }
			set { _summary = value; }
		}

		public DateTime DtStart
		{
			get { return _dtstart; }
			set { _dtstart = value; }
		}

		public DateTime DtEnd
		{
			get { return _dtend; }
			set { _dtend = value; }
		}

		public string UID
		{
			get { return _uid; }
			set { _uid = value; }
		}

		public int Priority
		{
			get { return _priority; }
			set { _priority = value; }
		}

		public DateTime DtStamp
		{
			get { return _dtstamp; }
			set { _dtstamp = value; }
		}

		public int Sequence
		{
			get { return _sequence; }
			set { _sequence = value; }
		}

		public string Location
		{
			get { return _location; }
			set { _location = value; }
		}

		public iEventStatus EventStatus
		{
			get { return _eventStatus; }
			set { _eventStatus = value; }
		}

		public iBusyStatus BusyStatus
		{
			get { return _busyStatus; }
			set { _busyStatus = value; }
		}

		public iBusyStatus IntendedStatus
		{
			get { return _intendedStatus; }
			set { _intendedStatus = value; }
		}

		public bool AllDayEvent
		{
			get { return _allDayEvent; }
			set { _allDayEvent = value; }
		}

		public iImportance Importance
		{
			get { return _importance; }
			set { _importance = value; }
		}

		public iInstanceType InstanceType
		{
			get { return _instanceType; }
			set { _instanceType = value; }
		}

		public int ReminderMinBefore
		{
			get { return _reminder; }
			set { _reminder = value; }
		}

		/// <summary>
		/// A Type of None on this object suppresses the RRULE line on save.
		/// </summary>
		public iRecurrence Recurrence { get { return _recurrence; } }

		//
		// private members
		//

		private void WriteTimeZone(TextWriter tw)
		{
			tw.WriteLine("BEGIN:VTIMEZONE");
			tw.WriteLine("TZID:Korea Standard Time");
			tw.WriteLine("BEGIN:STANDARD");
			tw.WriteLine("DTSTART:16010101T000000");
			tw.WriteLine("TZOFFSETFROM:+0900");
			tw.WriteLine("TZOFFSETTO:+0900");
			tw.WriteLine("END:STANDARD");
			tw.WriteLine("BEGIN:DAYLIGHT");
			tw.WriteLine("DTSTART:16010101T000000");
			tw.WriteLine("TZOFFSETFROM:+0900");
			tw.WriteLine("TZOFFSETTO:+0900");
			tw.WriteLine("END:DAYLIGHT");
			tw.WriteLine("END:VTIMEZONE");
		}

		/// <summary>
		/// Writes attendees first, then organizer, text fields, times and status, then the
		/// extension lines and the alarm.
		/// </summary>
		private void WriteEvent(TextWriter tw)
		{
			tw.WriteLine("BEGIN:VEVENT");
			foreach (iAttendee At in _attendees)
			{
				WriteAttendee(tw, At);
			}
			WriteOrganizer(tw, OrganizerName, OrganizerEmail);
			WriteMultiLine(tw, "DESCRIPTION", _description);
			WriteMultiLine(tw, "SUMMARY", _summary);
			WriteTime(tw, "DTSTART", _dtstart);
			WriteTime(tw, "DTEND", _dtend);
			WriteMultiLine(tw, "UID", _uid);
			tw.WriteLine("CLASS:PUBLIC");
			tw.WriteLine("PRIORITY:" + _priority.ToString());
			// DTSTAMP is derived from the event start converted to UTC; ToUniversalTime treats an
			// Unspecified kind as local.
			WriteTimeZ(tw, "DTSTAMP", _dtstart.ToUniversalTime());
			tw.WriteLine("TRANSP:OPAQUE");
			tw.WriteLine("STATUS:" + GetEventStausString(_eventStatus));
			tw.WriteLine("SEQUENCE:" + _sequence.ToString());
			tw.WriteLine("LOCATION:" + _location);
			
			if (_recurrence.Type != iRecurrenceType.None)
			{
				WriteRecurrenceRule(tw);
			}

			// These extension lines carry the enums' integer values, so Busy is written as 0 and
			// High importance as 2.
			tw.WriteLine("X-MICROSOFT-CDO-BUSYSTATUS:" + ((int)_busyStatus).ToString());
			tw.WriteLine("X-MICROSOFT-CDO-INTENDEDSTATUS:" + ((int)_intendedStatus).ToString());
			tw.WriteLine("X-MICROSOFT-CDO-ALLDAYEVENT:" + (_allDayEvent ? "TRUE" : "FALSE"));
			tw.WriteLine("X-MICROSOFT-CDO-IMPORTANCE:" + ((int)_importance).ToString());
			tw.WriteLine("X-MICROSOFT-CDO-INSTTYPE:" + ((int)_instanceType).ToString());

			tw.WriteLine("BEGIN:VALARM");
			tw.WriteLine("ACTION:DISPLAY");
			tw.WriteLine("DESCRIPTION:REMINDER");
			// The alarm is an absolute time in UTC: start minus the reminder. For example, start
			// 10:00 with 15 minutes gives 09:45, converted to UTC as DTSTAMP is.
			WriteTimeZ(tw, "TRIGGER;VALUE=DATE-TIME", _dtstart.AddMinutes(-_reminder).ToUniversalTime());
			tw.WriteLine("END:VALARM");

			tw.WriteLine("END:VEVENT");
		}

		/// <summary>
		/// The first line ends with ';' and the CN parameter continues on a line starting with a
		/// space, which unfolding joins back. When name and email together reach 50 characters,
		/// MAILTO goes on a further folded line; a 30-character name with a 25-character email (55)
		/// gives three lines.
		/// </summary>
		private void WriteAttendee(TextWriter tw, iAttendee attendee)
		{
			tw.WriteLine(string.Format("ATTENDEE;ROLE={0};PARTSTAT={1};RSVP={2};", GetRoleString(attendee.Role), GetPartStatString(attendee.PartStat), (attendee.RSVP ? "TRUE" : "FALSE")));
			if (attendee.Name.Length + attendee.Email.Length >= 50)
			{
				tw.WriteLine(string.Format(" CN=\"{0}\":\n MAILTO:{1}", attendee.Name, attendee.Email));
			}
			else
				tw.WriteLine(string.Format(" CN=\"{0}\":MAILTO:{1}", attendee.Name, attendee.Email));
		}

		/// <summary>
		/// Uses the same 50-character threshold as WriteAttendee, but the address prefix is
		/// lower-case mailto.
		/// </summary>
		private void WriteOrganizer(TextWriter tw, string organizerName, string organizerEmail)
		{
			if (organizerName.Length + organizerEmail.Length >= 50)
				tw.WriteLine(string.Format("ORGANIZER;CN=\"{0}\":\n mailto:{1}", organizerName, organizerEmail));
			else
				tw.WriteLine(string.Format("ORGANIZER;CN=\"{0}\":mailto:{1}", organizerName, organizerEmail));
		}

		/// <summary>
		/// Builds a single RRULE line from _recurrence. A WeekOfMonth of 5 is written as -1, so
		/// WeekOfMonth 5 with DayOfWeek 2 gives BYDAY=-1MO. A positive Occurrences count wins over
		/// Until, and Until is formatted as stored, with a literal Z appended, and not converted.
		/// </summary>
		private void WriteRecurrenceRule(TextWriter tw)
		{
			string strData = "";
			StringBuilder sb = new StringBuilder();
			sb.Append("RRULE:");
			switch (_recurrence.Type)
			{
				case iRecurrenceType.Daily:
					sb.Append(string.Format("FREQ=DAILY;INTERVAL={0}", _recurrence.Interval));
					break;
				case iRecurrenceType.Weekly:
					strData = GetDayOfWeekName(_recurrence.DayOfWeek);
					sb.Append(string.Format("FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", _recurrence.Interval, strData));
					break;
				case iRecurrenceType.Monthly:
					sb.Append(string.Format("FREQ=MONTHLY;INTERVAL={0};BYMONTHDAY={1}", _recurrence.Interval, _recurrence.DayOfMonth));
					break;
				case iRecurrenceType.MonthlyNthDay:
					strData = string.Format("{0}{1}", (_recurrence.WeekOfMonth == 5) ? -1 : _recurrence.WeekOfMonth, GetDayOfWeekName(_recurrence.DayOfWeek));
					sb.Append(string.Format("FREQ=MONTHLY;INTERVAL={0};BYDAY={1}", _recurrence.Interval, strData));
					break;
				case iRecurrenceType.Yearly:
					sb.Append(string.Format("FREQ=YEARLY;INTERVAL={0};BYMONTH={1};BYMONTHDAY={2}", _recurrence.Interval, _recurrence.MonthOfYear, _recurrence.DayOfMonth));
					break;
				case iRecurrenceType.YearlyNthDay:
					strData = string.Format("{0}{1}", (_recurrence.WeekOfMonth == 5) ? -1 : _recurrence.WeekOfMonth, GetDayOfWeekName(_recurrence.DayOfWeek));
					sb.Append(string.Format("FREQ=YEARLY;INTERVAL={0};BYMONTH={1};BYDAY={2}", _recurrence.Interval, _recurrence.MonthOfYear, strData));
					break;
			}

			if (_recurrence.Occurrences > 0)
			{
				sb.Append(string.Format(";COUNT={0}", _recurrence.Occurrences));
			}
			else if (_recurrence.Until.HasValue)
			{
				sb.Append(string.Format(";UNTIL={0:yyyyMMddTHHmmssZ}", _recurrence.Until.Value));
			}

			tw.WriteLine(sb.ToString());
		}

		/// <summary>
		/// Turns a day bitmask into BYDAY names, where bit 0 is Sunday and bit 6 is Saturday. Index
		/// 0 of the table is a placeholder so that i lines up with 1 to 7. For example, 2 | 8 = 10
		/// gives "MO,WE", a mask of 0 gives "", and bits above 64 are ignored.
		/// </summary>
		private string GetDayOfWeekName(int dayOfWeek)
		{
			string result = "";
			string[] ssw = new string[] {
				"",
				"SU",
				"MO",
				"TU",
				"WE",
				"TH",
				"FR",
				"SA"};

			int bit = 1;
			for (int i = 1; i <= 7; i++)
			{
				if ((bit & dayOfWeek) > 0)
				{
					if (result != "")
						result += ",";
					result += ssw[i];
				}

				bit *= 2;
			}
			return result;
		}

		/// <summary>
		/// Maps the status enum to its iCalendar keyword; a value outside the three cases yields an
		/// empty string.
		/// </summary>
		private string GetEventStausString(iEventStatus eventStatus)
		{
			string strStatus = "";
			switch (eventStatus)
			{
				case iEventStatus.Confirmed:
					strStatus = "CONFIRMED";
					break;
				case iEventStatus.Tentitive:
					strStatus = "TENTATIVE";
					break;
				case iEventStatus.Canceled:
					strStatus = "CANCELLED";
					break;
			}
			return strStatus;
		}

		/// <summary>
		/// Maps the attendee role to its iCalendar keyword; an unmatched value yields an empty
		/// string.
		/// </summary>
		private string GetRoleString(iAttendee.iRole role)
		{
			string strRole = "";
			switch (role)
			{
				case iAttendee.iRole.Chair:
					strRole = "CHAIR";
					break;
				case iAttendee.iRole.ReqPaticipant:
					strRole = "REQ-PARTICIPANT";
					break;
				case iAttendee.iRole.OptPaticipant:
					strRole = "OPT-PARTICIPANT";
					break;
				case iAttendee.iRole.NonPaticipant:
					strRole = "NON-PARTICIPANT";
					break;
			}
			return strRole;
		}

		/// <summary>
		/// Maps the participation status to its iCalendar keyword; an unmatched value yields an
		/// empty string.
		/// </summary>
		private string GetPartStatString(iAttendee.iPartStat part)
		{
			string strPartStat = "";
			switch (part)
			{
				case iAttendee.iPartStat.NeedAction:
					strPartStat = "NEEDS-ACTION";
					break;
				case iAttendee.iPartStat.Accepted:
					strPartStat = "ACCEPTED";
					break;
				case iAttendee.iPartStat.Tentitive:
					strPartStat = "TENTATIVE";
					break;
				case iAttendee.iPartStat.Declined:
					strPartStat = "DECLINED";
					break;
			}
			return strPartStat;
		}

		/// <summary>
		/// Escapes CR and LF as the two-character sequences \r and \n, then folds the text. The
		/// first chunk is sized so "FIELD:" plus text fits 55 characters, the second takes up to
		/// 55, and later chunks up to 75, each continuation prefixed by a space. For SUMMARY (7
		/// letters), a 120-character value splits into 47, 55 and 18. A null or empty value writes
		/// "FIELD:" alone.
		/// </summary>
		private void WriteMultiLine(TextWriter tw, string field, string value)
		{
			tw.Write(field + ":");			

			if (value == null)
			{
				tw.WriteLine();
				return;
			}

			string str = value.Replace("\r", "\\r");
			str = str.Replace("\n", "\\n");

			int len = str.Length;
			int posChar = 0;
			// Math.Min keeps Substring within the string, and the loop ends when len reaches 0 and
			// Substring returns "".
			string strLine = str.Substring(posChar, Math.Min(55 - (field.Length + 1), len));
			if (strLine != "")
			{
				len -= strLine.Length;
				tw.WriteLine(strLine);
				posChar += strLine.Length;

				strLine = str.Substring(posChar, Math.Min(55, len));
				while (strLine != "")
				{
					len -= strLine.Length;
					tw.Write(' ');
					tw.WriteLine(strLine);
					posChar += strLine.Length;

					strLine = str.Substring(posChar, Math.Min(75, len));
				}
			}
			else
			{
				tw.WriteLine();
			}
		}

		/// <summary>
		/// Writes the wall-clock value unconverted under the fixed TZID label that WriteTimeZone
		/// declares.
		/// </summary>
		private void WriteTime(TextWriter tw, string field, DateTime value)
		{
			tw.Write(field);
			tw.Write(";TZID=Korea Standard Time:");
			tw.WriteLine(value.ToString("yyyyMMddTHHmmss"));
		}
		/// <summary>
		/// Appends a literal Z without converting, so callers pass values already in UTC.
		/// </summary>
		private void WriteTimeZ(TextWriter tw, string field, DateTime value)
		{
			tw.Write(field);
			tw.Write(":");
			tw.WriteLine(value.ToString("yyyyMMddTHHmmssZ"));
		}
		
		/// <summary>
		/// A missing node yields "" rather than null, so callers can chain ToUpper and compare
		/// safely.
		/// </summary>
		private string GetStrValue(XmlNode xparent, string propName)
		{
			XmlNode xpath = xparent.SelectSingleNode(propName);
			if (xpath == null)
				return "";
			return xpath.InnerText;
		}

		/// <summary>
		/// Strips quotes only when both ends are quotes, so "\"Room A\"" becomes Room A and a lone
		/// quote character stays unchanged.
		/// </summary>
		private string GetStrStripQuoteValue(XmlNode xparent, string propName)
		{
			string value = GetStrValue(xparent, propName);
			if (value.Length >= 2 && value[0] == '\"' && value[value.Length - 1] == '\"')
				value = value.Substring(1, value.Length - 2);

			return value;
		}

		private int GetInt32Value(XmlNode xparent, string propName)
		{
			return GetInt32Value(xparent, propName, 0);
		}

		/// <summary>
		/// The default applies only when the node is missing; a node whose text fails to parse
		/// yields 0, because TryParse sets its out value to 0 on failure.
		/// </summary>
		private int GetInt32Value(XmlNode xparent, string propName, int defaultValue)
		{
			int value = defaultValue;
			XmlNode xpath = xparent.SelectSingleNode(propName);
			if (xpath != null)
				Int32.TryParse(xpath.InnerText, out value);
			return value;
		}

		/// <summary>
		/// Splits on ':' and, for exactly two pieces, returns the second, so "MAILTO:a@b" gives
		/// "a@b"; a value without a colon is returned whole.
		/// </summary>
		private string GetEmailValue(XmlNode xparent, string propName)
		{
			XmlNode xpath = xparent.SelectSingleNode(propName);
			if (xpath != null)
			{
				string[] str = xpath.InnerText.Split(new char[] { ':' });
				if (str.Length == 2)
					return str[1];
				else
					return str[0];
			}
			return "";
		}

		/// <summary>
		/// Prefers a dateTime child and falls back to a date child. When neither exists the result
		/// is 1900-01-01, and when a present value fails to parse, TryParse leaves
		/// DateTime.MinValue (year 1).
		/// </summary>
		private DateTime GetDateTimeValue(XmlNode xparent)
		{
			DateTime value = new DateTime(1900, 1, 1);
			XmlNode xpath = xparent.SelectSingleNode("dateTime");
			if (xpath != null)
				DateTime.TryParse(xpath.InnerText, out value);
			else
			{
				xpath = xparent.SelectSingleNode("date"); // it may have only date without dateTime
				if (xpath != null)
					DateTime.TryParse(xpath.InnerText, out value);
			}
			return value;
		}

		/// <summary>
		/// Converts only when parsing succeeds. Text carrying Z or an offset comes back to UTC,
		/// while text without either is treated as local time before conversion.
		/// </summary>
		private DateTime GetUtcDateTimeValue(XmlNode xparent, string propName)
		{
			DateTime value = new DateTime(1900, 1, 1);
			XmlNode xpath = xparent.SelectSingleNode(propName);
			if (xpath != null)
			{
				if (DateTime.TryParse(xpath.InnerText, out value))
					value = value.ToUniversalTime();
			}
			return value;
		}

		private void ExtractInformation(XmlNode root)
		{
			// The absolute path searches from the document root; if no Vcalendar exists, the null
			// node makes the calls below throw out of LoadFile.
			XmlNode xcalendar = root.SelectSingleNode("/Vcalendar");
			
			// Absent values become empty strings, replacing the constructor defaults; an empty
			// product id falls back to PRODUCT_ID on save.
			_method = GetStrValue(xcalendar, "method");
			_productID = GetStrValue(xcalendar, "prodid");
			_version = GetStrValue(xcalendar, "version");
			XmlNode xtimezone = xcalendar.SelectSingleNode("component/Vtimezone");
			if (xtimezone != null)
			{
				ExtractTimeZone(xtimezone);
			}

			// Only the first Vevent is read; any later ones are ignored.
			XmlNode xvevent = xcalendar.SelectSingleNode("component/Vevent");
			if (xvevent != null)
			{
				XmlNode xorganizer;

				// organizer
				xorganizer = xvevent.SelectSingleNode("organizer");
				if (xorganizer != null)
				{
					_organizerEmail = GetEmailValue(xorganizer, "calAddress");
					_organizerName = GetStrStripQuoteValue(xorganizer, "cn");
				}

				// Attendee
				foreach (XmlNode xatt in xvevent.SelectNodes("attendee"))
				{
					iAttendee attendee = new iAttendee();
					attendee.Email = GetEmailValue(xatt, "calAddress");
					attendee.Name = GetStrStripQuoteValue(xatt, "cn");
					attendee.RSVP = GetStrValue(xatt, "rsvp").ToUpper() == "TRUE";
					string strvalue = GetStrValue(xatt, "partstat").ToUpper();
					// An unrecognised or absent PARTSTAT or ROLE leaves the value the iAttendee
					// constructor set.
					switch (strvalue)
					{
						case "NEEDS-ACTION":
							attendee.PartStat = iAttendee.iPartStat.NeedAction;
							break;
						case "ACCEPTED":
							attendee.PartStat = iAttendee.iPartStat.Accepted;
							break;
						case "TENTATIVE":
							attendee.PartStat = iAttendee.iPartStat.Tentitive;
							break;
						case "DECLINED":
							attendee.PartStat = iAttendee.iPartStat.Declined;
							break;
					}

					strvalue = GetStrValue(xatt, "role").ToUpper();
					switch (strvalue)
					{
						case "CHAIR":
							attendee.Role = iAttendee.iRole.Chair;
							break;
						case "REQ-PARTICIPANT":
							attendee.Role = iAttendee.iRole.ReqPaticipant;
							break;
						case "OPT-PARTICIPANT":
							attendee.Role = iAttendee.iRole.OptPaticipant;
							break;
						case "NON-PARTICIPANT":
							attendee.Role = iAttendee.iRole.NonPaticipant;
							break;
					}

					_attendees.Add(attendee);
				}

				// Both ends pass through GetLocalDateTime, which also records the TZID, so dtend's
				// zone name is the one left in _timezoneName.
				XmlNode xdtstart = xvevent.SelectSingleNode("dtstart");
				DtStart = GetLocalDateTime(xdtstart);

				XmlNode xdtend = xvevent.SelectSingleNode("dtend");
				_dtend = GetLocalDateTime(xdtend);

				_summary = GetStrValue(xvevent, "summary");

				_description = GetStrValue(xvevent, "description");
				
				_uid = GetStrValue(xvevent, "uid");

				_priority = GetInt32Value(xvevent, "priority");

				_dtstamp = GetUtcDateTimeValue(xvevent, "dtstamp");

				_sequence = GetInt32Value(xvevent, "sequence");

				_location = GetStrValue(xvevent, "location");

				// GetBusyStatus expects an upper-case word and falls back to Free for anything
				// else.
				_busyStatus = GetBusyStatus(GetStrValue(xvevent, "x_microsoftCdoBusystatus").ToUpper());
				_intendedStatus = GetBusyStatus(GetStrValue(xvevent, "x_microsoftCdoIntendedstatus").ToUpper());
				_allDayEvent = GetStrValue(xvevent, "x_microsoftCdoAlldayevent").ToUpper() == "TRUE";
				// Normal applies only when the importance node is missing, as explained at
				// GetInt32Value.
				_importance = (iImportance)GetInt32Value(xvevent, "x_microsoftCdoImportance", (int)iImportance.Normal);
				
				_instanceType = (iInstanceType)(GetInt32Value(xvevent, "x_microsoftCdoInsttype", 0));

				// recurrence rule
				XmlNode xRule = xvevent.SelectSingleNode("rrule");
				if (xRule != null)
				{
					// Interval defaults to 1. The Year <= 1900 test turns both the missing-node
					// sentinel (1900) and a failed parse (year 1) into no end date.
					_recurrence.Interval = GetInt32Value(xRule, "interval", 1);
					_recurrence.Until = GetUtcDateTimeValue(xRule, "until");
					if (_recurrence.Until.Value.Year <= 1900)
						_recurrence.Until = null;
					_recurrence.Occurrences = GetInt32Value(xRule, "count", 0);
					string strvalue = GetStrValue(xRule, "freq").ToUpper();
					switch (strvalue)
					{
						case "DAILY":
							_recurrence.Type = iRecurrenceType.Daily;
							break;
						case "WEEKLY":
							_recurrence.Type = iRecurrenceType.Weekly;
							// When BYDAY names no known day, the mask comes from the start date:
							// DayOfWeek.Sunday is 0, so 1 << 0 is SU, and a Wednesday (3) gives 8,
							// WE.
							_recurrence.DayOfWeek = GetDayOfWeek(GetStrValue(xRule, "byday").ToUpper());
							if (_recurrence.DayOfWeek == 0)
							{
								_recurrence.DayOfWeek = 1 << (int)_dtstart.ToLocalTime().DayOfWeek;
							}
							break;
						// BYMONTHDAY takes precedence over BYDAY. A negative day such as -1 comes
						// back from GetMonthlyDay as 0 and falls back to the start date's day.
						case "MONTHLY":
							string strby = GetStrValue(xRule, "bymonthday").ToUpper();
							string strbyday = GetStrValue(xRule, "byday").ToUpper();
							if (strby != "")
							{
								_recurrence.Type = iRecurrenceType.Monthly;
								_recurrence.DayOfMonth = GetMonthlyDay(strby);
								if (_recurrence.DayOfMonth == 0)
									_recurrence.DayOfMonth = _dtstart.ToLocalTime().Day;
							}
							else if (strbyday != "")
							{
								_recurrence.Type = iRecurrenceType.MonthlyNthDay;
								int d1, d2;
								GetMonthlyNthDay(strbyday, out d1, out d2);
								// If the BYDAY text cannot be split, Type stays MonthlyNthDay
								// while WeekOfMonth and DayOfWeek keep their earlier values.
								if (d1 == 0 || d2 == 0)
									break;
								_recurrence.WeekOfMonth = d1;
								_recurrence.DayOfWeek = d2;
							}
							else
							{
								_recurrence.Type = iRecurrenceType.Monthly;
								_recurrence.DayOfMonth = _dtstart.ToLocalTime().Day;
							}
							break;
						// The month comes from the first BYMONTH number or the start date. Type is
						// finally settled by the BYDAY check below, which sets it in both
						// branches.
						case "YEARLY":
							string strYearBy = GetStrValue(xRule, "bymonth").ToUpper();
							if (strYearBy != "")
							{
								_recurrence.MonthOfYear = GetYearlyMonth(strYearBy);
							}
							else
							{
								_recurrence.MonthOfYear = _dtstart.ToLocalTime().Month;
							}

							string strYearBy2 = GetStrValue(xRule, "bymonthday").ToUpper();
							if (strYearBy2 != "")
							{
								_recurrence.Type = iRecurrenceType.Monthly;
								_recurrence.DayOfMonth = GetMonthlyDay(strYearBy2);
								if (_recurrence.DayOfMonth == 0)
									_recurrence.DayOfMonth = _dtstart.ToLocalTime().Day;
							}
							else
							{
								_recurrence.DayOfMonth = _dtstart.ToLocalTime().Day;
							}

							string strbyday2 = GetStrValue(xRule, "byday").ToUpper();
							if (strbyday2 != "")
							{
								_recurrence.Type = iRecurrenceType.YearlyNthDay;
								int d1, d2;
								GetMonthlyNthDay(strbyday2, out d1, out d2);
								if (d1 != 0 && d2 != 0)
								{
									_recurrence.WeekOfMonth = d1;
									_recurrence.DayOfWeek = d2;
								}
							}
							else
							{
								_recurrence.Type = iRecurrenceType.Yearly;
							}
							break;
					}
				}

				// Only the first alarm trigger is read. START negates relatedMinute, so -15 gives
				// 15 minutes before, and END gives 0. Otherwise an absolute trigger is used: start
				// 10:00 UTC with trigger 09:30 UTC gives 30, kept only when positive.
				XmlNode xAlarm = xvevent.SelectSingleNode("Valarm/trigger");
				if (xAlarm != null)
				{
					string r = GetStrValue(xAlarm, "related");
					switch (r)
					{
						case "START":
							_reminder = -GetInt32Value(xAlarm, "relatedMinute");
							break;
						case "END":
							_reminder = 0;
							break;
						default :
							DateTime dt = GetUtcDateTimeValue(xAlarm, "dateTime");
							if (dt.Year != 1900)
							{
								TimeSpan ts = _dtstart.ToUniversalTime() - dt;
								if (ts.TotalMinutes > 0)
									_reminder = (int) ts.TotalMinutes;
							}
							else
								_reminder = - GetInt32Value(xAlarm, "relatedMinute");
							break;
					}
				}
			}
		}

		/// <summary>
		/// Reads the STANDARD block, and reads DAYLIGHT only when the standard offsets differ.
		/// Dates come from RDATE when present, otherwise DTSTART, and biases from TZOFFSETTO.
		/// Without a standard block, the summer flag, dates and biases keep their previous values.
		/// </summary>
		private void ExtractTimeZone(XmlNode xtimezone)
		{
			XmlNode xstandard = xtimezone.SelectSingleNode("standard");
			if (xstandard != null)
			{
				string strFrom = GetStrValue(xstandard, "tzoffsetfrom");
				string strTo = GetStrValue(xstandard, "tzoffsetto");
				if (strFrom == strTo)
				{
					_summerTime = false;
					_standardBias = GetBiasFromTimeOffset(strFrom);
				}
				else
				{
					XmlNode xstddate;
					_summerTime = true;
					XmlNode xrdate = xstandard.SelectSingleNode("rdate");
					if (xrdate != null)
					{
						_standardDate = GetDateTimeValue(xrdate);
						_standardBias = GetBiasFromTimeOffset(strTo);
					}
					else
					{
						xstddate = xstandard.SelectSingleNode("dtstart");
						_standardDate = GetDateTimeValue(xstddate);
						_standardBias = GetBiasFromTimeOffset(strTo);
					}

					XmlNode xdaylight = xtimezone.SelectSingleNode("daylight");
					if (xdaylight != null)
					{
						xrdate = xdaylight.SelectSingleNode("rdate");
						strTo = GetStrValue(xdaylight, "tzoffsetto");
						if (xrdate != null)
						{
							_daylightDate = GetDateTimeValue(xrdate);
							_daylightBias = GetBiasFromTimeOffset(strTo);
						}
						else
						{
							xstddate = xdaylight.SelectSingleNode("dtstart");
							_daylightDate = GetDateTimeValue(xstddate);
							_daylightBias = GetBiasFromTimeOffset(strTo);
						}
					}
				}

			}
		}

		/// <summary>
		/// Parses a sign, two hour digits and two minute digits: "+0930" gives 570 and "-0500"
		/// gives -300. A missing sign, short or empty text, or non-digits all give 0, because the
		/// exceptions are caught.
		/// </summary>
		private int GetBiasFromTimeOffset(string offset)
		{
			int bias = 0;
			try
			{
				if (offset[0] == '+')
					bias = int.Parse(offset.Substring(1, 2)) * 60 + int.Parse(offset.Substring(3, 2));
				else if (offset[0] == '-')
					bias = -(int.Parse(offset.Substring(1, 2)) * 60 + int.Parse(offset.Substring(3, 2)));
			}
			catch
			{
			}
			return bias;
		}

		/// <summary>
		/// With a TZID, the value is read as wall time in that system zone, or in the machine's
		/// zone if the lookup throws, then converted to UTC and back to local time. Without one, a
		/// UTC-kind value becomes local and any other kind is returned as parsed.
		/// </summary>
		private DateTime GetLocalDateTime(XmlNode xdt)
		{
			if (xdt == null)
				return new DateTime(1900, 1, 1);
			

			XmlNode xpath = xdt.SelectSingleNode("tzid");
			if (xpath != null)
			{
				_timezoneName = xpath.InnerText;

				TimeZoneInfo info;
				try
				{
					info = TimeZoneInfo.FindSystemTimeZoneById(_timezoneName);
				}
				catch
				{
					info = TimeZoneInfo.Local;
				}

				DateTime converted =
				   TimeZoneInfo.ConvertTimeToUtc(GetDateTimeValue(xdt), info);

				return converted.ToLocalTime();
			}
			
			DateTime dt = GetDateTimeValue(xdt);
			if (dt.Kind == DateTimeKind.Utc)
				return dt.ToLocalTime();
			else
				return dt;
		}

		/// <summary>
		/// Without a TZID, the parsed value is returned unchanged. With one, the bias is
		/// subtracted, so 10:00 with bias 540 becomes 01:00. The daylight test compares month, day
		/// and hour each separately against the daylight and standard dates.
		/// </summary>
		private DateTime GetUtcDateTime(XmlNode xdt)
		{
			if (xdt == null)
				return new DateTime(1900, 1, 1);

			XmlNode xpath = xdt.SelectSingleNode("tzid");
			if (xpath == null)
				return GetDateTimeValue(xdt);

			_timezoneName = xpath.InnerText;

			DateTime converted;
			DateTime value = GetDateTimeValue(xdt);
			if (_summerTime)
			{
				if (value.Month >= _daylightDate.Month && value.Day >= _daylightDate.Day && value.Hour >= _daylightDate.Hour
					&& value.Month <= _standardDate.Month && value.Day <= _standardDate.Day && value.Hour <= _standardDate.Hour)
				{
					converted = value.AddMinutes(-_daylightBias);
				}
				else
					converted = value.AddMinutes(-_standardBias);
			}
			else
				converted = value.AddMinutes(-_standardBias);

			return converted;
		}

		/// <summary>
		/// Maps an upper-case status word to the enum; anything unmatched, including "", gives
		/// Free.
		/// </summary>
		private iBusyStatus GetBusyStatus(string status)
		{
			iBusyStatus free = iBusyStatus.Free;
			switch (status)
			{
				case "FREE": free = iBusyStatus.Free; break;
				case "TENTATIVE": free = iBusyStatus.Tentative; break;
				case "BUSY": free = iBusyStatus.Busy; break;
				case "OUTOFOFFICE": free = iBusyStatus.OutOfOffice; break;
			}
			return free;
		}

		/// <summary>
		/// The inverse of GetDayOfWeekName: it splits on commas and spaces and adds each day's bit,
		/// so "MO,WE" gives 10. Tokens it does not know, such as "1MO", add nothing.
		/// </summary>
		private int GetDayOfWeek(string byday)
		{
			int result = 0;
			string[] list = byday.Split(new char[] { ',', ' ' });
			foreach (string s in list)
			{
				switch (s)
				{
					case "SU":
						result += 1;
						break;
					case "MO":
						result += 2;
						break;
					case "TU":
						result += 4;
						break;
					case "WE":
						result += 8;
						break;
					case "TH":
						result += 16;
						break;
					case "FR":
						result += 32;
						break;
					case "SA":
						result += 64;
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// Shares the parsing of GetMonthlyDay: the first listed number is taken, and negatives
		/// become 0.
		/// </summary>
		private int GetYearlyMonth(string bymonth)
		{
			return GetMonthlyDay(bymonth);
		}

		/// <summary>
		/// Takes only the first listed number, so "1,15" gives 1. A negative number becomes 0,
		/// which callers treat as "use the start date", and non-numeric text throws FormatException
		/// out of LoadFile.
		/// </summary>
		private int GetMonthlyDay(string bymonthday)
		{
			int result = 0;
			string[] list = bymonthday.Split(new char[] { ',', ' ' });
			if (list.Length > 0)
				result = Int32.Parse(list[0]);
			if (result < 0)
				result = 0;
			return result;
		}

		/// <summary>
		/// A leading digit is the week and the rest are days, so "2TU" gives 2 and 4. A leading '-'
		/// means last week and skips two characters, so "-1FR" gives 5 and 32. Any other first
		/// character gives 0 and 0, and callers pass only non-empty text.
		/// </summary>
		private void GetMonthlyNthDay(string byday, out int weekOfMonth, out int dayOfWeek)
		{
			weekOfMonth = dayOfWeek = 0;
			if (char.IsDigit(byday[0]))
			{
				weekOfMonth = Int32.Parse(byday.Substring(0, 1));
				dayOfWeek = GetDayOfWeek(byday.Substring(1));
			}
			else if (byday[0] == '-')
			{
				weekOfMonth = 5;
				dayOfWeek = GetDayOfWeek(byday.Substring(2));
			}
		}
		
		/// <summary>
		/// DayOfWeek is the same bitmask GetDayOfWeek builds, WeekOfMonth runs 1 to 5 with 5
		/// meaning last, and Occurrences of 0 means no COUNT.
		/// </summary>
		public class iRecurrence
		{
			private iRecurrenceType _type = iRecurrenceType.None;
			private int _interval = 1;
			private int _dayOfWeek = 0;
			private int _dayOfMonth = 1;
			private int _weekOfMonth = 1;
			private int _monthOfYear = 1;
			private int _occurrences = 0;
			public DateTime? _until = null;

			public iRecurrence()
			{
			}

			public iRecurrenceType Type
			{
				get { return _type; }
				set { _type = value; }
			}

			public int Interval
			{
				get { return _interval; }
				set { _interval = value; }
			}

			public int DayOfWeek
			{
				get { return _dayOfWeek; }
				set { _dayOfWeek = value; }
			}

			public int DayOfMonth
			{
				get { return _dayOfMonth; }
				set { _dayOfMonth = value; }
			}

			public int WeekOfMonth
			{
				get { return _weekOfMonth; }
				set { _weekOfMonth = value; }
			}

			public int MonthOfYear
			{
				get { return _monthOfYear; }
				set { _monthOfYear = value; }
			}

			public int Occurrences
			{
				get { return _occurrences; }
				set { _occurrences = value; }
			}

			public DateTime? Until
			{
				get { return _until; }
				set { _until = value; }
			}
		}

		/// <summary>
		/// This status is written as a keyword, while busy status, importance and instance type are
		/// written as these integer values.
		/// </summary>
		public enum iEventStatus
		{
			Tentitive = 0,
			Confirmed = 1,
			Canceled = 2
		};

		public enum iBusyStatus
		{
			Busy = 0,
			Free = 1,
			Tentative = 2,
			OutOfOffice = 3
		};
		
		public enum iImportance
		{
			Low = 0,
			Normal = 1,
			High = 2
		};

		public enum iInstanceType
		{
			Single = 0,
			MasterRecurring = 1,
			SingleOfRecurring = 2,
			ExceptionToRecurring = 3
		};
		
		/// <summary>
		/// None (-1) suppresses the RRULE; WriteRecurrenceRule and ExtractInformation handle the
		/// six other named values.
		/// </summary>
		public enum iRecurrenceType
		{
			None = -1,
			Daily = 0,
			Weekly = 1,
			Monthly = 2,
			MonthlyNthDay = 3,
			Yearly = 5,
			YearlyNthDay = 6
		};
	}

	
}
