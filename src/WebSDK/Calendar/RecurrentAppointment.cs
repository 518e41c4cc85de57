/*
 * Holds one recurring appointment's rule and fields, reads them from a database row, writes edits
 * back, and expands the rule into concrete Appointment objects for a time window. Load fills every
 * field from a row and, when given a connection, the attendee list. Update, Remove and the
 * exception methods first reload the stored copy and compare it with the edited in-memory object.
 * For a meeting organizer's record, Update also pushes the new times and rule into each attendee's
 * copy and creates copies for attendees added since the last save. GetAppointmentList picks one
 * generator per RecurType; each generator clamps the window to the rule's finish and appends
 * occurrences built by CreateAppointmentFromRecur.
 */
namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using TORVINIA.MailCarrier.StgBase;
    using TORVINIA.MailCarrier.WebSDK.Resource;
    
    /// <summary>
    /// State lives in private fields behind plain properties: nothing is read from the database
    /// until Load is called, and nothing is written until Update, Remove or one of the exception
    /// methods runs.
    /// </summary>
    public class RecurrentAppointment
    {
        public RecurrentAppointment()
        {
        }

        /// <summary>
        /// Only sets the id; the other fields keep their defaults until Load fills them from the
        /// row with this id.
        /// </summary>
        public RecurrentAppointment(Guid appId)
        {
            this._id = appId;
        }

        /// <summary>
        /// 重複予定IDを指定
        /// </summary>
        private Guid _id = Guid.Empty;

        /// <summary>
        /// 重複予定IDを取得もしくは設定
        /// </summary>
        public Guid ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// カレンダーIDを取得
        /// </summary>
        public Guid CalendarID
        {
            get { return _calendarId; }
        }

        /// <summary>
        /// カレンダーIDを指定
        /// </summary>
        private Guid _calendarId = Guid.Empty;
        
        /// <summary>
        /// 繰り返しの種類
        /// </summary>
        public enum RecurrentType
        {
            /// <summary>
            /// None (-1) matches no case in GetAppointmentList or IsEqualRecurrenceRule, so such a
            /// record expands to no occurrences and never counts as the same rule. Value 4 is not
            /// defined, and Load casts cr_type straight to this enum.
            /// </summary>
            None = -1,
            EveryDay = 0,
            EveryWeek = 1,
            EveryMonth = 2,
            EveryMonthDay = 3,
            EveryYear = 5,
            EveryYearDay = 6
        }

        
        /// <summary>
        /// 重複予定の繰り返しの種類を指定
        /// </summary>
        private RecurrentType _recurType = RecurrentType.None;


        /// <summary>
        /// 重複予定の開始時間を指定
        /// </summary>
        private DateTime _begin = DateTime.MinValue;

        /// <summary>
        /// 重複予定の開始時間を取得もしくは 設定
        /// </summary>
        public DateTime BeginTime
        {
            get { return _begin; }
            set { _begin = value; }
        }
        /// <summary>
        /// 重複予定の終了時間を指定
        /// </summary>
        private DateTime _end = DateTime.MinValue;

        /// <summary>
        /// 重複予定の終了時間を取得もしくは 設定
        /// </summary>
        public DateTime EndTime
        {
            get { return _end; }
            set { _end = value; }
        }

        /// <summary>
        /// 重複予定の件名を指定
        /// </summary>
        private string _subject = "";

        /// <summary>
        /// 重複予定の件名を取得もしくは 設定
        /// </summary>
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        /// <summary>
        /// 重複予定のメモを指定
        /// </summary>
        private string _memo;

        /// <summary>
        /// 重複予定のメモを取得もしくは 設定
        /// </summary>
        public string Memo
        {
            get { return _memo; }
            set { _memo = value; }
        }

        /// <summary>
        /// 重複予定の場所
        /// </summary>
        private string _place = "";

        /// <summary>
        /// 重複予定の場所を取得もしくは 設定
        /// </summary>
        public string Place
        {
            get { return _place; }
            set { _place = value; }
        }

        /// <summary>
        /// 予定フラグを指定
        /// </summary>
        private Appointment.AppointmentType _appType;

        /// <summary>
        /// 予定フラグを取得もしくは 設定
        /// </summary>
        public Appointment.AppointmentType Type
        {
            get { return _appType; }
            set { _appType = value; }
        }

        /// <summary>
        /// 通知時刻
        /// </summary>
        public DateTime AlertTime
        {
            // Derived rather than stored: with BeginTime 10:00 and AlertMinute 15 it returns
            // 09:45. UpdateSelf writes this value next to AlertMinute.
            get { return _begin.AddMinutes(-_alertMinute); }
        }

        /// <summary>
        /// 通知時刻
        /// </summary>
        private int _alertMinute;

        /// <summary>
        /// 開始何分時刻を取得もしくは 設定
        /// </summary>
        public int AlertMinute
        {
            get { return _alertMinute; }
            set { _alertMinute = value; }
        }
        
        /// <summary>
        /// 重複予定のファインダー情報を指定
        /// </summary>
        private RecurrentFinish _recurFinish = new RecurrentFinish();

        /// <summary>
        /// 重複予定の繰り返しの種類を取得もしくは設定
        /// </summary>
        public RecurrentType RecurType
        {
            get { return _recurType; }
            set { _recurType = value; }
        }

        /// <summary>
        /// 重複予定のファインダー情報を取得
        /// </summary>
        public RecurrentFinish RecurrentFinish
        {
            get { return _recurFinish; }
            set { _recurFinish = value; }
        }

        /// <summary>
        /// 重複予定の繰り返し情報を指定
        /// </summary>
        private Recurrence _recurrence = new Recurrence();

        /// <summary>
        /// 重複予定の繰り返し情報を取得
        /// </summary>
        public Recurrence Recurrence
        {
            get { return _recurrence; }
            set { _recurrence = value; }
        }



        /// <summary>
        /// 開催者名を指定
        /// </summary>
        private string _organizerName = "";

        /// <summary>
        /// 開催者名を指定
        /// </summary>
        public string OrganizerName
        {
            get { return _organizerName; }
            set { _organizerName = value; }
        }

        /// <summary>
        /// 開催者メールアドレスをを指定
        /// </summary>
        private string _organizerEmail = "";

        /// <summary>
        /// 開催者メールアドレスを取得もしくは 設定
        /// </summary>
        public string OrganizerEmail
        {
            get { return _organizerEmail; }
            set { _organizerEmail = value; }
        }

        /// <summary>
        /// Load maps a NULL cr_meetingstatus to enum value 0. Update sets every attendee copy it
        /// writes or creates to MeetingReceived.
        /// </summary>
        private Appointment.MeetingStatusType _meetingStatus;

        /// <summary>
        /// 会議状態
        /// </summary>
        public Appointment.MeetingStatusType MeetingStatus
        {
            get { return _meetingStatus; }
            set { _meetingStatus = value; }
        }

        /// <summary>
        /// 出席者リストを取得
        /// </summary>
        private AttendeeCollection _attendees = new AttendeeCollection();


        /// <summary>
        /// 出席者リストを取得
        /// </summary>
        public AttendeeCollection Attendees
        {
            // Only a getter, so callers and Load add to this one collection. Load appends attendee
            // rows without clearing it first.
            get { return _attendees; }
        }

        
        /// <summary>
        /// 会議原始フラグを取得
        /// </summary>
        public bool IsOriginMeetingRequest
        {
            // True when the MeetingRequest bit is set in Type, whatever other bits are also
            // set.
            get { return ((_appType & Appointment.AppointmentType.MeetingRequest) > 0); }
        }

        /// <summary>
        /// New objects default to Busy, but Load maps a NULL cr_busystatus to enum value 0 instead.
        /// </summary>
        private Appointment.BusyStatusType _busyStatus = Appointment.BusyStatusType.Busy;

        /// <summary>
        /// 空き時間状態
        /// </summary>
        public Appointment.BusyStatusType BusyStatus
        {
            get { return _busyStatus; }
            set { _busyStatus = value; }
        }

        /// <summary>
        /// An empty string means no UID: UpdateSelf writes it as SQL NULL, and Load reads NULL back
        /// as an empty string.
        /// </summary>
        private string _uid = "";

        /// <summary>
        /// UIDを取得もしくは設定
        /// </summary>
        public string UID
        {
            get { return _uid; }
            set { _uid = value; }
        }

        /// <summary>
        /// Stays null unless Load finds a non-NULL cr_indate. UpdateSelf does not pass this value
        /// or UpdateTime, so setting them does not change the row.
        /// </summary>
        private DateTime? _insertTime = null;

        /// <summary>
        /// レコード追加時刻を取得もしくは 設定
        /// </summary>
        public DateTime? InsertTime
        {
            get { return _insertTime; }
            set { _insertTime = value; }
        }


        private DateTime? _updateTime = null;

        /// <summary>
        /// 更新時刻を取得もしくは 設定
        /// </summary>
        public DateTime? UpdateTime
        {
            get { return _updateTime; }
            set { _updateTime = value; }
        }
        
        /// <summary>
        /// 重複予定を読み込む
        /// </summary>
        public bool Load()
        {
            // Returns false and leaves every field unchanged when no row has this id. Otherwise it
            // fills the object and its attendees from the first row.
            bool ret = false;

            //DB読み込み
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McCalendarRecur2SelectById(conn, this._id);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    // Passing the same connection makes the overload also query this record's
                    // attendees.
                    Load(row, conn);
                    ret = true;
                }
            }
            return ret;
            
        }

        /// <summary>
        /// Fills every field from an already selected row. Passing null for loadAttendeeConn skips
        /// the attendee query and leaves Attendees as it was.
        /// </summary>
        internal void Load(DataRow row, SqlConnection loadAttendeeConn)
        {
            // These columns are cast directly, so a NULL in any of them throws
            // InvalidCastException. The memo and the nullable columns below go through
            // McspUtil.IsNull with a default.
            this._calendarId = (Guid)row["c_id"];
            this._id = (Guid)row["cr_id"];
            this._recurType = (RecurrentType)row["cr_type"];
            this._begin = (DateTime)row["cr_begin"];
            this._end = (DateTime)row["cr_end"];
            this._subject = (string)row["cr_subject"];
            this._memo = McspUtil.IsNull(row["cr_memo"], "");
            this._place = (string)row["cr_place"];
            this._appType = (Appointment.AppointmentType)row["cr_flag"];
            this._alertMinute = (int)row["cr_alertminute"];
            this._recurFinish.Type = (RecurrentFinish.FinishType)row["cr_endtype"];
            this._recurFinish.Occurrence = (int)row["cr_occurrence"];
            this._recurFinish.Until = (DateTime)row["cr_until"];
            this._recurrence.Interval = (int)row["cr_interval"];
            this._recurrence.WeekOfMonth = (int)row["cr_weekofmonth"];
            this._recurrence.DayOfWeek = (int)row["cr_dayofweek"];
            this._recurrence.MonthOfYear = (int)row["cr_monthofyear"];
            this._recurrence.DayOfMonth = (int)row["cr_dayofmonth"];
            this._organizerName =McspUtil.IsNull(row["cr_orgname"],"");
            this._organizerEmail = McspUtil.IsNull(row["cr_orgemail"], "");
            this._meetingStatus = (Appointment.MeetingStatusType)McspUtil.IsNull(row["cr_meetingstatus"], 0);
            this._busyStatus = (Appointment.BusyStatusType)McspUtil.IsNull(row["cr_busystatus"], 0);
            this._uid =McspUtil.IsNull(row["cr_uid"], "");

            // The two timestamps are optional: a failing cast here is swallowed, so the rest of
            // the loaded record is kept and the times keep their previous values.
            try
            {
                if (!McspUtil.IsNull(row["cr_indate"]))
                {
                    this._insertTime = (DateTime)row["cr_indate"];
                }
                if (!McspUtil.IsNull(row["cr_mddate"]))
                {
                    this._updateTime = (DateTime)row["cr_mddate"];
                }
            }
            catch 
            {
            }

            
            // Each attendee row becomes an Attendee that carries the id of that attendee's own
            // copy of the series, or Guid.Empty when ca_appid is NULL.
            if (loadAttendeeConn != null)
            {
                foreach (DataRow attendeeRow in Mcsp.McCalendarAttendeeSelectById(loadAttendeeConn, this._id).Tables[0].Rows)
                {
                    Attendee a = new Attendee((string)attendeeRow["ca_email"], (string)attendeeRow["ca_name"], (Attendee.AttendeeType)attendeeRow["ca_type"], (Attendee.AttendeeStatus)attendeeRow["ca_status"], McspUtil.IsNull(attendeeRow["ca_appid"], System.Guid.Empty));
                    this._attendees.Add(a);
                }
            }
        }

        /// <summary>
        /// 重複予定を削除
        /// </summary>
        public bool Remove()
        {
            // Reloads from the database first, so the cancel decision uses the stored Type,
            // BeginTime and attendee list rather than unsaved edits. Returns false when the record
            // no longer exists, and then nothing is deleted.
            if (!Load()) return false;

            // キャンセル通知
            if ((Type & Appointment.AppointmentType.MeetingRequest) > 0 && DateTime.Now < this.BeginTime)
            {
                // Cancellations go out only from an organizer record whose first start is still in
                // the future. Each attendee's copy is loaded by its own id, and its subject is
                // rewritten as the localized MeetingCanceled text, a colon and the old subject,
                // e.g. "<canceled>: Weekly sync".
                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    foreach (Attendee attendee in this.Attendees)
                    {
                        RecurrentAppointment app = new RecurrentAppointment(attendee.AppointmentID);
                        // Copies that fail to load are skipped, and the loop moves on to the next
                        // attendee.
                        if (app.Load())
                        {
                            string cnlSubject = string.Format("{0}: {1}", Resource.Calendar.MeetingCanceled, app.Subject);
                            // UpdateToCancel opens and closes this same connection object on every
                            // call, so it is reused across all attendees.
                            app.UpdateToCancel(conn, cnlSubject);
                        }
                    }
                }
            }

            // The organizer's own record is deleted after the cancellations, with the sync flag
            // on.
            SimpleRemove();
            return true;
        }

        /// <summary>
        /// 単なる削除
        /// </summary>
        internal void SimpleRemove()
        {
            // Deletes this record by its own id with the enableActiveSync argument set to 1.
            SimpleRemove(true, this._id);
        }

        /// <summary>
        /// 単なる削除
        /// </summary>
        internal void SimpleRemove(bool enableActiveSync, Guid appId)
        {
            // The guard checks this object's id, not appId: RemoveAll relies on this to delete
            // attendee copies by their ids while this object still holds its own id.
            if (this._id != Guid.Empty)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
                try
                {
                    conn.Open();

                    // DB削除
                    Mcsp.McCalendarRecur2Delete(conn, null, enableActiveSync ? 1 : 0, appId);

                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Records each attendee's copy id under that attendee's email in attendeeAppMap before
        /// deleting the copy, then deletes this record. Every deletion passes the sync flag as 0.
        /// Attendees without a copy id are neither mapped nor deleted.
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
            SimpleRemove(false, this._id);
        }
        
        /// <summary>
        /// 重複予定を変更する
        /// </summary>
        public void Update()
        {
            // The connection is opened only inside the branches that find the stored record, so if
            // that record is missing nothing is written at all.
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlString memoSql = (_memo == null) ? SqlString.Null : (SqlString)_memo;

            // Organizer path: besides its own row, the change reaches every existing attendee
            // copy, and copies are created for attendees added since the last save.
            if (this.IsOriginMeetingRequest)
            {
                RecurrentAppointment origin = new RecurrentAppointment(this.ID);
                if (origin.Load())
                {
                    // Computed before anything is written, so every later step uses the difference
                    // between the edited rule and the stored one. IsEqualRecurrenceRule decides
                    // which fields count.
                    bool recurRuleChanged = !this.IsEqualRecurrenceRule(origin);

                    try
                    {
                        conn.Open();
                        List<Attendee> newAddedAttendees = new List<Attendee>();
                        // New attendees are those whose email does not appear in the stored
                        // attendee list; they are cloned into a separate list before the row is
                        // rewritten.
                        foreach (Attendee e in this.Attendees)
                        {
                            if (!origin.ExistAttendee(e))
                            {
                                newAddedAttendees.Add(e.Clone());
                            }
                        }

                        // Clears the stored record's exceptions when the rule changed, then writes
                        // this object's row.
                        UpdateRecord(conn, origin);

                        foreach (Attendee e in newAddedAttendees)
                        {
                            // New attendees get rows in the organizer's attendee list without a
                            // copy id; McCalendarAttendeeUpdateAppID fills the id in below once a
                            // copy exists.
                            Mcsp.McCalendarAttendeeInsert(conn, null, this._id, e.Email, e.Name, (int)e.Type, (int)e.Status);
                        }
                        
                        // Each existing attendee's copy is loaded by its own id and overwritten
                        // with the organizer's times, text, alert and rule. The MeetingRequest bit
                        // is cleared so a copy is never treated as an organizer record, a null
                        // memo falls back to the stored memo, and UID stays the stored
                        // organizer's.
                        foreach (Attendee e in origin.Attendees)
                        {
                            RecurrentAppointment copiedRecur = new RecurrentAppointment(e.AppointmentID);
                            if (copiedRecur.Load())
                            {
                                copiedRecur.BeginTime = this._begin;
                                copiedRecur.EndTime = this._end;
                                copiedRecur.Subject = this._subject;
                                copiedRecur.Place = this._place;

                                
                                copiedRecur.Memo = (_memo == null) ? origin.Memo : _memo;
                                copiedRecur.Type = this._appType & ~Appointment.AppointmentType.MeetingRequest;
                                copiedRecur.AlertMinute = this._alertMinute;
                                copiedRecur.UID = origin.UID;

                                copiedRecur.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
                                copiedRecur.RecurType = this.RecurType;
                                copiedRecur.Recurrence = this._recurrence;
                                copiedRecur.RecurrentFinish = this._recurFinish;
                                // Reuses recurRuleChanged from the organizer comparison, so a
                                // copy's exceptions are cleared exactly when the organizer's were.
                                copiedRecur.UpdateRecord(conn, recurRuleChanged);

                            }
                        }

                        foreach (Attendee newAdd in newAddedAttendees)
                        {
                            // Only attendees whose email resolves to a calendar get a copy; the
                            // others stay listed with no copy id.
                            McCalendar MCalendar = McCalendar.GetCalendarIdFromEmail(newAdd.Email);
                            if (MCalendar != null)
                            {
                                // A fresh id is generated for the copy. After the copy is added,
                                // the organizer's attendee row for this email is pointed at that
                                // id.
                                RecurrentAppointment addAppoint = new RecurrentAppointment(System.Guid.NewGuid());

                                addAppoint.BeginTime = this._begin;
                                addAppoint.EndTime = this._end;
                                addAppoint.Subject = this._subject;
                                addAppoint.Place = this._place;
                                addAppoint.Memo = (_memo == null) ? origin.Memo : _memo;

                                addAppoint.Type = this._appType & ~Appointment.AppointmentType.MeetingRequest;
                                addAppoint.AlertMinute = this._alertMinute;
                                addAppoint.UID = origin.UID;

                                addAppoint.OrganizerEmail = origin.OrganizerEmail;
                                addAppoint.OrganizerName = origin.OrganizerName;
                                addAppoint.OrganizerName = origin.OrganizerName;
                                addAppoint.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
                                addAppoint.RecurType = this.RecurType;
                                addAppoint.Recurrence = this._recurrence;
                                addAppoint.RecurrentFinish = this._recurFinish;

                                // The copy's attendee list is the organizer's stored list, which
                                // does not yet contain the new attendees, because origin was
                                // loaded before they were inserted.
                                foreach (Attendee at in origin.Attendees)
                                {
                                    addAppoint.Attendees.Add(at);
                                }
                                MCalendar.SimpleAddAddRecurrentAppointment(true, addAppoint);

                                Mcsp.McCalendarAttendeeUpdateAppID(conn, this._id, newAdd.Email, addAppoint.ID);
                            }
                        }
                        // Reloads so origin.Attendees holds the new rows and the copy ids just
                        // set. Then every attendee with a copy, old or new, gets a row for each
                        // new attendee. Example: stored attendees A and B plus new attendee C
                        // means the copies of A, B and C each receive a row for C.
                        if (newAddedAttendees.Count > 0)
                        {
                            origin = new RecurrentAppointment(origin.ID);
                            origin.Load();
                        }
                        foreach (Attendee newAdd in newAddedAttendees)
                        {
                            foreach (Attendee e in origin.Attendees)
                            {
                                if (e.AppointmentID != Guid.Empty)
                                {
                                    Mcsp.McCalendarAttendeeInsert(conn, null, e.AppointmentID, newAdd.Email, newAdd.Name, (int)newAdd.Type, (int)newAdd.Status);
                                }
                            }
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            else
            {
                // Non-organizer path: only this row is written, after clearing the stored
                // exceptions when the rule differs from the stored one.
                RecurrentAppointment origin = new RecurrentAppointment(this.ID);
                if (origin.Load())
                {
                    try
                    {
                        conn.Open();
                        this.UpdateRecord(conn, origin);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Both branches write the row. The only difference is that the stored record's exceptions
        /// are removed first when the rule changed, through RemoveAllExceptions, which opens its
        /// own connection separate from conn.
        /// </summary>
        private void UpdateRecord(SqlConnection conn, RecurrentAppointment originApp)
        {
            if (this.IsEqualRecurrenceRule(originApp))
            {
                this.UpdateSelf(conn);
            }
            else
            {
                originApp.RemoveAllExceptions();
                this.UpdateSelf(conn);
            }
        }

        /// <summary>
        /// Used for attendee copies, where the caller has already decided whether the rule changed.
        /// </summary>
        private void UpdateRecord(SqlConnection conn, bool changeRecurRule)
        {
            if (changeRecurRule)
            {
                this.RemoveAllExceptions();
            }
            this.UpdateSelf(conn);
        }

        private void UpdateSelf(SqlConnection conn)
        {
            // Empty organizer name, email and UID are written as SQL NULL, matching Load, which
            // reads NULL back as an empty string. The alert time written is the derived BeginTime
            // minus AlertMinute.
            Mcsp.McCalendarRecur2Update(conn, null,this._id, (int)this.RecurType, this.BeginTime, this.EndTime, this.Subject, this.Place, (SqlString)(this.Memo), (int)this.Type, this.AlertTime, this.AlertMinute, (int)this.RecurrentFinish.Type, this.RecurrentFinish.Occurrence, this.RecurrentFinish.Until, this.Recurrence.Interval, this.Recurrence.WeekOfMonth, this.Recurrence.DayOfWeek, this.Recurrence.MonthOfYear, this.Recurrence.DayOfMonth, (OrganizerName != "") ? (SqlString)OrganizerName : SqlString.Null, (OrganizerEmail != "") ? (SqlString)OrganizerEmail : SqlString.Null, (SqlInt32)(int)MeetingStatus,(SqlInt32)(int)BusyStatus,(UID!="")?(SqlString)UID:(SqlString)SqlString.Null);
        }        

        
        /// <summary>
        /// 重複情報のエラーチェック
        /// </summary>
        public bool ValidRecurrence(out string errMsg)
        {
            // Checks run in order, and each failure overwrites errMsg, so only the last failing
            // check's message is returned. An empty errMsg means valid. Example: weekly with no
            // days selected and an appointment longer than the interval reports RecurError06, not
            // RecurError03.
            errMsg = "";
            TimeSpan appTime = _end.Subtract(_begin);

            if (this._recurType == RecurrentType.EveryDay)
            {
                // An occurrence may not last longer than the gap between starts: with Interval 2,
                // anything over 48 hours fails.
                if (appTime.TotalHours > this._recurrence.Interval * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }
            else if (this._recurType == RecurrentType.EveryWeek)
            {
                // DayOfWeek here is the bit mask of selected weekdays, so 0 means no day was
                // chosen.
                if (this._recurrence.DayOfWeek == 0)
                {
                    errMsg = Resource.Calendar.RecurError03;
                }
                if (appTime.TotalHours > this._recurrence.Interval * 7 * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }
            else if (this._recurType == RecurrentType.EveryMonth)
            {
                // For this length check a month is taken as 30 days, and a year, in the branches
                // below, as 365 days.
                if (appTime.TotalHours > this._recurrence.Interval * 30 * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }
            else if (this._recurType == RecurrentType.EveryMonthDay)
            {
                if (appTime.TotalHours > this._recurrence.Interval * 30 * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }
            else if (this._recurType == RecurrentType.EveryYear)
            {
                if (appTime.TotalHours > this._recurrence.Interval * 365 * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }
            else if (this._recurType == RecurrentType.EveryYearDay)
            {
                if (appTime.TotalHours > this._recurrence.Interval * 365 * 24)
                {
                    errMsg = Resource.Calendar.RecurError06;
                }
            }

            // With an end date, the first occurrence must end no later than Until. This check runs
            // for every RecurType, including None.
            if (this._recurFinish.Type == RecurrentFinish.FinishType.Until)
            {
                if (this._end > this._recurFinish.Until)
                {
                    errMsg = Resource.Calendar.RecurError05;
                }
            }

            return (errMsg == "");
        }
  
        
        
        /// <summary>
        /// 重複予定から作成した予定リストを捜査します。
        /// </summary>
        public Appointment[] GetExceptions()
        {
            // The first column of each row is an appointment id, and each one is loaded
            // separately, so the array holds fully loaded Appointment objects in query order. An
            // empty result gives an empty array.
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.GetExceptAppointmentFromRecurAppointment(conn, this._id);
                Appointment[] retApps = new Appointment[ds.Tables[0].Rows.Count];
                int i = 0;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    Appointment app = new Appointment((Guid)row[0]);
                    app.Load();
                    retApps[i++] = app;
                }
                return retApps;
            }
        }

        /// <summary>
        /// 特定時刻の重複予定のオブジェクトを捜査します。
        /// </summary>
        /// <param name="exceptionStartTime"></param>
        public Appointment GetException(DateTime exceptionStartTime)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // Guid.Empty from the lookup means no appointment exists for that start time, and
                // null is returned.
                Guid appID =Mcsp.GetAppointmentFromRecurAppointment(conn, this._id, exceptionStartTime);
                if (appID!=Guid.Empty)
                {
                    Appointment app = new Appointment(appID);
                    app.Load();
                    return app;
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// 重複予定から削除した予定を追加します。
        /// </summary>
        /// <param name="exceptionStartTime"></param>               
        public void AddDeleteException(DateTime exceptionStartTime)
        {
            // Loads only to learn the calendar id. If the record cannot be loaded, the id stays
            // empty and nothing is added.
            if (this._calendarId == Guid.Empty)
            {
                this.Load();
            }

            if (this._calendarId != Guid.Empty)
            {
                // The marker records one deleted occurrence: it has type RecurExceptionRemove, is
                // linked by RecurrenceID and is keyed by ExceptionStartTime. Its subject and
                // one-hour span are fixed values.
                Appointment app = new Appointment();
                app.BeginTime = exceptionStartTime;
                app.EndTime = exceptionStartTime.AddHours(1);
                app.Subject = "deleted exception";
                app.Type = Appointment.AppointmentType.RecurExceptionRemove;
                app.RecurrenceID = this._id;
                app.ExceptionStartTime = exceptionStartTime;

                McCalendar cal = new McCalendar(this._calendarId);
                cal.AddAppointment(app);
            }
        }

        /// <summary>
        /// 重複予定から作成した予定のレコードを削除します。
        /// </summary>
        public void RemoveAllExceptions()
        {
            // Does nothing for an object whose id is still Guid.Empty.
            if (this._id != Guid.Empty)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
                try
                {
                    conn.Open();
                    Mcsp.McCalendarDeleteExceptions(conn, null, this._id);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Equal only when type and interval match and the fields that type compares also match.
        /// DayOfMonth is not compared for EveryMonth, and MonthOfYear and DayOfMonth are not
        /// compared for EveryYear, so changing them counts as the same rule and keeps exceptions.
        /// Types outside the switch, such as None, give false even against themselves.
        /// </summary>
        public bool IsEqualRecurrenceRule(RecurrentAppointment other)
        {
            bool retval = false;
            if (this.RecurType == other.RecurType
                && this.Recurrence.Interval == other.Recurrence.Interval)
            {
                switch (this.RecurType)
                {
                    case RecurrentType.EveryDay:
                        retval = true;
                        break;
                    case RecurrentType.EveryWeek:
                        retval = this.Recurrence.DayOfWeek == other.Recurrence.DayOfWeek;
                        break;
                    case RecurrentType.EveryMonth:
                        retval = true;
                        break;
                    case RecurrentType.EveryMonthDay:
                        retval = this.Recurrence.WeekOfMonth == other.Recurrence.WeekOfMonth
                            && this.Recurrence.DayOfWeek == other.Recurrence.DayOfWeek;
                        break;
                    case RecurrentType.EveryYear:
                        retval = true;
                        break;
                    case RecurrentType.EveryYearDay:
                        retval = this.Recurrence.MonthOfYear == other.Recurrence.MonthOfYear
                            && this.Recurrence.WeekOfMonth == other.Recurrence.WeekOfMonth
                            && this.Recurrence.DayOfWeek == other.Recurrence.DayOfWeek;
                        break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Opens the passed connection and closes it in finally, so the caller can hand the same
        /// unopened connection to each call.
        /// </summary>
        private void UpdateToCancel(SqlConnection conn, string subject)
        {
            try
            {
                conn.Open();
                Mcsp.McCalendarRecur2UpdateCancel(conn, this.CalendarID, this.ID, subject);
            }
            finally
            {
                conn.Close();
            }
        }



        /// <summary>
        /// Matches on exact, case-sensitive string equality of Email.
        /// </summary>
        private bool ExistAttendee(Attendee other)
        {
            foreach (Attendee current in this.Attendees)
            {
                if (current.Email == other.Email)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends, without clearing applist, the occurrences the rule produces around the window
        /// from begin to end. A RecurType of None adds nothing.
        /// </summary>
        internal void GetAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            switch (this.RecurType)
            {
                case RecurrentType.EveryDay:
                    GetDailyAppointmentList(applist, begin, end);
                    break;
                case RecurrentType.EveryWeek:
                    GetWeeklyAppointmentList(applist, begin, end);
                    break;
                case RecurrentType.EveryMonth:
                    GetMonthlyAppointmentList(applist, begin, end);
                    break;
                case RecurrentType.EveryMonthDay:
                    GetMonthlyDayAppointmentList(applist, begin, end);
                    break;
                case RecurrentType.EveryYear:
                    GetYearlyAppointmentList(applist, begin, end);
                    break;
                case RecurrentType.EveryYearDay:
                    GetYearlyDayAppointmentList(applist, begin, end);
                    break;
            }
        }

        private void GetDailyAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            // With no end rule, generation stops at the end of the year 2100.
            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    finish = this.BeginTime.AddMinutes(_recurFinish.Occurrence * this._recurrence.Interval * 24 * 60 - 1);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }

            // Nothing is generated if the series ends before the window or starts after it. After
            // this, finish is the earlier of the series end and the window end.
            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }

            DateTime begin1, end1;
            // Skips whole intervals up to the window start instead of stepping from the first
            // occurrence. Example: first start day 1 09:00, Interval 3, window from day 11 00:00:
            // 9.6 days truncates to 9, and 9/3 = 3 intervals, so the first candidate is day 10
            // 09:00. It starts before the window and is still added.
            if (this.BeginTime <= begin)
            {
                TimeSpan span = begin - this.BeginTime;
                int span2 = (int)span.TotalDays / _recurrence.Interval;

                begin1 = this.BeginTime.AddDays(span2 * _recurrence.Interval);
                end1 = this.EndTime.AddDays(span2 * _recurrence.Interval);
            }
            else
            {
                begin1 = this.BeginTime;
                end1 = this.EndTime;
            }

            // Begin and end move together, so every occurrence keeps the original duration.
            while (begin1 <= finish)
            {
                Appointment app = CreateAppointmentFromRecur(begin1, end1);
                applist.Add(app);

                begin1 = begin1.AddDays(_recurrence.Interval);
                end1 = end1.AddDays(_recurrence.Interval);
            }
        }

        private void GetWeeklyAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            int interval = this._recurrence.Interval;
            // The interval is measured in days: Interval 2 gives 14.
            int day = interval * 7;

            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    // Here Occurrence counts whole week blocks, not single days: Occurrence 3 with
                    // Interval 2 puts the cutoff 42 days after the first start.
                    finish = this.BeginTime.AddDays(_recurFinish.Occurrence * day);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }

            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }
            // AppointmentのDayOfWeek情報をチェックにシフトする。
            bool[] dayOfWeeks = new bool[7];
            // Mask bit n maps to System.DayOfWeek value n, from Sunday = 0x1 to Saturday = 0x40.
            // Example: 0x2A selects Monday, Wednesday and Friday.
            dayOfWeeks[0] = (this._recurrence.DayOfWeek & 0x1) > 0; // Sun
            dayOfWeeks[1] = (this._recurrence.DayOfWeek & 0x2) > 0;
            dayOfWeeks[2] = (this._recurrence.DayOfWeek & 0x4) > 0;
            dayOfWeeks[3] = (this._recurrence.DayOfWeek & 0x8) > 0;
            dayOfWeeks[4] = (this._recurrence.DayOfWeek & 0x10) > 0;
            dayOfWeeks[5] = (this._recurrence.DayOfWeek & 0x20) > 0;
            dayOfWeeks[6] = (this._recurrence.DayOfWeek & 0x40) > 0; // Sat

            DateTime begin1, end1;
            // Aligns to the block that contains the window start, counting blocks of interval*7
            // days from the first start.
            if (this.BeginTime <= begin)
            {
                TimeSpan span = begin - this.BeginTime;
                int span2 = (int)span.TotalDays / day;

                begin1 = this.BeginTime.AddDays(span2 * day);
                end1 = this.EndTime.AddDays(span2 * day);
            }
            else
            {
                begin1 = this.BeginTime;
                end1 = this.EndTime;
            }

            // Each pass walks seven consecutive days from the block's first day, which has
            // BeginTime's weekday, not necessarily Sunday. Days whose weekday is selected and that
            // start before finish are added; then the loop jumps over the remaining interval-1
            // weeks.
            while (begin1 <= finish)
            {
                // DayOfWeekに従って作成する。
                for (int i = 0; i < (int)DayOfWeek.Saturday + 1; i++)
                {
                    if (dayOfWeeks[(int)begin1.DayOfWeek] && begin1 < finish)
                    {
                        Appointment app = CreateAppointmentFromRecur(begin1, end1);
                        applist.Add(app);
                    }
                    begin1 = begin1.AddDays(1);
                    end1 = end1.AddDays(1);
                }
                begin1 = begin1.AddDays((interval - 1) * 7); // 次の繰り返し周りまでシフト
                end1 = end1.AddDays((interval - 1) * 7);
            }
        }

        private void GetMonthlyAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            // 開始月
            DateTime beginStart = new DateTime(this.BeginTime.Year, this.BeginTime.Month,
                _recurrence.DayOfMonth, this.BeginTime.Hour, this.BeginTime.Minute, this.BeginTime.Second);
            TimeSpan span = beginStart - this.BeginTime;
            DateTime endStart = this.EndTime.AddMinutes(span.TotalMinutes);

            // A candidate before BeginTime moves forward by whole intervals: first start on the
            // 20th, DayOfMonth 5 and Interval 2 give the 5th of the month two later.
            while (beginStart < this.BeginTime)
            {
                        beginStart = beginStart.AddMonths(_recurrence.Interval);
        		        endStart = endStart.AddMonths(_recurrence.Interval);
            }
            // 周期
            int period = _recurrence.Interval;

            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    // The cutoff falls one month after the last occurrence. Example: first
                    // occurrence in March on the 5th, Occurrence 3, Interval 2: AddMonths(5) gives
                    // August 5th, and the loop below yields March, May and July.
                    finish = beginStart.AddMonths((_recurFinish.Occurrence * period) - 1);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }
            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }

            // From here months are whole numbers from GetMonths, and a candidate's month is
            // compared with finish's month, not with its exact time.
            int finishMonth = GetMonths(finish);
            int beginMonth;
            int endMonth;

            if (beginStart <= begin)
            {
                // Integer division drops a partial period. Example: first month March, window in
                // June, period 2: (3 / 2) * 2 = 2, so the loop starts at May.
                int shift = ((GetMonths(begin) - GetMonths(beginStart)) / period) * period;
                beginMonth = GetMonths(beginStart) + shift;
                endMonth = GetMonths(endStart) + shift;
            }
            else
            {
                beginMonth = GetMonths(beginStart);
                endMonth = GetMonths(endStart);
            }

            // 対象予定の埋め込み
            TimeSpan appSpan = this.EndTime - this.BeginTime;

            while (beginMonth <= finishMonth)
            {
                try
                {
                    // Inverts GetMonths: month index 27 maps back to year 2, month 4.
                    int beginYear = beginMonth / 12;
                    int beginMoInt = (beginMonth % 12) + 1;
                    // The day is clamped to the month's last day, so DayOfMonth 31 gives April
                    // 30th and February 28th or 29th. Seconds are dropped. A date that cannot be
                    // built is skipped by the empty catch.
                    int maxDay = new DateTime(beginYear,beginMoInt,1).AddMonths(1).AddDays(-1).Day;
                    DateTime begin1 = new DateTime(beginYear, beginMoInt, Math.Min(maxDay, beginStart.Day), beginStart.Hour, beginStart.Minute, 0);
                    DateTime end1 = begin1.Add(appSpan);
                    Appointment app = CreateAppointmentFromRecur(begin1, end1);
                    applist.Add(app);
                }
                catch
                {
                }

                beginMonth += period;
                endMonth += period;
            }
        }

        private void GetMonthlyDayAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            DayOfWeek dayOfWeek = DayOfWeek.Sunday;
            // Only a value with a single bit set is recognized; any other mask leaves Sunday.
            switch (_recurrence.DayOfWeek)
            {
                case 0x1:
                    dayOfWeek = DayOfWeek.Sunday;
                    break;
                case 0x2:
                    dayOfWeek = DayOfWeek.Monday;
                    break;
                case 0x4:
                    dayOfWeek = DayOfWeek.Tuesday;
                    break;
                case 0x8:
                    dayOfWeek = DayOfWeek.Wednesday;
                    break;
                case 0x10:
                    dayOfWeek = DayOfWeek.Thursday;
                    break;
                case 0x20:
                    dayOfWeek = DayOfWeek.Friday;
                    break;
                case 0x40:
                    dayOfWeek = DayOfWeek.Saturday;
                    break;
            }

            // 開始月
            DateTime beginStart = new DateTime(this.BeginTime.Year, this.BeginTime.Month, 1,
                this.BeginTime.Hour, this.BeginTime.Minute, this.BeginTime.Second);
            // WeekOfMonth 1 to 4 picks the nth such weekday, and 5 picks the last one in the
            // month. Example: month starts on a Wednesday (3), Monday (1) is wanted, week 2: 1 - 3
            // = -2 becomes 5, giving the 6th, and one more week gives the 13th.
            if (_recurrence.WeekOfMonth != 5)
            {
                int span00 = (int)dayOfWeek - (int)beginStart.DayOfWeek; // 初週
                if (span00 < 0)
                {
                    span00 = 7 + span00;
                }
                beginStart = beginStart.AddDays(span00).AddDays(((_recurrence.WeekOfMonth - 1) * 7)); // 一般週
            }
            else
            {
                // For the last week, step back 0 to 6 days from the month's last day. Example:
                // last day a Thursday (4), Monday wanted: (4 - 1 + 7) % 7 = 3, so three days
                // earlier.
                beginStart = beginStart.AddMonths(1).AddDays(-1);
                int span2 = ((int)beginStart.DayOfWeek - (int)dayOfWeek + 7) % 7; // 最終週
                beginStart = beginStart.AddDays(-span2);
            }
            TimeSpan span = beginStart - this.BeginTime;
            DateTime endStart = this.EndTime.AddMinutes(span.TotalMinutes);

            while (beginStart < this.BeginTime)
            {
                beginStart = beginStart.AddMonths(_recurrence.Interval);
		        endStart = endStart.AddMonths(_recurrence.Interval);
            }

            // 周期
            int period = _recurrence.Interval;

            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    // Same cutoff rule as the monthly generator: one month past the last
                    // occurrence, counted from the aligned first one.
                    finish = beginStart.AddMonths(_recurFinish.Occurrence * period - 1);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }
            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }

            int finishMonth = GetMonths(finish);
            int beginMonth;
            int endMonth;

            if (beginStart <= begin)
            {
                int shift = ((GetMonths(begin) - GetMonths(beginStart)) / period) * period;
                beginMonth = GetMonths(beginStart) + shift;
                endMonth = GetMonths(endStart) + shift;
            }
            else
            {
                beginMonth = GetMonths(beginStart);
                endMonth = GetMonths(endStart);
            }

            // 対象予定の埋め込み
            int week = _recurrence.WeekOfMonth;
            // The weekday is recomputed for each month rather than carried over from beginStart.
            // The range check skips any target outside its month. begin1 and end1 take
            // beginStart's and endStart's clock times on the target day itself, with seconds
            // dropped.
            while (beginMonth <= finishMonth)
            {
                DateTime target; // 処理対象日

                DateTime monthTop = new DateTime(beginMonth / 12, (beginMonth % 12) + 1, 1);
                DateTime monthEnd = monthTop.AddMonths(1).AddDays(-1);

                if (week != 5)
                {
                    target = monthTop;
                    while (target < monthEnd)
                    {
                        if (target.DayOfWeek == dayOfWeek)
                        {
                            break;
                        }
                        target = target.AddDays(1);
                    }
                    target = target.AddDays((week - 1) * 7);
                }
                else
                {
                    target = monthEnd;
                    while (monthTop < target)
                    {
                        if (target.DayOfWeek == dayOfWeek)
                        {
                            break;
                        }
                        target = target.AddDays(-1);
                    }
                }

                if (target >= monthTop && target <= monthEnd)
                {
                    DateTime begin1 = new DateTime(target.Year, target.Month, target.Day, beginStart.Hour, beginStart.Minute, 0);
                    DateTime end1 = new DateTime(target.Year, target.Month, target.Day, endStart.Hour, endStart.Minute, 0);
                    Appointment app = CreateAppointmentFromRecur(begin1, end1);
                    applist.Add(app);
                }

                beginMonth += period;
                endMonth += period;
            }
        }

        /// <summary>
        /// Counts months from year 0, so the last month of one year and the first of the next
        /// differ by exactly 1.
        /// </summary>
        private int GetMonths(DateTime date)
        {
            return (date.Year * 12) + (date.Month - 1);
        }
        
        private void GetYearlyAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            // The first candidate is MonthOfYear and DayOfMonth in BeginTime's year; it moves
            // forward by intervals while it falls before BeginTime.
            DateTime beginStart = new DateTime(this.BeginTime.Year, _recurrence.MonthOfYear,
                _recurrence.DayOfMonth, this.BeginTime.Hour, this.BeginTime.Minute, this.BeginTime.Second);

            TimeSpan span = beginStart - this.BeginTime;
            DateTime endStart = this.EndTime.AddMinutes(span.TotalMinutes);

            while (beginStart < this.BeginTime)
            {
                beginStart = beginStart.AddYears(_recurrence.Interval);
		        endStart = endStart.AddYears(_recurrence.Interval);
            }

            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    // The cutoff is the last occurrence itself: Occurrence 3, Interval 1 gives two
                    // years after the first candidate, which is the third start.
                    finish = beginStart.AddYears(_recurFinish.Occurrence * _recurrence.Interval - 1);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }

            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }

            DateTime begin1, end1;
            if (beginStart <= begin)
            {
                begin1 = beginStart;
                end1 = endStart;

                // Steps by interval until reaching the window's year. With Interval above 1 it can
                // pass that year, and the candidate may start before the window and is still
                // added.
                while (begin1.Year < begin.Year)
                {
                    begin1 = begin1.AddYears(_recurrence.Interval);
                    end1 = end1.AddYears(_recurrence.Interval);
                }
            }
            else
            {
                begin1 = beginStart;
                end1 = endStart;
            }
            
            while (begin1 <= finish)
            {
                Appointment app = CreateAppointmentFromRecur(begin1, end1);
                applist.Add(app);
                begin1 = begin1.AddYears(_recurrence.Interval);
                end1 = end1.AddYears(_recurrence.Interval);
            }
        }

        private void GetYearlyDayAppointmentList(List<Appointment> applist, DateTime begin, DateTime end)
        {
            int interval = _recurrence.Interval;

            DateTime finish = new DateTime(2100, 12, 31);
            switch (_recurFinish.Type)
            {
                case RecurrentFinish.FinishType.Occurrence:
                    // Unlike the other generators, the Occurrence cutoff here counts from
                    // BeginTime itself, and each candidate is also checked against the window
                    // start by its end time.
                    finish = this.BeginTime.AddYears(_recurFinish.Occurrence * interval - 1);
                    break;
                case RecurrentFinish.FinishType.Until:
                    finish = _recurFinish.Until;
                    break;
            }

            if (finish < begin || this.BeginTime > end)
            {
                return;
            }
            if (end < finish)
            {
                finish = end;
            }

            DayOfWeek dayOfWeek = DayOfWeek.Sunday;
            switch (_recurrence.DayOfWeek)
            {
                case 0x1:
                    dayOfWeek = DayOfWeek.Sunday;
                    break;
                case 0x2:
                    dayOfWeek = DayOfWeek.Monday;
                    break;
                case 0x4:
                    dayOfWeek = DayOfWeek.Tuesday;
                    break;
                case 0x8:
                    dayOfWeek = DayOfWeek.Wednesday;
                    break;
                case 0x10:
                    dayOfWeek = DayOfWeek.Thursday;
                    break;
                case 0x20:
                    dayOfWeek = DayOfWeek.Friday;
                    break;
                case 0x40:
                    dayOfWeek = DayOfWeek.Saturday;
                    break;
            }

            DateTime target;
            int year = this.BeginTime.Year;
            // Each step builds the nth or last weekday of MonthOfYear in one year, at BeginTime's
            // clock time. Years whose target comes before BeginTime are skipped, and the loop ends
            // after the first target past finish.
            while (true)
            {
                // 年初の対象月初日
                target = new DateTime(year, _recurrence.MonthOfYear, 1,
                    this.BeginTime.Hour, this.BeginTime.Minute, this.BeginTime.Second);
                if (_recurrence.WeekOfMonth != 5)
                {
                    // 通常周の対象月初日
                    int span0 = (int)dayOfWeek - (int)target.DayOfWeek;
                    if (span0 < 0)
                    {
                        span0 = 7 + span0;
                    }
                    // 対象日へ
                    target = target.AddDays(span0).AddDays((_recurrence.WeekOfMonth - 1) * 7);
                }
                else
                {
                    // 最終周の対象月末日
                    target = target.AddMonths(1).AddDays(-1);
                    int span1 = ((int)target.DayOfWeek - (int)dayOfWeek + 7) % 7;
                    // 対象日へ
                    target = target.AddDays(-span1);
                }

                TimeSpan span = target - this.BeginTime;
                // EndTime shifts by the same offset as the start, keeping the original duration.
                DateTime end1 = this.EndTime.AddMinutes(span.TotalMinutes);

                // Target years before the series start produce nothing, but the year still
                // advances by the interval.
                if (target < this.BeginTime)
                {
                    year += interval;
                    continue;
                }

                // Added only if it starts by finish and has not ended before the window begins.
                if (target <= finish && end1 >= begin)
                {
                    Appointment app = CreateAppointmentFromRecur(target, end1);
                    applist.Add(app);
                }
                year += interval;

                if (target > finish)
                {
                    break;
                }
            }
        }

        private Appointment CreateAppointmentFromRecur(DateTime beginTime, DateTime endTime)
        {
            // Builds an unsaved occurrence with Guid.Empty as its id, linked to this series by
            // CalendarID and RecurrenceID. It copies the text, type, alert, organizer, status and
            // UID fields, but not the rule or the attendees.
            Appointment app = new Appointment(Guid.Empty)
            {
                CalendarID = this.CalendarID,
                RecurrenceID = this.ID,
                BeginTime = beginTime,
                EndTime = endTime,
                Subject = this.Subject,
                Memo = this.Memo,
                Place = this.Place,
                Type = this.Type,
                AlertMinute = this.AlertMinute,
                OrganizerName = this.OrganizerName,
                OrganizerEmail = this.OrganizerEmail,
                MeetingStatus = this.MeetingStatus,
                BusyStatus = this.BusyStatus,
                UID = this.UID // UID
            };
            return app;
        }
    }
}
