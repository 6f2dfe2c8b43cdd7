/*
 * Turns the learning browser's completed page loads into usage records for the guard. A successful
 * load of another site than the one before becomes one "site_opened" record, which waits until
 * Flush hands it to the guard, once. Completed and Reset run on the UI thread and Flush on the
 * thread pool, so all three take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StudyGuard
{
    public sealed class UsageSiteTracker
    {
        private readonly object gate = new object();
        private readonly List<UsageRecord> pending = new List<UsageRecord>();
        /// <summary>
        /// The site of the last recorded load; loads within it add no record, so a visit is counted
        /// once however many pages it opens.
        /// </summary>
        private string current;

        /// <summary>
        /// Returns the new record when this load opened another site, else null (a failed load,
        /// about:blank or the same site).
        /// </summary>
        public UsageRecord Completed(string url, bool success, bool builtIn, DateTime utcNow)
        {
            string host = success ? UsageStore.SiteHost(url) : null;
            lock (gate)
            {
                if (host == null || host == current) return null;
                current = host;
                string at = utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                var record = new UsageRecord { Kind = "site_opened", Target = host, Identifier = host, FirstAtUtc = at, LastAtUtc = at, Count = 1, Source = builtIn ? "builtin" : "other" };
                pending.Add(record);
                return record;
            }
        }

        /// <summary>
        /// Sends the waiting records in order. A record leaves the queue only when send returns
        /// true; the first refusal or exception keeps it and the rest for the next flush. Records
        /// older than the guard accepts (24 hours) are dropped.
        /// </summary>
        public void Flush(Func<UsageRecord, bool> send, DateTime utcNow)
        {
            while (true)
            {
                UsageRecord record;
                lock (gate)
                {
                    pending.RemoveAll(r => DateTime.Parse(r.FirstAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime() < utcNow.ToUniversalTime().AddHours(-24));
                    if (pending.Count == 0) return;
                    record = pending[0];
                    pending.RemoveAt(0);
                }
                bool sent = false;
                try { sent = send(record); }
                finally { if (!sent) lock (gate) pending.Insert(0, record); }
                if (!sent) return;
            }
        }

        /// <summary>
        /// Recording is off: waiting records are dropped and the next load counts as a new visit.
        /// </summary>
        public void Reset()
        {
            lock (gate) { pending.Clear(); current = null; }
        }
    }
}
