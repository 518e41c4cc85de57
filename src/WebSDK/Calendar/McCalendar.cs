/*
 * Reads and writes one calendar's appointments through the Mcsp database helpers. Each method
 * opens its own SqlConnection from GlobalConfig.ConnString, so no connection or transaction is
 * shared between calls. Reading merges stored single appointments with occurrences expanded from
 * recurrence rows. Stored exception rows either replace or suppress matching occurrences. The same
 * collection path covers any calendars added through Merge, and results are sorted and clipped to
 * an overlap window. Adding a meeting request writes the organizer's row first, then a copy into
 * each attendee's own calendar found by e-mail, and links each copy back to the original.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Data;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.User;
using TORVINIA.MailCarrier.WebSDK.Resource;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    /// <summary>
    /// An instance holds one calendar's ID, name, description and owner, plus a list of extra
    /// calendar IDs to read alongside it, which exists only in memory.
    /// </summary>
    public class McCalendar
    {
        // 권한
        [Flags]
        public enum RsAccessFlag
        {
            None = 0,
            Read = 0x1,
            Write = 0x8,
            Admin = 0x10,
            /// <summary>
            /// Read, Write and Admin are single bits, so Read|Write is 0x9. All sets bits 0 to 27,
            /// which covers every named flag.
            /// </summary>
            All = 0x0fffffff
        }

        // 현재 로그인한 유저의 권한
        private RsAccessFlag _accessFlag;

        private Guid _id = Guid.Empty;
        private string _name = "";
        private string _desc = "";
        private Guid   _ownerId = Guid.Empty;
        /// <summary>
        /// Filled only by the Merge overloads and read only by GetAppointments(begin, end).
        /// Duplicates are kept, so merging an ID twice fetches that calendar twice.
        /// </summary>
        private List<Guid> _mergeCalendars = new List<Guid>();

        /// <summary>
        /// Loads name, description and owner by ID. The access flag is left at None here; only the
        /// internal constructor sets it.
        /// </summary>
        public McCalendar(Guid id)
        {
            _id = id;
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McRsCalendarSelectById(conn, _id);
                // Only an exact single-row match fills the fields. Otherwise the instance keeps
                // empty strings and an empty owner ID but still carries the given ID.
                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    _name = (string)row["c_name"];
                    _desc = (string)row["c_desc"];
                    _ownerId = (Guid)row["c_owner_id"];
                }
            }
        }

        /// <summary>
        /// 캘린더 id 로 생성하지 않고 호출할 경우 capap 페이지의 캘린더 목록에서 링크할 수 없다.
        /// </summary>
        internal McCalendar(Guid id, string name, string desc, Guid ownerId, int accessFlag)
        {
            _id = id;
            _name = name;
            _desc = desc;
            _ownerId = ownerId;
            // The integer is cast unchecked, so bits outside the named flags are kept as they are.
            _accessFlag = (RsAccessFlag)accessFlag;
        }

        /// <summary>
        /// 캘린더의 id
        /// </summary>
        public Guid ID { get { return _id; } }

        public string Name { get { return _name; } }

        public string Description { get { return _desc; } }

        /// <summary>
        /// 현재 로그인 한 유저의 권한 번호
        /// </summary>
        public RsAccessFlag AccessFlag { get { return _accessFlag; } }

        /// <summary>
        /// 캘린더의 소유자인지 확인한다
        /// </summary>
        /// <param Name="domainUserId">유저 id</param>
        /// <returns>내캘린더이면 true</returns>
        public bool IsMine(Guid domainUserId)
        {
            // For an instance whose row was not found the owner is Guid.Empty, so only Guid.Empty
            // matches.
            return (domainUserId == _ownerId);
        }

        /// <summary>
        /// 특정 도메인 유저의 특정 캘린더의 관리자 레벨을 가져온다
        /// </summary>
        /// <param Name="domainUserId">유저 id</param>
        /// <param Name="calendarId">캘린더 id</param>
        /// <returns>관리자 레벨(권한 번호)</returns>
        public static RsAccessFlag GetAccessFlag(Guid domainUserId, Guid calendarId)
        {
            // Reads the flag through an output parameter. Any exception while opening or calling
            // is swallowed and yields None, so a failure reads as having no access.
            int accessFlag;

            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McspGetAccessFlag(conn, domainUserId, calendarId, out accessFlag);
            }
            catch
            {
                accessFlag = (int)RsAccessFlag.None;
            }
            finally
            {
                conn.Close();
            }

            return (RsAccessFlag)accessFlag;
        }

        /// <summary>
        /// 시작과 끝 일시에 해당하는 일정의 목록을 가져온다.
        /// </summary>
        /// <param Name="begin">시작 일시</param>
        /// <param Name="end">끝 일시</param>
        public Appointment[] GetAppointments(DateTime begin, DateTime end)
        {
            // Collects this calendar's appointments first, then appends each merged calendar's,
            // each read over its own connection.
            List<Appointment> applist = GetAppointments(_id, begin, end);

            foreach (Guid id in _mergeCalendars)
            {
                applist.AddRange( GetAppointments(id, begin, end) );
            }

            // Uses Appointment's own comparison. The merged lists are unordered until this point.
            applist.Sort();

            // The per-calendar reads already use begin and end. This pass keeps only items that
            // actually overlap the window, strictly on both ends.
            return Select(applist, begin, end);
        }

        /// <summary>
        /// 주어진 날짜를 기준으로 한 달간의 일정을 반환합니다.
        /// <br>선택한 날짜 일주일 전부터 한 달 10일 뒤까지의 일정.</br>
        /// </summary>
        /// <param name="begin">기준 날짜</param>
        /// <returns>해당 일정의 배열</returns>
        public Appointment[] GetAppointments(DateTime begin)
        {
            // The window runs from 7 days before the base day to one month plus 10 days after it.
            // For a base on the 15th, it covers the 8th through the 25th of the following month.
            DateTime sDateTime = begin.AddDays(-7);
            // AddMonths clamps to the last valid day, so a base on the 31st before a 30-day month
            // becomes the 30th before the 10 days are added.
            DateTime eDateTime = begin.AddMonths(1).AddDays(10);

            return GetAppointments(sDateTime, eDateTime);
        }

        /// <summary>
        /// Builds one calendar's list for the window. It combines stored single rows, which include
        /// exception rows, with occurrences generated from recurrence rows, and drops any generated
        /// occurrence that an exception row already accounts for.
        /// </summary>
        private List<Appointment> GetAppointments(Guid calendarId, DateTime begin, DateTime end)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McCalendarSelectByDate(conn, calendarId, begin, end);
                // Keys are the recurrence ID, an underscore and the exception start in sortable
                // "s" format. Only key presence is used; the stored value is ignored.
                Dictionary<string, int> exceptionId = new Dictionary<string, int>(); //예외 처리된 것들.
                // The capacity is only a size hint for rows plus expanded occurrences; the list
                // grows past it if needed.
                List<Appointment> AppList = new List<Appointment>(ds.Tables[0].Rows.Count * 2);

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    Appointment app = new Appointment((Guid)row["ci_id"]);
                    app.CalendarID = (Guid)row["c_id"];
                    app.RecurrenceID = (Guid)row["cr_id"];
                    app.BeginTime = (DateTime)row["ci_begin"];
                    app.EndTime = (DateTime)row["ci_end"];
                    app.Subject = (string)row["ci_subject"];
                    app.Memo = (string)row["ci_memo"];
                    app.Place = (string)row["ci_place"];
                    // The stored integer flag becomes AppointmentType directly, with no check
                    // against the defined values.
                    app.Type = (Appointment.AppointmentType)(int)row["ci_flag"];
                    app.AlertMinute = (int)row["ci_alertminute"];
                    app.OrganizerName = McspUtil.IsNull(row["ci_orgname"], "");
                    app.OrganizerEmail = McspUtil.IsNull(row["ci_orgemail"], "");
                    app.MeetingStatus = (Appointment.MeetingStatusType)McspUtil.IsNull(row["ci_meetingstatus"], 0);
                    app.BusyStatus = (Appointment.BusyStatusType)McspUtil.IsNull(row["ci_busystatus"], 0);
                    app.UID = McspUtil.IsNull(row["ci_uid"], "");
                    // A non-null exception time marks this row as an override of one occurrence of
                    // the recurrence in cr_id.
                    if (!McspUtil.IsNull(row["ci_excepttime"]))
                    {
                        app.ExceptionStartTime = (DateTime)row["ci_excepttime"];
                        
                        // The key is recorded before the removal check, so deleted occurrences are
                        // suppressed below too. A duplicate key throws on Add and is swallowed,
                        // which leaves the first entry in place.
                        try { exceptionId.Add(app.RecurrenceID.ToString() + '_' + ((DateTime)app.ExceptionStartTime).ToString("s"), (int)1);} 
                        catch { }
                        // A row flagged RecurExceptionRemove stands for a deleted occurrence. It
                        // only contributes its key and is never returned.
                        if ((app.Type & Appointment.AppointmentType.RecurExceptionRemove) > 0)
                        {
                            continue;
                        }
                    }

                    // Failures while reading the insert and modify times are swallowed, so those
                    // two properties may stay unset while the appointment is still added.
                    try
                    {
                        if (!McspUtil.IsNull(row["ci_indate"]))
                        {
                            app.InsertTime = (DateTime)row["ci_indate"];
                        }

                        if (!McspUtil.IsNull(row["ci_mddate"]))
                        {
                            app.UpdateTime = (DateTime)row["ci_mddate"];
                        }
                    }
                    catch
                    {
                    }

                    AppList.Add(app);
                }

                // Reads every recurrence definition of the calendar, not only those in the window.
                // Expansion below limits occurrences to begin and end.
                DataSet dsRecur2 = Mcsp.McCalendarRecur2SelectByCalendarId(conn, calendarId);
                List<Appointment> AppList2 = new List<Appointment>();
                foreach(DataRow row in dsRecur2.Tables[0].Rows)
                {
                    RecurrentAppointment recurAppointment = new RecurrentAppointment();
                    recurAppointment.Load(row, null);
                    // Each definition appends its own occurrences within the window to the shared
                    // AppList2. The null argument is passed to Load as given.
                    recurAppointment.GetAppointmentList(AppList2, begin, end);
                }
                foreach (Appointment app in AppList2)
                {
                    // Built the same way as the exception keys above. An occurrence is dropped
                    // only if its begin time equals a stored exception time to the second, since
                    // the "s" format has no fractions.
                    string id = app.RecurrenceID.ToString() + '_' + app.BeginTime.ToString("s");
                    if (!exceptionId.ContainsKey(id))
                    {
                        AppList.Add(app);
                    }
                }

                return AppList;
            }
        }

        /// <summary>
        /// Returns stored single rows over a fixed, very wide window. It excludes every exception
        /// row and does not expand recurrences, include merged calendars, sort, or clip.
        /// </summary>
        public List<Appointment> GetAllAppointments()
        {
            DateTime sDateTime = new DateTime(1900, 1, 1);
            DateTime eDateTime = new DateTime(2100, 12, 31);

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McCalendarSelectByDate(conn, _id, sDateTime, eDateTime);
                List<Appointment> AppList = new List<Appointment>(ds.Tables[0].Rows.Count * 2);

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Both modified and removed occurrences are left out here, so only plain
                    // single appointments come back.
                    if (!McspUtil.IsNull(row["ci_excepttime"])) continue; // 예외 일정 제외

                    Appointment app = new Appointment((Guid)row["ci_id"]);
                    app.CalendarID = (Guid)row["c_id"];
                    app.RecurrenceID = (Guid)row["cr_id"];
                    app.BeginTime = (DateTime)row["ci_begin"];
                    app.EndTime = (DateTime)row["ci_end"];
                    app.Subject = (string)row["ci_subject"];
                    app.Memo = (string)row["ci_memo"];
                    app.Place = (string)row["ci_place"];
                    app.Type = (Appointment.AppointmentType)(int)row["ci_flag"];
                    app.AlertMinute = (int)row["ci_alertminute"];
                    app.OrganizerName = McspUtil.IsNull(row["ci_orgname"], "");
                    app.OrganizerEmail = McspUtil.IsNull(row["ci_orgemail"], "");
                    app.MeetingStatus = (Appointment.MeetingStatusType)McspUtil.IsNull(row["ci_meetingstatus"], 0);
                    app.BusyStatus = (Appointment.BusyStatusType)McspUtil.IsNull(row["ci_busystatus"], 0);
                    app.UID = McspUtil.IsNull(row["ci_uid"], "");

                    try
                    {
                        if (!McspUtil.IsNull(row["ci_indate"]))
                        {
                            app.InsertTime = (DateTime)row["ci_indate"];
                        }

                        if (!McspUtil.IsNull(row["ci_mddate"]))
                        {
                            app.UpdateTime = (DateTime)row["ci_mddate"];
                        }
                    }
                    catch
                    {
                    }

                    AppList.Add(app);
                }

                return AppList;
            }
        }

        /// <summary>
        /// Returns this calendar's recurrence definitions as loaded objects without expanding them
        /// into occurrences. Merged calendars are not included.
        /// </summary>
        public List<RecurrentAppointment> GetAllRecurrentAppointments()
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet dsRecur2 = Mcsp.McCalendarRecur2SelectByCalendarId(conn, _id);
                List<RecurrentAppointment> AppList2 = new List<RecurrentAppointment>();
                foreach (DataRow row in dsRecur2.Tables[0].Rows)
                {
                    RecurrentAppointment recurAppointment = new RecurrentAppointment();
                    recurAppointment.Load(row, null);
                    AppList2.Add(recurAppointment);
                }

                return AppList2;
            }
        }

        /// <summary>
        /// Keeps the appointments that overlap the 24 hours starting at date. If date is a
        /// midnight, that is the whole day.
        /// </summary>
        public static Appointment[] Select(Appointment[]  appointments, DateTime date)
        {
            Appointment[] ret = new Appointment[appointments.Length];
            DateTime begin  = date;
            // The end is exclusive. An appointment starting exactly at the next midnight is not
            // part of this day, and one ending exactly at date is not part of it either.
            DateTime end    = date.AddDays(1);

            int cnt = 0;
            foreach (Appointment app in appointments)
            {
                // A strict overlap test, so a zero-length appointment at exactly begin is
                // excluded, while one spanning several days is included on each day it touches.
                if (app.BeginTime < end && app.EndTime > begin)
                {
                    ret[cnt++] = app;
                }
            }
            // The result is allocated at the input length and then trimmed to the matched count.
            // An empty input gives an empty array.
            Array.Resize(ref ret, cnt);
            return ret;            
        }

        /// <summary>
        /// The same strict overlap filter as the one-day overload, over an arbitrary window. Used
        /// by GetAppointments to clip merged results.
        /// </summary>
        internal static Appointment[] Select(List<Appointment> applist, DateTime beginDate, DateTime endDate)
        {
            Appointment[] ret = new Appointment[applist.Count];
            int cnt = 0;
            foreach (Appointment app in applist)
            {
                if (app.BeginTime < endDate && app.EndTime > beginDate)
                {
                    ret[cnt++] = app;
                }
            }
            Array.Resize(ref ret, cnt);
            return ret;
        }

        /// <summary>
        /// 주어진 캘린더의 활동을 병합하도록 설정합니다.
        /// <br>병합 정보는 영구적이지 않으며, 인스턴스를 유지하는 동안만 유효합니다.</br>
        /// </summary>
        /// <param name="calendar">병합될 캘린더</param>
        public void Merge(McCalendar calendar)
        {
            // Reads calendar.ID immediately, so a null argument throws here rather than at read
            // time.
            _mergeCalendars.Add(calendar.ID);
        }

        /// <summary>
        /// 주어진 캘린더의 활동을 병합하도록 설정합니다.
        /// <br>병합 정보는 영구적이지 않으며, 인스턴스를 유지하는 동안만 유효합니다.</br>
        /// </summary>
        /// <param name="calendarID">병합될 캘린더의 ID</param>
        public void Merge(Guid calendarID)
        {
            _mergeCalendars.Add(calendarID);
        }

        /// <summary>
        /// 배열로 주어진 캘린더를 병합하도록 설정합니다.
        /// </summary>
        /// <param name="calendars">병합될 캘린더들</param>
        public void Merge(McCalendar[] calendars)
        {
            // Adds in array order without removing duplicates. A null element throws partway,
            // leaving the earlier IDs added.
            foreach (McCalendar cal in calendars)
            {
                _mergeCalendars.Add(cal.ID);
            }
        }

        /// <summary>
        /// 일정을 추가한다
        /// <br>ID가 비어있는 경우 자동으로 생성됩니다.</br>
        /// </summary>
        /// <returns>실패시 System.Guid.Empty</returns>
        public Guid AddAppointment(Appointment appointment)
        {
            // The license is checked before any ID is assigned or anything is written.
            if (!LicenseCheck.IsValid()) throw new InvalidLicenseException(Common.Exception_License);

            // Assigning the ID here means the caller's object carries the generated ID afterwards.
            if (appointment.ID == Guid.Empty)
            {
                appointment.ID = Guid.NewGuid();
            }

            return AddAppointment(appointment, null);
        }

        internal Guid AddAppointment(Appointment appointment, AttendeeAppointMap attendeeAppMap)
        {
            // A null map means a plain add with ActiveSync enabled. Convert passes a map instead
            // and records its own sync event after the insert.
            bool enableActiveSync = attendeeAppMap == null;
            // DB에 넣어주고
            if (!SimpleAddAppointment(enableActiveSync, appointment)) { return Guid.Empty; }

            // 약속회의로 넣어준다. && 약속회의가 있으면
            if (appointment.ID != Guid.Empty && appointment.Attendees.Count > 0 && (appointment.Type & Appointment.AppointmentType.MeetingRequest) > 0)
            {
                //1. (첨석자 Flag 한자의 일정 생성)
                    // 1-1. 이벤트 제거
                    // 1-2. 미팅수신
                    // 1-3. Busy->Tentative
                    appointment.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
                    // For attendee copies the object is temporarily turned into a received
                    // meeting. The MeetingRequest bit is cleared so each attendee copy is a plain
                    // appointment.
                    appointment.Type &= ~Appointment.AppointmentType.MeetingRequest;
                    
                    Appointment.BusyStatusType tempBusy = appointment.BusyStatus;
                    // The organizer's busy status is saved so it can be put back after the
                    // attendee copies are written.
                    appointment.BusyStatus = Appointment.BusyStatusType.Tentative;

                    //2. 약속회의 아이디 저장
                    Guid OrgAppID = appointment.ID;

                    //2. 일정 추가 해주고
                    foreach (Attendee attendee in appointment.Attendees)
                    {   
                        // The organizer is matched by e-mail, ignoring case, and never receives a
                        // copy.
                        if (string.Compare(attendee.Email, appointment.OrganizerEmail, true) != 0) // 주최자는 제외
                        {
                            // Resolves to a calendar only when the address maps to exactly one
                            // domain user who owns exactly one calendar. Otherwise that attendee
                            // gets no copy.
                            McCalendar mc = GetCalendarIdFromEmail(attendee.Email);
                            if (mc != null)
                            {
                                // Without a map, each attendee copy gets a fresh ID. With one, a
                                // previously used ID for that e-mail is reused, so an attendee's
                                // copy keeps its ID across a conversion.
                                if (attendeeAppMap == null)
                                {
                                    appointment.ID = Guid.NewGuid();
                                }
                                else
                                {
                                    Guid mappedId;
                                    if (attendeeAppMap.TryGetValue(attendee.Email, out mappedId))
                                    {
                                        appointment.ID = mappedId;
                                    }
                                    else
                                    {
                                        appointment.ID = Guid.NewGuid();
                                    }
                                }

                                // The copy goes into the attendee's calendar but is still the same
                                // object, so the attendee rows inserted with it are the
                                // organizer's attendee list under the copy's ID.
                                mc.SimpleAddAppointment(enableActiveSync, appointment);
                                // Records the copy's ID against the original appointment and
                                // attendee. This runs on its own connection outside the insert's
                                // transaction.
                                CalendarAttendeeUpdateAppID(OrgAppID, attendee.Email, appointment.ID);
                            }
                        }
                    }

                    //3. Busy, MeetingRequest Flag 와 아이디를 원상 복구시켜 주끼
                    appointment.Type |= Appointment.AppointmentType.MeetingRequest;
                    // The MeetingRequest bit, busy status and ID are restored so that the returned
                    // ID is the organizer's.
                    appointment.BusyStatus = tempBusy;
                    appointment.ID = OrgAppID;
            }

            return appointment.ID;
        }

        /// <summary>
        /// Writes the appointment row and its attendee rows in one transaction on this instance's
        /// calendar. On any error it rolls back and rethrows; otherwise it commits and returns
        /// true.
        /// </summary>
        internal bool SimpleAddAppointment(bool enableActiveSync, Appointment appointment)
        {
            bool IsSuccess = false;
            SqlTransaction tx = null;
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                // A transaction is needed so that a failed attendee insert also removes the
                // appointment row.
                tx = conn.BeginTransaction();

                // Empty organizer name, organizer e-mail and UID are stored as SQL NULL, a null
                // memo as an empty string, and a missing exception start as SQL NULL.
                Mcsp.McCalendarInsert(conn,
                                    tx,
                                    enableActiveSync?1:0,
                                    _id,
                                    appointment.RecurrenceID,
                                    appointment.ID,
                                    appointment.BeginTime,
                                    appointment.EndTime,
                                    appointment.Subject,
                                    appointment.Place,
                                    appointment.Memo == null ? "" : appointment.Memo,
                                    (int)appointment.Type,
                                    appointment.AlertTime,
                                    appointment.AlertMinute,
                                    appointment.OrganizerName != "" ? (SqlString)appointment.OrganizerName : SqlString.Null,
                                    appointment.OrganizerEmail != "" ? (SqlString)appointment.OrganizerEmail : SqlString.Null,
                                    (SqlInt32)(int)appointment.MeetingStatus,
                                    (SqlInt32)(int)appointment.BusyStatus,
                                    appointment.UID != "" ? (SqlString)appointment.UID : SqlString.Null,
                                    appointment.ExceptionStartTime.HasValue? (SqlDateTime)appointment.ExceptionStartTime.Value : SqlDateTime.Null
                                    );

                // The organizer is skipped here too, by the same case-insensitive e-mail
                // comparison.
                foreach (Attendee at in appointment.Attendees)
                {
                    if (string.Compare(at.Email, appointment.OrganizerEmail, true) != 0) // 주최자는 제외
                    {                        
                        Mcsp.McCalendarAttendeeInsert(conn,
                                                     tx,
                                                     appointment.ID,
                                                     at.Email,
                                                     at.Name,
                                                     (int)at.Type,
                                                     (int)at.Status
                                                     );
                    }
                }

                tx.Commit();
                IsSuccess = true;
            }
            catch (Exception ex)
            {
                if (tx != null)
                {
                    // A failure while opening leaves tx null, so there is nothing to roll back.
                    tx.Rollback();
                }

                throw ex;
            }
            finally
            {
                conn.Close();
            }

            return IsSuccess;
        }

        /// <summary>
        /// The same sequence as AddAppointment, for a recurrence definition: license check, then an
        /// ID is assigned if it is empty, then the add runs with ActiveSync enabled.
        /// </summary>
        public Guid AddRecurrentAppointment(RecurrentAppointment appointment)
        {
            if (!LicenseCheck.IsValid()) throw new InvalidLicenseException(Common.Exception_License);

            if (appointment.ID == Guid.Empty)
            {
                appointment.ID = Guid.NewGuid();
            }

            return AddRecurrentAppointment(appointment, null);
        }

        /// <summary>
        /// Convert 함수와 연관되어 attendeeAppMap 을 받는다. null 이면 ActiveSync 연동을 사용한다.
        /// </summary>
        internal Guid AddRecurrentAppointment(RecurrentAppointment appointment, AttendeeAppointMap attendeeAppMap)
        {
            // A null map turns ActiveSync on for every insert. Convert supplies a map and fires
            // its own event afterwards.
            bool enableActiveSync = attendeeAppMap == null;
            // DB에 넣어주고
            if (!SimpleAddAddRecurrentAppointment(enableActiveSync ,appointment)){ return Guid.Empty; }

            // 약속회의로 넣어준다. && 약속회의가 있으면
            if (appointment.ID != Guid.Empty && appointment.Attendees.Count > 0 && (appointment.Type & Appointment.AppointmentType.MeetingRequest) > 0)
            {
                //1. (첨석자 Flag 한자의 일정 생성)
                    // 1-1. 이벤트 제거
                    // 1-2. 미팅수신
                    // 1-3. Busy->Tentative
                    appointment.MeetingStatus = Appointment.MeetingStatusType.MeetingReceived;
                    // The organizer's object is temporarily reshaped for attendee copies, exactly
                    // as in the single-appointment add.
                    appointment.Type &= ~Appointment.AppointmentType.MeetingRequest;
                    
                    Appointment.BusyStatusType tempBusy = appointment.BusyStatus;
                    appointment.BusyStatus = Appointment.BusyStatusType.Tentative;

                    //2. 약속회의 아이디 저장
                    Guid OrgAppID = appointment.ID;

                    //2. 일정 추가 해주고
                    foreach (Attendee attendee in appointment.Attendees)
                    {   
                        if (string.Compare(attendee.Email, appointment.OrganizerEmail, true) != 0) // 주최자는 제외
                        {
                            // Attendees without exactly one resolvable calendar are silently
                            // skipped.
                            McCalendar mc = GetCalendarIdFromEmail(attendee.Email);
                            if (mc != null)
                            {
                                if (attendeeAppMap == null)
                                {
                                    appointment.ID = Guid.NewGuid();
                                }
                                else
                                {
                                    Guid mappedId;
                                    if (attendeeAppMap.TryGetValue(attendee.Email, out mappedId))
                                    {
                                        appointment.ID = mappedId;
                                    }
                                    else
                                    {
                                        appointment.ID = Guid.NewGuid();
                                    }
                                }

                                // Each attendee copy commits in its own transaction. A later throw
                                // leaves earlier copies and the organizer's row in place.
                                mc.SimpleAddAddRecurrentAppointment(enableActiveSync, appointment);
                                CalendarAttendeeUpdateAppID(OrgAppID, attendee.Email, appointment.ID);
                            }
                        }
                    }

                    //3. Busy, MeetingRequest Flag 와 아이디를 원상 복구시켜 주끼
                    appointment.Type |= Appointment.AppointmentType.MeetingRequest;
                    appointment.BusyStatus = tempBusy;
                    appointment.ID = OrgAppID;
            }

            return appointment.ID;
        }

        /// <summary>
        /// Inserts one recurrence definition with its rule fields (type, finish, interval, week,
        /// day and month values) and its attendee rows in one transaction. On any error it rolls
        /// back and rethrows.
        /// </summary>
        internal bool SimpleAddAddRecurrentAppointment(bool enableActiveSync, RecurrentAppointment appointment)
        {
            bool IsSuccess = false;
            SqlTransaction tx = null;
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                tx = conn.BeginTransaction();
                
                // Unlike single appointments, no recurrence ID or exception time is written for a
                // definition.
                Mcsp.McCalendarRecur2Insert(conn,
                                            tx,
                                            enableActiveSync?1:0,
                                            _id,
                                            appointment.ID,
                                            (int)appointment.RecurType,
                                            appointment.BeginTime,
                                            appointment.EndTime,
                                            appointment.Subject,
                                            appointment.Place,
                                            appointment.Memo == null ? "" : appointment.Memo,
                                            (int)appointment.Type,
                                            appointment.AlertTime,
                                            appointment.AlertMinute,
                                            (int)appointment.RecurrentFinish.Type,
                                            appointment.RecurrentFinish.Occurrence,
                                            appointment.RecurrentFinish.Until,
                                            appointment.Recurrence.Interval,
                                            appointment.Recurrence.WeekOfMonth,
                                            appointment.Recurrence.DayOfWeek,
                                            appointment.Recurrence.MonthOfYear,
                                            appointment.Recurrence.DayOfMonth,
                                            appointment.OrganizerName != "" ? (SqlString)appointment.OrganizerName : SqlString.Null,
                                            appointment.OrganizerEmail != "" ? (SqlString)appointment.OrganizerEmail : SqlString.Null,
                                            (SqlInt32)(int)appointment.MeetingStatus,
                                            (SqlInt32)(int)appointment.BusyStatus,
                                            appointment.UID != "" ? (SqlString)appointment.UID : SqlString.Null
                                            );

                // Attendee rows are keyed by the definition's ID. The organizer is excluded by the
                // case-insensitive e-mail comparison.
                foreach (Attendee at in appointment.Attendees)
                {
                    if (string.Compare(at.Email, appointment.OrganizerEmail, true) != 0) // 주최자는 제외
                    {
                        Mcsp.McCalendarAttendeeInsert(conn,
                                                        tx,
                                                        appointment.ID,
                                                        at.Email,
                                                        at.Name,
                                                        (int)at.Type,
                                                        (int)at.Status
                                                        );
                    }
                }

                tx.Commit();
                IsSuccess = true;
            }
            catch (Exception ex)
            {
                if (tx != null)
                {
                    tx.Rollback();
                }
                throw ex;
            }
            finally
            {
                conn.Close();
            }

            return IsSuccess;
        }

        /// <summary>
        /// Replaces a stored single appointment with a recurrence definition under the same ID.
        /// Nothing happens, and false is returned, if the appointment fails to load.
        /// </summary>
        public bool Convert(Appointment appointment, RecurrentAppointment recurAppointment)
        {
            bool IsSuccess = false;
            if (appointment.Load())
            {
                //1. 일정을 읽어 반복일정으로 만들고 반복일정을 추가한다.
                recurAppointment.ID = appointment.ID;
                
                // Attendee status and type carry over only when both the old and new items are
                // original meeting requests, matched by e-mail. New attendees without an old match
                // keep their own values.
                if (appointment.IsOriginMeetingRequest && recurAppointment.IsOriginMeetingRequest)
                {
                    foreach (Attendee newAtndne in recurAppointment.Attendees)
                    {
                        Attendee oldAtndne = appointment.Attendees.Find(newAtndne.Email);
                        if (oldAtndne != null)
                        {
                            newAtndne.Status = oldAtndne.Status;
                            newAtndne.Type = oldAtndne.Type;
                        }
                    }
                }

                // A null memo inherits the old one; an empty string is kept as given.
                if (recurAppointment.Memo == null)
                {
                    recurAppointment.Memo = appointment.Memo;
                }

                // RemoveAll fills this map, and the add below reads it back to reuse each
                // attendee's previous copy ID.
                AttendeeAppointMap attendeeAppMap = new AttendeeAppointMap();;
                // 2. 기존 일정을 지운다. (이렇게 delete 하고 insert 하는 것도 상당히 비 효율적이지만, device 와 일정 연동시 다른 Action 을 일으키려면 일단 뺴야 한다. 그런데, 넣어야 하니 이렇게 할 수 밖에 없다
                // 원본 일정의 약속회운 시간과 참석자를 맵형태로 저장한다. 같은 주기로 반복일정으로 설정된 것을 확인할수 있다.
                // 이 맵을 가지고 지우고, 넣는것을 반복한다.
                appointment.RemoveAll(attendeeAppMap);
                // Passing the map disables ActiveSync on the inserts, so the sync event is
                // recorded once below for the organizer's calendar only.
                IsSuccess =  AddRecurrentAppointment(recurAppointment, attendeeAppMap) != Guid.Empty;

                if (IsSuccess)
                {
                    // The event is recorded as an Add from the recurrence source, under the ID
                    // shared by the old and new items.
                    FireRecurrenceAddEvent(recurAppointment.ID);
                }
            }
            return IsSuccess;
        }

        /// <summary>
        /// The reverse conversion: a recurrence definition is replaced by a single appointment
        /// under the same ID. False is returned if the definition fails to load.
        /// </summary>
        public bool Convert(RecurrentAppointment recurAppointment, Appointment appointment)
        {
            bool IsSuccess = false;
            if (recurAppointment.Load())
            {
                //1. 반복일정을 읽어 일정으로 만들고 일정을 추가한다.
                appointment.ID = recurAppointment.ID;

                // Status and type copy from the old definition's attendees, only when both items
                // are original meeting requests.
                if (recurAppointment.IsOriginMeetingRequest && appointment.IsOriginMeetingRequest)
                {
                    foreach (Attendee newAtndne in appointment.Attendees)
                    {
                        Attendee oldAtndne = recurAppointment.Attendees.Find(newAtndne.Email);
                        if (oldAtndne != null)
                        {
                            newAtndne.Status = oldAtndne.Status;
                            newAtndne.Type = oldAtndne.Type;
                        }
                    }
                }

                if (appointment.Memo == null)
                {
                    appointment.Memo = recurAppointment.Memo;
                }

                AttendeeAppointMap attendeeAppMap = new AttendeeAppointMap(); ;
                // 2. 기존 반복일정을 지운다. (이렇게 delete 하고 insert 하는 것도 상당히 비 효율적이지만, device 와 일정 연동시 다른 Action 을 일으키려면 일단 뺴야 한다. 그런데, 넣어야 하니 이렇게 할 수 밖에 없다
                // 원본 일정의 약속회운 시간과 참석자를 맵형태로 저장한다.
                // 이 맵을 가지고 지우고, 넣는것을 반복한다.
                recurAppointment.RemoveAll(attendeeAppMap);
                // AddAppointment returns the organizer's ID, which equals recurAppointment.ID
                // after the assignment above, so success means a non-empty ID came back.
                IsSuccess = AddAppointment(appointment, attendeeAppMap) != Guid.Empty;

                if (IsSuccess)
                {
                    // Recorded as an Add from the single-appointment source. ActiveSync was off
                    // during the inserts because a map was passed.
                    FireAddEvent(recurAppointment.ID);
                }
            }
            return IsSuccess;
        }

        /// <summary>
        /// Records a Modify sync event for a recurrence definition in this calendar. Errors
        /// propagate to the caller, and the connection is closed either way.
        /// </summary>
        public void FireRecurrenceChangeEvent(Guid RecurrenceID)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                // The four Fire methods differ only in event type (Add or Modify) and source
                // (single appointment or recurrence), always against this instance's calendar ID.
                Mcsp.AsSyncInsert(conn, this._id, RecurrenceID, (int)Mcsp.SyncEventType.Modify, (int)Mcsp.AsSyncFromType.FromCalRecur);
            }
            finally
            {
                conn.Close();
            }
        }

        internal void FireRecurrenceAddEvent(Guid RecurrenceID)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.AsSyncInsert(conn, this._id, RecurrenceID, (int)Mcsp.SyncEventType.Add, (int)Mcsp.AsSyncFromType.FromCalRecur);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Records an Add sync event for a single appointment in this calendar.
        /// </summary>
        internal void FireAddEvent(Guid AppID)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.AsSyncInsert(conn, this._id, AppID, (int)Mcsp.SyncEventType.Add, (int)Mcsp.AsSyncFromType.FromCalApp);
            }
            finally
            {
                conn.Close();
            }
        }

        internal void FireChangeEvent(Guid AppID)
        {
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.AsSyncInsert(conn, this._id, AppID, (int)Mcsp.SyncEventType.Modify, (int)Mcsp.AsSyncFromType.FromCalApp);
            }
            finally
            {
                conn.Close();
            }
        }

        // Email 을 통해서 첨자잣의 일정을 추가해달라는(약속회의 이벤트)에 답해 일정을 추가해준다.
        // 일정을 추가할 참석자의 Calendar ID 를 가져온다
        static internal McCalendar GetCalendarIdFromEmail(string email)
        {
            // Despite the name, this returns a calendar instance, or null when the address cannot
            // be resolved to exactly one calendar.
            McCalendar mc = null;
            // The address must contain exactly one '@'. For example, "a@b@c" splits into three
            // parts and yields null.
            string[] arr = email.Split('@');
            if (arr.Length == 2)
            {
                string userName = arr[0];
                string host = arr[1];

                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    DataSet ds = Mcsp.McDomainUserSelectByUser(conn, userName,host );
                    // Zero or several matching domain users both yield null.
                    if (ds.Tables[0].Rows.Count == 1)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        Guid domainId = (Guid)row["dm_id"];
                        Guid domainUserId = (Guid)row["du_id"];

                        UserMcCalendar userCal = new UserMcCalendar(domainUserId);
                        McCalendar[] mcs = userCal.MyCalendars;
                        // A user who owns several calendars gets no attendee copy, because no
                        // single target can be chosen.
                        if (mcs.Length == 1)
                        {
                            mc = mcs[0];
                        }
                    }
                }                
            }
            return mc;
        }

        /// <summary>
        /// 참석자 일정의 ID 를 설정한다
        /// </summary>
        /// <param name="originAppId">원본 일정의 ID</param>
        /// <param name="attendeeEmail">참석자의 Email</param>
        /// <param name="newAppId">일정의 ID</param>
        private void CalendarAttendeeUpdateAppID(Guid originAppId, string attendeeEmail, Guid newAppId)
        {
            // Runs after the attendee's copy has committed, on a separate connection. If it
            // throws, the copy stays but is not linked.
            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                conn.Open();
                Mcsp.McCalendarAttendeeUpdateAppID(conn, originAppId, attendeeEmail, newAppId);
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
