/*
 * Lists the calendars a domain user can see, split into the user's own calendars and those owned
 * by others, and reads a domain's working hours. Both array properties trigger one lazy load,
 * which runs a single stored query per instance, splits its rows by owner and caches both arrays
 * for later reads. The static work-time lookup opens its own connection and shares no state with
 * the instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class UserMcCalendar
    {
        private Guid _domainUserId;
        private McCalendar[] _myCalendarArray;
        private McCalendar[] _shareCalendarArray;
        private bool _loaded;

        public UserMcCalendar(Guid domainUserId)
        {
            _domainUserId = domainUserId;
        }

        public McCalendar[] MyCalendars
        {
            get
            {
                this.LoadCalendars();
                return _myCalendarArray;
            }
        }

        public McCalendar[] ShareCalendars
        {
            get
            {
                this.LoadCalendars();
                return _shareCalendarArray;
            }
        }

        /// <summary>
        /// Fills both out parameters from the dc_work_begin and dc_work_end columns of the domain
        /// calendar row selected by domainId.
        /// </summary>
        public static void GetWorkTime(Guid domainId, out int beginMinutes, out int endMinutes)
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = MailCarrier.StgBase.Mcsp.McDomainCalendarSelectById(conn, domainId);
                beginMinutes = McspUtil.GetScalarInt32(ds, "dc_work_begin");
                endMinutes = McspUtil.GetScalarInt32(ds, "dc_work_end");
            }
        }

        /// <summary>
        /// The _loaded flag is set only after both arrays are built. If loading throws, the flag
        /// stays false and the next property read runs the query again.
        /// </summary>
        private void LoadCalendars()
        {
            if (!_loaded)
            {
                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    DataSet ds = MailCarrier.StgBase.Mcsp.McRsCalendarSelectByUser(conn, _domainUserId);
                    // Rows whose c_owner_id matches this user become own calendars in the order
                    // the query returned them, since the sort argument is empty. Each one takes
                    // this user as its owner.
                    DataRow[] dataRowArray = ds.Tables[0].Select("c_owner_id='" + _domainUserId.ToString() + "'", "");

                    _myCalendarArray = new McCalendar[dataRowArray.Length];
                    for (int i = 0; i < dataRowArray.Length; i++)
                    {
                        DataRow dataRow = dataRowArray[i];
                        McCalendar calendar = new McCalendar((Guid)dataRow["resourceId"], (string)dataRow["c_name"], "", _domainUserId, (int)dataRow["accessFlag"]);
                        _myCalendarArray[i] = calendar;
                    }

                    // The remaining rows are calendars owned by others. At schema version 715 or
                    // later they keep the query's order; below that, DataTable.Select sorts them
                    // by c_name. Each keeps its own owner id and access flag.
                    if(GlobalConfig.SchemaVersion >= 715)
                        dataRowArray = ds.Tables[0].Select("c_owner_id<>'" + _domainUserId.ToString() + "'");
                    else
                        dataRowArray = ds.Tables[0].Select("c_owner_id<>'" + _domainUserId.ToString() + "'", "c_name");
                    _shareCalendarArray = new McCalendar[dataRowArray.Length];
                    for (int i = 0; i < dataRowArray.Length; i++)
                    {
                        DataRow dataRow = dataRowArray[i];
                        Guid resourceId = (Guid)dataRow["resourceId"];
                        Guid ownerId = (Guid)dataRow["c_owner_id"];
                        McCalendar calendar = new McCalendar(resourceId, (string)dataRow["c_name"], "", ownerId, (int)dataRow["accessFlag"]);
                        _shareCalendarArray[i] = calendar;
                    }

                    _loaded = true;
                }
            }
        }
    }
}
