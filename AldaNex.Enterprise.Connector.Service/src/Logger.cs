/*
 * Static trace logger that appends timestamped lines to _ADCServiceLog.txt under DataPath. The
 * listener is added once in the static constructor, every method writes through Trace, and each
 * write is flushed at once so entries reach the file immediately.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AldaNex.Enterprise.Connector.Service
{
    public static class Logger
    {
        /// <summary>
        /// The common application data folder plus a fixed company folder; the Current folder for
        /// updates and the domain cache also sits under it.
        /// </summary>
        public static string DataPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AldaNex, Inc"); } }
        static Logger()
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(DataPath, "_ADCServiceLog.txt")));
        }

        internal static void Error(string p, Exception ex1)
        {
            // The exception text follows the message directly, with no separator.
            Trace.WriteLine(string.Format("{2}-{0}{1}", p, ex1, DateTime.Now));
            Trace.Flush();
        }

        internal static void Fatal(string p, Exception ex)
        {
            Trace.WriteLine(string.Format("{2}-{0}{1}", p, ex, DateTime.Now));
            Trace.Flush();
        }

        internal static void InfoFormat(string p1, string p2, string p3)
        {
            Trace.WriteLine(string.Format("{3}-{0}{1}{2}", p1, p2, p3, DateTime.Now));
            Trace.Flush();
        }

        internal static void Error(Exception ex)
        {
            Trace.WriteLine(string.Format("{1}-{0}", ex, DateTime.Now));
            Trace.Flush();
        }

        internal static void Info(string p)
        {
            Trace.WriteLine(string.Format("{2}-{0}{1}", p, "", DateTime.Now));
            Trace.Flush();
        }

        internal static void InfoFormat(string p1, bool p2)
        {
            Trace.WriteLine(string.Format("{2}-{0}{1}", p1, p2, DateTime.Now));
            Trace.Flush();
        }

        internal static void InfoFormat(string p1, object[] p2)
        {
            // p1 is a composite format string filled from p2, as RunIt uses it.
            Trace.WriteLine(DateTime.Now + "-" + string.Format(p1, p2));
            Trace.Flush();
        }

        internal static void InfoFormat(string p)
        {
            Trace.WriteLine(DateTime.Now + "-" + p);
            Trace.Flush();
        }
    }
}
