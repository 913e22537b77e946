/*
 * A plain holder of meeting-page values with no logic; each property stays at its default, null or
 * false, until a caller sets it.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlraNix.Mvc
{
    public class MeetingViewModel
    {
        public string Time { get; set; }
        public string EndTime { get; set; }
        /// <summary>
        /// Meetings is a NameValueCollection, so one key can hold several values.
        /// </summary>
        public NameValueCollection Meetings { get; set; }

        public IDictionary<string, string> CheckBoxes { get; set; }

        public string StartTime { get; set; }
        public string StartTimeDefValue { get; set; }

        public IDictionary<string, int> Fields { get; set; }

        public bool CanViewShedule { get; set; }
        public string NowTime { get; set; }

        public string CustomWarning { get; set; }
        public bool HasPermissionHardware { get; set; }
    }
}
