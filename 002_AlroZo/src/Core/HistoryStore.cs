using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>卸载历史：数据目录里的 history.json。文件不存在或损坏时当作没有记录。</summary>
    internal static class HistoryStore
    {
        static readonly object sync = new object();
        static string FilePath => Path.Combine(Settings.DataDir, "history.json");

        /// <summary>全部记录，最新的在前。</summary>
        public static List<HistoryEntry> Load()
        {
            lock (sync)
            {
                try
                {
                    if (!File.Exists(FilePath)) return new List<HistoryEntry>();
                    var list = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new List<HistoryEntry>();
                    // JSON 里的时间是 UTC，转回本地时间
                    foreach (var e in list) e.Time = e.Time.ToLocalTime();
                    return list.OrderByDescending(e => e.Time).ToList();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
                {
                    return new List<HistoryEntry>();
                }
            }
        }

        public static void Append(HistoryEntry entry)
        {
            lock (sync)
            {
                var list = Load();
                list.Insert(0, entry);
                File.WriteAllText(FilePath, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(list), new UTF8Encoding(false));
            }
        }
    }
}
