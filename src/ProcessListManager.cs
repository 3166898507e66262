/*
 * Holds a list of ProcessInfo entries and can build a fixed test list of seven entries.
 * ProcessInfo carries a name, a PID, a level number and a status flag that starts as true.
 */
using System.Collections.Generic;

namespace Zalnozo.Logging
{
    public class ProcessListManager
    {
        List<ProcessInfo> processList = new List<ProcessInfo>();

        public ProcessListManager()
        {
        }

        /// <summary>
        /// Stores the given list itself, so later changes the caller makes to it show through
        /// ProcessList.
        /// </summary>
        public ProcessListManager(List<ProcessInfo> list)
        {
            processList = list;
        }

        public List<ProcessInfo> ProcessList
        {
            get { return processList; }
        }

        /// <summary>
        /// PIDs run from 1001 to 1007 with levels between 1 and 4, and each call returns a new
        /// list.
        /// </summary>
        public static List<ProcessInfo> CreateTestList()
        {
            List<ProcessInfo> testList = new List<ProcessInfo>();
            testList.Add(new ProcessInfo("Process 1", 1001, 1));
            testList.Add(new ProcessInfo("Process 2", 1002, 4));
            testList.Add(new ProcessInfo("Process 3", 1003, 2));
            testList.Add(new ProcessInfo("Process 4", 1004, 3));
            testList.Add(new ProcessInfo("Process 5", 1005, 1));
            testList.Add(new ProcessInfo("Process 6", 1006, 3));
            testList.Add(new ProcessInfo("Process 7", 1007, 2));
            return testList;
        }
    }

    public class ProcessInfo
    {
        public ProcessInfo(string name, int pid, int level)
        {
            PID = pid;
            Level = level;
            Name = name;
            Status = true;
        }
        public string Name { get; set; }
        public int PID { get; set; }
        public int Level { get; set; }
        public bool Status { get; set; }
    }
}
