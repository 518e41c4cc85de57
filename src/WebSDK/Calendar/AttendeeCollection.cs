/*
 * Keeps attendees unique by email, ignoring case, and maps emails to appointment IDs using the
 * same comparison.
 */
using System;
using System.Collections.Generic;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class AttendeeCollection : List<Attendee>
    {
        public Attendee Find(string email)
        {
            for (int i = 0; i < Count; i++)
            {
                if (string.Compare(this[i].Email, email, true) == 0)
                {
                    return this[i];
                }
            }

            return null;
        }

        /// <summary>
        /// This hides List.Add rather than overriding it, so calling Add through a
        /// List&lt;Attendee&gt; reference skips the duplicate check.
        /// </summary>
        public void Add(Attendee attendee)
        {
            if (Find(attendee.Email) == null)
            {
                base.Add(attendee);
            }
        }
    }

    internal class AttendeeAppointMap : Dictionary<string, Guid>
    {
        public AttendeeAppointMap()
            : base(StringComparer.OrdinalIgnoreCase)
        {

        }

    }
}
