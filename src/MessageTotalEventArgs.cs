using System;

namespace Zalnozo.Logging
{
    /// <summary>
    /// Totals of received messages per counted level; Info is not counted.
    /// </summary>
    public class MessageTotalEventArgs : EventArgs
    {
        public MessageTotalEventArgs(int critical, int error, int warning, int debug)
        {
            Critical = critical;
            Error = error;
            Warning = warning;
            Debug = debug;
        }
        public int Critical { get; set; }
        public int Error { get; set; }
        public int Warning { get; set; }
        public int Debug { get; set; }
    }
}
