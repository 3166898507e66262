/*
 * Carries the process list raised with ProcessListEvent, which MainForm hands unchanged to the
 * process list control.
 */
using System;
using System.Collections.Generic;

namespace Zalnozo.Logging
{
    public class ProcessListEventArgs : EventArgs
    {
        public ProcessListEventArgs(List<ProcessInfo> list)
        {
            ProcessList = list;
        }
        public List<ProcessInfo> ProcessList { get; set; }
    }
}
