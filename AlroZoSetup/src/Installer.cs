/*
 * Does the installer's file, shortcut and registry work for both the setup window and silent
 * updates. Install closes copies running from the target folder, extracts the main exe from an
 * embedded resource and copies the running setup exe in as the uninstaller. It then writes .lnk
 * files byte by byte and finally creates the uninstall entry, whose InstallLocation and
 * DisplayVersion are read back by ExistingDir, ExistingVersion and DefaultDir. Uninstall undoes
 * these steps and falls back to delete-at-reboot for files that are in use. Progress values passed
 * to the callback are fixed milestones, not measured amounts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using AlroZo.Core;
using static AlroZo.Core.PathUtil;

namespace AlroZo.Setup
{
    /// <summary>
    /// 安装/卸载的实际工作：程序文件、卸载程序、快捷方式和卸载注册表项（Updater.IsInstalled 读的那一项）。
    /// </summary>
    static class Installer
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlroZo";
        const string ExeName = "AlroZo.exe", UninstName = "uninst.exe";
        const string Publisher = "mireza";

        /// <summary>
        /// With a null new name and the delay flag, MoveFileEx schedules the path for deletion at
        /// the next reboot.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existing, string newName, int flags);
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        /// <summary>本安装程序的版本（程序集版本，与 AlroZo 同步）。</summary>
        public static string Version { get { return typeof(Installer).Assembly.GetName().Version.ToString(3); } }

        /// <summary>
        /// Install copies this file in as uninst.exe, and Uninstall uses its folder when the
        /// registry has no location.
        /// </summary>
        public static string SelfPath { get { return typeof(Installer).Assembly.Location; } }

        /// <summary>已安装时沿用原位置（覆盖安装/更新），否则 %ProgramFiles%\AlroZo。</summary>
        public static string DefaultDir
        {
            // ProgramW6432 is tried first because it names the 64-bit Program Files even in a
            // 32-bit process; the literal path is used only when neither variable is set.
            get { return ExistingDir() ?? Path.Combine(Env("ProgramW6432") ?? Env("ProgramFiles") ?? @"C:\Program Files", "AlroZo"); }
        }

        /// <summary>
        /// Both shortcuts go in all-users locations. Uninstall deletes both paths whether or not
        /// the desktop one was created.
        /// </summary>
        static string StartMenuLink { get { return Path.Combine(Env("ProgramData") ?? @"C:\ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "轻卸.lnk"); } }
        static string DesktopLink { get { return Path.Combine(Env("PUBLIC") ?? @"C:\Users\Public", "Desktop", "轻卸.lnk"); } }

        /// <summary>与主程序 Settings.DataDir 同一位置（安装程序不编译 Settings，这里按同样的规则求出）。</summary>
        static string DataDir
        {
            // Uninstall deletes this whole tree when removeData is set, so it must resolve to the
            // same folder the main program uses.
            get { return Path.Combine(Env("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData), "AlroZo"); }
        }

        static string Value(string name)
        {
            // Trailing backslashes are trimmed, so a stored "D:\Apps\AlroZo\" combines like
            // "D:\Apps\AlroZo"; an empty value counts as absent.
            string v = RegistryUtil.Value(RegistryHive.LocalMachine, UninstallKey, name)?.TrimEnd('\\');
            return string.IsNullOrEmpty(v) ? null : v;
        }

        public static string ExistingVersion() { return Value("DisplayVersion"); }
        public static string ExistingDir() { return Value("InstallLocation"); }

        /// <summary>null 表示可以安装，否则返回给用户看的原因。</summary>
        public static string ValidateDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return "请选择安装位置。";
            string full;
            try
            {
                // Relative paths are rejected before GetFullPath, which would otherwise resolve
                // them against the current directory; GetFullPath throws on invalid characters,
                // which the catch turns into a message.
                if (!Path.IsPathRooted(dir)) return "安装位置必须是完整的路径。";
                full = Path.GetFullPath(dir);
            }
            catch (Exception) { return "安装位置包含无效的字符。"; }
            string root = Path.GetPathRoot(full);
            // With trailing separators trimmed, "D:\" and its root both become "D:" and are
            // rejected, while "D:\AlroZo" differs from its root and passes.
            if (string.Equals(root.TrimEnd('\\'), full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return "不能直接安装到磁盘根目录，请选择一个文件夹。";
            if (PathUtil.IsSameOrUnder(full, PathUtil.WinDir)) return "不能安装到 Windows 系统文件夹。";
            // 找到已存在的最近一级目录，试写一个临时文件
            string probe = full;
            while (probe != null && !Directory.Exists(probe)) probe = Path.GetDirectoryName(probe);
            // probe becomes null only when no ancestor exists, which means the drive itself is
            // missing.
            if (probe == null) return "安装位置所在的磁盘不存在。";
            // The test file gets a random name and DeleteOnClose, so a successful probe leaves
            // nothing behind.
            try { using (File.Create(Path.Combine(probe, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { } }
            catch (Exception) { return "没有写入该位置的权限，请以管理员身份运行或换一个位置。"; }
            return null;
        }

        /// <summary>从该目录运行的轻卸进程。</summary>
        public static Process[] RunningInstances(string dir)
        {
            string exe = Path.Combine(dir, ExeName);
            return Process.GetProcessesByName("AlroZo").Where(p =>
            {
                // Matching on the full module path leaves copies run from other folders alone;
                // MainModule throws for processes that cannot be inspected, and those are
                // excluded.
                try { return string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { return false; }   // 无权访问的进程
            }).ToArray();
        }

        // 先请求正常关闭，等不到再结束进程
        static void CloseRunning(string dir)
        {
            foreach (Process p in RunningInstances(dir))
                using (p)
                {
                    try
                    {
                        // CloseMainWindow returns false when there is no main window, which goes
                        // straight to Kill; each wait is capped at 5 seconds, and errors such as
                        // the process exiting in between are ignored.
                        if (p.CloseMainWindow()) p.WaitForExit(5000);
                        if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
                    }
                    catch (Exception) { }
                }
        }

        public static void Install(string dir, bool desktopShortcut, Action<int, string> progress)
        {
            progress(5, "正在关闭轻卸…");
            // The running exe would block overwriting its file, so its copies are closed first.
            CloseRunning(dir);

            progress(15, "正在复制程序文件…");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, ExeName), uninst = Path.Combine(dir, UninstName);
            // The main exe is embedded under the resource name ExeName; File.Create truncates an
            // existing exe, so an update overwrites it in place.
            using (Stream src = typeof(Installer).Assembly.GetManifestResourceStream(ExeName))
            {
                if (src == null) throw new InvalidDataException("安装程序已损坏，缺少程序文件。");
                using (FileStream dst = File.Create(exe)) src.CopyTo(dst);
            }

            progress(55, "正在写入卸载程序…");
            if (!string.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(uninst), StringComparison.OrdinalIgnoreCase))
                File.Copy(SelfPath, uninst, true);

            progress(70, "正在创建快捷方式…");
            WriteLink(StartMenuLink, exe, dir);
            if (desktopShortcut) WriteLink(DesktopLink, exe, dir);

            progress(85, "正在写入注册表…");
            // The explicit 64-bit view writes the key under the native Uninstall path whatever the
            // process bitness.
            using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hk.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "轻卸");
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", dir);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                // EstimatedSize is in KB: an exe of 3,000,000 bytes plus an uninstaller of
                // 1,000,000 bytes gives 4,000,000 / 1024 = 3906.
                key.SetValue("EstimatedSize", (int)((new FileInfo(exe).Length + new FileInfo(uninst).Length) / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            progress(100, "安装完成");
        }

        public static void Uninstall(bool removeData, Action<int, string> progress)
        {
            // Falls back to the uninstaller's own folder when the registry entry is missing.
            string dir = ExistingDir() ?? Path.GetDirectoryName(SelfPath);
            progress(5, "正在关闭轻卸…");
            CloseRunning(dir);

            progress(20, "正在删除快捷方式…");
            Delete(StartMenuLink);
            Delete(DesktopLink);

            progress(40, "正在删除程序文件…");
            // 正在运行的卸载程序本身在 Windows 上删不掉，Delete 会把它留到重启时删除
            bool pending = Delete(Path.Combine(dir, ExeName)) | Delete(Path.Combine(dir, UninstName));
            if (Directory.Exists(dir))
            {
                // Without recursion a non-empty folder throws IOException; the folder is queued
                // for reboot removal only when one of its files is pending too.
                try { Directory.Delete(dir); }
                catch (IOException) { if (pending) MoveFileEx(dir, null, MOVEFILE_DELAY_UNTIL_REBOOT); }   // 目录里还有用户的文件时保留
            }

            if (removeData && Directory.Exists(DataDir))
            {
                progress(70, "正在删除注册表备份和卸载历史…");
                // Recursive delete; the 70% step is reported only when this branch runs.
                Directory.Delete(DataDir, true);
            }

            progress(90, "正在清理注册表…");
            using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                hk.DeleteSubKeyTree(UninstallKey, false);
            progress(100, "卸载完成");
        }

        /// <summary>删除文件；被占用时安排在重启后删除并返回 true。</summary>
        static bool Delete(string file)
        {
            // A missing file is not pending, so false.
            if (!File.Exists(file)) return false;
            try { File.Delete(file); return false; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // If scheduling also fails, throw; rethrows the original exception and aborts the
                // uninstall.
                if (!MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT)) throw;
                return true;
            }
        }

        /// <summary>
        /// 按 Shell Link (.lnk) 文件格式写一个指向 target 的快捷方式：文件头 + LinkInfo（本地路径）+ 起始位置。
        /// </summary>
        static void WriteLink(string lnk, string target, string workDir)
        {
            // The target is encoded twice: in the system ANSI code page for the local base path
            // and in UTF-16 for the Unicode copy.
            byte[] ansi = Encoding.Default.GetBytes(target), uni = Encoding.Unicode.GetBytes(target);
            // LinkInfo 内各部分的偏移：头(0x24) → VolumeID(0x11) → 本地路径 → 公共后缀 → Unicode 版本
            int vol = 0x24, path = vol + 0x11, suffix = path + ansi.Length + 1, pathW = suffix + 1, suffixW = pathW + uni.Length + 2;
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x80);   // HasLinkInfo | HasWorkingDir | IsUnicode
                w.Write(0x20);                 // FILE_ATTRIBUTE_ARCHIVE
                w.Write(new byte[28]);         // 三个时间 + 文件大小
                w.Write(0); w.Write(1);        // 图标序号, SW_SHOWNORMAL
                w.Write(new byte[12]);         // 热键 + 保留
                // LinkInfo header fields go out in order, starting with the total size suffixW + 2
                // and followed by the offsets computed above.
                foreach (int v in new[] { suffixW + 2, 0x24, 1, vol, path, 0, suffix, pathW, suffixW }) w.Write(v);
                foreach (int v in new[] { 0x11, 3, 0, 0x10 }) w.Write(v);   // VolumeID：DRIVE_FIXED，空卷标
                w.Write((byte)0);
                // The ANSI path plus its terminator, then one more zero byte for the empty common
                // suffix; this is why suffix = path + length + 1 and pathW = suffix + 1.
                w.Write(ansi); w.Write((byte)0); w.Write((byte)0);
                w.Write(uni); w.Write((short)0); w.Write((short)0);
                // The working directory is a UTF-16 character count followed by the characters,
                // with no terminator.
                w.Write((short)workDir.Length); w.Write(Encoding.Unicode.GetBytes(workDir));
                w.Write(0);                    // TerminalBlock
            }
        }
    }
}
