/*
 * Merges leftover scans for several selected apps into one deduplicated list, then builds one
 * history entry per app from a single clean result. ScanMerged runs LeftoverScanner.Scan for each
 * app in order and stamps each kept item with its Owner. Account relies on that Owner to count
 * found items and to route each outcome to the right app's entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>
    /// 一次清理同时处理多个已选软件的残留：先各自扫描，再合并去重，
    /// 最后全部放进一个清理计划——于是只备份一次，每个软件各记一条账。
    /// </summary>
    internal static class BatchCleanup
    {
        /// <summary>
        /// 把每个软件各自的残留合并成一份清单。
        /// 同一项只保留一次，记到最先扫出它的那个软件名下。
        /// </summary>
        public static List<LeftoverItem> ScanMerged(IList<InstalledApp> toScan, IList<InstalledApp> others,
            IProgress<string> progress, CancellationToken token)
        {
            var merged = new List<LeftoverItem>();
            // Shared across all apps, so identity is deduplicated batch-wide: if apps A then B
            // both report the same item, only A's copy is kept.
            var seen = new HashSet<string>();
            for (int i = 0; i < toScan.Count; i++)
            {
                var app = toScan[i];
                progress?.Report($"正在扫描“{app.Name}”的残留（{i + 1}/{toScan.Count}）");
                foreach (var it in LeftoverScanner.Scan(app, others, null, token))
                {
                    if (!seen.Add(it.Identity)) continue;
                    // 同一样东西可能同时被多个软件扫到，记到最先扫出它的那个名下，原因里带上是谁的
                    it.Owner = app;
                    // The app name is shortened to at most 12 characters before being prefixed, so
                    // long names don't swamp the reason text.
                    it.Reason = Short(app.Name) + " · " + it.Reason;
                    merged.Add(it);
                }
            }
            return merged;
        }

        /// <summary>
        /// 把这一批里每个软件各记一条账：清掉了几项、释放了多少空间。
        /// 一次撤销恢复这些项，所以每条账都指向同一个备份——这样“在记录里撤销”才知道该撤销谁。
        /// </summary>
        public static Dictionary<InstalledApp, HistoryEntry> Account(IList<InstalledApp> toScan,
            IList<LeftoverItem> merged, CleanResult result)
        {
            // Found counts merged items whose Owner is this app. FreedBytes starts from the app's
            // own size (clamped to zero), or from zero when its uninstaller is missing.
            var byApp = toScan.ToDictionary(a => a, a => new HistoryEntry
            {
                Time = DateTime.Now,
                Name = a.Name,
                Publisher = a.Publisher,
                Forced = a.UninstallerMissing,
                Found = merged.Count(x => x.Owner == a),
                FreedBytes = a.UninstallerMissing ? 0 : Math.Max(0, a.SizeBytes),
            });
            // With no clean result, entries carry only the found counts and the starting
            // FreedBytes.
            if (result == null) return byApp;
            foreach (var kv in result.Outcomes)
            {
                // Outcomes whose item has no owner, or an owner outside toScan, are not counted
                // for any app.
                if (kv.Key.Owner == null || !byApp.TryGetValue(kv.Key.Owner, out var e)) continue;
                // Only apps with at least one outcome get the backup path.
                e.BackupFile = result.BackupFile;
                if (kv.Value == ItemOutcome.Deleted)
                {
                    e.Deleted++;
                    if (kv.Key.IsFileSystem && kv.Key.Size > 0) e.FreedBytes += kv.Key.Size;
                }
                else if (kv.Value == ItemOutcome.PendingReboot) e.Pending++; else e.Failed++;
            }
            return byApp;
        }

        public static string Short(string s, int n = 12)
        {
            // Longer strings keep n-1 characters plus an ellipsis, so the result is exactly n
            // long: a 14-character name becomes 11 characters plus "…".
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }
    }
}
