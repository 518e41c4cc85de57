using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar;
using TORVINIA.MailCarrier.WebSDK.Mail;
using TORVINIA.MailCarrier.WebSDK.Resource;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class MeetingResponse
    {
        public MeetingResponse(Guid domainUserId, string domainUserEmail)
        {
            _domainUserId = domainUserId;
            _domainUserEmail = domainUserEmail;
        }

        public MeetingResponse(Guid domainUserId, string domainUserName, string domainUserEmail)
        {
            _domainUserId = domainUserId;
            _domainUserName = domainUserName;
            _domainUserEmail = domainUserEmail;
        }

        public Guid AcceptMeeting(iCalendar.iCalendar ical, bool accepted)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                Guid oldAppId;
                RemoveAppointmentByUID(conn, ical.UID, out oldAppId);
                UserMcCalendar userCal = new UserMcCalendar(_domainUserId);
                Guid newAppId;
                McCalendar myCal = userCal.MyCalendars[0];
                if (ical.Recurrence.Type == iCalendar.iCalendar.iRecurrenceType.None)
                {
                    Appointment app = GetAppointmentFromUid(conn, ical.UID);
                    if (app == null)
                    {
                        app = GetAppointmentFromiCalendar(ical, accepted);
                    }
                    newAppId = myCal.AddAppointment(app);
                }
                else
                {
                    RecurrentAppointment rApp = GetRecurrentAppointmentFromUid(conn, ical.UID);
                    if (rApp == null)
                    {
                        rApp = GetRecurrentAppointmentFromiCalendar(ical, accepted);
                    }
                    newAppId = myCal.AddRecurrentAppointment(rApp);
                }

                UpdateAttendeeAppointmentLink(conn, oldAppId, newAppId);
                UpdateAllRelatedAttendeeInfo(conn, ical.UID, _domainUserEmail, accepted ? Attendee.AttendeeStatus.Accept : Attendee.AttendeeStatus.Tentative);
                SetAttendeePartStat(ical, _domainUserEmail, accepted ? iAttendee.iPartStat.Accepted : iAttendee.iPartStat.Tentitive);
                if (!accepted)
                {
                    ical.EventStatus = iCalendar.iCalendar.iEventStatus.Tentitive;
                }

                return newAppId;
            }
        }

        public void DeclineMeeting(iCalendar.iCalendar ical)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                Guid oldAppId;
                RemoveAppointmentByUID(conn, ical.UID, out oldAppId);
                UpdateAllRelatedAttendeeInfo(conn, ical.UID, _domainUserEmail, Attendee.AttendeeStatus.Decline);
                SetAttendeePartStat(ical, _domainUserEmail, iAttendee.iPartStat.Declined);
            }
        }

        private Appointment GetAppointmentFromUid(SqlConnection conn, string uid)
        {
            DataSet ds = Mcsp.McCalendarSelectByUid2(conn, uid);
            if (ds.Tables[0].Rows.Count > 0)
            {
                Appointment app = new Appointment((Guid)ds.Tables[0].Rows[0][0]);
                if (app.Load())
                {
                    // copy the appointment
                    app.Type &= ~(Appointment.AppointmentType.DateRange);

                    app.ID = Guid.NewGuid();
                    return app;
                }
            }
            return null;
        }

        private RecurrentAppointment GetRecurrentAppointmentFromUid(SqlConnection conn, string uid)
        {
            DataSet ds = Mcsp.McCalendarSelectByUid2(conn, uid);
            if (ds.Tables[0].Rows.Count > 0)
            {
                RecurrentAppointment rApp = new RecurrentAppointment((Guid)ds.Tables[0].Rows[0][0]);
                if (rApp.Load())
                {
                    // copy the appointment
                    rApp.Type &= ~(Appointment.AppointmentType.DateRange);

                    rApp.ID = Guid.NewGuid();
                    return rApp;
                }
            }
            return null;
        }

        private Appointment GetAppointmentFromiCalendar(iCalendar.iCalendar ical, bool accepted)
        {
            Appointment app = new Appointment();
            app.Type = Appointment.AppointmentType.None;
            app.BeginTime = ical.DtStart;
            app.EndTime = ical.DtEnd;
            app.Subject = ical.Summary;
            app.Place = ical.Location;
            app.UID = ical.UID;
            app.Memo = GetHtmlFromText(ical.Description, true);
            if (ical.ReminderMinBefore > 0)
            {
                app.AlertMinute = ical.ReminderMinBefore;
                app.Type |= Appointment.AppointmentType.Alert;
            }
            if (ical.AllDayEvent)
            {
                app.Type |= Appointment.AppointmentType.AllDay;
                app.EndTime = app.EndTime.AddMinutes(-1);       // AllDayEvent needs special hack
            }
            app.OrganizerEmail = ical.OrganizerEmail;
            app.OrganizerName = ical.OrganizerName;
            app.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
            app.BusyStatus = accepted ? Appointment.BusyStatusType.Busy : Appointment.BusyStatusType.Tentative;

            foreach (iAttendee attendee in ical.Attendees)
            {
                Attendee.AttendeeType aType = attendee.Role == iAttendee.iRole.ReqPaticipant ? Attendee.AttendeeType.Required : Attendee.AttendeeType.Optional;
                Attendee att = new Attendee(attendee.Email, attendee.Name, aType, Attendee.AttendeeStatus.ResponseUnknown);
                app.Attendees.Add(att);
            }
            return app;
        }

        private RecurrentAppointment GetRecurrentAppointmentFromiCalendar(iCalendar.iCalendar ical, bool accepted)
        {
            RecurrentAppointment app = new RecurrentAppointment();
            app.Type = Appointment.AppointmentType.None;
            app.BeginTime = ical.DtStart;
            app.EndTime = ical.DtEnd;
            app.Subject = ical.Summary;
            app.Place = ical.Location;
            app.UID = ical.UID;
            app.Memo = GetHtmlFromText(ical.Description, true);
            if (ical.ReminderMinBefore > 0)
            {
                app.AlertMinute = ical.ReminderMinBefore;
                app.Type |= Appointment.AppointmentType.Alert;
            }
            if (ical.AllDayEvent)
            {
                app.Type |= Appointment.AppointmentType.AllDay;
                app.EndTime = app.EndTime.AddMinutes(-1);       // AllDayEvent needs special hack
            }
            app.OrganizerEmail = ical.OrganizerEmail;
            app.OrganizerName = ical.OrganizerName;
            app.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
            app.BusyStatus = accepted ? Appointment.BusyStatusType.Busy : Appointment.BusyStatusType.Tentative;

            foreach (iAttendee attendee in ical.Attendees)
            {
                Attendee.AttendeeType aType = attendee.Role == iAttendee.iRole.ReqPaticipant ? Attendee.AttendeeType.Required : Attendee.AttendeeType.Optional;
                Attendee att = new Attendee(attendee.Email, attendee.Name, aType, Attendee.AttendeeStatus.ResponseUnknown);
                app.Attendees.Add(att);
            }

            switch (ical.Recurrence.Type)
            {
                case iCalendar.iCalendar.iRecurrenceType.Daily:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryDay;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    break;
                case iCalendar.iCalendar.iRecurrenceType.Weekly:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryWeek;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    app.Recurrence.DayOfWeek = ical.Recurrence.DayOfWeek;
                    break;
                case iCalendar.iCalendar.iRecurrenceType.Monthly:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryMonth;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    app.Recurrence.DayOfMonth = ical.Recurrence.DayOfMonth;
                    break;
                case iCalendar.iCalendar.iRecurrenceType.MonthlyNthDay:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryMonthDay;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    app.Recurrence.WeekOfMonth = ical.Recurrence.WeekOfMonth;
                    app.Recurrence.DayOfWeek = ical.Recurrence.DayOfWeek;
                    break;
                case iCalendar.iCalendar.iRecurrenceType.Yearly:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryYear;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    app.Recurrence.MonthOfYear = ical.Recurrence.MonthOfYear;
                    app.Recurrence.DayOfMonth = ical.Recurrence.DayOfMonth;
                    break;
                case iCalendar.iCalendar.iRecurrenceType.YearlyNthDay:
                    app.RecurType = RecurrentAppointment.RecurrentType.EveryYearDay;
                    app.Recurrence.Interval = ical.Recurrence.Interval;
                    app.Recurrence.MonthOfYear = ical.Recurrence.MonthOfYear;
                    app.Recurrence.WeekOfMonth = ical.Recurrence.WeekOfMonth;
                    app.Recurrence.DayOfWeek = ical.Recurrence.DayOfWeek;
                    break;
            }
            app.RecurrentFinish.Type = RecurrentFinish.FinishType.None;
            if (ical.Recurrence.Occurrences > 0)
            {
                app.RecurrentFinish.Type = RecurrentFinish.FinishType.Occurrence;
                app.RecurrentFinish.Occurrence = ical.Recurrence.Occurrences;
            }
            if (ical.Recurrence.Until != null)
            {
                app.RecurrentFinish.Type = RecurrentFinish.FinishType.Until;
                app.RecurrentFinish.Until = ical.Recurrence.Until.Value;
            }
            else
            {
                app.RecurrentFinish.Until = DateTime.Now;
            }

            return app;
        }

        public Guid AcceptReply(iCalendar.iCalendar iCal, bool accepted)
        {
            iCalendar.iCalendar ical = iCal;
            ical.Method = "REPLY";

            foreach (iAttendee attendee in ical.Attendees)
            {
                if (attendee.Email.ToLower() == _domainUserEmail.ToLower())
                {
                    attendee.PartStat = accepted ? iAttendee.iPartStat.Accepted : iAttendee.iPartStat.Tentitive;
                }
            }

            System.IO.StringWriter sw = new System.IO.StringWriter();
            ical.SaveFile(sw);
            string alternateText = sw.ToString();

            NewMessage newMail = new NewMessage();
            newMail.Format = NewMessage.MessageFormat.Text;
            newMail.TextBody = ical.Description;
            newMail.Charset = "utf-8";
            newMail.Encoding = NewMessage.MessageEncoding.Base64;
            newMail.FromName = _domainUserName;
            newMail.FromAddr = _domainUserEmail;
            newMail.Subject = string.Format("{0}: {1}", accepted ? Resource.Calendar.MeetingAccept : Resource.Calendar.MeetingTentitive, ical.Summary);
            newMail.ReplyTo = _domainUserEmail;
            newMail.To.Add(new Recipient(ical.OrganizerName, ical.OrganizerEmail));
            newMail.AddRecentUsed = false;

            newMail.AlterTextBody = alternateText;
            newMail.AlterTextContentType = ICS_CNTTYPE;
            newMail.Send(true, "", _domainUserId, "", false);

            return AcceptMeeting(ical, accepted);
        }

        public void DeclineReply(iCalendar.iCalendar iCal)
        {
            iCalendar.iCalendar ical = iCal;
            ical.Method = "REPLY";

            foreach (iAttendee attendee in ical.Attendees)
            {
                if (attendee.Email.ToLower() == _domainUserEmail.ToLower())
                {
                    attendee.PartStat = iAttendee.iPartStat.Declined;
                }
            }

            System.IO.StringWriter sw = new System.IO.StringWriter();
            ical.SaveFile(sw);
            string alternateText = sw.ToString();

            NewMessage newMail = new NewMessage();
            newMail.Format = NewMessage.MessageFormat.Text;
            newMail.TextBody = ical.Description;
            newMail.Charset = "utf-8";
            newMail.Encoding = NewMessage.MessageEncoding.Base64;
            newMail.FromName = _domainUserName;
            newMail.FromAddr = _domainUserEmail;
            newMail.Subject = string.Format("{0}: {1}", Resource.Calendar.MeetingDecline, ical.Summary);
            newMail.ReplyTo = _domainUserEmail;
            newMail.To.Add(new Recipient(ical.OrganizerName, ical.OrganizerEmail));
            newMail.AddRecentUsed = false;

            newMail.AlterTextBody = alternateText;
            newMail.AlterTextContentType = ICS_CNTTYPE;
            newMail.Send(true, "", _domainUserId, "", false);

            DeclineMeeting(ical);
        }

        private void SetAttendeePartStat(iCalendar.iCalendar ical, string attendeeEmail, iAttendee.iPartStat partStat)
        {
            iAttendee att_found = null;
            foreach (iAttendee attendee in ical.Attendees)
            {
                // attendees will always be recorded in lower case.
                if (attendee.Email.ToLower() == attendeeEmail.ToLower())
                {
                    att_found = attendee.Clone();
                    att_found.PartStat = partStat;
                    break;
                }
            }
            if (att_found != null)
            {
                ical.Attendees.Clear();
                ical.Attendees.Add(att_found);
            }
        }

        private void RemoveAppointmentByUID(SqlConnection conn, string uid, out Guid appId)
        {
            appId = Guid.Empty;
            DataSet calendar = Mcsp.McCalendarSelectByUid(conn, _domainUserId, uid);
            foreach (DataRow row in calendar.Tables[0].Rows)
            {
                if ((int)row[0] == 1)
                {
                    appId = (Guid)row[1];
                    Appointment delApp = new Appointment(appId);
                    delApp.SimpleRemove();
                }
                else
                {
                    appId = (Guid)row[1];
                    RecurrentAppointment delApp = new RecurrentAppointment(appId);
                    delApp.SimpleRemove();
                }
            }
        }

        private void UpdateAllRelatedAttendeeInfo(SqlConnection conn, string uid, string email, Attendee.AttendeeStatus status)
        {
            try
            {
                conn.Open();
                Mcsp.McCalendarAttendeeUpdateStatus(conn, null, uid, email, (int)status);
            }
            finally
            {
                conn.Close();
            }
        }

        private void UpdateAttendeeAppointmentLink(SqlConnection conn, Guid oldAppId, Guid newAppId)
        {
            try
            {
                conn.Open();
                Mcsp.McCalendarAttendeeUpdateAppID2(conn, oldAppId, newAppId);
            }
            finally
            {
                conn.Close();
            }
        }

        private string GetHtmlFromText(string text, bool processCrlf)
        {
            text = text.Replace("&", "&amp;");
            text = text.Replace(">", "&gt;");
            text = text.Replace("<", "&lt;");
            if (processCrlf)
            {
                text = text.Replace("\r\n", "<br>");
                text = text.Replace("\n", "<br>");
            }
            return text;
        }

        const string ICS_CNTTYPE = "Content-Type: text/calendar;\r\n\tcharset=utf-8;method=REPLY;\r\n\tname=\"meeting.ics\"\r\n";
        Guid _domainUserId;
        string _domainUserName;
        string _domainUserEmail;
    }
}
