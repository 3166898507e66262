using System.Collections.Generic;
using System.Text;

namespace Zalnozo.Logging
{
    /// <summary>
    /// Turns a log message into one line of text, naming its process from the last process list.
    /// </summary>
    public static class LineFormatter
    {
        public static List<ProcessInfo> ProcessList { get; set; }

        /// <summary>
        /// Example: "100 2026-12-13 10:00:00.125 Warning Alpha (1001): disk almost full"; without
        /// showSequence the leading "100 " is left out, and a PID the list does not hold shows
        /// alone, as "Warning (1003): ...".
        /// </summary>
        public static string LogMessageText(LogMessageEventArgs e, bool showSequence)
        {
            StringBuilder s = new StringBuilder();
            if (showSequence)
            {
                s.Append(e.Sequence + " ");
            }
            s.Append(e.Timestamp + " " + e.Level + " ");
            List<ProcessInfo> list = ProcessList;
            if (list != null)
            {
                ProcessInfo process = list.Find(p => p.PID == e.PID);
                if (process != null)
                {
                    s.Append(process.Name + " ");
                }
            }
            s.Append("(" + e.PID + "): " + e.Text);
            return s.ToString();
        }
    }
}
