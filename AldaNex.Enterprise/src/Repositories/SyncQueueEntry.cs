/*
 * Generic queue item that pairs an entry with a context, an operation, a retry count and an
 * earliest processing time. It takes its identifier from the wrapped entry and reports whether its
 * delay has passed.
 */
using System;

namespace AldaNex.Enterprise.Repositories
{
    public class SyncQueueEntry<TContext, TEntry> : IIdentifiable<SyncQueueEntry<TContext, TEntry>> where TEntry : IIdentifiable<TEntry>
    {
        public SyncQueueEntry()
        {
            // DateTime.MinValue lies before any current time, so a fresh entry is due immediately.
            ProcessAfter = DateTime.MinValue;
        }

        public TContext Context { get; set; }
        public SyncQueueOperation Operation { get; set; }
        public TEntry Entry { get; set; }
        public int Retries { get; set; }
        public DateTime ProcessAfter { get; set; }

        public override string ToString()
        {
            return string.Format(
                "SyncQueueEntry - Operation: [{0}] | [{1}] | Context: [{2}] | Retries: [{3}] ",
                Operation, Entry, Context, Retries);
        }

        /// <summary>
        /// All five properties are assigned to dest. An Entry or Context of reference type is
        /// shared, not cloned.
        /// </summary>
        public void CopyPropertiesTo(SyncQueueEntry<TContext, TEntry> dest)
        {
            var src = this;

            dest.Context = src.Context;
            dest.Entry = src.Entry;
            dest.Operation = src.Operation;
            dest.ProcessAfter = src.ProcessAfter;
            dest.Retries = src.Retries;
        }

        #region IIdentifiable Implementation

        public string Identifier
        {
            // The identifier comes from Entry, so the entry must be set before the identifier is
            // read.
            get { return Entry.Identifier; }
        }

        #endregion

        public bool CanBeProcessedNow
        {
            get
            {
                try
                {
                    var now = DateTime.Now;
                    // Uses local time. For example, a ProcessAfter 30 seconds ahead gives -30 and
                    // is not due, and an exact match gives 0, which is also not due.
                    var difference = now.Subtract(ProcessAfter);
                    var totalSeconds = difference.TotalSeconds;
                    return totalSeconds > 0;
                }
                catch
                {
                    // Any failure in the calculation counts as not due, so the entry is held back
                    // rather than processed.
                    return false;
                }
            }

        }
    }
}
