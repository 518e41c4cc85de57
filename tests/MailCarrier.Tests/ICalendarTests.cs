/*
 * Tests for the iCalendar reader and writer: text is written to a temporary .ics file, read with
 * LoadFile, and the parsed fields are compared with what the text holds. Round trips pass through
 * SaveFile, to a path or to a TextWriter, and back through LoadFile to show each field survives
 * writing. The malformed cases check that LoadFile returns false and adds no attendees.
 */
using System;
using System.IO;
using System.Linq;
using TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar;
using Xunit;
using ICal = TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.iCalendar;

namespace TORVINIA.MailCarrier.Tests
{
	public class ICalendarTests
	{
		/// <summary>
		/// A meeting request with a time zone block of offsets one and two hours ahead of UTC,
		/// escaped comma and newline in text values, a quoted CN holding a comma, an attendee line
		/// folded by CRLF and a leading space inside its address, a weekly rule and a 15-minute
		/// alarm.
		/// </summary>
		private const string Invitation =
			"BEGIN:VCALENDAR\r\nPRODID:-//Example//Planner//EN\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\n" +
			"BEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\n" +
			"BEGIN:DAYLIGHT\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nDTSTART:19700329T020000\r\nRRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU\r\nEND:DAYLIGHT\r\n" +
			"BEGIN:STANDARD\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nDTSTART:19701025T030000\r\nRRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU\r\nEND:STANDARD\r\n" +
			"END:VTIMEZONE\r\n" +
			"BEGIN:VEVENT\r\nUID:040000008200E00074C5B7101A82E008@example.test\r\nDTSTAMP:20300401T120000Z\r\n" +
			"DTSTART;TZID=Europe/Berlin:20300506T100000\r\nDTEND;TZID=Europe/Berlin:20300506T113000\r\n" +
			"SUMMARY:Design review\\, part 2\r\nDESCRIPTION:First line\\nSecond line\r\nLOCATION:Room 4\r\n" +
			"ORGANIZER;CN=\"Lee, Ann\":mailto:ann@example.test\r\n" +
			"ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=ACCEPTED;RSVP=TRUE;CN=\"Bob Kim\":mailto:bob@ex\r\n ample.test\r\n" +
			"ATTENDEE;ROLE=OPT-PARTICIPANT;PARTSTAT=NEEDS-ACTION;CN=Kim:mailto:kim@example.test\r\n" +
			"RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;COUNT=6\r\nPRIORITY:5\r\nSEQUENCE:1\r\nSTATUS:CONFIRMED\r\n" +
			"X-MICROSOFT-CDO-ALLDAYEVENT:FALSE\r\n" +
			"BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:Reminder\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\n" +
			"END:VEVENT\r\nEND:VCALENDAR\r\n";

		/// <summary>
		/// Writes the text to a uniquely named file in the temp folder and returns its path, since
		/// LoadFile reads from a path.
		/// </summary>
		private static string Write(string text)
		{
			string path = Path.Combine(Path.GetTempPath(), "mailcarrier-" + Guid.NewGuid().ToString("N") + ".ics");
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Renders each attendee as name, address in angle brackets, role and participation status,
		/// so one string compare covers all of them in order.
		/// </summary>
		private static string Attendees(ICal ical)
		{
			return string.Join(" | ", ical.Attendees.Select(a => a.Name + " <" + a.Email + "> " + a.Role + " " + a.PartStat));
		}

		[Fact]
		public void LoadFileReadsAnInvitationAndSaveFileWritesItBack()
		{
			ICal ical = new ICal();
			Assert.True(ical.LoadFile(Write(Invitation), false));

			TimeZoneInfo berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
			// DtStart is converted from the file's zone into local time, so the expected value is
			// 10:00 in that zone converted the same way.
			Assert.Equal(TimeZoneInfo.ConvertTime(new DateTime(2030, 5, 6, 10, 0, 0), berlin, TimeZoneInfo.Local), ical.DtStart);
			// The end is 11:30 in the same zone, so the length is 90 minutes whichever zone is
			// local.
			Assert.Equal(TimeSpan.FromMinutes(90), ical.DtEnd - ical.DtStart);
			Assert.Equal("Europe/Berlin", ical.TimezoneName);
			Assert.True(ical.SummerTime);
			// The biases are the TZOFFSETTO values in minutes: +0100 gives 60 for standard time
			// and +0200 gives 120 for daylight time.
			Assert.Equal(60, ical.StandardBias);
			Assert.Equal(120, ical.DaylightBias);
			Assert.Equal("REQUEST", ical.Method);
			// Escapes are undone: "\," becomes a comma and "\n" a newline.
			Assert.Equal("Design review, part 2", ical.Summary);
			Assert.Equal("First line\nSecond line", ical.Description);
			Assert.Equal("Room 4", ical.Location);
			Assert.Equal("040000008200E00074C5B7101A82E008@example.test", ical.UID);
			// The quotes around CN are removed and the comma inside them kept.
			Assert.Equal("Lee, Ann", ical.OrganizerName);
			Assert.Equal("ann@example.test", ical.OrganizerEmail);
			// The folded line is joined again so the address is whole; roles and statuses map to
			// the enum names as they stand.
			Assert.Equal("Bob Kim <bob@example.test> ReqPaticipant Accepted | Kim <kim@example.test> OptPaticipant NeedAction", Attendees(ical));
			Assert.True(ical.Attendees[0].RSVP);
			Assert.Equal(ICal.iRecurrenceType.Weekly, ical.Recurrence.Type);
			Assert.Equal(2, ical.Recurrence.Interval);
			// BYDAY=MO,WE becomes the day bits 0x2 | 0x8.
			Assert.Equal(0x2 | 0x8, ical.Recurrence.DayOfWeek);
			// COUNT=6 becomes Occurrences and leaves Until null.
			Assert.Equal(6, ical.Recurrence.Occurrences);
			Assert.Null(ical.Recurrence.Until);
			// TRIGGER:-PT15M gives a reminder 15 minutes before the start.
			Assert.Equal(15, ical.ReminderMinBefore);
			Assert.Equal(5, ical.Priority);

			string saved = Path.Combine(Path.GetTempPath(), "mailcarrier-" + Guid.NewGuid().ToString("N") + ".ics");
			// The written file, read back, keeps start and end, the unescaped text, the quoted
			// name, the attendees and the rule.
			Assert.True(ical.SaveFile(saved));
			ICal again = new ICal();
			Assert.True(again.LoadFile(saved, false));
			Assert.Equal(ical.DtStart, again.DtStart);
			Assert.Equal(ical.DtEnd, again.DtEnd);
			Assert.Equal("Design review, part 2", again.Summary);
			Assert.Equal("First line\nSecond line", again.Description);
			Assert.Equal(ical.UID, again.UID);
			Assert.Equal("Lee, Ann", again.OrganizerName);
			Assert.Equal(Attendees(ical), Attendees(again));
			Assert.Equal(ICal.iRecurrenceType.Weekly, again.Recurrence.Type);
			Assert.Equal(0x2 | 0x8, again.Recurrence.DayOfWeek);
			Assert.Equal(6, again.Recurrence.Occurrences);
		}

		// a weekly rule without BYDAY repeats on the start's weekday (Monday 6 May 2030)
		[Fact]
		public void AWeeklyRuleWithoutByDayTakesTheStartsWeekday()
		{
			ICal ical = new ICal();
			// Only BYDAY is cut from the rule; frequency, interval and count remain.
			Assert.True(ical.LoadFile(Write(Invitation.Replace("BYDAY=MO,WE;", "")), false));
			Assert.Equal(ICal.iRecurrenceType.Weekly, ical.Recurrence.Type);
			Assert.Equal(0x2, ical.Recurrence.DayOfWeek);
		}

		// every recurrence kind survives SaveFile and LoadFile; UNTIL when there is no COUNT
		[Theory]
		[InlineData(ICal.iRecurrenceType.Daily, 3, 0, 1, 1, 1)]
		[InlineData(ICal.iRecurrenceType.Monthly, 1, 0, 1, 1, 31)]
		[InlineData(ICal.iRecurrenceType.MonthlyNthDay, 1, 0x20, 5, 1, 1)]
		[InlineData(ICal.iRecurrenceType.Yearly, 1, 0, 1, 5, 6)]
		[InlineData(ICal.iRecurrenceType.YearlyNthDay, 1, 0x4, 2, 11, 6)]
		public void EveryRecurrenceKindSurvivesARoundTrip(ICal.iRecurrenceType type, int interval, int dayOfWeek, int week, int month, int day)
		{
			ICal ical = new ICal();
			ical.DtStart = new DateTime(2030, 5, 6, 10, 0, 0);
			ical.DtEnd = ical.DtStart.AddHours(1);
			ical.Recurrence.Type = type;
			ical.Recurrence.Interval = interval;
			ical.Recurrence.DayOfWeek = dayOfWeek;
			ical.Recurrence.WeekOfMonth = week;
			ical.Recurrence.MonthOfYear = month;
			ical.Recurrence.DayOfMonth = day;
			ical.Recurrence.Until = new DateTime(2031, 5, 6, 10, 0, 0);
			StringWriter text = new StringWriter();
			// SaveFile into a StringWriter yields the text, which is then written to a file for
			// LoadFile.
			ical.SaveFile(text);

			ICal again = new ICal();
			Assert.True(again.LoadFile(Write(text.ToString()), false));
			ICal.iRecurrence r = again.Recurrence;
			// All rule fields, Until included, are compared as one array, so any field lost in
			// writing fails the row.
			Assert.Equal(new object[] { type, interval, dayOfWeek, week, month, day, new DateTime(2031, 5, 6, 10, 0, 0) },
				new object[] { r.Type, r.Interval, r.DayOfWeek, r.WeekOfMonth, r.MonthOfYear, r.DayOfMonth, r.Until });
		}

		// a file that is not a well-formed calendar is refused
		[Theory]
		[InlineData("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:open\r\nEND:VCALENDAR\r\n")]
		[InlineData("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY no colon\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n")]
		[InlineData("BEGIN:VEVENT\r\nSUMMARY:no calendar\r\nEND:VEVENT\r\n")]
		[InlineData("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nATTENDEE;CN=\"Bob:mailto:bob@example.test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n")]
		public void LoadFileRefusesAMalformedFile(string text)
		{
			ICal ical = new ICal();
			// Each row breaks one rule: an event never closed, a line with no colon, an event
			// outside any VCALENDAR, a quote never closed.
			Assert.False(ical.LoadFile(Write(text), false));
			Assert.Empty(ical.Attendees);
		}
	}
}
