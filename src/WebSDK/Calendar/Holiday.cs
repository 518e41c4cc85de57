/*
 * Loads one domain's holidays from the database once, at construction, into two lookup tables,
 * then answers whether a given date is a holiday and what it is called. Fixed-date rows go into a
 * solar or lunar table under a "month/day" key; all other rows go into the solar table under a
 * "year/month/day" key. IsHoliday and GetHolidayName search in the same order: the exact
 * year/month/day key, then the yearly solar month/day key, then the date converted to a Korean
 * lunar month/day. Because of that order, a dated entry wins over a yearly entry on the same day.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    /// <summary>
    /// Holiday 데이터를 이용해 공휴일로 설정된 날짜 여부를 판단한다.
    /// </summary>
    public class Holiday
    {
        #region --[Member Variables]--
        /// <summary>
        /// Holds both "M/D" and "Y/M/D" keys with unpadded numbers, so March 1 is stored as "3/1"
        /// and 1 March 2024 as "2024/3/1".
        /// </summary>
        Dictionary<String, HolidayItem> _solarDic;
        Dictionary<String, HolidayItem> _lunarDic;
        #endregion

        #region --[Constructor]--
        /// <summary>
        /// 공휴일 정보 Holiday 클래스 객체를 생성합니다.
        /// </summary>
        /// <param name="domainId">도메인의 고유 ID</param>
        /// <param name="country">도메인에 해당하는 국가 정보(culture)</param>
        public Holiday(Guid domainId, String country)
        {
            _solarDic = new Dictionary<String, HolidayItem>();
            _lunarDic = new Dictionary<String, HolidayItem>();

            // Only an empty string is replaced with "ko"; a null country is passed through
            // unchanged.
            if (country == "")
                country = "ko";

            // The connection is used only during construction; later lookups read the dictionaries
            // and need no database.
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                System.Data.DataSet ds = Mcsp.McHolidaySelectByCulture(conn, domainId, country);
                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    // 고정 공휴일
                    if ((Int32)dr["h_type"] == 1)
                    {
                        String key = String.Format("{0}/{1}", (Int32)dr["h_month"], (Int32)dr["h_day"]);
                        String name   = (String)dr["h_name"];
                        Boolean lunar = ((Int32)dr["h_lunar"] == 1);
                        Boolean dayoff = ((Int32)dr["h_dayoff"] == 1);

                        // Dictionary.Add throws on a duplicate key, so two fixed rows with the
                        // same month, day and calendar make construction fail.
                        if (lunar)
                            _lunarDic.Add(key, new HolidayItem(name, dayoff));
                        else
                            _solarDic.Add(key, new HolidayItem(name, dayoff));
                    }
                    // 변동 공휴일
                    else
                    {
                        // Variable holidays never read h_lunar and always go into the solar table
                        // under a year-specific key.
                        String key = String.Format("{0}/{1}/{2}", (Int32)dr["h_year"], (Int32)dr["h_month"], (Int32)dr["h_day"]);
                        String name = (String)dr["h_name"];
                        Boolean dayoff = ((Int32)dr["h_dayoff"] == 1);

                        _solarDic.Add(key, new HolidayItem(name, dayoff));
                    }
                }
            }
        }
        #endregion

        #region --[Methods]--
        /// <summary>
        /// 전달인수로 받은 일시가 공휴일인지 여부를 판단한다.
        /// </summary>
        /// <param name="date">검증대상 일시</param>
        /// <param name="holidayName">공휴일 이름</param>
        /// <param name="dayoff">공휴일의 휴무 여부</param>
        public Boolean IsHoliday(DateTime date, out String holidayName, out Boolean dayoff)
        {
            holidayName = ""; 
            dayoff = false;
            HolidayItem item;

            // For 2024-03-01, this key is "2024/3/1"; the next step tries "3/1".
            String key = String.Format("{0}/{1}/{2}", date.Year, date.Month, date.Day);
            if (_solarDic.TryGetValue(key, out item))
            {
                holidayName = item.Name;
                dayoff = item.DayOff;
                return true;
            }

            key = String.Format("{0}/{1}", date.Month, date.Day);
            if (_solarDic.TryGetValue(key, out item))
            {
                holidayName = item.Name;
                dayoff = item.DayOff;
                return true;
            }

            // The lunar table is checked last, so a solar entry on the same day takes precedence.
            if (_lunarDic.TryGetValue(ConvertToLunar(date), out item))
            {
                holidayName = item.Name;
                dayoff = item.DayOff;
                return true;
            }
             
            return false;
        }

        /// <summary>
        /// 해당 일시의 공휴일 이름을 반환한다.
        /// </summary>
        /// <param name="date">검증대상 일시</param>
        public String GetHolidayName(DateTime date)
        {
            HolidayItem item;

            String key = String.Format("{0}/{1}/{2}", date.Year, date.Month, date.Day);
            if (_solarDic.TryGetValue(key, out item))
                return item.Name;

            key = String.Format("{0}/{1}", date.Month, date.Day);
            if (_solarDic.TryGetValue(key, out item))
                return item.Name;

            // Returns an empty string when no table has the date.
            return !_lunarDic.TryGetValue(ConvertToLunar(date), out item) ? "" : item.Name;
        }

        /// <summary>
        /// 전달인수로 받은 양력일시를 한국 음력의 월/일로 변환하는 메소드
        /// </summary>
        /// <param name="date">양력일시</param>
        String ConvertToLunar(DateTime date)
        {
            // The Korean lunisolar calendar numbers months 1 to 13 in a leap year and throws for
            // dates outside its supported range.
            KoreanLunisolarCalendar klCal = new KoreanLunisolarCalendar();
            Int32 year, month, day;
            year = klCal.GetYear(date);
            month = klCal.GetMonth(date);
            day = klCal.GetDayOfMonth(date);

            // 음력의 13번째 달은 어떤 달로 인식할것인가에 대한 처리
            if (klCal.GetMonthsInYear(year) > 12)
            {
                // GetLeapMonth gives the leap month's position in the year. That month and every
                // later one are shifted down by one, so stored keys use ordinary month numbers.
                // For example, if the leap month is 5, months 5 and 6 become 4 and 5.
                Int32 lastLeap = klCal.GetLeapMonth(year);
                if (month >= lastLeap)
                    month--;
            }

            // The format matches the unpadded "M/D" keys built from the database.
            return month.ToString() + "/" + day.ToString();
        }
        #endregion

        #region --[Inner Class]--
        /// <summary>
        /// Immutable name and day-off pair stored as the value in both tables.
        /// </summary>
        class HolidayItem
        {
            #region --[Member Variables]--
            private String _name;
            private Boolean _dayoff;
            #endregion
            #region --[Constructor]--
            public HolidayItem(String name, Boolean dayoff)
            {
                _name = name;
                _dayoff   = dayoff;
            }
            #endregion
            #region --[Properties]--
            public String Name { get { return _name; } }
            public Boolean DayOff { get { return _dayoff; } }
            #endregion
        }
        #endregion
    }
}
