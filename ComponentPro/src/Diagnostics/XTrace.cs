using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ComponentPro.Diagnostics
{
    /// <summary>
    /// The library's trace: what the clients do, written to each listener as one line per event.
    /// </summary>
    public static class XTrace
    {
        private static readonly List<TraceListener> _listeners = new List<TraceListener>();

        static XTrace()
        {
            Level = TraceEventType.Verbose;
        }

        /// <summary>Where the trace lines go.</summary>
        public static List<TraceListener> Listeners
        {
            get { return _listeners; }
        }

        /// <summary>The most detailed kind of event written; Verbose writes them all.</summary>
        public static TraceEventType Level { get; set; }

        public static void WriteLine(object source, TraceEventType eventType, string category, string message)
        {
            if (eventType > Level)
                return;
            string line = string.Format("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, eventType, category, message);
            lock (_listeners)
            {
                foreach (TraceListener listener in _listeners)
                {
                    listener.WriteLine(line);
                    listener.Flush();
                }
            }
        }

        public static void WriteLine(object source, TraceEventType eventType, string category, string format, params object[] args)
        {
            if (eventType <= Level)
                WriteLine(source, eventType, category, string.Format(format, args));
        }

        /// <summary>Writes the message followed by the bytes in hexadecimal.</summary>
        public static void WriteLine(object source, TraceEventType eventType, string category, string message,
            byte[] buffer, int offset, int count)
        {
            if (eventType > Level)
                return;
            StringBuilder text = new StringBuilder(message);
            for (int i = offset; i < offset + count; i++)
                text.Append(buffer[i].ToString("X2")).Append(' ');
            WriteLine(source, eventType, category, text.ToString().TrimEnd());
        }
    }

    /// <summary>The kinds of trace events, from the least to the most detailed.</summary>
    public enum TraceEventType
    {
        Error,
        Information,
        Transfer,
        Verbose
    }

    /// <summary>
    /// Writes the trace to a text file.
    /// </summary>
    public class UltimateTextWriterTraceListener : TextWriterTraceListener
    {
        public UltimateTextWriterTraceListener(string fileName) : base(fileName)
        {
        }
    }
}
