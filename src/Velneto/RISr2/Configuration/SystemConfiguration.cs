using System;
using System.Collections.Generic;
using System.Globalization;

namespace Velneto.RISr2.Configuration
{
    /// <summary>
    /// System settings read by the searches. The caller hands them in by name, as strings; each
    /// property parses the setting of its own name.
    /// </summary>
    public class SystemConfiguration
    {
        private Dictionary<string, string> mSettings;

        public SystemConfiguration(IDictionary<string, string> settings)
        {
            mSettings = new Dictionary<string, string>(settings);
        }

        public int MinimumStudyDuration { get { return getInt("MinimumStudyDuration"); } }
        public decimal StudyDurationPercentModifier { get { return Decimal.Parse(mSettings["StudyDurationPercentModifier"], CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Comma list of DayOfWeek numbers, where 0 is Sunday.
        /// </summary>
        public string WeekendIntValues { get { return mSettings["WeekendIntValues"]; } }
        public int CalendarIncrementBarInterval { get { return getInt("CalendarIncrementBarInterval"); } }
        public int CalendarSearchInterval { get { return getInt("CalendarSearchInterval"); } }
        public bool KeepSPSOrderInSearch { get { return Boolean.Parse(mSettings["KeepSPSOrderInSearch"]); } }
        public int AllowedBookingTimeSpanGap { get { return getInt("AllowedBookingTimeSpanGap"); } }
        public int DefAvailIndKey { get { return getInt("DefAvailIndKey"); } }
        public bool FullStudyinValidColor { get { return Boolean.Parse(mSettings["FullStudyinValidColor"]); } }

        /// <summary>
        /// The named setting as an int, or defaultValue when it is not set.
        /// </summary>
        public int getInt(string name, int defaultValue)
        {
            string value;
            if (mSettings.TryGetValue(name, out value))
                return Int32.Parse(value, CultureInfo.InvariantCulture);
            return defaultValue;
        }

        private int getInt(string name)
        {
            return Int32.Parse(mSettings[name], CultureInfo.InvariantCulture);
        }
    }
}
