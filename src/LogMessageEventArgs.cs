using System;

namespace Zalnozo.Logging
{
    public class LogMessageEventArgs : EventArgs, IDisposable
    {
        public uint Sequence { get; set; }
        public uint PID { get; set; }
        public LogLevel Level { get; set; }
        public string Timestamp { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Drops the two strings, so a handler that keeps them must copy them first.
        /// </summary>
        public void Dispose()
        {
            Timestamp = null;
            Text = null;
        }
    }
}
