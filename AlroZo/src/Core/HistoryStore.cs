/*
 * Keeps the uninstall history in history.json through Settings.ReadJson and Settings.WriteJson,
 * with every access guarded by one lock. Load returns the entries newest first, with times
 * converted to local time. Append reloads the file, puts the new entry first and rewrites the
 * whole list.
 */
using System.Collections.Generic;
using System.Linq;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>卸载历史：数据目录里的 history.json。文件不存在或损坏时当作没有记录。</summary>
    internal static class HistoryStore
    {
        static readonly object sync = new object();
        const string FileName = "history.json";

        /// <summary>全部记录，最新的在前。</summary>
        public static List<HistoryEntry> Load()
        {
            lock (sync)
            {
                var list = Settings.ReadJson<List<HistoryEntry>>(FileName) ?? new List<HistoryEntry>();
                // JSON 里的时间是 UTC，转回本地时间
                foreach (var e in list) e.Time = e.Time.ToLocalTime();
                return list.OrderByDescending(e => e.Time).ToList();
            }
        }

        public static void Append(HistoryEntry entry)
        {
            lock (sync)
            {
                // Load takes sync again while Append already holds it; a C# lock is reentrant on
                // the same thread, so this does not deadlock.
                var list = Load();
                list.Insert(0, entry);
                Settings.WriteJson(FileName, list);
            }
        }
    }
}
