/*
 * Holds one meeting participant: email, display name, role, response and, for a stored meeting,
 * the ID of that participant's own copy of the appointment. Appointment reads these from attendee
 * rows and uses the copy ID to reach the participant's calendar.
 */
using System;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class Attendee
    {
        public enum AttendeeType
        {
            Required = 1,
            Optional = 2,
            Resource = 3
        }

        public enum AttendeeStatus
        {
            /// <summary>
            /// Value 1 has no name here; Load casts the stored int directly, so other values pass
            /// through unnamed.
            /// </summary>
            ResponseUnknown = 0,
            Tentative = 2,
            Accept = 3,
            Decline = 4
        }


        private AttendeeStatus _status;
        private string _email = "";
        private string _name = "";
        private AttendeeType _type = AttendeeType.Required;
        private Guid _appointmentId = Guid.Empty;


        public Attendee()
        {

        }

        public Attendee(string email, string name, AttendeeType type, AttendeeStatus status)
        {
            this._email = email;
            this._name = name;
            this._type = type;
            this._status = status;
        }

        /// <summary>
        /// Only code in this assembly can set the copy ID; the public constructor leaves it as
        /// Guid.Empty.
        /// </summary>
        internal Attendee(string email, string name, AttendeeType type, AttendeeStatus status, Guid appointmentId)
        {
            this._email = email;
            this._name = name;
            this._type = type;
            this._status = status;
            this._appointmentId = appointmentId;
        }

        /// <summary>
        /// Copies all five fields, including the copy ID.
        /// </summary>
        public Attendee Clone()
        {
            return new Attendee(this._email, this._name, this._type, this._status, this._appointmentId);
        }

        public string Email
        {
            get { return this._email; }
            set { this._email = value; }
        }

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public AttendeeType Type
        {
            get { return this._type; }
            set { this._type = value; }
        }

        public AttendeeStatus Status
        {
            get { return this._status; }
            set { this._status = value; }
        }

        internal Guid AppointmentID
        {
            get { return this._appointmentId; }
            set { this._appointmentId = value; }
        }
    }
}
