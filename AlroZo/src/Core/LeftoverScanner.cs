/*
 * Finds what an uninstalled program left behind and returns it as LeftoverItem entries, each
 * marked Recommended or not. Scan first builds the program's own directories (AppDirs), its
 * comparable names (Names) and its normalized publisher, and builds the same view for every other
 * installed program. It then compares these against folders under the data roots, shortcuts,
 * SOFTWARE subkeys, Run values, service image paths and scheduled-task commands. Anything that
 * overlaps another program is still listed but left unchecked, and protected paths are dropped.
 * Duplicates and items nested under a kept folder are removed, file-system sizes are measured, and
 * the result is sorted by kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using AlroZo.Models;
using Microsoft.Win32;
using static AlroZo.Core.PathUtil;
using static AlroZo.Core.RegistryUtil;

namespace AlroZo.Core
{
    /// <summary>
    /// 卸载后找残留：安装目录、以程序名或发布者命名的数据文件夹、开始菜单和桌面的快捷方式、
    /// Software 下的注册表项、还在的卸载信息和开机启动项，以及程序目录里的服务和计划任务。
    /// 可能与其他已安装程序共用的项不默认勾选；受保护的位置一律不列出。
    /// </summary>
    internal static class LeftoverScanner
    {
        // Software 下这些键属于系统或所有程序，名字对上也不列出
        static readonly HashSet<string> SharedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Microsoft", "Classes", "Policies", "WOW6432Node", "Clients", "RegisteredApplications", "Windows", "ODBC" };

        /// <summary>
        /// The 32-bit view of this key is built in the startup-entry loop by inserting WOW6432Node
        /// after SOFTWARE.
        /// </summary>
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// A precomputed view of one other installed program, built once so the sharing checks
        /// don't redo AppDirs and Names for every candidate path.
        /// </summary>
        sealed class Other { public List<string> Dirs; public HashSet<string> Names; public string Pub; }

        /// <summary>
        /// others may be null and is then treated as empty, and progress may be null. A cancelled
        /// token throws OperationCanceledException from the loops that check it.
        /// </summary>
        public static List<LeftoverItem> Scan(InstalledApp app, IList<InstalledApp> others, IProgress<string> progress, CancellationToken token)
        {
            var dirs = AppDirs(app);
            var names = Names(app);
            string pub = Norm(Keywords.CleanProductName(app.Publisher));
            var other = (others ?? new List<InstalledApp>()).Select(o => new Other
                { Dirs = AppDirs(o), Names = Names(o), Pub = Norm(Keywords.CleanProductName(o.Publisher)) }).ToList();
            // The publisher counts as shared when another program normalizes to the same
            // publisher. An empty or one-character publisher never matches anything, which keeps
            // very short names from hitting unrelated folders.
            bool pubShared = pub.Length >= 2 && other.Any(o => o.Pub == pub);
            var items = new List<LeftoverItem>();

            // 与其他程序的目录互相包含，或名字像另一个程序的，都可能是共用的
            bool Shared(string path) => other.Any(o => o.Dirs.Any(d => PathUtil.IsSameOrUnder(d, path) || PathUtil.IsSameOrUnder(path, d))
                                                       || o.Names.Contains(Norm(Leaf(path))));
            // 命令运行的程序也在其他程序的目录里
            bool OtherRuns(string command) => other.Any(o => InDirs(command, o.Dirs));
            // Recommended needs two things: the caller's shared flag must be false, and the path
            // must neither overlap nor be named like another program. Null and protected paths are
            // dropped silently.
            void AddPath(string path, LeftoverKind kind, string reason, bool shared)
            {
                if (path == null || SafetyGuard.IsProtectedPath(path)) return;
                items.Add(new LeftoverItem { Kind = kind, Path = path, Reason = reason, Owner = app, Recommended = !shared && !Shared(path) });
            }

            // ---- 文件夹
            progress?.Report("正在查找残留的文件夹…");
            // Install directories that still exist are passed with shared false, but AddPath still
            // unchecks them if another program's directory is inside or above them.
            foreach (var d in dirs.Where(Directory.Exists)) AddPath(d, LeftoverKind.Folder, "安装目录", false);
            // Only the direct children of each data root are matched by name. Deeper folders are
            // reached only through the publisher branch.
            foreach (var root in DataRoots())
                foreach (var sub in SubDirs(root))
                {
                    // Cancellation is checked once per candidate folder, because SubDirs and the
                    // nested publisher scans can be slow on large roots.
                    token.ThrowIfCancellationRequested();
                    string n = Norm(Leaf(sub));
                    if (names.Contains(n)) AddPath(sub, LeftoverKind.Folder, "以程序名命名的文件夹", false);
                    else if (n == pub && pub.Length >= 2)
                    {
                        // A publisher folder leads to one of three outcomes. If it has no child
                        // named like this program, the whole folder is listed. If its entries are
                        // exactly this program's folders (files count too, and an unreadable
                        // folder gives -1) and the publisher isn't shared, the publisher folder
                        // itself is listed. Otherwise only the program's own children are listed.
                        var mine = SubDirs(sub).Where(s => names.Contains(Norm(Leaf(s)))).ToList();
                        if (mine.Count == 0)   // 里面有以其他程序命名的文件夹时也可能共用
                            AddPath(sub, LeftoverKind.Folder, "以发布者命名的文件夹", pubShared || SubDirs(sub).Any(s => other.Any(o => o.Names.Contains(Norm(Leaf(s))))));
                        else if (Entries(sub) == mine.Count && !pubShared) AddPath(sub, LeftoverKind.Folder, "发布者文件夹，只存有该程序的数据", false);
                        else foreach (var s in mine) AddPath(s, LeftoverKind.Folder, "发布者文件夹中以程序名命名的文件夹", false);
                    }
                }

            // ---- 快捷方式
            progress?.Report("正在查找快捷方式…");
            // ShortcutRoots yields the start-menu Programs folders flagged isMenu, then the
            // desktops, with duplicate directories removed.
            foreach (var (dir, isMenu) in ShortcutRoots())
            {
                // Only start-menu roots are searched for program or publisher subfolders. A
                // publisher-named folder is unchecked when the publisher is shared, while a
                // program-named one passes shared false.
                if (isMenu)
                    foreach (var sub in SubDirs(dir).Where(s => names.Contains(Norm(Leaf(s))) || Norm(Leaf(s)) == pub && pub.Length >= 2))
                        AddPath(sub, LeftoverKind.Folder, "开始菜单中的程序文件夹", !names.Contains(Norm(Leaf(sub))) && pubShared);
                // Menu shortcuts are searched two folder levels deep; desktop shortcuts only at
                // the top level.
                foreach (var lnk in PathUtil.EnumerateFilesSafe(dir, "*.lnk", isMenu ? 2 : 0))
                {
                    string target = AppLocator.ShortcutTarget(lnk);
                    // A shortcut matches by its file name or by its target lying in one of the
                    // program's directories. It is left unchecked when the target lies in another
                    // program's directory.
                    if (names.Contains(Norm(Path.GetFileNameWithoutExtension(lnk))) || target != null && dirs.Any(d => PathUtil.IsSameOrUnder(target, d)))
                        AddPath(lnk, LeftoverKind.File, isMenu ? "开始菜单快捷方式" : "桌面快捷方式",
                                target != null && other.Any(o => o.Dirs.Any(d => PathUtil.IsSameOrUnder(target, d))));
                }
            }

            // ---- 注册表
            progress?.Report("正在查找注册表项…");
            // Both hives are searched, each in both the 64-bit and the WOW6432Node view of
            // SOFTWARE, but only the first subkey level, plus one more level under a publisher
            // key.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (var bas in new[] { "SOFTWARE", @"SOFTWARE\WOW6432Node" })
                {
                    token.ThrowIfCancellationRequested();
                    // Names in SharedKeys are skipped, so for example SOFTWARE\Microsoft is never
                    // compared, even against a program whose cleaned name happens to match it.
                    foreach (var sub in SubKeys(hive, bas).Where(s => !SharedKeys.Contains(s)))
                    {
                        string n = Norm(sub), path = bas + "\\" + sub;
                        // A key named exactly like this program is unchecked when another
                        // installed program has that same normalized name.
                        if (names.Contains(n)) AddKey(items, app, hive, path, "以程序名命名的注册表项", other.Any(o => o.Names.Contains(n)));
                        else if (n == pub && pub.Length >= 2)
                        {
                            var subs = SubKeys(hive, path);
                            var mine = subs.Where(s => names.Contains(Norm(s))).ToList();
                            if (mine.Count == 0) continue;  // 发布者键下没有该程序的项：多半属于同一发布者的其他程序
                            // The publisher key itself is listed only when all of its subkeys
                            // belong to this program, it holds no values of its own, and the
                            // publisher isn't shared. ValueCount returns -1 for an unreadable key,
                            // so that case also lists the subkeys one by one.
                            if (mine.Count == subs.Count && ValueCount(hive, path) == 0 && !pubShared)
                                AddKey(items, app, hive, path, "发布者的注册表项，只存有该程序的设置", false);
                            else foreach (var s in mine)
                                AddKey(items, app, hive, path + "\\" + s, "发布者名下以程序名命名的注册表项", other.Any(o => o.Names.Contains(Norm(s))));
                        }
                    }
                }
            // The program's own uninstall entry is listed, always recommended, for as long as it
            // still exists.
            if (RegistryUtil.KeyExists(app.Hive, app.KeyPath))
                AddKey(items, app, app.Hive, app.KeyPath, "卸载信息仍在注册表中", false);
            // Three Run keys are checked: the per-user one, the machine one, and the machine's
            // 32-bit view.
            foreach (var (hive, key) in new[] { (RegistryHive.CurrentUser, RunKey), (RegistryHive.LocalMachine, RunKey),
                                                (RegistryHive.LocalMachine, RunKey.Replace("SOFTWARE", @"SOFTWARE\WOW6432Node")) })
                Read(hive, key, k =>
                {
                    foreach (var v in k.GetValueNames())
                    {
                        // A value that can't be read converts to an empty string, which InDirs
                        // rejects.
                        string cmd = Convert.ToString(k.GetValue(v));
                        // Only values whose command launches from the program's directories match.
                        // The value is unchecked when its command also runs from another program's
                        // directory.
                        if (InDirs(cmd, dirs))
                            items.Add(new LeftoverItem { Kind = LeftoverKind.RegistryValue, Hive = hive, KeyPath = key, ValueName = v,
                                Path = RegistryUtil.FullPath(hive, key) + "\\" + v, Reason = "开机启动项", Owner = app, Recommended = !OtherRuns(cmd) });
                    }
                });

            // ---- 服务
            progress?.Report("正在查找服务和计划任务…");
            // Every service key is read. Matching uses ImagePath read unexpanded, and SplitCommand
            // later expands the variables in it.
            const string services = @"SYSTEM\CurrentControlSet\Services";
            foreach (var svc in SubKeys(RegistryHive.LocalMachine, services))
                Read(RegistryHive.LocalMachine, services + "\\" + svc, k =>
                {
                    string image = Convert.ToString(k.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    // Removes the NT object prefix \??\ that some image paths carry, leaving a
                    // drive path that can be compared.
                    if (image.StartsWith(@"\??\")) image = image.Substring(4);
                    if (!InDirs(image, dirs)) return;
                    // A DisplayName starting with '@' is an indirect resource reference rather
                    // than readable text, so it is left out of the reason.
                    string shown = Convert.ToString(k.GetValue("DisplayName"));
                    items.Add(new LeftoverItem { Kind = LeftoverKind.Service, Path = svc, Owner = app, Recommended = !OtherRuns(image),
                        Reason = "程序目录中的服务" + (shown.Length > 0 && shown[0] != '@' ? "：" + shown : "") });
                });

            // ---- 计划任务：%windir%\System32\Tasks 下每个文件是一个任务（XML）；32 位进程经 Sysnative 看到真正的 System32
            string tasks = Join(WinDir, Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "Tasks");
            // Task files are searched up to eight folder levels below Tasks. A task matches when
            // any of its Command elements runs from the program's directories.
            foreach (var f in PathUtil.EnumerateFilesSafe(tasks, "*", 8))
            {
                string xml;
                // Task files that can't be read are skipped rather than stopping the scan.
                try { xml = File.ReadAllText(f); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                // Command text is taken with a non-greedy regex over the raw XML, then
                // HTML-decoded so entities such as &amp; become real characters before path
                // matching.
                var cmds = Regex.Matches(xml, @"<Command>(.*?)</Command>", RegexOptions.Singleline).Cast<Match>()
                                .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value.Trim())).ToList();
                if (!cmds.Any(c => InDirs(c, dirs))) continue;
                // The task name is the file path relative to Tasks with a leading backslash, so a
                // file at Tasks\Foo\Bar becomes \Foo\Bar.
                string name = "\\" + f.Substring(tasks.Length).TrimStart('\\', '/').Replace('/', '\\');
                items.Add(new LeftoverItem { Kind = LeftoverKind.ScheduledTask, Name = name, Path = name, Owner = app,
                                             Recommended = !cmds.Any(OtherRuns), Reason = "运行程序目录中的文件" });
            }

            // 去重：同一项只留一次；已列出的文件夹之下的不再单列，除非那个文件夹不默认勾选而它默认勾选
            var result = new List<LeftoverItem>();
            // Holds Identity values already kept, so the same item found by two scans is listed
            // once.
            var seen = new HashSet<string>();
            // OrderBy is stable and sorts shorter file-system paths first, so parent folders reach
            // result before their children. Registry, service and task items sort as length 0.
            foreach (var it in items.OrderBy(i => i.IsFileSystem ? i.Path.Length : 0))
            {
                if (!seen.Add(it.Identity)) continue;
                // Example: if folder X is kept recommended, an unrecommended or recommended child
                // Y is dropped. If X is kept unrecommended, a recommended Y is kept so it stays
                // selectable on its own.
                if (it.IsFileSystem && result.Any(r => r.Kind == LeftoverKind.Folder && (r.Recommended || !it.Recommended)
                                                       && PathUtil.IsSameOrUnder(it.Path, r.Path))) continue;
                result.Add(it);
            }
            // Sizes are measured only for surviving file-system items. A failure leaves Size at
            // its default.
            foreach (var it in result.Where(i => i.IsFileSystem))
            {
                token.ThrowIfCancellationRequested();
                progress?.Report("正在统计大小：" + it.Path);
                // GetDirectorySize returns a partial total on cancellation, and the next
                // iteration's token check then throws.
                try { it.Size = it.Kind == LeftoverKind.Folder ? PathUtil.GetDirectorySize(it.Path, token) : new FileInfo(it.Path).Length; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            // 顺序与界面的分类一致：文件、注册表、服务与任务
            return result.OrderBy(i => i.Kind).ToList();
        }

        /// <summary>
        /// 程序自己的目录：安装目录、图标和卸载程序所在的目录（msiexec 除外），去掉受保护的和公共的上层目录。
        /// </summary>
        internal static List<string> AppDirs(InstalledApp app)
        {
            // msiexec sits in the system folder, so an uninstaller run through it says nothing
            // about where the program lives. Only a non-MSI uninstaller's executable is used.
            string unins = null;
            // When UninstallString is null, the null-conditional IndexOf yields null and the
            // comparison is false, so unins stays null.
            if (!app.IsMsi && app.UninstallString?.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) < 0
                && PathUtil.SplitCommand(app.UninstallString, out var exe, out _)) unins = exe;
            // These roots must never count as a program directory: the data roots, the start-menu
            // folders and the desktops.
            var roots = DataRoots().Concat(ShortcutRoots().Select(r => r.Dir)).ToList();
            var list = new List<string>();
            // Candidates are taken in this order: the install location, the folder of the icon
            // file, then the folder of the uninstaller.
            foreach (var d in new[] { app.InstallLocation, Parent(PathUtil.ParseIconLocation(app.DisplayIcon, out _)), Parent(PathUtil.Clean(unins)) })
            {
                string c = PathUtil.Clean(d);
                // A candidate is rejected when it is empty, protected, equal to or above a root
                // (such as Program Files itself), or already inside a kept directory.
                if (c == null || SafetyGuard.IsProtectedPath(c) || roots.Any(r => PathUtil.IsSameOrUnder(r, c)) || list.Any(x => PathUtil.IsSameOrUnder(c, x))) continue;
                // Kept directories under the new candidate are replaced by it, so the list holds
                // only outermost paths. Example: with C:\App\bin kept, C:\App arriving leaves just
                // C:\App.
                list.RemoveAll(x => PathUtil.IsSameOrUnder(x, c));
                list.Add(c);
            }
            return list;
        }

        /// 拿来和文件夹名、键名比较的程序名：整理过的产品名和安装目录的名字
        static HashSet<string> Names(InstalledApp app)
        {
            // Holds at most two normalized names. Generic folder names, and names under two
            // characters after normalizing, are left out so they don't match unrelated folders.
            var set = new HashSet<string>();
            foreach (var n in new[] { Keywords.CleanProductName(app.Name), Leaf(app.InstallLocation) })
                if (n != null && !Keywords.GenericDirNames.Contains(n) && Norm(n).Length >= 2) set.Add(Norm(n));
            return set;
        }

        /// 比较用的形式：不分大小写，忽略空格、连字符、下划线和点
        static string Norm(string s) => Regex.Replace(s ?? "", @"[\s\-_.]", "").ToLowerInvariant();

        /// <summary>
        /// Returns true when the executable that command launches lies in one of dirs. Bare names
        /// are resolved through the Windows search order first, so they map to System32 or PATH
        /// locations.
        /// </summary>
        static bool InDirs(string command, List<string> dirs)
        {
            if (string.IsNullOrWhiteSpace(command) || !PathUtil.SplitCommand(command, out var exe, out _)) return false;
            exe = PathUtil.Clean(exe);
            return exe != null && dirs.Any(d => PathUtil.IsSameOrUnder(exe, d));
        }

        /// <summary>
        /// Unlike AddPath, this skips the protected-path and Shared checks, so Recommended depends
        /// only on the caller's flag.
        /// </summary>
        static void AddKey(List<LeftoverItem> items, InstalledApp app, RegistryHive hive, string key, string reason, bool shared)
        {
            items.Add(new LeftoverItem { Kind = LeftoverKind.RegistryKey, Hive = hive, KeyPath = key, Path = RegistryUtil.FullPath(hive, key),
                                         Reason = reason, Owner = app, Recommended = !shared });
        }

        // ---------------------------------------------------------------- 位置

        /// 按程序名找数据文件夹的地方
        static IEnumerable<string> DataRoots() => new[]
        {
            Env("APPDATA", Environment.SpecialFolder.ApplicationData), Env("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData),
            Env("ProgramData", Environment.SpecialFolder.CommonApplicationData), Env("ProgramFiles", Environment.SpecialFolder.ProgramFiles),
            Env("ProgramFiles(x86)", Environment.SpecialFolder.ProgramFilesX86), PathUtil.Clean(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
        }.Where(d => d != null).Distinct(StringComparer.OrdinalIgnoreCase);

        /// 开始菜单的“程序”文件夹（isMenu）和桌面
        static IEnumerable<(string Dir, bool IsMenu)> ShortcutRoots()
        {
            // The per-user and the all-users Start Menu Programs folders.
            var menu = new[] { Join(Env("APPDATA", Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs"),
                               Join(Env("ProgramData", Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu", "Programs") };
            // The user's desktop, the common desktop and %PUBLIC%\Desktop. The last usually equals
            // the common desktop and is removed by the grouping below.
            var desk = new[] { PathUtil.Clean(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                               PathUtil.Clean(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)),
                               Join(Env("PUBLIC", Environment.SpecialFolder.CommonDocuments), "Desktop") };
            // Grouping by path keeps the first entry for each directory, case-insensitively. A
            // path listed both as menu and as desktop therefore keeps the menu flag, because menus
            // come first.
            return menu.Select(d => (d, true)).Concat(desk.Select(d => (d, false)))
                       .Where(r => r.Item1 != null).GroupBy(r => r.Item1, StringComparer.OrdinalIgnoreCase).Select(g => g.First());
        }

        /// <summary>
        /// Returns the immediate subdirectories. A missing or unreadable folder gives an empty list
        /// instead of an exception.
        /// </summary>
        static List<string> SubDirs(string dir)
        {
            try { return Directory.Exists(dir) ? Directory.GetDirectories(dir).ToList() : new List<string>(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return new List<string>(); }
        }

        /// <summary>
        /// Counts the files and folders directly inside. Returns -1 when the folder is unreadable,
        /// which never equals a match count.
        /// </summary>
        static int Entries(string dir)
        {
            try { return Directory.GetFileSystemEntries(dir).Length; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return -1; }
        }

        // ---------------------------------------------------------------- 注册表

        static List<string> SubKeys(RegistryHive hive, string path)
        {
            // Stays empty when Read does not invoke the callback.
            var list = new List<string>();
            Read(hive, path, k => list.AddRange(k.GetSubKeyNames()));
            return list;
        }

        static int ValueCount(RegistryHive hive, string path)
        {
            // -1 marks values that couldn't be counted, which is kept apart from an existing key
            // with zero values.
            int n = -1;
            Read(hive, path, k => n = k.ValueCount);
            return n;
        }
    }
}
