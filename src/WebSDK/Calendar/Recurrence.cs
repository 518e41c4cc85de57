/*
 * Holds the settings of a repeating calendar item. RecurrentFinish says how a series ends, either
 * after a count of occurrences or at an Until date, and Recurrence carries the interval and the
 * day, week and month selectors. Neither class validates or combines its values.
 */
using System;

namespace TORVINIA.MailCarrier.WebSDK.Calendar
{
    public class RecurrentFinish
    {
        public enum FinishType : int { None = 0, Occurrence = 1, Until = 2 }

        /// <summary>
        /// The defaults describe a series with no end. Occurrence and Until keep their values when
        /// Type changes, so only the field that matches Type carries meaning.
        /// </summary>
        private RecurrentFinish.FinishType _finishType = FinishType.None;
        private int _occurrence = 0;
        private DateTime _until = System.DateTime.MinValue;

        public RecurrentFinish.FinishType Type
        {
            get { return _finishType; }
            set { _finishType = value; }
        }
        public int Occurrence
        {
            get { return _occurrence; }
            set { _occurrence = value; }
        }
        public DateTime Until
        {
            get { return _until; }
            set { _until = value; }
        }

        /// <summary>
        /// Compares Type first, then only the field that Type selects. For example, two Until
        /// finishes with the same date but Occurrence values 3 and 5 compare equal.
        /// </summary>
        public bool Equals(RecurrentFinish other)
        {
            bool result = false;
            if (this.Type == other.Type)
            {
                switch (this.Type)
                {
                    case FinishType.Occurrence:
                        result = (this.Occurrence == other.Occurrence);
                        break;
                    case FinishType.Until:
                        result = (this.Until == other.Until);
                        break;
                }
            }

            return result;
        }
    }

    public class Recurrence
    {
        /// <summary>
        /// Interval and WeekOfMonth start at 1, while the day and month selectors start at 0; no
        /// setter range-checks them.
        /// </summary>
        private int _interval = 1;
        private int _dayofweek = 0;
        private int _monthofyear = 0;
        private int _dayofmonth = 0;
        private int _weekofmonth = 1;

        public int Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }
        public int WeekOfMonth
        {
            get { return _weekofmonth; }
            set { _weekofmonth = value; }
        }
        public int DayOfWeek
        {
            get { return _dayofweek; }
            set { _dayofweek = value; }
        }
        public int MonthOfYear
        {
            get { return _monthofyear; }
            set { _monthofyear = value; }
        }
        public int DayOfMonth
        {
            get { return _dayofmonth; }
            set { _dayofmonth = value; }
        }

    }    
}
