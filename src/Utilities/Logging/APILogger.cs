using System;
using System.Diagnostics;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// APILogger writes the library's log lines to the host program's trace listeners.
    /// </summary>
    public static class APILogger
    {
        /// <summary>
        /// Log writes one line with a timestamp, the source when there is one, and the message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="source"></param>
        public static void Log(string message, string source = null)
        {
            LogString(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now,
                string.IsNullOrEmpty(source) ? "" : source + " ", message));
        }

        /// <summary>
        /// LogString writes the text as it is.
        /// </summary>
        /// <param name="text"></param>
        public static void LogString(string text)
        {
            Trace.WriteLine(text);
        }
    }
}
