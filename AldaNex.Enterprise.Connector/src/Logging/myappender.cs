/*
 * Turns accepted log events into a request to upload the logs. An event passes only when
 * DirectoryId is set and a filter in the chain returns Accept. Append then queues an UploadLogs
 * message for UploadLogsHandler on the thread pool, unless the last upload was five minutes ago or
 * less. The static _history table of filterInstance entries holds the per-pattern counters that
 * DenyAllSubsequentFilter reads and updates.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AldaNex.Enterprise.Connector.Logging {
public class filterInstance {
    public DateTime FirstAccept { get; set; }

    public DateTime LastAccept { get; set; }

    public int SkipCount { get; set; }
}

public class myappender : AppenderSkeleton {
    public static Dictionary<string, filterInstance> _history = new Dictionary<string, filterInstance>();
    public static Action<DirectoryOperationMessage> UploadLogsHandler { get; set; }

    public static string DirectoryId { get; set; }

    private IFilter filter;

    /// <summary>
    /// The key is rechecked under _lockme, so the first item stored for a key is kept and later
    /// ones are ignored.
    /// </summary>
    public static void SafeAdd(string key, filterInstance item) {
        if (!_history.ContainsKey(key)) {
            lock (_lockme) {
                if (!_history.ContainsKey(key)) {
                    _history[key] = item;
                }
            }
        }
    }

    protected override bool FilterEvent(LoggingEvent loggingEvent) {
        if (string.IsNullOrEmpty(DirectoryId)) {
            return false;
        }

        //Check if one of the filters accepts the event
        IFilter thisFilter = this.FilterHead;
        bool acceptMatched = false;
        // Neutral or Deny only moves on to the next filter; the event passes only on an Accept,
        // which is stored in filter for Append to read its Title.
        while (thisFilter != null) {
            if (thisFilter.Decide(loggingEvent) == FilterDecision.Accept) {
                filter = thisFilter;
                acceptMatched = true;
                break;
            }

            thisFilter = thisFilter.Next;
        }
        return acceptMatched;
    }

    /// <summary>
    /// Date & Time of the last send log time
    /// </summary>
    private static DateTime LastSent {
        get {
            // The time is held as a long from ToBinary and read and written with Interlocked,
            // keeping the 64-bit value whole across threads; the MinValue start makes the first
            // event upload.
            return DateTime.FromBinary(Interlocked.Read(ref _LastSent));
        }
        set {
            Interlocked.Exchange(ref _LastSent, value.ToBinary());
        }
    }
    private static object _lockme = new object();
    private static long _LastSent = DateTime.MinValue.ToBinary(); //Inital date


    protected override void Append(LoggingEvent loggingEvent) {
        if (string.IsNullOrEmpty(DirectoryId)) {
            return;
        }

        loggingEvent.GetLoggingEventData();

        string title = (filter as DenyAllSubsequentFilter).Title;

        TimeSpan elapsed = DateTime.Now.Subtract(LastSent);
        // E.g. with LastSent at 10:00, an event at 10:04 sends nothing, while one at 10:06 uploads
        // and moves LastSent.
        if (elapsed.TotalMinutes > 5) {
            //Get & update LastSent
            LastSent = DateTime.Now;

            //UPLOAD
            ThreadPool.QueueUserWorkItem(new WaitCallback(
                (object s) => {
                    // The title arrives as the work-item state; the file name is
                    // _title_machine_DirectoryId_timestamp, with "unknownfiltername" used for an
                    // empty title.
                    var uploadLogHandler = UploadLogsHandler;
                    uploadLogHandler(new DirectoryOperationMessage() {
                        Operation = DirectoryOperation.UploadLogs,
                        Params = new Dictionary<string, string>()
                    {
                        {"uploadFileName",string.Format("_{0}_{1}_{2}_{3}",string.IsNullOrEmpty(s as string)?"unknownfiltername":s.ToString(), Helpers.nonull(()=>Environment.MachineName,string.Empty),DirectoryId,DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"))},
                        {"timespan","all"}
                    }
                    });

                }
            ), title);
        }
    }

    /// <summary>
    /// Repeats FilterEvent's Accept scan and returns the accepting filter's Title, or empty if none
    /// accepts; the Decide calls here also update the matching DenyAllSubsequentFilter history.
    /// </summary>
    private string GetFilterName(LoggingEvent loggingEvent) {
        //Check if one of the filters accepts the event
        IFilter thisFilter = this.FilterHead;
        var filterName = string.Empty;
        while (thisFilter != null) {
            if (thisFilter.Decide(loggingEvent) == FilterDecision.Accept) {
                filterName = (thisFilter as DenyAllSubsequentFilter).Title;
                break;
            }

            thisFilter = thisFilter.Next;
        }
        return filterName;
    }
}
}
