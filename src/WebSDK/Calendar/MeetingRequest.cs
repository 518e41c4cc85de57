/*
 * Builds and sends meeting invitation and cancellation mails. Each send method strips HTML from
 * the appointment memo to make a plain-text body, then turns the appointment into an iCalendar
 * object through one of the two static converters. It addresses the mail to every attendee in that
 * object and attaches the serialized calendar as an alternate text part. The sender identity given
 * to the constructor fills From and Reply-To and is passed to Send. The method string given to a
 * converter must match the method in the alternate part's content-type header, and the cancel
 * paths keep them in step by string replacement.
 */
using System;
using System.IO;
using System.Web;

using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    /// <summary>
    /// MeetingRequest는 일정 정보를 참석자들에게 메일로 보내는 class를 정의합니다.
    /// </summary>
    public class MeetingRequest
    {
		/// <summary>
		/// This header is the content type of the alternate part. The method inside it is
		/// REQUEST; cancel mails replace it with CANCEL to match the calendar body.
		/// </summary>
		private const string ICS_CNTTYPE = "Content-Type: text/calendar;\r\n\tcharset=utf-8;method=REQUEST;\r\n\tname=\"meeting.ics\"\r\n";

        /// <summary>
        /// Domain user id.
        /// </summary>
        private Guid _domainUserId;
        /// <summary>
        /// Domain user name.
        /// </summary>
        private string _domainUserName;
        /// <summary>
        /// Domain user e-mail address.
        /// </summary>
        private string _domainUserEmail;

        /// <summary>
        /// MeetingRequest 생성자입니다.
        /// </summary>
        /// <param name="domainUserId">보내는 사람의 user id</param>
        /// <param name="domainUserName">보내는 사람의 이름</param>
        /// <param name="domainUserEmail">회신받을 사람의 e-mail 주소</param>
        public MeetingRequest(Guid domainUserId, string domainUserName, string domainUserEmail)
        {
            // The values are stored without checks, and every later mail uses them unchanged, so a
            // null name or address here reaches FromName, FromAddr and ReplyTo of every message
            // this instance sends.
            _domainUserId = domainUserId;
            _domainUserName = domainUserName;
            _domainUserEmail = domainUserEmail;
        }

        /// <summary>
        /// 새로운 일정을 참석자들에게 메일로 전송합니다.
        /// </summary>
        /// <param name="appointment">전송할 일정 정보(최초로 체크인 될 일정)</param>
        public void SendRequestMail(Appointment appointment)
        {
            HtmlStripper stripper = new HtmlStripper();

            NewMessage nmsg = new NewMessage();
            nmsg.Format = NewMessage.MessageFormat.Text;
            // The same memo is stripped again inside the converter for the calendar Description,
            // so the mail body and the calendar part carry the same stripped text.
            nmsg.TextBody = stripper.Strip(appointment.Memo, true);
            nmsg.Charset = "utf-8";
            nmsg.Encoding = NewMessage.MessageEncoding.Base64;
            nmsg.FromName = _domainUserName;
            nmsg.FromAddr = _domainUserEmail;
            nmsg.Subject = appointment.Subject;
            nmsg.ReplyTo = _domainUserEmail;
            nmsg.AddRecentUsed = false;

            //iCalendar 형식으로 또한 보냅니다
            iCalendar.iCalendar ical = GetiCalendarFromAppointment(appointment, "REQUEST");
            // Recipients are taken from the converted calendar rather than from
            // appointment.Attendees, so the To list matches the ATTENDEE entries in the attached
            // calendar one for one. An appointment with no attendees yields an empty To list.
            foreach (iAttendee att in ical.Attendees)
                nmsg.To.Add(new Recipient(att.Name, att.Email));

            // Serialization must come after the converter has set every property, because the
            // string captured here is what the recipients' calendar clients read.
            StringWriter sw = new StringWriter();
            ical.SaveFile(sw);
            nmsg.AlterTextBody = sw.ToString();
			// The unmodified header says method=REQUEST, which matches the "REQUEST" passed to the
			// converter above, so the header and the calendar body agree.
			nmsg.AlterTextContentType = ICS_CNTTYPE;

            // Only the sending user's id varies between calls; the other arguments are the same
            // literals in all four send methods.
            nmsg.Send(true, "", _domainUserId, "", false);
        }

        /// <summary>
        /// 취소된 일정을 참석자들에게 알리는 메일로 전송합니다.
        /// </summary>
        /// <param name="appointment">전송할 일정 정보</param>
        public void SendCancelMail(Appointment appointment)
        {
            HtmlStripper stripper = new HtmlStripper();

            NewMessage nmsg = new NewMessage();
            nmsg.Format = NewMessage.MessageFormat.Text;
            nmsg.TextBody = stripper.Strip(appointment.Memo, true);
            nmsg.Charset = "utf-8";
            nmsg.Encoding = NewMessage.MessageEncoding.Base64;
            nmsg.FromName = _domainUserName;
            nmsg.FromAddr = _domainUserEmail;
            // The Korean prefix means "Cancelled". It is added only to the mail subject. The
            // calendar Summary still holds the plain subject, because the converter reads
            // appointment.Subject directly.
            nmsg.Subject = "취소됨: " + appointment.Subject;
            nmsg.ReplyTo = _domainUserEmail;
            nmsg.AddRecentUsed = false;

            //iCalendar 형식으로 또한 보냅니다
            iCalendar.iCalendar ical = GetiCalendarFromAppointment(appointment, "CANCEL");
            foreach (iAttendee att in ical.Attendees)
                nmsg.To.Add(new Recipient(att.Name, att.Email));

            StringWriter sw = new StringWriter();
            ical.SaveFile(sw);
            nmsg.AlterTextBody = sw.ToString();
			// The cancel header is derived from the shared constant by replacing the exact text
			// "method=REQUEST". If that substring in ICS_CNTTYPE were respelled, Replace would
			// change nothing, and the header would say REQUEST while the body says CANCEL.
			nmsg.AlterTextContentType = ICS_CNTTYPE.Replace("method=REQUEST", "method=CANCEL");

            nmsg.Send(true, "", _domainUserId, "", false);
        }

        /// <summary>
        /// 새로운 일정을 참석자들에게 메일로 전송합니다.
        /// </summary>
        /// <param name="appointment">전송할 일정 정보(최초로 체크인 될 일정)</param>
        public void SendRequestMail(RecurrentAppointment appointment)
        {
            // This overload differs from the single-appointment one only in calling the recurrent
            // converter, which also writes the repeat rule into the attached calendar.
            HtmlStripper stripper = new HtmlStripper();

            NewMessage nmsg = new NewMessage();
            nmsg.Format = NewMessage.MessageFormat.Text;
            nmsg.TextBody = stripper.Strip(appointment.Memo, true);
            nmsg.Charset = "utf-8";
            nmsg.Encoding = NewMessage.MessageEncoding.Base64;
            nmsg.FromName = _domainUserName;
            nmsg.FromAddr = _domainUserEmail;
            nmsg.Subject = appointment.Subject;
            nmsg.ReplyTo = _domainUserEmail;
            nmsg.AddRecentUsed = false;

            //iCalendar 형식으로 또한 보냅니다
            iCalendar.iCalendar ical = GetiCalendarFromRecurrentAppointment(appointment, "REQUEST");
            foreach (iAttendee att in ical.Attendees)
                nmsg.To.Add(new Recipient(att.Name, att.Email));

            StringWriter sw = new StringWriter();
            ical.SaveFile(sw);
            nmsg.AlterTextBody = sw.ToString();
			nmsg.AlterTextContentType = ICS_CNTTYPE;

            nmsg.Send(true, "", _domainUserId, "", false);
        }

        /// <summary>
        /// 취소된 일정을 참석자들에게 알리는 메일로 전송합니다.
        /// </summary>
        /// <param name="appointment">전송할 일정 정보</param>
        public void SendCancelMail(RecurrentAppointment appointment)
        {
            HtmlStripper stripper = new HtmlStripper();

            NewMessage nmsg = new NewMessage();
            nmsg.Format = NewMessage.MessageFormat.Text;
            nmsg.TextBody = stripper.Strip(appointment.Memo, true);
            nmsg.Charset = "utf-8";
            nmsg.Encoding = NewMessage.MessageEncoding.Base64;
            nmsg.FromName = _domainUserName;
            nmsg.FromAddr = _domainUserEmail;
            nmsg.Subject = "취소됨: " + appointment.Subject;
            nmsg.ReplyTo = _domainUserEmail;
            nmsg.AddRecentUsed = false;

            //iCalendar 형식으로 또한 보냅니다
            iCalendar.iCalendar ical = GetiCalendarFromRecurrentAppointment(appointment, "CANCEL");
            foreach (iAttendee att in ical.Attendees)
                nmsg.To.Add(new Recipient(att.Name, att.Email));

            StringWriter sw = new StringWriter();
            ical.SaveFile(sw);
            nmsg.AlterTextBody = sw.ToString();
			nmsg.AlterTextContentType = ICS_CNTTYPE.Replace("method=REQUEST", "method=CANCEL");

            nmsg.Send(true, "", _domainUserId, "", false);
        }

        #region import/export to/from iCalendar with Appointment
        /// <summary>
        /// Copies a single appointment into a new iCalendar object with the given method, for use
        /// by the send methods or any other caller. It only maps fields and sends nothing.
        /// </summary>
        public static iCalendar.iCalendar GetiCalendarFromAppointment(Appointment appointment, string method)
        {
            HtmlStripper stripper = new HtmlStripper();
            iCalendar.iCalendar ical = new iCalendar.iCalendar();

            ical.Method = method;
            ical.Summary = appointment.Subject;
            ical.Location = appointment.Place;
            ical.Description = stripper.Strip(appointment.Memo, true);
            ical.DtStart = appointment.BeginTime;
            ical.DtEnd = appointment.EndTime;
            // This is a plain numeric cast between two enums, so it relies on both enums using the
            // same underlying values for each busy state.
            ical.BusyStatus = (iCalendar.iCalendar.iBusyStatus)appointment.BusyStatus;
            ical.OrganizerEmail = appointment.OrganizerEmail;
            ical.OrganizerName = appointment.OrganizerName;
            ical.UID = appointment.UID;

            // Type is tested as bit flags: bit value 2 enables the reminder and bit value 1 marks
            // an all-day event. For example, Type 3 gives both, so the reminder is AlertMinute and
            // AllDayEvent is true. Type 1 gives an all-day event with ReminderMinBefore 0.
            ical.ReminderMinBefore = (((int)appointment.Type & 2) > 0) ? appointment.AlertMinute : 0;
            // AllDayEvent is only ever set to true here, never cleared. A false result depends on
            // the default of the freshly created iCalendar.
            if (((int)appointment.Type & 1) > 0) ical.AllDayEvent = true;

            iAttendee attendee = null;
            // Each attendee gets a fresh iAttendee even though the variable is declared outside
            // the loop, so the list entries are distinct objects holding only name and email.
            foreach (Attendee att in appointment.Attendees)
            {
                attendee = new iAttendee();
                attendee.Email = att.Email;
                attendee.Name = att.Name;
                ical.Attendees.Add(attendee);
            }

            return ical;
        }

        /// <summary>
        /// Performs the same field mapping as GetiCalendarFromAppointment, then adds the recurrence
        /// pattern and its end condition to ical.Recurrence.
        /// </summary>
        public static iCalendar.iCalendar GetiCalendarFromRecurrentAppointment(RecurrentAppointment appointment, string method)
        {
            HtmlStripper stripper = new HtmlStripper();
            iCalendar.iCalendar ical = new iCalendar.iCalendar();

            ical.Method = method;
            ical.Summary = appointment.Subject;
            ical.Location = appointment.Place;
            ical.Description = stripper.Strip(appointment.Memo, true);
            ical.DtStart = appointment.BeginTime;
            ical.DtEnd = appointment.EndTime;
            ical.BusyStatus = (iCalendar.iCalendar.iBusyStatus)appointment.BusyStatus;
            ical.OrganizerEmail = appointment.OrganizerEmail;
            ical.OrganizerName = appointment.OrganizerName;
            ical.UID = appointment.UID;

            // Uses the same flag test as the single-appointment converter: bit value 2 enables the
            // reminder and bit value 1 marks all-day.
            ical.ReminderMinBefore = (((int)appointment.Type & 2) > 0) ? appointment.AlertMinute : 0;
            if (((int)appointment.Type & 1) > 0) ical.AllDayEvent = true;

            iAttendee attendee = null;
            foreach (Attendee att in appointment.Attendees)
            {
                attendee = new iAttendee();
                attendee.Email = att.Email;
                attendee.Name = att.Name;
                ical.Attendees.Add(attendee);
            }

            // Every case copies Interval plus only the fields that its pattern uses. A RecurType
            // value not listed here leaves ical.Recurrence at its defaults, with no pattern set.
            switch (appointment.RecurType)
            {
                case RecurrentAppointment.RecurrentType.EveryDay:
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.Daily;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    break;
                case RecurrentAppointment.RecurrentType.EveryWeek:
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.Weekly;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    // A weekly rule needs the weekday selection as well as the interval.
                    // Day-of-month fields are left untouched.
                    ical.Recurrence.DayOfWeek = appointment.Recurrence.DayOfWeek;
                    break;
                case RecurrentAppointment.RecurrentType.EveryMonth:
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.Monthly;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    ical.Recurrence.DayOfMonth = appointment.Recurrence.DayOfMonth;
                    break;
                case RecurrentAppointment.RecurrentType.EveryMonthDay:
                    // The "Nth day" variant is expressed by week-of-month plus day-of-week instead
                    // of a day number. This is how it differs from the EveryMonth case above.
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.MonthlyNthDay;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    ical.Recurrence.WeekOfMonth = appointment.Recurrence.WeekOfMonth;
                    ical.Recurrence.DayOfWeek = appointment.Recurrence.DayOfWeek;
                    break;
                case RecurrentAppointment.RecurrentType.EveryYear:
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.Yearly;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    // A yearly rule on a fixed date needs both the month and the day of that
                    // month.
                    ical.Recurrence.MonthOfYear = appointment.Recurrence.MonthOfYear;
                    ical.Recurrence.DayOfMonth = appointment.Recurrence.DayOfMonth;
                    break;
                case RecurrentAppointment.RecurrentType.EveryYearDay:
                    ical.Recurrence.Type = iCalendar.iCalendar.iRecurrenceType.YearlyNthDay;
                    ical.Recurrence.Interval = appointment.Recurrence.Interval;
                    ical.Recurrence.MonthOfYear = appointment.Recurrence.MonthOfYear;
                    // Combines the monthly Nth-day fields with MonthOfYear, so the rule picks a
                    // weekday in a given week of one month each year.
                    ical.Recurrence.WeekOfMonth = appointment.Recurrence.WeekOfMonth;
                    ical.Recurrence.DayOfWeek = appointment.Recurrence.DayOfWeek;
                    break;
            }

            // At most one end condition is copied: either a count of occurrences or an Until date.
            // None, or any unlisted type, sets neither, so the rule has no end beyond the
            // iCalendar defaults.
            switch (appointment.RecurrentFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    ical.Recurrence.Occurrences = appointment.RecurrentFinish.Occurrence;
                    break;
                case RecurrentFinish.FinishType.Until:
                    ical.Recurrence.Until = appointment.RecurrentFinish.Until;
                    break;
                case RecurrentFinish.FinishType.None:
                    break;
            }

            return ical;
        }

        #endregion


    }
}
