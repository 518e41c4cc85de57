/*
 * Models meeting attendees for iCalendar data. Each iAttendee holds an e-mail address, display
 * name, RSVP flag, participation status and role, and iAttendees is a plain list of them with no
 * behavior of its own.
 */
using System.Collections.Generic;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar
{
    public class iAttendee
    {
        /// <summary>
        /// Members after the first take consecutive values, so Chair is 0 and NonPaticipant is 3;
        /// in iPartStat, Declined is likewise 3.
        /// </summary>
        public enum iRole : int { Chair = 0, ReqPaticipant, OptPaticipant, NonPaticipant }
        public enum iPartStat : int { NeedAction = 0, Accepted, Tentitive, Declined }

        private bool _rsvp = false;
        private iPartStat _partStat = iPartStat.NeedAction;
        private string _email = "";
        private string _name = "";
        /// <summary>
        /// New attendees start as required participants with status NeedAction and RSVP off. Email
        /// and name start as empty strings rather than null.
        /// </summary>
        private iRole _role = iRole.ReqPaticipant;

        public iAttendee()
        {
        }

        /// <summary>
        /// Copies all five properties into a new instance. The strings are shared, but because
        /// strings are immutable, changes to the copy never reach the original.
        /// </summary>
        public iAttendee Clone()
        {
            iAttendee attendee = new iAttendee();
            attendee.Email = this.Email;
            attendee.Name = this.Name;
            attendee.RSVP = this.RSVP;
            attendee.PartStat = this.PartStat;
            attendee.Role = this.Role;

            return attendee;
        }

        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool RSVP
        {
            get { return _rsvp; }
            set { _rsvp = value; }
        }

        public iPartStat PartStat
        {
            get { return _partStat; }
            set { _partStat = value; }
        }

        public iRole Role
        {
            get { return _role; }
            set { _role = value; }
        }
    }

    public class iAttendees : System.Collections.Generic.List<iAttendee>
    {
        public iAttendees()
        {
        }        
    }
}
