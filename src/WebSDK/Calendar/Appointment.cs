/*
 * Represents a calendar appointment and stores it through the Mcsp data calls, opening a new
 * SqlConnection from GlobalConfig.ConnString for each operation. Load fills the fields from the
 * row keyed by ID and from its attendee rows. Remove and Update reload that row before they write,
 * so the store, not this instance, decides what exists. A meeting request keeps, for each
 * attendee, the ID of that attendee's own copy in their calendar. Update uses those IDs to push
 * changes to the copies, and Remove uses them to cancel the copies. Instances sort by start time,
 * then by subject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.Resource;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class Appointment : IComparable<Appointment>
    {
        /// <summary>
        /// Bit values stored as an int in the ci_flag column; they combine, so AllDay | Alert is
        /// 0x03.
        /// </summary>
        [Flags]
        public enum AppointmentType
        {
            None = 0,
            AllDay = 0x00000001,
            Alert = 0x00000002,
            Alerted = 0x00000004,
            MeetingRequest = 0x00000010,
            RecurExceptionRemove = 0x00000020,
            DateRange = 0x00000040
        }

        /// <summary>
        /// Stored as an int in ci_busystatus. Load maps a null column to Free (0), while a new
        /// instance starts as Busy.
        /// </summary>
        public enum BusyStatusType
        {
            Free = 0,
            Tentative,
            Busy,
            OutOfOffice
        }

        /// <summary>
        /// The values after IsMeeting add bits onto 1: Received is 1|2, Canceled is 1|4 and
        /// CanceledAndReceived is 1|2|4, so every meeting value keeps bit 0 set.
        /// </summary>
        public enum MeetingStatusType
        {
            IsNotMeeting = 0,
            IsMeeting = 1,
            MeetingReceived = 0x00000003,
            MeetingIsCanceled = 0x00000005,
            MeetingIsCanceledAndReceived = 0x00000007,
        }
        private string _memo;
        private AppointmentType _type;
        private int _alertMinute;
        private MeetingStatusType _meetingStatus;
        /// <summary>
        /// Start time of the occurrence that this exception replaces; it stays null unless the
        /// ci_excepttime column holds a value.
        /// </summary>
        private DateTime? _exceptTime = null;

        /// <summary>
        /// Key of the stored row; IsRecurrentException treats Guid.Empty as having no row of its
        /// own.
        /// </summary>
        private Guid _id = Guid.Empty;
        private Guid _calendarId = Guid.Empty;
        /// <summary>
        /// Guid.Empty means the appointment is not part of a recurrence.
        /// </summary>
        private Guid _recurId = Guid.Empty;
        private DateTime _begin = DateTime.MinValue;
        private DateTime _end = DateTime.MinValue;
        private string _subject = "";
        private string _place = "";
        private string _organizerName = "";
        private string _organizerEmail = "";
        /// <summary>
        /// This collection's Add skips a second attendee with the same email, compared without
        /// regard to case.
        /// </summary>
        private AttendeeCollection _attendees = new AttendeeCollection();
        private BusyStatusType _busyStatus = BusyStatusType.Busy;
        private string _uid = "";

        private DateTime? _insertTime = null;
        private DateTime? _updateTime = null;

        public Appointment()
        {

        }

        public Appointment(Guid appId)
        {
            this._id = appId;
        }

        public Guid ID
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public Guid CalendarID
        {
            get { return this._calendarId; }
            set { this._calendarId = value; }
        }

        public Guid RecurrenceID
        {
            get { return this._recurId; }
            set { this._recurId = value; }
        }

        public bool IsRecurrent
        {
            get { return this._recurId != Guid.Empty; }
        }

        /// <summary>
        /// True only when both the recurrence ID and this appointment's own ID are set. Remove then
        /// flags the row instead of deleting it.
        /// </summary>
        public bool IsRecurrentException
        {
            get { return IsRecurrent && this._id != Guid.Empty; }
        }

        public DateTime BeginTime
        {
            get { return this._begin; }
            set { this._begin = value; }
        }

        public DateTime EndTime
        {
            get { return this._end; }
            set { this._end = value; }
        }

        public string Subject
        {
            get { return this._subject; }
            set { this._subject = value; }
        }

        public string Memo
        {
            get { return this._memo; }
            set { this._memo = value; }
        }

        public string Place
        {
            get { return this._place; }
            set { this._place = value; }
        }

        public AppointmentType Type
        {
            get { return this._type; }
            set { this._type = value; }
        }

        /// <summary>
        /// Derived, not stored: a BeginTime of 10:00 with an AlertMinute of 15 gives 9:45. Update
        /// and UpdateException write this value along with the minutes.
        /// </summary>
        public DateTime AlertTime
        {
            get { return this.BeginTime.AddMinutes(-_alertMinute); }
        }

        public int AlertMinute
        {
            get { return this._alertMinute; }
            set { this._alertMinute = value; }
        }

        public string OrganizerName
        {
            get { return this._organizerName; }
            set { this._organizerName = value; }
        }

        public string OrganizerEmail
        {
            get { return this._organizerEmail; }
            set { this._organizerEmail = value; }
        }

        public MeetingStatusType MeetingStatus
        {
            get { return this._meetingStatus; }
            set { _meetingStatus = value; }
        }

        public AttendeeCollection Attendees
        {
            get { return this._attendees; }
        }

        /// <summary>
        /// True when the MeetingRequest bit is set; Update chooses its propagating path by this,
        /// and the copies made for attendees have the bit cleared.
        /// </summary>
        public bool IsOriginMeetingRequest
        {
            get { return (this._type & AppointmentType.MeetingRequest) > 0; }
        }

        public BusyStatusType BusyStatus
        {
            get { return this._busyStatus; }
            set { this._busyStatus = value; }
        }

        public string UID
        {
            get { return this._uid; }
            set { this._uid = value; }
        }

        public DateTime? ExceptionStartTime
        {
            get { return this._exceptTime; }
            set { this._exceptTime = value; }
        }

        public DateTime? InsertTime
        {
            get { return this._insertTime; }
            set { this._insertTime = value; }
        }

        public DateTime? UpdateTime
        {
            get { return this._updateTime; }
            set { this._updateTime = value; }
        }

        /// <summary>
        /// Orders by BeginTime, then by Subject using string.CompareTo, which is culture-sensitive;
        /// other must not be null.
        /// </summary>
        public int CompareTo(Appointment other)
        {
            int cmp = this.BeginTime.CompareTo(other.BeginTime);
            if (cmp == 0)
            {
                return this.Subject.CompareTo(other.Subject);
            }
            else
            {
                return cmp;
            }
        }

        /// <summary>
        /// Reads the row for ID and its attendee rows over the current fields. Returns false and
        /// leaves the instance as it was when no row exists.
        /// </summary>
        public bool Load()
        {
            bool ret = false;
            
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McCalendarSelectById(conn, this._id);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    // These columns are cast directly, so a null in any of them makes the cast
                    // throw; the columns further down fall back to defaults through
                    // McspUtil.IsNull.
                    this._calendarId = (Guid)dr["c_id"];
                    this._recurId = (Guid)dr["cr_id"];
                    this._begin = (DateTime)dr["ci_begin"];
                    this._end = (DateTime)dr["ci_end"];
                    this._subject = (string)dr["ci_subject"];
                    this._memo = (string)dr["ci_memo"];
                    this._place = (string)dr["ci_place"];
                    this._type = (AppointmentType)dr["ci_flag"];
                    this._alertMinute = (int)dr["ci_alertminute"];

                    this._organizerName = McspUtil.IsNull(dr["ci_orgname"], "");
                    this._organizerEmail = McspUtil.IsNull(dr["ci_orgemail"], "");
                    this._meetingStatus = (MeetingStatusType)McspUtil.IsNull(dr["ci_meetingstatus"], 0);
                    this._busyStatus = (BusyStatusType)McspUtil.IsNull(dr["ci_busystatus"], 0);
                    this._uid = McspUtil.IsNull(dr["ci_uid"], "");
                    // Left as it was when the column is null, so a value already on this instance
                    // survives a reload.
                    if (!McspUtil.IsNull(dr["ci_excepttime"]))
                    {
                        this._exceptTime = (DateTime)dr["ci_excepttime"];
                    }

                    // Uses the same connection. ca_appid holds the attendee's own copy of the
                    // appointment and becomes Guid.Empty when null.
                    DataSet ds2 = Mcsp.McCalendarAttendeeSelectById(conn, this._id);
                    foreach (DataRow dr2 in ds2.Tables[0].Rows)
                    {
                        Attendee attendee = new Attendee(
                            (string)dr2["ca_email"],
                            (string)dr2["ca_name"],
                            (Attendee.AttendeeType)dr2["ca_type"],
                            (Attendee.AttendeeStatus)dr2["ca_status"],
                            McspUtil.IsNull(dr2["ca_appid"], Guid.Empty));
                        // Attendees already in the list are skipped by email, so calling Load
                        // twice does not duplicate them.
                        this._attendees.Add(attendee);
                    }
                    // Any exception while reading the insert and update dates is ignored, and
                    // those times stay null.
                    try
                    {
                        if (!McspUtil.IsNull(dr["ci_indate"]))
                        {
                            this._insertTime = (DateTime)dr["ci_indate"];
                        }
                        if (!McspUtil.IsNull(dr["ci_mddate"]))
                        {
                            this._updateTime = (DateTime)dr["ci_mddate"];
                        }
                    }
                    catch { }
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reloads from the store first, so unsaved changes on this instance are replaced. Returns
        /// false when the row is gone.
        /// </summary>
        public bool Remove()
        {
            if (!Load())
            {
                return false;
            }

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // Only a meeting request that has not begun cancels each attendee's copy; a
                // meeting that has already started is removed without touching the copies. Local
                // DateTime.Now is compared with BeginTime as stored.
                if ((this.Type & AppointmentType.MeetingRequest) > 0 && DateTime.Now < this.BeginTime)
                {
                    foreach (Attendee attendee in this.Attendees)
                    {
                        Appointment remote = new Appointment(attendee.AppointmentID);
                        if (remote.Load())
                        {
                            // Example: a copy with the subject Review gets the localized canceled
                            // text, a colon, a space and Review.
                            string subject = string.Format("{0}: {1}", Resource.Calendar.MeetingCanceled, remote.Subject);
                            // UpdateToCancel opens and closes the shared connection itself, so the
                            // connection is reopened once for each attendee.
                            remote.UpdateToCancel(conn, subject);
                        }
                    }

                }



                // A recurrence exception is not deleted; its row is kept and only gains the
                // RecurExceptionRemove bit, on top of the flags Load just read.
                if (this.IsRecurrentException)
                {
                    AppointmentType flag = this.Type | AppointmentType.RecurExceptionRemove;
                    UpdateType(conn, flag);
                    return true;
                }
            }

            // Deletes this appointment's row with the sync flag set.
            SimpleRemove();
            return true;
        }
        internal void SimpleRemove()
        {
            SimpleRemove(true, this._id);
        }
        /// <summary>
        /// Deletes the row for appId, which need not be this instance's ID; enableActiveSync goes
        /// to the store as 1 or 0.
        /// </summary>
        internal void SimpleRemove(bool enableActiveSync, Guid appId)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McCalendarDelete(conn, null, enableActiveSync ? 1 : 0, appId);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes every attendee copy and then this appointment, all with the sync flag off.
        /// Before deleting each copy it records that copy's email and ID in attendeeAppMap, and
        /// Dictionary.Add throws if the email is already there.
        /// </summary>
        internal void RemoveAll(AttendeeAppointMap attendeeAppMap)
        {
            foreach (Attendee attendee in this.Attendees)
            {
                if (attendee.AppointmentID != Guid.Empty)
                {
                    attendeeAppMap.Add(attendee.Email, attendee.AppointmentID);
                    SimpleRemove(false, attendee.AppointmentID);
                }
            }

            this.SimpleRemove(false, this._id);
        }

        /// <summary>
        /// For a meeting request it writes this appointment and adds rows for attendees that the
        /// stored version lacks. It then pushes time, subject, place and memo to each existing
        /// copy, creates copies in the new attendees' calendars, and adds the new attendees to
        /// every copy. Any other appointment gets a single row update.
        /// </summary>
        public void Update()
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            // A null memo goes to the store as SQL NULL.
            SqlString memo = this._memo == null ? SqlString.Null : this._memo;

            if (this.IsOriginMeetingRequest)
            {
                // The stored version is loaded before any write, so comparing against it yields
                // the attendees added since the last save.
                Appointment origin = new Appointment(this.ID);
                if (origin.Load())
                {
                    try
                    {
                        conn.Open();

                        //选取incalendar中存在而inappointment中不存在的attendee
                        List<Attendee> newAttendees = new List<Attendee>();
                        foreach (Attendee attendee in this.Attendees)
                        {
                            // ExistAttendee compares emails with ==, which is case-sensitive,
                            // while AttendeeCollection.Find ignores case.
                            if (!origin.ExistAttendee(attendee))
                            {
                                // A clone, so the list of new attendees does not share objects
                                // with this instance's collection.
                                newAttendees.Add(attendee.Clone());
                            }
                        }

                        //更新自己的
                        Mcsp.McCalendarUpdate(conn, null
                                            , this._id
                                            , this._begin
                                            , this._end
                                            , this._subject
                                            , this._place
                                            , memo
                                            , (int)this._type
                                            , this.AlertTime
                                            , this._alertMinute
                                            , (int)this._busyStatus);

                        //新增attendee，创建与该Attendee的互动数据
                        foreach (Attendee attendee in newAttendees)
                        {
                            Mcsp.McCalendarAttendeeInsert(conn, null
                                                        , this._id
                                                        , attendee.Email
                                                        , attendee.Name
                                                        , (int)attendee.Type
                                                        , (int)attendee.Status);
                        }

                        //更新所有的
                        foreach (Attendee attendee in origin.Attendees)
                        {
                            // origin.Attendees is the list from before this call, so only copies
                            // that already existed are updated here.
                            Mcsp.McCalendarUpdate2(conn, null
                                                , attendee.AppointmentID
                                                , this._begin
                                                , this._end
                                                , this._subject
                                                , this._place
                                                , memo);
                        }

                        foreach (Attendee attendee in newAttendees)
                        {
                            // No copy is made for a new attendee whose email maps to no calendar,
                            // and that attendee's row keeps no copy ID.
                            McCalendar calendar =McCalendar.GetCalendarIdFromEmail(attendee.Email);
                            if (calendar != null)
                            {
                                Appointment app = new Appointment(Guid.NewGuid());
                                app.BeginTime = this._begin;
                                app.EndTime = this._end;
                                app.Subject = this._subject;
                                app.Place = this._place;
                                // Example: when Memo is null on this instance, the copy takes the
                                // stored memo instead of none.
                                app.Memo = this._memo==null?origin.Memo:this._memo;
                                // With MeetingRequest cleared, Update and Remove treat the copy as
                                // a plain appointment and not as the organizer's.
                                app.Type = this._type & ~AppointmentType.MeetingRequest;
                                app.AlertMinute = this._alertMinute;
                                app.UID = origin.UID;
                                app.OrganizerEmail = origin.OrganizerEmail;
                                app.OrganizerName = origin.OrganizerName;
                                app.MeetingStatus = MeetingStatusType.MeetingReceived;

                                // Only the attendees stored before this call are copied here; the
                                // loop further down adds the new ones to every copy.
                                foreach (Attendee ae in origin.Attendees)
                                {
                                    app.Attendees.Add(ae);
                                }

                                calendar.SimpleAddAppointment(true, app);

                                // Links the attendee row to the new copy so that later updates and
                                // cancellations can reach it.
                                Mcsp.McCalendarAttendeeUpdateAppID(conn, this._id, attendee.Email, app.ID);
                            }
                        }

                        if (newAttendees.Count > 0)
                        {
                            // Reloads so that the attendee list includes the new rows and the copy
                            // IDs just recorded.
                            origin = new Appointment(origin.ID);
                            origin.Load();
                        }

                        // Each new attendee goes into every copy that has an ID, including the
                        // copies just created. For example, if A and B are new, the copies of A
                        // and of B each get rows for both A and B.
                        foreach (Attendee newAttendee in newAttendees)
                        {
                            foreach (Attendee attendee in origin.Attendees)
                            {
                                if (attendee.AppointmentID != Guid.Empty)
                                {
                                    Mcsp.McCalendarAttendeeInsert(conn, null
                                                                , attendee.AppointmentID
                                                                , newAttendee.Email
                                                                , newAttendee.Name
                                                                , (int)newAttendee.Type
                                                                , (int)newAttendee.Status);
                                }
                            }
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                    return;
                }
            }
            else
            {
                try
                {
                    conn.Open();

                    Mcsp.McCalendarUpdate(conn, null
                                                , this._id
                                                , this._begin
                                                , this._end
                                                , this._subject
                                                , this._place
                                                , this._memo
                                                , (int)this._type
                                                , this.AlertTime
                                                , this._alertMinute
                                                , (int)this._busyStatus);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Writes the fields of a recurrence exception through its own call; busy status and
        /// attendees are not written.
        /// </summary>
        public void UpdateException()
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();

                Mcsp.McCalendarUpdateException(conn, null
                                            , this._id
                                            , this.BeginTime
                                            , this.EndTime
                                            , this._subject
                                            , this._place
                                            , this._memo
                                            , (int)this._type
                                            , this.AlertTime
                                            , this._alertMinute);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Sets or clears the Alerted bit on the in-memory flags, then stores the whole flag set.
        /// Example: AllDay | Alert (0x03) becomes 0x07 with alerted true and stays 0x03 with false.
        /// </summary>
        public void UpdateAlerted(bool alerted)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            if (alerted)
            {
                this._type |= AppointmentType.Alerted;
            }
            else
            {
                this._type &= ~AppointmentType.Alerted;
            }

            UpdateType(conn, this._type);
        }

        /// <summary>
        /// Checks for an exact email string among this instance's attendees.
        /// </summary>
        private bool ExistAttendee(Attendee other)
        {
            foreach (Attendee attendee in this.Attendees)
            {
                if (attendee.Email == other.Email)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Opens the connection it is given and closes it afterwards, so the caller must pass it
        /// closed; Open on a connection that is already open throws.
        /// </summary>
        private void UpdateToCancel(SqlConnection conn, string subject)
        {
            try
            {
                conn.Open();
                Mcsp.McCalendarUpdateCancel(conn, this.CalendarID, this.ID, subject);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Writes only the flag column for ID. Like UpdateToCancel, it needs a closed connection
        /// and closes it again.
        /// </summary>
        private void UpdateType(SqlConnection conn, AppointmentType type)
        {
            try
            {
                conn.Open();
                Mcsp.McCalendarUpdateFlag(conn, this._id, (int)type);
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
