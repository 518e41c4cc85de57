/*
 * Sends meeting mails through MeetingRequest and MeetingResponse and checks what lands in the SMTP
 * queue. QueuedCalendar finds a queued message by its recipient column and subject. It parses the
 * message into a fresh temporary folder and loads its single meeting.ics attachment as an
 * iCalendar, so each test asserts on the calendar the recipient would get. The first test covers
 * request, cancel and weekly series mails. The second declines a received meeting, checks the
 * organizer's stored meeting and the reply mail, and shows that a failed accept leaves both
 * calendars as they were.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Calendar;
using TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar;
using Xunit;
using CalendarText = TORVINIA.MailCarrier.WebSDK.Resource.Calendar;
using ICal = TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.iCalendar;

namespace TORVINIA.MailCarrier.Tests
{
	public class MeetingTests
	{
		/// <summary>
		/// xUnit makes a new instance for each fact, so this setup runs before every test in the
		/// class.
		/// </summary>
		public MeetingTests()
		{
			TestData.AddFileGroups();
		}

		/// <summary>The queued mail to these addresses with that subject, and its text/calendar part read
		/// back with iCalendar.LoadFile.</summary>
		private static ICal QueuedCalendar(string to, string subject, out AuxMailParser mail)
		{
			// Ids are collected first and the connection closed before any message file is parsed;
			// each entry holds the file group id and the message id that GetMsgFilePath needs.
			List<Guid[]> queued = new List<Guid[]>();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				SqlCommand cmd = new SqlCommand("SELECT fg_id, sq_msgid FROM dbo.McSmtpsMsgQueue WHERE sq_to = @to", conn);
				cmd.Parameters.AddWithValue("@to", to);
				using (SqlDataReader reader = cmd.ExecuteReader())
					while (reader.Read())
						queued.Add(new[] { reader.GetGuid(0), reader.GetGuid(1) });
			}
			// Several mails can share a recipient, such as a request and its cancel, so each one
			// is parsed and the subject picks the right one; the queue's row order does not
			// matter.
			foreach (Guid[] msg in queued)
			{
				// A fresh folder per message keeps one message's saved parts from being taken for
				// another's.
				string dir = Path.Combine(Path.GetTempPath(), "mailcarrier-ics-" + Guid.NewGuid().ToString("N"));
				mail = new AuxMailParser(false);
				Assert.True(mail.ParseAll(GlobalConfig.FileGroup.GetMsgFilePath(msg[0], msg[1]), dir, "part", AuxMailParser.AttachFlag.AttachFile));
				if (mail.Subject != subject)
					continue;
				// A meeting mail must carry exactly one attachment, the calendar; Assert.Single
				// fails on zero or several.
				AuxAttachContent part = Assert.Single(mail.Attachments);
				Assert.Equal("meeting.ics", part.FileName);
				ICal ical = new ICal();
				Assert.True(ical.LoadFile(Path.Combine(dir, part.SaveFileName), false));
				// Besides the attachment, the raw message must name the same method as a
				// parameter, e.g. "method=REQUEST;" for a request.
				Assert.Contains("method=" + ical.Method + ";", File.ReadAllText(GlobalConfig.FileGroup.GetMsgFilePath(msg[0], msg[1])));
				return ical;
			}
			// Reached when no queued row to that address has the subject, including when nothing
			// was queued at all.
			throw new Xunit.Sdk.XunitException("no queued mail to " + to + ": " + subject);
		}

		[Fact]
		public void RequestAndCancelMailsCarryTheMeetingAsICalendar()
		{
			Guid ann = TestData.CreateUser(TestData.CreateDomain(), "ann");
			// A random tag makes subjects, addresses and the UID unique, so queue rows left by
			// other runs cannot match.
			string tag = Guid.NewGuid().ToString("N");
			// The 90-minute length gives distinct BeginTime and EndTime, which the calendar's
			// DtStart and DtEnd must reproduce.
			Appointment app = CalendarData.Appointment("Budget " + tag, new DateTime(2030, 5, 6, 10, 0, 0), 90);
			app.Place = "Room 7";
			// The memo is HTML; the checks below look for its text in the mail body and in the
			// calendar description.
			app.Memo = "<p>Bring the figures</p>";
			app.Type = Appointment.AppointmentType.MeetingRequest | Appointment.AppointmentType.Alert;
			app.AlertMinute = 15;
			app.OrganizerName = "Ann";
			app.OrganizerEmail = "ann@example.test";
			app.UID = tag;
			app.Attendees.Add(new Attendee("bob@" + tag + ".test", "Bob", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			app.Attendees.Add(new Attendee("kim@" + tag + ".test", "Kim", Attendee.AttendeeType.Optional, Attendee.AttendeeStatus.ResponseUnknown));
			MeetingRequest request = new MeetingRequest(ann, "Ann", "ann@example.test");

			// Both mails are queued before either is read back; QueuedCalendar tells them apart by
			// subject.
			request.SendRequestMail(app);
			request.SendCancelMail(app);

			string to = "bob@" + tag + ".test,kim@" + tag + ".test";
			AuxMailParser mail;
			ICal ical = QueuedCalendar(to, app.Subject, out mail);
			Assert.Equal("ann@example.test", mail.FromAddress);
			Assert.Contains("Bring the figures", mail.Text);
			Assert.Equal("REQUEST", ical.Method);
			Assert.Equal(app.Subject, ical.Summary);
			Assert.Equal("Room 7", ical.Location);
			Assert.Contains("Bring the figures", ical.Description);
			Assert.Equal(app.BeginTime, ical.DtStart);
			Assert.Equal(app.EndTime, ical.DtEnd);
			Assert.Equal(tag, ical.UID);
			Assert.Equal("ann@example.test", ical.OrganizerEmail);
			// Attendees keep the order in which they were added: Bob first, then Kim.
			Assert.Equal(new[] { "Bob", "Kim" }, new[] { ical.Attendees[0].Name, ical.Attendees[1].Name });
			Assert.Equal("kim@" + tag + ".test", ical.Attendees[1].Email);

			// The cancel mail puts a fixed prefix before the request subject, while its calendar
			// keeps the plain subject and the same UID.
			ICal cancel = QueuedCalendar(to, "취소됨: " + app.Subject, out mail);
			Assert.Equal("CANCEL", cancel.Method);
			Assert.Equal(app.Subject, cancel.Summary);
			Assert.Equal(tag, cancel.UID);

			// A weekly series for Bob alone; the 0x2 day mask passed in must come back unchanged
			// as Recurrence.DayOfWeek.
			RecurrentAppointment series = CalendarData.Series("Weekly " + tag, RecurrentAppointment.RecurrentType.EveryWeek, app.BeginTime, 30, 1, 0x2);
			series.RecurrentFinish.Type = RecurrentFinish.FinishType.Occurrence;
			// Finishing after 8 occurrences must appear as Recurrence.Occurrences = 8 in the
			// mail's calendar.
			series.RecurrentFinish.Occurrence = 8;
			series.Attendees.Add(new Attendee("bob@" + tag + ".test", "Bob", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			request.SendRequestMail(series);
			ICal weekly = QueuedCalendar("bob@" + tag + ".test", series.Subject, out mail);
			Assert.Equal(ICal.iRecurrenceType.Weekly, weekly.Recurrence.Type);
			Assert.Equal(0x2, weekly.Recurrence.DayOfWeek);
			Assert.Equal(8, weekly.Recurrence.Occurrences);
			Assert.Equal(series.EndTime, weekly.DtEnd);
		}

		[Fact]
		public void DecliningAReceivedMeetingDropsTheCopyTellsTheOrganizerAndAcceptingNeedsALicence()
		{
			Guid domainId = TestData.CreateDomain();
			Guid ann = TestData.CreateUser(domainId, "ann"), bob = TestData.CreateUser(domainId, "bob");
			// Each user has a calendar: Ann's holds the organizer's meeting and Bob's the received
			// copy.
			Guid annCal = CalendarData.MyCalendar(ann), bobCal = CalendarData.MyCalendar(bob);
			string tag = Guid.NewGuid().ToString("N"), annEmail = "ann@" + tag + ".test", bobEmail = "bob@" + tag + ".test";
			Appointment meeting = CalendarData.Appointment("Retro " + tag, new DateTime(2030, 5, 6, 10, 0, 0), 60);
			meeting.Type = Appointment.AppointmentType.MeetingRequest;
			meeting.OrganizerName = "Ann";
			meeting.OrganizerEmail = annEmail;
			meeting.UID = tag;
			meeting.Attendees.Add(new Attendee(bobEmail, "Bob", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			CalendarData.Store(annCal, meeting);
			Appointment copy = CalendarData.Appointment(meeting.Subject, meeting.BeginTime, 60);
			// Bob's copy is marked as received and shares the UID; Link ties it to the organizer's
			// meeting through Bob's address, and the decline below must delete it.
			copy.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
			copy.UID = tag;
			CalendarData.Store(bobCal, copy);
			CalendarData.Link(meeting.ID, bobEmail, copy.ID);
			string ics = Path.Combine(Path.GetTempPath(), tag + ".ics");
			// The request is written to a file and read back, so the response works on a parsed
			// calendar, as it would on one taken from mail.
			Assert.True(MeetingRequest.GetiCalendarFromAppointment(meeting, "REQUEST").SaveFile(ics));
			ICal received = new ICal();
			Assert.True(received.LoadFile(ics, false));
			MeetingResponse response = new MeetingResponse(bob, "Bob", bobEmail);

			response.DeclineReply(received);

			// Declining removes Bob's copy and marks him Decline on Ann's stored meeting. It also
			// changes the calendar passed in, whose attendee PartStat becomes Declined.
			Assert.False(new Appointment(copy.ID).Load());
			Appointment organizers = new Appointment(meeting.ID);
			Assert.True(organizers.Load());
			Assert.Equal(Attendee.AttendeeStatus.Decline, Assert.Single(organizers.Attendees).Status);
			Assert.Equal(iAttendee.iPartStat.Declined, Assert.Single(received.Attendees).PartStat);
			AuxMailParser mail;
			// The reply goes to the organizer with the resource decline text before the subject.
			// It comes from Bob as a REPLY with the same UID and Bob as its single attendee.
			ICal reply = QueuedCalendar(annEmail, CalendarText.MeetingDecline + ": " + meeting.Subject, out mail);
			Assert.Equal(bobEmail, mail.FromAddress);
			Assert.Equal("REPLY", reply.Method);
			Assert.Equal(tag, reply.UID);
			Assert.Equal(bobEmail, Assert.Single(reply.Attendees).Email);
			Assert.Equal(iAttendee.iPartStat.Declined, reply.Attendees[0].PartStat);

			// accepting adds the meeting to bob's calendar: McCalendar.AddAppointment refuses without a key
			Assert.Throws<InvalidLicenseException>(() => response.AcceptMeeting(received, true));
			// The failed accept leaves Bob's calendar empty and Ann's meeting still showing the
			// earlier decline.
			Assert.Empty(new McCalendar(bobCal).GetAllAppointments());
			organizers = new Appointment(meeting.ID);
			organizers.Load();
			Assert.Equal(Attendee.AttendeeStatus.Decline, organizers.Attendees[0].Status);

			// A new subject gives the second reply a subject distinct from the first, and Kim adds
			// a second attendee; the changed meeting is only re-sent as a calendar, not stored
			// again.
			meeting.Subject = "Planning " + tag;
			meeting.Attendees.Add(new Attendee("kim@" + tag + ".test", "Kim", Attendee.AttendeeType.Required, Attendee.AttendeeStatus.ResponseUnknown));
			Assert.True(MeetingRequest.GetiCalendarFromAppointment(meeting, "REQUEST").SaveFile(ics));
			received = new ICal();
			Assert.True(received.LoadFile(ics, false));
			// This decline runs after Bob's copy is already gone.
			response.DeclineReply(received);
			reply = QueuedCalendar(annEmail, CalendarText.MeetingDecline + ": " + meeting.Subject, out mail);
			// With two attendees in the received calendar, the reply keeps both: Bob, who is
			// replying, as Declined and Kim still as NeedAction.
			Assert.Equal(new[] { iAttendee.iPartStat.Declined, iAttendee.iPartStat.NeedAction }, new[] { reply.Attendees[0].PartStat, reply.Attendees[1].PartStat });
		}
	}
}
