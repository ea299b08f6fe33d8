/*
 * Launches a program's uninstaller and waits until it, and any processes it handed work to, have
 * finished, or until the token is cancelled. Command picks the command line: the quiet string,
 * msiexec with the product code, or the registry string plus a detected silent switch. Run starts
 * that command through the shell and polls the process. It then repeatedly calls HandedOver, which
 * scans all processes for ones started after launch that either carry a known copy name or run
 * from the program's folders. Detected switches are cached per executable in switches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>
    /// 运行程序自带的卸载程序，并等它和它转交出去的进程都结束：
    /// Inno Setup 会把自己复制到 %TEMP% 再运行（_iu*.tmp），NSIS 复制成 Au_.exe。
    /// </summary>
    internal static class UninstallRunner
    {
        /// <summary>
        /// Passed to Inno Setup uninstallers for a silent run without reboot.
        /// </summary>
        const string Inno = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        /// <summary>
        /// Matches a braced GUID anywhere in a string, ignoring case.
        /// </summary>
        static readonly Regex ProductCode = new Regex(@"\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}", RegexOptions.IgnoreCase);
        static readonly ConcurrentDictionary<string, string> switches = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static UninstallOutcome Run(InstalledApp app, CancellationToken ct, out string error, bool quiet = false)
        {
            error = null;
            string cmd = Command(app, quiet);
            // An empty or unparsable command fails before anything is started.
            if (!PathUtil.SplitCommand(cmd, out var exe, out var args)) { error = "没有卸载命令"; return UninstallOutcome.StartFailed; }
            // Set one second back, so a process whose recorded start time falls just before this
            // line still counts as started by this launch.
            DateTime launched = DateTime.Now.AddSeconds(-1);
            Process p;
            try
            {
                // 经由 ShellExecute 启动：需要管理员权限的卸载程序才会弹出 UAC 提示
                p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3) { error = "找不到 " + exe; return UninstallOutcome.StartFailed; }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { error = "没有同意以管理员身份运行"; return UninstallOutcome.StartFailed; }
            catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                error = Diag.Reason(ex); return UninstallOutcome.StartFailed;
            }
            // Start can return null, in which case the wait is skipped. Polling every 300 ms lets
            // cancellation return Skipped without stopping the uninstaller.
            using (p)
                while (p != null && !p.WaitForExit(300))
                    if (ct.IsCancellationRequested) return UninstallOutcome.Skipped;

            // 再等转交出去的进程：运行在程序目录里、或与卸载程序同名的，且是这次启动之后才出现的
            // （msiexec 不算同名：Windows Installer 服务本身就叫 msiexec，卸载完还会留一阵）
            var dirs = LeftoverScanner.AppDirs(app);
            string name = Path.GetFileNameWithoutExtension(PathUtil.Leaf(exe));
            if (name.Equals("msiexec", StringComparison.OrdinalIgnoreCase)) name = null;
            // WaitOne returns true on cancellation, which ends with Skipped. Otherwise the scan
            // repeats every 500 ms until no handed-over process remains.
            while (HandedOver(dirs, name, launched))
                if (ct.WaitHandle.WaitOne(500)) return UninstallOutcome.Skipped;
            return UninstallOutcome.Completed;
        }

        /// <summary>
        /// 安装程序类型对应的静默卸载参数：Inno Setup（unins000.exe 或文件里有 Inno Setup 标记）、
        /// NSIS（文件里有 Nullsoft 标记）。认不出来时为 null（InstallShield 等要应答文件，不算）。
        /// </summary>
        public static string SilentSwitch(InstalledApp app)
        {
            // MSI apps and msiexec commands return null; MSI silent flags are added in Command
            // instead.
            if (app.IsMsi || !PathUtil.SplitCommand(app.UninstallString, out var exe, out _)
                || exe.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            // Cached per executable path, ignoring case, so repeated calls such as
            // CanUninstallSilently read the file at most once per path.
            return switches.GetOrAdd(exe, Detect);
        }

        static string Detect(string exe)
        {
            // A name like unins000.exe alone is enough to pick the Inno switches, without opening
            // the file.
            if (Regex.IsMatch(PathUtil.Leaf(exe), @"^unins\d{3}\.exe$", RegexOptions.IgnoreCase)) return Inno;
            try
            {
                // 只看文件开头 4 MB：标记在程序头部的资源和数据里
                var buf = new byte[4 << 20];
                int n;
                using (var f = File.OpenRead(exe)) n = f.Read(buf, 0, buf.Length);
                // Latin-1 maps every byte to exactly one character, so the ASCII markers are found
                // no matter what binary data surrounds them.
                string text = Encoding.GetEncoding("iso-8859-1").GetString(buf, 0, n);
                // Inno is checked first, so a file that contains both markers gets the Inno
                // switches.
                if (text.Contains("Inno Setup")) return Inno;
                if (text.Contains("Nullsoft")) return "/S";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException) { }
            return null;
        }

        /// 要运行的命令：静默时用静默卸载命令或加上静默参数；MSI 用 msiexec /x {产品代码}
        static string Command(InstalledApp app, bool quiet)
        {
            // A registered quiet command wins over everything, including MSI.
            if (quiet && app.QuietUninstallString != null) return app.QuietUninstallString;
            if (app.IsMsi)
            {
                // The product code is taken from the uninstall string, or failing that from the
                // key path. A quiet run gives "msiexec.exe /x {GUID} /qn /norestart". With no GUID
                // found, the plain uninstall string is used.
                var m = ProductCode.Match(app.UninstallString ?? "");
                if (!m.Success) m = ProductCode.Match(app.KeyPath ?? "");
                if (m.Success) return "msiexec.exe /x " + m.Value + (quiet ? " /qn /norestart" : "");
            }
            string sw = quiet ? SilentSwitch(app) : null;
            // When not quiet, or when the installer type is unknown, the registry string is used
            // unchanged.
            return sw == null ? app.UninstallString : app.UninstallString + " " + sw;
        }

        static bool HandedOver(List<string> dirs, string name, DateTime launched)
        {
            // Used to exclude this process from the scan.
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        // 以管理员身份运行的进程可能读不了启动时间和路径，这时只按名字认
                        DateTime? start = null;
                        try { start = p.StartTime; } catch (Exception) { }
                        // When StartTime cannot be read, start is null and the lifted comparison
                        // is false. Such a process is not skipped and is judged by its name and
                        // path.
                        if (p.Id == self || start < launched) continue;
                        string n = p.ProcessName;
                        // A null name, which is what msiexec leaves, never matches. "Au_" and
                        // names starting with "_iu" are the temporary copies described above.
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase) || n == "Au_" || n.StartsWith("_iu", StringComparison.OrdinalIgnoreCase))
                            return true;
                        // Reading MainModule can throw for protected or exited processes; the
                        // catch below skips them.
                        string file = PathUtil.Clean(p.MainModule?.FileName);
                        if (file != null && dirs.Any(d => PathUtil.IsSameOrUnder(file, d))) return true;
                    }
                    catch (Exception) { /* 已经退出或读不了（权限）的进程 */ }
                }
            return false;
        }
    }
}
