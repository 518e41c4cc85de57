/*
 * Integration tests for the calendar layer that write real rows through the connection string in
 * GlobalConfig and read them back through the calendar objects. Each fact builds its own domain,
 * users and calendars with the TestData and CalendarData helpers, so rows from other tests stay
 * out of its queries; only the occurrence theory shares one calendar and tells its rows apart by
 * subject. The tests pin down sharing and access flags, the licence gate on adding, how a meeting
 * reaches and cancels its attendee copies, conversion between single and recurring items, and how
 * GetAppointments expands each recurrence kind together with its exceptions.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Calendar;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;
using CalendarText = TORVINIA.MailCarrier.WebSDK.Resource.Calendar;
using RType = TORVINIA.MailCarrier.WebSDK.Calendar.RecurrentAppointment.RecurrentType;

namespace TORVINIA.MailCarrier.Tests
{
	public class CalendarTests
	{
		/// <summary>
		/// A Monday at 09:00 on the 7th; expected dates below count from it, so the 9th is its
		/// Wednesday and the 14th the next Monday.
		/// </summary>
		private static readonly DateTime Monday = new DateTime(2030, 1, 7, 9, 0, 0);
		/// <summary>
		/// Created on first use and then reused by every row of the occurrence theory, so that
		/// theory makes one domain and user in all; rows stay apart because each series gets a
		/// fresh Guid as subject.
		/// </summary>
		private static readonly Lazy<Guid> SharedCalendar = new Lazy<Guid>(() => CalendarData.MyCalendar(TestData.CreateUser(TestData.CreateDomain(), "ann")));

		/// <summary>
		/// Renders appointments as "MM-dd HH:mm Subject" joined by " | " in the order they were
		/// returned, so the expected strings also pin down that order, which is by begin time.
		/// </summary>
		private static string List(Appointment[] apps)
		{
			return string.Join(" | ", apps.Select(a => a.BeginTime.ToString("MM-dd HH:mm") + " " + a.Subject));
		}

		[Fact]
		public void UserCalendarsSplitOwnAndSharedCalendarsAndTheDomainHasWorkingHours()
		{
			Guid domainId = TestData.CreateDomain();
			Guid ann = TestData.CreateUser(domainId, "ann"), bob = TestData.CreateUser(domainId, "bob");
			Guid annCal = CalendarData.MyCalendar(ann);
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Grants the second user read access to the first user's calendar; this row is
				// what puts it under ShareCalendars with the Read flag.
				Mcsp.McResourceDomainUserInsert(conn, null, bob, annCal, (int)McCalendar.RsAccessFlag.Read);
				// Working hours are stored as minutes from midnight: 9 * 60 = 540 and 18 * 60 =
				// 1080, which GetWorkTime returns unchanged through its out parameters.
				Mcsp.McDomainCalendarUpdate(conn, null, domainId, 0, 0, 9 * 60, 18 * 60);
			}

			UserMcCalendar bobs = new UserMcCalendar(bob);
			McCalendar own = Assert.Single(bobs.MyCalendars);
			Assert.True(own.IsMine(bob));
			Assert.Equal(McCalendar.RsAccessFlag.All, own.AccessFlag);
			McCalendar shared = Assert.Single(bobs.ShareCalendars);
			Assert.Equal(annCal, shared.ID);
			Assert.True(shared.IsMine(ann));
			Assert.Equal(McCalendar.RsAccessFlag.Read, shared.AccessFlag);
			Assert.Equal(McCalendar.RsAccessFlag.Read, McCalendar.GetAccessFlag(bob, annCal));
			// Access is one-way: the calendar's owner has no flag on the grantee's own calendar,
			// which was never shared back.
			Assert.Equal(McCalendar.RsAccessFlag.None, McCalendar.GetAccessFlag(ann, own.ID));
			Assert.True(new McCalendar(annCal).IsMine(ann));

			int begin, end;
			UserMcCalendar.GetWorkTime(domainId, out begin, out end);
			Assert.Equal(540, begin);
			Assert.Equal(1080, end);
		}

		// the adding calls stand behind the licence check
		[Fact]
		public void AddingAppointmentsIsRefusedWithoutALicenceKey()
		{
			Guid cal = CalendarData.MyCalendar(TestData.CreateUser(TestData.CreateDomain(), "ann"));
			LicenseCheck.Reset();	// checked again now that the database holds users (and no key)
			McCalendar calendar = new McCalendar(cal);
			Appointment app = CalendarData.Appointment("Lunch", Monday, 60);
			RecurrentAppointment series = CalendarData.Series("Standup", RType.EveryDay, Monday, 15);

			// Both add paths throw before anything is written: the appointment keeps an empty ID
			// and the calendar holds no single or recurring items.
			Assert.Throws<InvalidLicenseException>(() => calendar.AddAppointment(app));
			Assert.Throws<InvalidLicenseException>(() => calendar.AddRecurrentAppointment(series));
			Assert.Equal(Guid.Empty, app.ID);
			Assert.Empty(calendar.GetAllAppointments());
			Assert.Empty(calendar.GetAllRecurrentAppointments());
		}

		[Fact]
		public void AMeetingLoadsUpdatesItsCopiesAndOnRemoveCancelsThem()
		{
			Guid domainId = TestData.CreateDomain();
			Guid ann = TestData.CreateUser(domainId, "ann"), bob = TestData.CreateUser(domainId, "bob");
			Guid annCal = CalendarData.MyCalendar(ann), bobCal = CalendarData.MyCalendar(bob);
			Appointment meeting = CalendarData.Appointment("Planning", new DateTime(2030, 5, 6, 10, 0, 0), 60);
			meeting.Memo = "<p>Agenda</p>";
			meeting.Type = Appointment.AppointmentType.MeetingRequest | Appointment.AppointmentType.Alert;
			meeting.AlertMinute = 15;
			meeting.OrganizerEmail = "ann@example.test";
			meeting.UID = Guid.NewGuid().ToString();
			meeting.Attendees.Add(new Attendee("bob@example.test", "Bob", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			CalendarData.Store(annCal, meeting);
			Appointment copy = CalendarData.Appointment("Planning", meeting.BeginTime, 60);
			copy.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
			copy.UID = meeting.UID;
			CalendarData.Store(bobCal, copy);
			CalendarData.Link(meeting.ID, "bob@example.test", copy.ID);

			Appointment app = new Appointment(meeting.ID);
			Assert.True(app.Load());
			Assert.Equal(annCal, app.CalendarID);
			Assert.True(app.IsOriginMeetingRequest);
			// AlertTime is the begin time less AlertMinute: 10:00 minus 15 minutes gives 09:45.
			Assert.Equal(new DateTime(2030, 5, 6, 9, 45, 0), app.AlertTime);
			Assert.Equal(meeting.UID, app.UID);
			Assert.NotNull(app.InsertTime);
			Attendee bobAttendee = Assert.Single(app.Attendees);
			Assert.Equal(Attendee.AttendeeType.Required, bobAttendee.Type);

			// the organizer's change reaches the copy; a null memo keeps the stored one
			app.Subject = "Planning (moved)";
			app.BeginTime = app.BeginTime.AddHours(1);
			app.EndTime = app.EndTime.AddHours(1);
			app.Memo = null;
			app.Update();
			// UpdateAlerted(true) adds the Alerted flag to Type while MeetingRequest and Alert
			// stay set, as the reloaded row shows.
			app.UpdateAlerted(true);
			Appointment stored = new Appointment(meeting.ID);
			stored.Load();
			Assert.Equal("<p>Agenda</p>", stored.Memo);
			Assert.Equal(Appointment.AppointmentType.MeetingRequest | Appointment.AppointmentType.Alert | Appointment.AppointmentType.Alerted, stored.Type);
			Appointment bobs = new Appointment(copy.ID);
			bobs.Load();
			Assert.Equal("Planning (moved)", bobs.Subject);
			// The attendee's copy took the new subject and the one-hour shift, so 10:00 became
			// 11:00.
			Assert.Equal(new DateTime(2030, 5, 6, 11, 0, 0), bobs.BeginTime);

			McCalendar calendar = new McCalendar(annCal);
			// Merge adds the attendee's calendar to this one's query, so the week holds the
			// organizer's item and its copy, both at 11:00.
			calendar.Merge(bobCal);
			Appointment[] week = calendar.GetAppointments(new DateTime(2030, 5, 6), new DateTime(2030, 5, 13));
			Assert.Equal("05-06 11:00 Planning (moved) | 05-06 11:00 Planning (moved)", List(week));
			// Select keeps the appointments on the given day: both fall on the 6th, none on the
			// 7th.
			Assert.Equal(2, McCalendar.Select(week, new DateTime(2030, 5, 6)).Length);
			Assert.Empty(McCalendar.Select(week, new DateTime(2030, 5, 7)));

			// Remove returns true when it deleted the row and false on a second call, once nothing
			// is left.
			Assert.True(app.Remove());
			Assert.False(new Appointment(meeting.ID).Load());
			Assert.False(app.Remove());
			// The events logged for the removed meeting in the organizer's calendar, as the
			// SyncEvents helper renders them.
			Assert.Equal("3/1", CalendarData.SyncEvents(annCal, meeting.ID));
			bobs = new Appointment(copy.ID);
			Assert.True(bobs.Load());
			// The copy is kept, not deleted: its subject gets the MeetingCanceled text and ": " in
			// front and its status becomes MeetingIsCanceledAndReceived.
			Assert.Equal(CalendarText.MeetingCanceled + ": Planning (moved)", bobs.Subject);
			Assert.Equal(Appointment.MeetingStatusType.MeetingIsCanceledAndReceived, bobs.MeetingStatus);
		}

		// below the licence check: Convert adds through the internal AddAppointment, which copies a
		// meeting into the calendar of each attendee that is a user here (found by McDomainUserSelectByUser)
		[Fact]
		public void AMeetingAddedBelowTheLicenceCheckIsCopiedToInternalAttendees()
		{
			Guid domainId = TestData.CreateDomain();
			// The domain's name serves as host of the addresses, so two attendees match users of
			// this domain and the third, on another host, matches none.
			string host = (string)TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", domainId);
			Guid annCal = CalendarData.MyCalendar(TestData.CreateUser(domainId, "ann"));
			Guid bobCal = CalendarData.MyCalendar(TestData.CreateUser(domainId, "bob"));
			// A stored series is the item being converted; Convert replaces it with the single
			// meeting under the same ID.
			RecurrentAppointment draft = CalendarData.Store(annCal, CalendarData.Series("Kickoff", RType.EveryDay, Monday, 60));
			Appointment meeting = CalendarData.Appointment("Kickoff", new DateTime(2030, 6, 3, 10, 0, 0), 60);
			meeting.Type = Appointment.AppointmentType.MeetingRequest;
			meeting.OrganizerEmail = "ann@" + host;
			meeting.UID = Guid.NewGuid().ToString();
			meeting.Attendees.Add(new Attendee("ann@" + host, "Ann", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.Accept));
			meeting.Attendees.Add(new Attendee("bob@" + host, "Bob", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			meeting.Attendees.Add(new Attendee("kim@example.test", "Kim", Attendee.AttendeeType.Optional, Attendee.AttendeeStatus.ResponseUnknown));

			Assert.True(new McCalendar(annCal).Convert(draft, meeting));

			Assert.Equal(draft.ID, meeting.ID);
			// Convert sets the organizer's meeting to Busy, while the copy made for an attendee
			// comes out Tentative.
			Assert.Equal(Appointment.BusyStatusType.Busy, meeting.BusyStatus);
			Appointment stored = new Appointment(draft.ID);
			Assert.True(stored.Load());
			// The organizer's own address drops out of the stored attendees; the internal and
			// external attendee remain, compared here sorted by address.
			Assert.Equal(new[] { "bob@" + host, "kim@example.test" }, stored.Attendees.Select(a => a.Email).OrderBy(e => e));
			Appointment copy = Assert.Single(new McCalendar(bobCal).GetAllAppointments());
			// The internal attendee's row links to the copy in that user's calendar through
			// ca_appid; the external attendee's row keeps a null link because no copy is made.
			Assert.Equal(copy.ID, TestData.Scalar("SELECT ca_appid FROM dbo.McCalendarAttendee WHERE ci_id = @p0 AND ca_email = @p1", draft.ID, "bob@" + host));
			Assert.Equal(DBNull.Value, TestData.Scalar("SELECT ca_appid FROM dbo.McCalendarAttendee WHERE ci_id = @p0 AND ca_email = 'kim@example.test'", draft.ID));
			Assert.Equal(Appointment.MeetingStatusType.MeetingReceived, copy.MeetingStatus);
			Assert.Equal(Appointment.BusyStatusType.Tentative, copy.BusyStatus);
			Assert.False(copy.IsOriginMeetingRequest);
			Assert.Equal(meeting.UID, copy.UID);
			// One logged event for the organizer's item, none for the copy in the attendee's
			// calendar.
			Assert.Equal("1/1", CalendarData.SyncEvents(annCal, draft.ID));
			Assert.Equal("", CalendarData.SyncEvents(bobCal, copy.ID));
		}

		[Fact]
		public void ConvertingToASeriesAndBackKeepsTheIdAndExceptionsFollowTheRule()
		{
			Guid cal = CalendarData.MyCalendar(TestData.CreateUser(TestData.CreateDomain(), "ann"));
			McCalendar calendar = new McCalendar(cal);
			Appointment single = CalendarData.Appointment("Standup", Monday, 30);
			single.Memo = "daily notes";
			CalendarData.Store(cal, single);

			// Monday and Wednesday; the memo of the appointment carries over
			RecurrentAppointment series = CalendarData.Series("Standup", RType.EveryWeek, Monday, 30, 1, 0x2 | 0x8);
			series.Memo = null;
			series.RecurrentFinish.Type = RecurrentFinish.FinishType.Occurrence;
			series.RecurrentFinish.Occurrence = 4;
			// The single item becomes a series under its own ID: the single row no longer loads
			// and exactly one recurring item exists.
			Assert.True(calendar.Convert(single, series));
			Assert.Equal(single.ID, series.ID);
			Assert.False(new Appointment(single.ID).Load());
			RecurrentAppointment loaded = new RecurrentAppointment(single.ID);
			Assert.True(loaded.Load());
			Assert.Equal(cal, loaded.CalendarID);
			Assert.Equal("daily notes", loaded.Memo);
			Assert.Equal(0x2 | 0x8, loaded.Recurrence.DayOfWeek);
			Assert.Equal(4, loaded.RecurrentFinish.Occurrence);
			Assert.Single(calendar.GetAllRecurrentAppointments());

			// a changed occurrence (Wednesday's moved to the afternoon) is an exception row
			Appointment moved = CalendarData.Appointment("Standup (afternoon)", Monday.AddDays(2).AddHours(4), 30);
			moved.RecurrenceID = series.ID;
			// ExceptionStartTime names the occurrence being replaced, the Wednesday at 09:00,
			// while the exception's own begin is 13:00 that day.
			moved.ExceptionStartTime = Monday.AddDays(2);
			CalendarData.Store(cal, moved);
			Assert.Equal(moved.ID, Assert.Single(loaded.GetExceptions()).ID);
			// GetException matches on the replaced start only, so Monday's untouched occurrence
			// gives null.
			Assert.Null(loaded.GetException(Monday));
			Appointment exception = loaded.GetException(Monday.AddDays(2));
			Assert.True(exception.IsRecurrentException);
			exception.Place = "Room 2";
			exception.UpdateException();
			Assert.Equal("Room 2", loaded.GetException(Monday.AddDays(2)).Place);
			// Ten days from Monday give two Mondays and two Wednesdays, the first Wednesday taken
			// from the exception row with its new time and subject.
			Assert.Equal("01-07 09:00 Standup | 01-09 13:00 Standup (afternoon) | 01-14 09:00 Standup | 01-16 09:00 Standup",
				List(calendar.GetAppointments(Monday.Date, Monday.AddDays(10))));
			// Neither the series nor its exception row is listed among the single appointments.
			Assert.Empty(calendar.GetAllAppointments());
			// Adding a delete exception is also behind the licence check and throws.
			Assert.Throws<InvalidLicenseException>(() => loaded.AddDeleteException(Monday.AddDays(7)));

			// the same rule keeps the exceptions, another rule drops them
			loaded.Subject = "Team standup";
			loaded.Update();
			Assert.Single(loaded.GetExceptions());
			// Dropping Wednesday from the day bits changes the rule, so the stored exception is
			// discarded and only the Mondays remain.
			loaded.Recurrence.DayOfWeek = 0x2;
			loaded.Update();
			Assert.Empty(loaded.GetExceptions());
			Assert.Equal("01-07 09:00 Team standup | 01-14 09:00 Team standup", List(calendar.GetAppointments(Monday.Date, Monday.AddDays(10))));
			calendar.FireRecurrenceChangeEvent(series.ID);

			Appointment again = CalendarData.Appointment("Standup once", Monday, 30);
			// Converting back reuses the series ID for the single item and removes the series row.
			Assert.True(calendar.Convert(loaded, again));
			Assert.Equal(series.ID, again.ID);
			Assert.False(new RecurrentAppointment(series.ID).Load());
			Appointment back = new Appointment(series.ID);
			Assert.True(back.Load());
			Assert.Equal("Standup once", back.Subject);
			// Events logged for this ID across the conversion, the updates and the conversion
			// back, as SyncEvents renders them.
			Assert.Equal("1/2 2/2 1/1", CalendarData.SyncEvents(cal, series.ID));
		}

		// cancelling the copies of a series
		[Fact]
		public void RemovingAMeetingSeriesCancelsTheAttendeeCopies()
		{
			Guid domainId = TestData.CreateDomain();
			Guid annCal = CalendarData.MyCalendar(TestData.CreateUser(domainId, "ann"));
			Guid bobCal = CalendarData.MyCalendar(TestData.CreateUser(domainId, "bob"));
			// Monthly on day 7 with interval 1; the attendee's copy below is built with the same
			// values.
			RecurrentAppointment series = CalendarData.Series("Review", RType.EveryMonth, Monday, 60, 1, 0, 1, 0, 7);
			series.Type = Appointment.AppointmentType.MeetingRequest;
			series.Attendees.Add(new Attendee("bob@example.test", "Bob", Attendee.AttendeeType.Optional, Attendee.AttendeeStatus.Accept));
			CalendarData.Store(annCal, series);
			RecurrentAppointment copy = CalendarData.Series("Review", RType.EveryMonth, Monday, 60, 1, 0, 1, 0, 7);
			copy.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
			CalendarData.Store(bobCal, copy);
			CalendarData.Link(series.ID, "bob@example.test", copy.ID);
			Appointment exception = CalendarData.Appointment("Review (moved)", Monday.AddDays(1), 60);
			exception.RecurrenceID = series.ID;
			// An exception for the first occurrence, moved one day later; removing the series must
			// delete it as well.
			exception.ExceptionStartTime = Monday;
			CalendarData.Store(annCal, exception);

			// the organizer's change reaches the copy, which stays an attendee's copy
			RecurrentAppointment organizer = new RecurrentAppointment(series.ID);
			Assert.True(organizer.Load());
			organizer.Place = "Room 5";
			organizer.Update();
			RecurrentAppointment updated = new RecurrentAppointment(copy.ID);
			Assert.True(updated.Load());
			Assert.Equal("Room 5", updated.Place);
			Assert.False(updated.IsOriginMeetingRequest);

			Assert.True(new RecurrentAppointment(series.ID).Remove());
			Assert.False(new RecurrentAppointment(series.ID).Load());
			// Removing the series also deleted its exception row.
			Assert.False(new Appointment(exception.ID).Load());
			Assert.Equal("3/2", CalendarData.SyncEvents(annCal, series.ID));
			RecurrentAppointment bobs = new RecurrentAppointment(copy.ID);
			Assert.True(bobs.Load());
			Assert.Equal(CalendarText.MeetingCanceled + ": Review", bobs.Subject);
			Assert.Equal(Appointment.MeetingStatusType.MeetingIsCanceledAndReceived, bobs.MeetingStatus);
		}

		[Fact]
		public void GetAppointmentsExpandsEverySeriesKindAndAppliesTheExceptions()
		{
			Guid cal = CalendarData.MyCalendar(TestData.CreateUser(TestData.CreateDomain(), "ann"));
			DateTime march = new DateTime(2030, 3, 1);
			// Every other day from the 26th at 08:00: the 26th, 28th and 30th fall in March, and
			// the 28th is removed by the exception below.
			RecurrentAppointment daily = CalendarData.Store(cal, CalendarData.Series("daily", RType.EveryDay, new DateTime(2030, 3, 26, 8, 0, 0), 30, 2));
			// Every second week from Monday the 4th on Tuesdays and Thursdays: the 5th, 7th, 19th
			// and 21st, with the 19th moved below.
			RecurrentAppointment weekly = CalendarData.Store(cal, CalendarData.Series("weekly", RType.EveryWeek, new DateTime(2030, 3, 4, 10, 0, 0), 60, 2, 0x4 | 0x10));
			// Day 31 of every month; March has it, so the occurrence lands on the 31st.
			CalendarData.Store(cal, CalendarData.Series("monthly", RType.EveryMonth, new DateTime(2030, 1, 31, 12, 0, 0), 60, 1, 0, 1, 0, 31));
			// Second Tuesday of each month: March's Tuesdays are the 5th and 12th, so the 12th.
			CalendarData.Store(cal, CalendarData.Series("monthday", RType.EveryMonthDay, new DateTime(2030, 1, 8, 14, 0, 0), 60, 1, 0x4, 2));
			// Every year on the 15th of month 3; a start years earlier still yields this year's
			// date.
			CalendarData.Store(cal, CalendarData.Series("yearly", RType.EveryYear, new DateTime(2025, 3, 15, 9, 0, 0), 30, 1, 0, 1, 3, 15));
			// Fourth Friday of month 3: March's Fridays are the 1st, 8th, 15th and 22nd, so the
			// 22nd.
			CalendarData.Store(cal, CalendarData.Series("yearday", RType.EveryYearDay, new DateTime(2028, 3, 24, 16, 0, 0), 60, 1, 0x20, 4, 3));
			CalendarData.Store(cal, CalendarData.Appointment("single", new DateTime(2030, 3, 10, 9, 0, 0), 60));
			Appointment deleted = CalendarData.Appointment("deleted exception", new DateTime(2030, 3, 28, 8, 0, 0), 60);
			deleted.Type = Appointment.AppointmentType.RecurExceptionRemove;
			deleted.RecurrenceID = daily.ID;
			// A RecurExceptionRemove row drops the occurrence its ExceptionStartTime names and
			// does not appear itself.
			deleted.ExceptionStartTime = deleted.BeginTime;
			CalendarData.Store(cal, deleted);
			Appointment moved = CalendarData.Appointment("weekly (moved)", new DateTime(2030, 3, 20, 15, 0, 0), 60);
			moved.RecurrenceID = weekly.ID;
			// Replaces the occurrence at 10:00 on the 19th: the moved item shows on the 20th at
			// 15:00 and the original does not.
			moved.ExceptionStartTime = new DateTime(2030, 3, 19, 10, 0, 0);
			CalendarData.Store(cal, moved);

			Appointment[] apps = new McCalendar(cal).GetAppointments(march, march.AddMonths(1));

			Assert.Equal("03-05 10:00 weekly | 03-07 10:00 weekly | 03-10 09:00 single | 03-12 14:00 monthday | 03-15 09:00 yearly"
				+ " | 03-20 15:00 weekly (moved) | 03-21 10:00 weekly | 03-22 16:00 yearday | 03-26 08:00 daily | 03-30 08:00 daily"
				+ " | 03-31 12:00 monthly", List(apps));
			Appointment occurrence = apps.First(a => a.Subject == "monthday");
			// Expanded occurrences are not stored rows: they carry an empty ID but the calendar's
			// ID, and end at begin plus duration, 14:00 plus 60 minutes.
			Assert.Equal(Guid.Empty, occurrence.ID);
			Assert.Equal(cal, occurrence.CalendarID);
			Assert.Equal(new DateTime(2030, 3, 12, 15, 0, 0), occurrence.EndTime);
		}

		// where a series ends
		[Theory]
		[InlineData(RType.EveryDay, 2, 0, 1, 0, 0, 3, "2030-01-07 | 2030-01-09 | 2030-01-11")]
		[InlineData(RType.EveryWeek, 1, 0x2 | 0x8, 1, 0, 0, 2, "2030-01-07 | 2030-01-09 | 2030-01-14 | 2030-01-16")]	// weeks, not days
		[InlineData(RType.EveryMonth, 2, 0, 1, 0, 7, 3, "2030-01-07 | 2030-03-07 | 2030-05-07")]
		[InlineData(RType.EveryMonthDay, 1, 0x2, 5, 0, 0, 2, "2030-01-28 | 2030-02-25")]				// last Monday
		[InlineData(RType.EveryMonthDay, 1, 0x20, 5, 0, 0, 2, "2030-01-25 | 2030-02-22")]			// last Friday
		[InlineData(RType.EveryYear, 1, 0, 1, 1, 7, 2, "2030-01-07 | 2031-01-07")]
		[InlineData(RType.EveryYearDay, 1, 0x2, 1, 1, 0, 3, "2030-01-07 | 2031-01-06 | 2032-01-05")]	// first Monday of January
		public void ASeriesEndsAfterItsOccurrences(RType type, int interval, int dayOfWeek, int week, int month, int day, int occurrences, string expected)
		{
			// After the start come the duration in minutes, interval, day bits, week of month,
			// month and day, as the theory's parameters name them.
			RecurrentAppointment series = CalendarData.Series(Guid.NewGuid().ToString(), type, Monday, 30, interval, dayOfWeek, week, month, day);
			series.RecurrentFinish.Type = RecurrentFinish.FinishType.Occurrence;
			series.RecurrentFinish.Occurrence = occurrences;
			// Stored in the shared calendar; filtering by this row's subject keeps other rows'
			// series out of the result.
			CalendarData.Store(SharedCalendar.Value, series);

			// Five years from the start reaches past the last occurrence of every row; week 5
			// means the last such weekday, so February's last Monday is the 25th.
			Appointment[] apps = new McCalendar(SharedCalendar.Value).GetAppointments(Monday.Date, Monday.AddYears(5));
			Assert.Equal(expected, string.Join(" | ", apps.Where(a => a.Subject == series.Subject).Select(a => a.BeginTime.ToString("yyyy-MM-dd"))));
		}

		// edges of the range and of the month, exceptions outside the range
		[Fact]
		public void ExpansionClampsMonthEndsKeepsOverlapsAndHidesMovedOccurrences()
		{
			Guid cal = CalendarData.MyCalendar(TestData.CreateUser(TestData.CreateDomain(), "ann"));
			McCalendar calendar = new McCalendar(cal);
			// Day 31 is clamped in shorter months to their last day: the 28th in February and the
			// 30th in April.
			CalendarData.Store(cal, CalendarData.Series("31st", RType.EveryMonth, new DateTime(2030, 1, 31, 12, 0, 0), 60, 1, 0, 1, 0, 31));
			// Week 5 with Friday in month 4 is the last April Friday; April's Fridays are the 5th,
			// 12th, 19th and 26th.
			CalendarData.Store(cal, CalendarData.Series("last Friday of April", RType.EveryYearDay, new DateTime(2030, 4, 1, 9, 0, 0), 60, 1, 0x20, 5, 4));
			// Two-hour occurrences at 23:00 end at 01:00 the next day; the series stops at Until,
			// midnight at the start of month 6.
			RecurrentAppointment night = CalendarData.Series("night", RType.EveryDay, new DateTime(2030, 1, 1, 23, 0, 0), 120);
			night.RecurrentFinish.Type = RecurrentFinish.FinishType.Until;
			night.RecurrentFinish.Until = new DateTime(2030, 6, 1);
			CalendarData.Store(cal, night);
			Appointment moved = CalendarData.Appointment("night (moved)", new DateTime(2030, 5, 1, 20, 0, 0), 60);
			moved.RecurrenceID = night.ID;
			// The occurrence at 23:00 on the 29th is moved away to the 1st of month 5 at 20:00.
			moved.ExceptionStartTime = new DateTime(2030, 4, 29, 23, 0, 0);
			CalendarData.Store(cal, moved);

			// A two-hour window around noon isolates one occurrence of the clamped monthly series.
			Assert.Equal("02-28 12:00 31st", List(calendar.GetAppointments(new DateTime(2030, 2, 28, 11, 0, 0), new DateTime(2030, 2, 28, 13, 0, 0))));
			Assert.Equal("04-30 12:00 31st", List(calendar.GetAppointments(new DateTime(2030, 4, 30, 11, 0, 0), new DateTime(2030, 4, 30, 13, 0, 0))));
			Assert.Equal("04-26 09:00 last Friday of April", List(calendar.GetAppointments(new DateTime(2030, 4, 26, 8, 0, 0), new DateTime(2030, 4, 26, 10, 0, 0))));
			// the night before reaches past midnight; the one moved away from the 29th stays away
			Assert.Equal("04-28 23:00 night", List(calendar.GetAppointments(new DateTime(2030, 4, 29), new DateTime(2030, 4, 29, 23, 30, 0))));
			// The 31st's occurrence begins before Until and shows; none follows it, and the one
			// from the 30th has ended by 22:00.
			Assert.Equal("05-31 23:00 night", List(calendar.GetAppointments(new DateTime(2030, 5, 31, 22, 0, 0), new DateTime(2030, 6, 3))));
		}

		// what ValidRecurrence says
		[Theory]
		[InlineData(RType.EveryDay, 1, 0x2, 24 * 60, null, "")]
		[InlineData(RType.EveryDay, 1, 0x2, 24 * 60 + 1, null, "RecurError06")]
		[InlineData(RType.EveryWeek, 2, 0x2, 14 * 24 * 60, null, "")]
		[InlineData(RType.EveryWeek, 1, 0, 60, null, "RecurError03")]
		[InlineData(RType.EveryWeek, 1, 0, 8 * 24 * 60, null, "RecurError06")]	// only the last message is kept
		[InlineData(RType.EveryMonthDay, 1, 0x2, 31 * 24 * 60, null, "RecurError06")]
		[InlineData(RType.EveryYear, 1, 0, 60, -1, "RecurError05")]
		[InlineData(RType.EveryYearDay, 1, 0x2, 366 * 24 * 60, -1, "RecurError05")]
		public void ValidRecurrenceNamesTheLastBrokenRule(RType type, int interval, int dayOfWeek, int minutes, int? untilDays, string error)
		{
			// The minutes argument is each occurrence's duration; as the rows show, a duration of
			// exactly one repeat span passes and one minute more gives RecurError06.
			RecurrentAppointment series = CalendarData.Series("s", type, Monday, minutes, interval, dayOfWeek);
			if (untilDays.HasValue)
			{
				// An Until one day before the start gives RecurError05.
				series.RecurrentFinish.Type = RecurrentFinish.FinishType.Until;
				series.RecurrentFinish.Until = Monday.AddDays(untilDays.Value);
			}

			string message;
			// ValidRecurrence returns true with an empty message when valid, otherwise false and
			// the resource text for the key.
			Assert.Equal(error == "", series.ValidRecurrence(out message));
			Assert.Equal(error == "" ? "" : CalendarText.ResourceManager.GetString(error), message);
		}
	}
}
