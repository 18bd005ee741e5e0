/*
 * Accepts events whose message matches regexPattern, but only inside a time window and after a
 * number of skipped matches. Per-pattern state lives in the static myappender._history table,
 * which every instance with the same pattern shares. A match first makes sure the entry exists,
 * then checktime and checkskip gate acceptance; otherwise Decide returns Neutral and leaves the
 * event to the next filter.
 */
using log4net.Core;
using log4net.Filter;
using System;
using System.Text.RegularExpressions;

namespace AldaNex.Enterprise.Connector.Logging {
public class DenyAllSubsequentFilter : FilterSkeleton
{
  public DenyAllSubsequentFilter() : base() { }
    private void checkHistory()
    {
        if (!myappender._history.ContainsKey(this.regexPattern))
        {
            filterInstance item = new filterInstance();
            item.FirstAccept = DateTime.Now;
            // Backdating LastAccept by MinAge lets the first match pass the MinAge gap in
            // checktime.
            item.LastAccept = DateTime.Now.Subtract(MinAge);
            item.SkipCount = 0;
            myappender.SafeAdd(this.regexPattern, item);
        }
    }

    private bool checktime()
    {
        try
        {
            TimeSpan firstElapsed = DateTime.Now.Subtract(myappender._history[this.regexPattern].FirstAccept);
            TimeSpan lastElapsed = DateTime.Now.Subtract(myappender._history[this.regexPattern].LastAccept);
            // E.g. MaxAge 1h, MinAge 10m: a match 30m after the entry was created and 12m after
            // the last acceptance passes, while one 70m after creation never does, since
            // FirstAccept is not updated.
            return (firstElapsed <= this.MaxAge && lastElapsed >= this.MinAge);
        }
        catch
        {
            return false;
        }
    }

    private bool checkskip()
    {
        // Passes only while the configured SkipCount is at most the number of earlier matches
        // counted for this pattern; a skipped match is counted here.
        if (this.SkipCount <= myappender._history[this.regexPattern].SkipCount)
        {
            return true;
        }
        // E.g. SkipCount 2: the first two matches raise the counter to 1 and 2 and are rejected,
        // the third passes, and Decide then increments it on each accepted event.
        myappender._history[this.regexPattern].SkipCount++;
        return false;
    }

    public override FilterDecision Decide(LoggingEvent loggingEvent)
    {
        try
        {
            // A null MessageObject throws here, and the catch turns it into Neutral.
            if (Regex.Match(loggingEvent.MessageObject.ToString(), this.regexPattern, RegexOptions.Multiline | RegexOptions.IgnoreCase).Success)
            {
                checkHistory();

                // checkskip runs only after checktime passes, so matches outside the window do not
                // use up skips.
                if (checktime() && checkskip())
                {
                    myappender._history[this.regexPattern].LastAccept = DateTime.Now;
                    myappender._history[this.regexPattern].SkipCount++;
                    return FilterDecision.Accept;
                }
            }
        }
        catch { }
        return FilterDecision.Neutral;
    }
    public bool AcceptOnMatch { get; set; }
    public TimeSpan MaxAge { get; set; }
    public TimeSpan MinAge { get; set; }
    public int SkipCount { get; set; }
    public string regexPattern { get; set; }
    public string Title { get; set; }
}
}
