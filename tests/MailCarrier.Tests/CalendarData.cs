/*
 * Builds appointments and recurring series in memory and writes them, with their attendees,
 * through the calendar stored-procedure wrappers. It then reads back the ActiveSync events those
 * writes left. Store gives an item a new id when it has none and inserts it and each attendee on
 * one connection. The returned object therefore carries the id that Link and SyncEvents need.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Calendar;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Calendar test data: rows stored with the wrappers that McCalendar's adding methods call
	/// below their licence check (McCalendarInsert, McCalendarRecur2Insert, McCalendarAttendeeInsert),
	/// without ActiveSync events; and reads of the ActiveSync events the calls record.</summary>
	static class CalendarData
	{
		/// <summary>
		/// The user's first own calendar; index 0 assumes the user already has one.
		/// </summary>
		public static Guid MyCalendar(Guid userId)
		{
			return new UserMcCalendar(userId).MyCalendars[0].ID;
		}

		/// <summary>
		/// End = begin + minutes, so 09:00 with 30 gives 09:30; Memo is set to "" rather than left
		/// null.
		/// </summary>
		public static Appointment Appointment(string subject, DateTime begin, int minutes)
		{
			Appointment app = new Appointment();
			app.Subject = subject;
			app.Memo = "";
			app.BeginTime = begin;
			app.EndTime = begin.AddMinutes(minutes);
			return app;
		}

		/// <summary>
		/// By default the series has interval 1, week of month 1 and the other recurrence fields 0;
		/// callers pass only what their pattern needs.
		/// </summary>
		public static RecurrentAppointment Series(string subject, RecurrentAppointment.RecurrentType type, DateTime begin, int minutes,
			int interval = 1, int dayOfWeek = 0, int weekOfMonth = 1, int monthOfYear = 0, int dayOfMonth = 0)
		{
			RecurrentAppointment app = new RecurrentAppointment();
			app.Subject = subject;
			app.Memo = "";
			app.BeginTime = begin;
			app.EndTime = begin.AddMinutes(minutes);
			app.RecurType = type;
			app.Recurrence.Interval = interval;
			app.Recurrence.DayOfWeek = dayOfWeek;
			app.Recurrence.WeekOfMonth = weekOfMonth;
			app.Recurrence.MonthOfYear = monthOfYear;
			app.Recurrence.DayOfMonth = dayOfMonth;
			app.RecurrentFinish.Until = begin;	// stored even when unused: DateTime.MinValue is no SQL datetime
			return app;
		}

		public static Appointment Store(Guid calendarId, Appointment app)
		{
			// Assigning the id before the insert lets the attendee rows reference it and lets the
			// caller find the item afterwards.
			if (app.ID == Guid.Empty)
				app.ID = Guid.NewGuid();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Empty organizer name, e-mail and UID go in as SQL NULL through Text, and a
				// missing exception start goes in as SqlDateTime.Null.
				Mcsp.McCalendarInsert(conn, null, 0, calendarId, app.RecurrenceID, app.ID, app.BeginTime, app.EndTime, app.Subject, app.Place,
					app.Memo ?? "", (int)app.Type, app.AlertTime, app.AlertMinute, Text(app.OrganizerName), Text(app.OrganizerEmail),
					(int)app.MeetingStatus, (int)app.BusyStatus, Text(app.UID),
					app.ExceptionStartTime.HasValue ? (SqlDateTime)app.ExceptionStartTime.Value : SqlDateTime.Null);
				foreach (Attendee at in app.Attendees)
					Mcsp.McCalendarAttendeeInsert(conn, null, app.ID, at.Email, at.Name, (int)at.Type, (int)at.Status);
			}
			// Only this overload records the calendar id on the returned object.
			app.CalendarID = calendarId;
			return app;
		}

		public static RecurrentAppointment Store(Guid calendarId, RecurrentAppointment app)
		{
			if (app.ID == Guid.Empty)
				app.ID = Guid.NewGuid();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.McCalendarRecur2Insert(conn, null, 0, calendarId, app.ID, (int)app.RecurType, app.BeginTime, app.EndTime, app.Subject,
					app.Place, app.Memo ?? "", (int)app.Type, app.AlertTime, app.AlertMinute, (int)app.RecurrentFinish.Type,
					app.RecurrentFinish.Occurrence, app.RecurrentFinish.Until, app.Recurrence.Interval, app.Recurrence.WeekOfMonth,
					app.Recurrence.DayOfWeek, app.Recurrence.MonthOfYear, app.Recurrence.DayOfMonth, Text(app.OrganizerName),
					Text(app.OrganizerEmail), (int)app.MeetingStatus, (int)app.BusyStatus, Text(app.UID));
				foreach (Attendee at in app.Attendees)
					Mcsp.McCalendarAttendeeInsert(conn, null, app.ID, at.Email, at.Name, (int)at.Type, (int)at.Status);
			}
			return app;
		}

		/// <summary>Links the organizer's attendee row to the attendee's own copy.</summary>
		public static void Link(Guid organizerAppId, string email, Guid copyId)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.McCalendarAttendeeUpdateAppID(conn, organizerAppId, email, copyId);
			}
		}

		/// <summary>The ActiveSync events recorded for the item: command (1 add, 2 modify, 3 delete) and
		/// type (1 appointment, 2 series) of each, oldest first, as "command/type".</summary>
		public static string SyncEvents(Guid calendarId, Guid itemId)
		{
			// coalesce gives "" when the item has no events; an add followed by a modify of an
			// appointment reads "1/1 2/1".
			return (string)TestData.Scalar("SELECT coalesce(string_agg(as_command || '/' || as_type, ' ' ORDER BY as_id), '') FROM dbo.AsSync WHERE as_folderid = @p0 AND as_serverid = @p1",
				calendarId, itemId);
		}

		/// <summary>
		/// Maps "" to SQL NULL; any other value passes through.
		/// </summary>
		private static SqlString Text(string value)
		{
			return value != "" ? (SqlString)value : SqlString.Null;
		}
	}
}
