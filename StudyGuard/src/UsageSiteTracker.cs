/*
 * Turns the learning browser's completed page loads, and the watcher's looks at other browsers and
 * programs, into usage records for the guard. A successful load of another site than the one before
 * becomes one "site_opened" record, a program run one "app_opened" record; each waits until Flush
 * hands it to the guard, once. Flush runs on another thread than the calls that add or reset
 * records, so all take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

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
        /// The program runs already recorded, so each run adds one record.
        /// </summary>
        private readonly HashSet<string> runs = new HashSet<string>();

        /// <summary>
        /// Returns the new record when this load opened another site, else null (a failed load,
        /// about:blank or the same site). The source is the browser: "builtin", "chrome", "edge" or
        /// "other".
        /// </summary>
        public UsageRecord Completed(string url, bool success, string source, DateTime utcNow)
        {
            string host = success ? UsageStore.SiteHost(url) : null;
            lock (gate)
            {
                if (host == null || host == current) return null;
                current = host;
                string at = utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                var record = new UsageRecord { Kind = "site_opened", Target = host, Identifier = host, FirstAtUtc = at, LastAtUtc = at, Count = 1, Source = source };
                pending.Add(record);
                return record;
            }
        }

        /// <summary>
        /// Queues the "app_opened" record of one program run (id: process id and start time) under
        /// the program's friendly name; the same run again adds nothing.
        /// </summary>
        public void AppOpened(string id, string path, DateTime utcNow)
        {
            lock (gate)
            {
                if (!runs.Add(id)) return;
                string at = utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                pending.Add(new UsageRecord { Id = id, Kind = "app_opened", Target = ApplicationCatalog.FriendlyName(new InstalledApplication { Name = Path.GetFileNameWithoutExtension(path), ExePath = path }), Identifier = path, FirstAtUtc = at, LastAtUtc = at, Count = 1 });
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
            lock (gate) { pending.Clear(); runs.Clear(); current = null; }
        }
    }
}
