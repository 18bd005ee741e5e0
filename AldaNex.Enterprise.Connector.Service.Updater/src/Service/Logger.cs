/*
 * Writes timestamped log lines through System.Diagnostics.Trace to a file in the machine-wide
 * application data folder. InitLoggerFile must run first so that the lines have a file listener to
 * reach.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AldaNex.Enterprise.Connector.Service
{
    public static class Logger
    {
        public static string DataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                   "AldaNex, Inc");
            }
        }

        public static void InitLoggerFile(string name)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(DataPath, name)));
        }

        /// <summary>
        /// Local time and " - " come first, then the message and the exception text with no
        /// separator between them. Every method here flushes after writing, so lines reach the file
        /// even when the process then ends through Environment.Exit.
        /// </summary>
        internal static void Error(string p, Exception ex1)
        {
            Trace.WriteLine(string.Format("{2} - {0}{1}", p, ex1.ToString(), DateTime.Now.ToString()));
            Trace.Flush();
        }

        internal static void Error(Exception ex)
        {
            Trace.WriteLine(string.Format("{1} - {0}", ex.ToString(), DateTime.Now.ToString()));
            Trace.Flush();
        }

        internal static void Info(string p)
        {
            Trace.WriteLine(string.Format("{2} - {0}{1}", p, string.Empty, DateTime.Now.ToString()));
            Trace.Flush();
        }
    }

}
