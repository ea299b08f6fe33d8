/*
 * Finds and removes reclaimable files on the system drive. Scan measures each fixed location by
 * walking it with DiskScanner.EnumerateFiles, lists an item only when it holds files, and labels
 * every item through DiskAdvisor.Explain. Hibernation, the old Windows folder and the page file
 * become non-cleanable items that carry an Action key, which DisableHibernate, OpenDiskCleanup and
 * OpenPagefileSettings serve. Clean deletes the matching files under the targets of cleanable
 * items and totals the result in one JunkCleanResult. Both Scan and Clean throw
 * OperationCanceledException when the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using static AlroZo.Core.PathUtil;

namespace AlroZo.Core
{
    /// <summary>一个清理位置：文件夹，以及其中要清理的文件（多模式用分号隔开）</summary>
    internal sealed class JunkTarget
    {
        public string Dir;
        /// <summary>
        /// Semicolon-separated patterns checked by DiskScanner.PatternMatch; "*" matches every file
        /// without calling it.
        /// </summary>
        public string Pattern = "*";
        /// <summary>
        /// When false, only files directly in Dir are counted and cleaned.
        /// </summary>
        public bool Recurse = true;
    }

    /// <summary>“建议清理”中的一项</summary>
    internal sealed class JunkItem
    {
        public string Key;
        public string Name;
        public List<JunkTarget> Targets = new List<JunkTarget>();
        /// <summary>
        /// Size and Files are totals from Scan; Clean does not update them.
        /// </summary>
        public long Size;
        public long Files;
        public AdviceLevel Level;
        public string What, Advice;
        /// <summary>
        /// False for items that only point to a system tool; Clean skips these.
        /// </summary>
        public bool Cleanable = true;
        public bool DefaultChecked;
        /// <summary>不能在这里直接清理的项目：hibernate / cleanmgr / pagefile</summary>
        public string Action, ActionText;
        public string OpenPath;
        /// <summary>大小不固定（页面文件），不显示大小</summary>
        public bool NoSize;
    }

    internal sealed class JunkCleanResult
    {
        /// <summary>
        /// Bytes of the files actually deleted, using each file's length read just before deletion.
        /// </summary>
        public long Freed;
        /// <summary>正在使用、删不掉而跳过的文件数</summary>
        public long Skipped;
    }

    /// <summary>
    /// C 盘“建议清理”：临时文件、更新缓存、错误报告、缩略图和浏览器缓存、回收站；
    /// 休眠文件、旧系统和页面文件只指给用户，交给系统自己的工具处理。
    /// </summary>
    internal static class JunkCleaner
    {
        /// <summary>系统盘根目录（%SystemDrive%\）</summary>
        static string SysRoot => Env("SystemDrive") ?? @"C:\";

        public static List<JunkItem> Scan(IProgress<string> progress, CancellationToken token)
        {
            // Targets whose folder is null or missing are dropped inside Add, so a missing
            // environment variable only leads to an item that is not listed.
            string local = Env("LOCALAPPDATA"), win = WinDir;
            var items = new List<JunkItem>();

            // Adds up the size and count of every file in every existing target, and lists the
            // item only when at least one file was found; DiskAdvisor explains the first kept
            // target's folder. Example: a TEMP folder holding 3 files of 10 KB gives Files 3 and
            // Size 30720.
            void Add(string key, string name, bool check, params JunkTarget[] targets)
            {
                // Cancellation is checked once per item before its folders are walked.
                token.ThrowIfCancellationRequested();
                progress?.Report("正在检查" + name + "…");
                var item = new JunkItem { Key = key, Name = name, DefaultChecked = check };
                foreach (var t in targets.Where(t => t.Dir != null && Directory.Exists(t.Dir)))
                {
                    item.Targets.Add(t);
                    foreach (var f in DiskScanner.EnumerateFiles(t.Dir, t.Pattern, t.Recurse, token: token))
                    {
                        item.Size += f.Size;
                        item.Files++;
                    }
                }
                if (item.Files == 0) return;
                Describe(item, item.Targets[0].Dir, true);
                items.Add(item);
            }
            JunkTarget T(string dir, string pattern = "*", bool recurse = true) => new JunkTarget { Dir = dir, Pattern = pattern, Recurse = recurse };

            Add("temp", "临时文件", true, T(Env("TEMP")));
            Add("wintemp", "系统临时文件", true, T(Join(win, "Temp")));
            Add("wudownload", "Windows 更新下载的安装包", true, T(Join(win, "SoftwareDistribution", "Download")));
            Add("delivery", "传递优化缓存", true, T(Join(win, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")));
            Add("wer", "错误报告和崩溃转储", true, T(Join(Env("ProgramData"), "Microsoft", "Windows", "WER")),
                T(Join(local, "Microsoft", "Windows", "WER")), T(Join(local, "CrashDumps")));
            // Only the thumbcache_*.db files directly in the Explorer folder, not in its
            // subfolders, are counted and later deleted.
            Add("thumbcache", "缩略图缓存", true, T(Join(local, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db", false));

            // 浏览器缓存：每个用户配置（Default、Profile 1 …）各有一份
            var caches = new List<JunkTarget>();
            // Every subfolder of User Data is treated as a profile, and its Cache and Code Cache
            // become targets; folders without them are dropped by Add's existence check.
            foreach (var browser in new[] { Join(local, "Microsoft", "Edge", "User Data"), Join(local, "Google", "Chrome", "User Data") })
            {
                if (browser == null || !Directory.Exists(browser)) continue;
                foreach (var profile in Directory.GetDirectories(browser))
                    foreach (var cache in new[] { "Cache", "Code Cache" })
                        caches.Add(T(Path.Combine(profile, cache)));
            }
            // All browsers and profiles form a single item, so one checkbox covers them all.
            Add("browser", "浏览器缓存", true, caches.ToArray());
            // 回收站里可能还有要找回的文件，默认不勾选
            Add("recycle", "回收站", false, T(Join(SysRoot, "$Recycle.Bin")));

            // 只能指给用户的项目：存在时才列出
            progress?.Report("正在检查系统文件…");
            // The size comes from the directory entry found by a non-recursive search of the drive
            // root; the item is listed only when the file is there.
            var hiber = DiskScanner.EnumerateFiles(SysRoot, "hiberfil.sys", false, token: token).FirstOrDefault();
            if (hiber != null)
                items.Add(Describe(new JunkItem { Key = "hiberfil", Name = "休眠文件", Size = hiber.Size, Files = 1, Cleanable = false,
                    Action = "hibernate", ActionText = "关闭休眠", OpenPath = SysRoot }, Join(SysRoot, "hiberfil.sys"), false));

            string old = Join(SysRoot, "Windows.old");
            if (Directory.Exists(old))
            {
                var item = new JunkItem { Key = "winold", Name = "旧版本的 Windows", Cleanable = false,
                    Action = "cleanmgr", ActionText = "磁盘清理", OpenPath = old };
                // The whole Windows.old tree is summed recursively; the item is listed even when
                // it holds no files.
                foreach (var f in DiskScanner.EnumerateFiles(old, token: token)) { item.Size += f.Size; item.Files++; }
                items.Add(Describe(item, old, true));
            }

            // Only the page file's existence is checked; NoSize hides its size.
            if (DiskScanner.EnumerateFiles(SysRoot, "pagefile.sys", false, token: token).Any())
                items.Add(Describe(new JunkItem { Key = "pagefile", Name = "虚拟内存（页面文件）", Cleanable = false, NoSize = true,
                    Action = "pagefile", ActionText = "设置", OpenPath = SysRoot }, Join(SysRoot, "pagefile.sys"), false));
            return items;
        }

        /// <summary>
        /// Copies the level, description and advice from DiskAdvisor.Explain for the path, and
        /// returns the same item so it can be added inline.
        /// </summary>
        static JunkItem Describe(JunkItem item, string path, bool isDir)
        {
            var a = DiskAdvisor.Explain(path, isDir);
            item.Level = a.Level;
            item.What = a.What;
            item.Advice = a.Advice;
            return item;
        }

        /// <summary>直接删除各项目标中的文件（不进回收站）；删不掉的跳过并计数，清空的子文件夹一并删除。</summary>
        public static JunkCleanResult Clean(List<JunkItem> items, IProgress<string> progress, CancellationToken token)
        {
            var r = new JunkCleanResult();
            // Only Cleanable items are touched, and each target is cleaned from its top folder,
            // which itself is never deleted.
            foreach (var item in items.Where(i => i.Cleanable))
            {
                progress?.Report("正在清理" + item.Name + "…");
                foreach (var t in item.Targets) CleanDir(new DirectoryInfo(t.Dir), t, true, r, token);
            }
            return r;
        }

        /// <summary>
        /// Deletes the matching files in dir and recurses into real subfolders when the target
        /// recurses. It then tries to remove dir itself unless dir is the target's root. A folder
        /// that cannot be listed is skipped silently.
        /// </summary>
        static void CleanDir(DirectoryInfo dir, JunkTarget t, bool top, JunkCleanResult r, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            FileSystemInfo[] entries;
            try { entries = dir.GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
            foreach (var e in entries)
            {
                if (e is DirectoryInfo d)
                {
                    // 不进入联接点，免得删到别处
                    if (t.Recurse && (d.Attributes & FileAttributes.ReparsePoint) == 0) CleanDir(d, t, false, r, token);
                }
                else if (t.Pattern == "*" || DiskScanner.PatternMatch(e.Name, t.Pattern))
                {
                    // Length is read before Delete so that Freed counts the bytes of the file just
                    // removed; a file that cannot be deleted only increments Skipped.
                    long size = ((FileInfo)e).Length;
                    try
                    {
                        // Delete fails on a read-only file, so that attribute is cleared first.
                        if ((e.Attributes & FileAttributes.ReadOnly) != 0) e.Attributes &= ~FileAttributes.ReadOnly;
                        e.Delete();
                        r.Freed += size;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { r.Skipped++; }
                }
            }
            // Subfolders are removed after their contents, so emptied ones disappear; with a
            // narrower pattern, folders that still hold files that do not match stay.
            if (!top)
                try { dir.Delete(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }   // 还有文件（在用）时保留
        }

        /// <summary>关闭休眠（同时删除 hiberfil.sys）。成功返回 null，否则返回原因。</summary>
        public static string DisableHibernate()
        {
            // Exit code 0 means success; otherwise Tool's last output line is the reason, and if
            // powercfg cannot be started the exception message is returned.
            try { return LeftoverCleaner.Tool("powercfg.exe", "/hibernate off", out string output) == 0 ? null : output; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>打开系统的“性能选项”，在“高级 → 虚拟内存”中设置页面文件。</summary>
        public static void OpenPagefileSettings()
        {
            // If the performance options program cannot be started, the System Properties applet
            // is opened through rundll32 instead.
            if (!Start("SystemPropertiesPerformance.exe", "")) Start("rundll32.exe", "shell32.dll,Control_RunDLL sysdm.cpl,,3");
        }

        /// <summary>打开系统的“磁盘清理”。</summary>
        public static void OpenDiskCleanup() => Start("cleanmgr.exe", "");

        /// <summary>
        /// Returns whether the process started; its handle is disposed at once and nothing waits
        /// for it.
        /// </summary>
        static bool Start(string exe, string args)
        {
            try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })?.Dispose(); return true; }
            catch (Exception) { return false; }
        }
    }
}
