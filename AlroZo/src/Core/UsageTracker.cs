/*
 * Estimates when each installed app last ran from Windows Prefetch file timestamps. LoadPrefetch
 * builds a name-to-newest-time map once and caches it until Reset. Analyze gathers candidate exe
 * names for an app from its display icon and install folder, takes the newest matching time and
 * marks the app scanned. IsRarelyUsed judges that result against the RareDays setting, and
 * Describe turns a time into a short relative label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>
    /// 软件使用情况分析：依据系统 Prefetch 记录推断各应用最近一次运行的时间。
    /// </summary>
    internal static class UsageTracker
    {
        /// <summary>
        /// “久未使用”阈值（天），取自设置。
        /// </summary>
        public static int RarelyUsedDays => Settings.Current.RareDays;

        /// <summary>
        /// Cached map from exe file name to its newest Prefetch write time, compared
        /// case-insensitively; null means not loaded yet.
        /// </summary>
        private static Dictionary<string, DateTime> prefetch;

        /// <summary>
        /// 系统 Prefetch 中是否有可用的运行记录。
        /// </summary>
        public static bool Available => LoadPrefetch().Count > 0;

        private static Dictionary<string, DateTime> LoadPrefetch()
        {
            if (prefetch != null) return prefetch;
            Dictionary<string, DateTime> map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
                foreach (FileInfo fi in new DirectoryInfo(dir).GetFiles("*.pf"))
                {
                    // 文件名形如 NOTEPAD.EXE-12345678.pf
                    int dash = fi.Name.LastIndexOf('-');
                    // A name with no dash or a leading dash is skipped; when several .pf files
                    // share an exe, the newest write time wins.
                    if (dash <= 0) continue;
                    string exe = fi.Name.Substring(0, dash);
                    DateTime t = fi.LastWriteTime;
                    if (!map.TryGetValue(exe, out DateTime old) || t > old) map[exe] = t;
                }
            }
            catch { }
            // If the folder cannot be read, the empty or partial map is still cached, so Available
            // stays false until Reset.
            return prefetch = map;
        }

        /// <summary>清除进程内缓存。</summary>
        public static void Reset() => prefetch = null;

        /// <summary>
        /// 分析一个应用的最近使用时间：取其所有候选 exe 的 Prefetch 时间最近值。
        /// </summary>
        public static void Analyze(InstalledApp app, CancellationToken token = default(CancellationToken))
        {
            Dictionary<string, DateTime> map = LoadPrefetch();
            DateTime? latest = null;
            foreach (string name in CandidateExes(app, token))
            {
                DateTime t;
                // An app with no matching candidate ends with LastUsed null but is still marked
                // scanned, and IsRarelyUsed then uses its install date.
                if (map.TryGetValue(name, out t) && (latest == null || t > latest.Value)) latest = t;
            }
            app.LastUsed = latest;
            app.UsageScanned = true;
        }

        private static readonly Regex BackgroundExe = new Regex(
            @"unins|uninst|setup|install|update|crash|report|helper|service|daemon|elevat|notif|launcher_?update|vc_?redist|dotnet", RegexOptions.IgnoreCase);

        // 不属于任何需要“正在使用”的软件的组件与厂商目录。
        // 这里的词必须足够具体：驱动程序、快捷键服务、制造商辅助程序即便从未运行也极有价值，
        // 把它们判为“久未使用”属于误报，会直接诱导用户删除设备功能。
        private static readonly Regex NotUserFacing = new Regex(
            @"driver|驱动|runtime|redistributable|运行库|sdk|framework|update|helper|service|组件|component|生成工具|build tools",
            RegexOptions.IgnoreCase);

        private static void AddCandidate(string path, HashSet<string> names)
        {
            // 只取 exe 作为候选，排除 uninstall/crash/update 等辅助程序。
            string fileName = Path.GetFileName(path ?? "");
            // BackgroundExe matches substrings, so names such as unins000.exe or MyServiceHost.exe
            // are dropped.
            if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !BackgroundExe.IsMatch(fileName)) names.Add(fileName);
        }

        /// <summary>
        /// 是否久未使用：已分析、有安装位置、不是驱动/运行库等组件，
        /// 且最近运行时间（无记录时取安装日期）早于阈值。两者都没有时不判定。
        /// </summary>
        public static bool IsRarelyUsed(InstalledApp app)
        {
            if (!app.UsageScanned || app.InstallLocation == null) return false;
            if (NotUserFacing.IsMatch(app.Name)) return false;
            DateTime cut = DateTime.Now.AddDays(-RarelyUsedDays);
            // A run record takes precedence over the install date: with RareDays 90, LastUsed 120
            // days ago gives true and 30 days ago gives false.
            if (app.LastUsed != null) return app.LastUsed.Value < cut;
            if (app.InstallDate != null) return app.InstallDate.Value < cut;
            return false;
        }

        /// <summary>自上次使用/安装至今的大致描述。</summary>
        public static string Describe(DateTime? time)
        {
            if (time == null) return "无运行记录";
            // Calendar days are compared, so late yesterday counts as 1; 45 days gives 1 个月前 by
            // integer division, and future times fall into 今天.
            int days = (DateTime.Now.Date - time.Value.Date).Days;
            if (days <= 0) return "今天";
            if (days == 1) return "昨天";
            if (days < 30) return days + " 天前";
            if (days < 365) return (days / 30) + " 个月前";
            return "超过一年";
        }

        private static IEnumerable<string> CandidateExes(InstalledApp app, CancellationToken token)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddCandidate(PathUtil.ParseIconLocation(app.DisplayIcon, out int _), names);
            string dir = app.InstallLocation;
            // Protected paths are never scanned; the loop stops after 400 executables or on
            // cancellation and returns the names gathered so far.
            if (dir != null && Directory.Exists(dir) && !SafetyGuard.IsProtectedPath(dir))
            {
                int seen = 0;
                foreach (string f in PathUtil.EnumerateFilesSafe(dir, "*.exe", 2))
                {
                    if (token.IsCancellationRequested) break;
                    if (++seen > 400) break;
                    AddCandidate(f, names);
                }
            }
            return names;
        }
    }
}
