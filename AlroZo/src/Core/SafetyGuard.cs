/*
 * Decides which paths must never be deleted or treated as a single program's folder. IsInstallRoot
 * compares a cleaned path against drive and share roots and against an exact list of broad shared
 * folders. That list is rebuilt on each call from environment variables, with defaults derived
 * from the Windows drive, plus shell special folders that are resolved once. IsProtectedPath adds
 * whole subtrees such as the Windows folder and the recycle bin, and treats any path
 * PathUtil.Clean rejects as protected, so doubtful input is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static AlroZo.Core.PathUtil;

namespace AlroZo.Core
{
    /// <summary>
    /// 安全底线：系统目录、盘符根目录、用户文件夹和各软件共用的上层目录，无论扫描结果如何都不能删，
    /// 也不能被当成某个软件的目录。位置按 Windows 的方式取自环境变量，缺了时用系统默认值。
    /// </summary>
    internal static class SafetyGuard
    {
        /// <summary>
        /// 不属于任何一个软件的上层目录：盘符根目录、Windows、Program Files、ProgramData、
        /// 用户文件夹及其中的 AppData、桌面、文档、开始菜单等。只比较目录本身，不含其下级。
        /// </summary>
        public static bool IsInstallRoot(string dir)
        {
            dir = PathUtil.Clean(dir);
            // Unlike IsProtectedPath, a path that fails to clean is simply not a root here.
            if (dir == null) return false;
            return IsRoot(dir) || BroadFolders().Any(f => Same(f, dir));
        }

        /// <summary>
        /// 受保护的位置：上面这些目录本身，以及 Windows 文件夹、系统还原、回收站等整个目录树。
        /// 整理不出来的路径也当作受保护。
        /// </summary>
        public static bool IsProtectedPath(string path)
        {
            path = PathUtil.Clean(path);
            // A path that fails to clean, and every install root, is protected.
            if (path == null || IsInstallRoot(path)) return true;
            // The protected system subtrees are taken on the same drive as the Windows folder.
            // Without a drive letter, Drive falls back to C:\.
            string sys = Drive(WinDir);
            foreach (var d in new[] { WinDir, Join(sys, "System Volume Information"), Join(sys, "$Recycle.Bin"), Join(sys, "Recovery"),
                                      Join(sys, "Boot"), Join(ProgramFiles, "WindowsApps") })
                if (PathUtil.IsSameOrUnder(path, d)) return true;
            return false;
        }

        // ---------------------------------------------------------------

        static string ProgramFiles => Env("ProgramW6432") ?? Env("ProgramFiles") ?? Join(Drive(WinDir), "Program Files");
        static string Profile => Env("USERPROFILE", Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Rebuilt on every call. Entries left null by missing variables are dropped at the end.
        /// </summary>
        static IEnumerable<string> BroadFolders()
        {
            string sys = Drive(WinDir);
            string pf86 = Env("ProgramFiles(x86)") ?? Join(sys, "Program Files (x86)");
            string data = Env("ProgramData") ?? Env("ALLUSERSPROFILE") ?? Join(sys, "ProgramData");
            string profile = Profile;
            string local = Env("LOCALAPPDATA") ?? Join(profile, @"AppData\Local");
            string roaming = Env("APPDATA") ?? Join(profile, @"AppData\Roaming");
            // AppData is the parent of Local, so C:\Users\x\AppData\Local gives
            // C:\Users\x\AppData.
            string appData = Parent(local);
            string pub = Env("PUBLIC") ?? Join(sys, @"Users\Public");
            var list = new List<string>
            {
                WinDir, ProgramFiles, Env("ProgramFiles"), pf86, Join(sys, "Program Files"),
                Env("CommonProgramFiles") ?? Join(ProgramFiles, "Common Files"), Env("CommonProgramFiles(x86)") ?? Join(pf86, "Common Files"),
                Join(ProgramFiles, "Microsoft"), Join(pf86, "Microsoft"),
                data, Join(data, "Microsoft"), Join(data, "Package Cache"),
                Join(data, @"Microsoft\Windows\Start Menu"), Join(data, @"Microsoft\Windows\Start Menu\Programs"),
                Join(data, @"Microsoft\Windows\Start Menu\Programs\Startup"),
                profile, Parent(profile), Join(sys, "Users"), pub, Join(pub, "Desktop"), Join(pub, "Documents"),
                appData, local, roaming, Join(appData, "LocalLow"), Join(local, "Programs"), Join(local, "Temp"), Env("TEMP"), Env("TMP"),
                Join(local, "Microsoft"), Join(roaming, "Microsoft"), Join(local, "Packages"),
                Join(roaming, @"Microsoft\Windows\Start Menu"), Join(roaming, @"Microsoft\Windows\Start Menu\Programs"),
                Join(roaming, @"Microsoft\Windows\Start Menu\Programs\Startup"),
            };
            // The default-named folders under the profile are always listed; relocated copies come
            // from ShellFolders.
            foreach (var f in new[] { "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites", "Links",
                                      "Saved Games", "Contacts", "Searches", "OneDrive" })
                list.Add(Join(profile, f));
            // Nulls are filtered here so Same never receives null.
            return list.Concat(ShellFolders.Value).Where(f => f != null);
        }

        /// 系统登记的特殊文件夹（桌面、文档可能被移到别处），只取一次
        static readonly Lazy<string[]> ShellFolders = new Lazy<string[]>(() => new[]
        {
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.Favorites, Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.SendTo,
            Environment.SpecialFolder.Templates, Environment.SpecialFolder.Fonts, Environment.SpecialFolder.UserProfile,
        }.Select(f => PathUtil.Clean(Environment.GetFolderPath(f))).Where(f => f != null).ToArray());

        /// <summary>
        /// Trailing separators and case are ignored, so "C:\Windows\" equals "c:\windows".
        /// </summary>
        static bool Same(string a, string b) => string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        /// 盘符根目录（C:\）、UNC 共享的根（\\server\share）或本机的 /
        static bool IsRoot(string path)
        {
            // "C:" and "C:\" are roots; "C:\a" is not.
            if (path == "/" || (path.Length <= 3 && path.Length >= 2 && path[1] == ':')) return true;
            // "\\srv\share" has no backslash after the one that follows "srv", so it is a root.
            // "\\srv\share\x" has one, so it is not.
            return path.StartsWith(@"\\") && path.IndexOf('\\', path.IndexOf('\\', 2) + 1) < 0;
        }

        /// <summary>
        /// "D:\Games" gives "D:\", a path starting with "/" gives "/", and anything else, including
        /// null, gives "C:\".
        /// </summary>
        static string Drive(string path) => path != null && path.Length >= 2 && path[1] == ':' ? path.Substring(0, 2) + @"\" : (path?.StartsWith("/") == true ? "/" : @"C:\");
    }
}
