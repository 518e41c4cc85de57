/*
 * Holds one domain user's auto-reply settings and keeps them in step with a database row through
 * stored-procedure calls. Constructing an instance sets default dates and times, then loads the
 * user's row; if no row exists, it inserts one built from those defaults. The properties change
 * only the in-memory fields, and nothing is saved until Update writes every field back in a single
 * call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using TORVINIA.MailCarrier;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	public class AutoResponse
	{
        /// <summary>
        /// The integer values are written through Update and Insert and cast back from
        /// ar_apply_type in Load, so changing them would misread rows that are already stored.
        /// </summary>
        public enum AutoResponseType
        {
            NotUse = 0,
            UseDate = 1,
            UseWeek = 2,
            Global = 3,
        }

        /// <summary>
        /// Each day is its own bit, so days combine with |; for example Monday|Friday is 0x11,
        /// which Update passes as the int 17.
        /// </summary>
        [Flags]
        public enum AutoResponseWeek
        {
            Monday      = 0x00000001,
            Tuesday     = 0x00000002,
            Wednesday   = 0x00000004,
            Thursday    = 0x00000008,
            Friday      = 0x00000010,
            Saturday    = 0x00000020,
            Sunday      = 0x00000040,
        }

        #region default
        /// <summary>
        /// Identifies whose row is read and written, and is passed to every stored-procedure call.
        /// </summary>
        private Guid _domainUserId;
        private string _subject = "";
        private string _message = "";

        private AutoResponseType _applyType;
        private DateTime _beginDate;
        private DateTime _endDate;
        /// <summary>
        /// Only the time of day is meaningful here; the constructor puts the default on 1 Jan 2000,
        /// while Load rebuilds stored values on 1 Jan 2011.
        /// </summary>
        private DateTime _beginTime;
        private DateTime _endTime;
        private AutoResponseWeek _week;
        #endregion

        #region property
        public AutoResponseType ApplyType
        {
            get { return _applyType; }
            set { _applyType = value; }
        }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public DateTime BeginDate
        {
            get { return _beginDate; }
            set { _beginDate = value; }
        }
        
        public DateTime EndDate
        {
            get { return _endDate; }
            set { _endDate = value; }
        }

        public DateTime BeginTime
        {
            get { return _beginTime; }
            set { _beginTime = value; }
        }
        
        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }
        
        public AutoResponseWeek Week
        {
            get { return _week; }
            set { _week = value; }
        }
        #endregion

        #region method
		// construction

        internal AutoResponse( Guid domainUserId )
		{
			// Defaults: the start is now in UTC, the end is one day later, and the daily window
			// runs from 09:00 to 09:00 + 9h = 18:00 UTC; they stay only when Load finds no stored
			// row.
			_domainUserId = domainUserId;
            _beginDate = DateTime.UtcNow;
            _endDate = _beginDate.AddDays(1);
            _beginTime = new DateTime(2000, 1, 1, 9, 0, 0, System.DateTimeKind.Utc);
            _endTime = _beginTime.AddHours(9);
            // Load must come after the defaults because its insert path writes these field values.
            Load();
        }
        
		/// <summary>
		/// Overwrites the stored row with every current field, passing values unchecked, so an
		/// EndDate earlier than BeginDate is saved as it is.
		/// </summary>
		public void Update()
		{
			SqlConnection connection = new SqlConnection( GlobalConfig.ConnString );

            try {
                connection.Open();
                Mcsp.McAutoResponseUpdate(connection, null, _domainUserId, _subject, _message, (int)_applyType, _beginDate, _endDate, _beginTime, _endTime, (int)_week);
            } finally {
                // Runs even when the stored procedure throws; the exception still reaches the
                // caller.
                connection.Close();
            }
        }

        internal void Load()
        {
            using (SqlConnection connection = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet dataSet = Mcsp.McAutoResponseSelectByUser(connection, _domainUserId);
                // Only the first returned row is used.
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    DataRow dataRow = dataSet.Tables[0].Rows[0];

                    // Direct casts require non-null columns, because a DBNull value throws
                    // InvalidCastException.
                    _applyType = (AutoResponseType)(int)dataRow["ar_apply_type"];
                    _subject = (string)dataRow["ar_subject"];
                    _message = (string)dataRow["ar_msg"];
                    _beginDate = (DateTime)dataRow["ar_apply_date_s"];
                    _endDate = (DateTime)dataRow["ar_apply_date_e"];
                    DateTime dt = (DateTime)dataRow["ar_apply_week_s"];
                    // Keeps only the hour, minute and second, dropping the stored date part.
                    _beginTime = new DateTime(2011, 1, 1, dt.Hour, dt.Minute, dt.Second);
                    dt = (DateTime)dataRow["ar_apply_week_e"];
                    _endTime = new DateTime(2011, 1, 1, dt.Hour, dt.Minute, dt.Second);
                    _week = (AutoResponseWeek)dataRow["ar_apply_week"];
                }
                else {
                    try {
                        connection.Open();
                        // Inserts empty subject and message, the unset _applyType (NotUse, 0) and
                        // week 0, meaning no days; the in-memory fields keep the constructor
                        // defaults.
                        Mcsp.McAutoResponseInsert(connection, null, _domainUserId, "", "", (int)_applyType, _beginDate, _endDate, _beginTime, _endTime, 0);
                    }
                    finally
                    {
                        dataSet = Mcsp.McAutoResponseSelectByUser(connection, _domainUserId);
                        connection.Close();
                    }
                }
            }
        }
        #endregion
    }
}
