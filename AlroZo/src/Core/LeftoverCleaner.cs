/*
 * Removes an uninstalled program's leftovers and can undo the registry part. Clean first writes
 * every registry item to a .reg backup through Backup and Export, then hands each item to Remove.
 * Remove dispatches by kind to registry deletes, sc.exe, schtasks.exe or RemovePath, and every
 * per-item outcome and error lands in one CleanResult. RemovePath deletes or recycles files and
 * folders, falling back to DeleteAtReboot when a path is busy. Restore parses such a backup back
 * into the registry through OpenForWrite, ReadName and SetValue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using AlroZo.Models;
using Microsoft.Win32;

namespace AlroZo.Core
{
    /// <summary>
    /// 清理残留：先把要删的注册表项备份成一个 .reg 文件（注册表编辑器的格式，可直接导入），
    /// 再逐项删除。正被占用的文件登记为重启后删除；删不掉的记下原因。
    /// </summary>
    internal static class LeftoverCleaner
    {
        const string Header = "Windows Registry Editor Version 5.00";
        /// <summary>
        /// MoveFileEx flag that defers the operation to the next restart; with a null destination
        /// the path is deleted at that time.
        /// </summary>
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        /// <summary>注册表备份所在的文件夹。</summary>
        public static string BackupDir => Path.Combine(Settings.DataDir, "backup");

        /// <summary>
        /// With recycle set, files and folders go to the Recycle Bin instead of being deleted
        /// outright. A backup failure propagates before anything is removed; after that, each
        /// item's failure is recorded and the loop moves on to the next.
        /// </summary>
        public static CleanResult Clean(InstalledApp app, List<LeftoverItem> items, bool recycle, IProgress<string> progress)
        {
            var r = new CleanResult();
            var reg = items.Where(i => i.IsRegistry).ToList();
            if (reg.Count > 0)
            {
                // 备份失败就不删：抛给调用方
                progress?.Report("正在备份注册表…");
                r.BackupFile = Backup(app, reg);
            }
            foreach (var it in items)
            {
                progress?.Report("正在删除：" + (it.Path ?? it.Name));
                ItemOutcome o;
                string why = null;
                try { o = Remove(it, recycle, out why); }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { o = ItemOutcome.Failed; why = Diag.Reason(ex); }
                // Outcomes are keyed by the item instance, so the caller can look up each item's
                // own result.
                r.Outcomes[it] = o;
                if (o == ItemOutcome.Deleted) r.Deleted++;
                else if (o == ItemOutcome.PendingReboot) r.PendingReboot++;
                else { r.Failed++; r.Errors.Add((it.Path ?? it.Name) + "：" + why); }
            }
            return r;
        }

        static ItemOutcome Remove(LeftoverItem it, bool recycle, out string why)
        {
            why = null;
            switch (it.Kind)
            {
                case LeftoverKind.RegistryKey:
                    // The 64-bit view is used so paths are not redirected to WOW6432Node. With
                    // throwOnMissing false, a subtree that is already gone still counts as
                    // Deleted.
                    using (var root = RegistryKey.OpenBaseKey(it.Hive, RegistryView.Registry64))
                        root.DeleteSubKeyTree(it.KeyPath, false);
                    return ItemOutcome.Deleted;
                case LeftoverKind.RegistryValue:
                    using (var root = RegistryKey.OpenBaseKey(it.Hive, RegistryView.Registry64))
                    using (var k = root.OpenSubKey(it.KeyPath, true))
                        k?.DeleteValue(it.ValueName ?? "", false);
                    return ItemOutcome.Deleted;
                case LeftoverKind.Service:
                    // 先停止再删除；1072 = 已标记为删除，重启后才会消失
                    Tool("sc.exe", "stop \"" + it.Path + "\"", out _);
                    int code = Tool("sc.exe", "delete \"" + it.Path + "\"", out why);
                    // Exit code 0 gives Deleted, 1072 gives PendingReboot, and anything else gives
                    // Failed, with why holding Tool's last output line.
                    return code == 0 ? ItemOutcome.Deleted : code == 1072 ? ItemOutcome.PendingReboot : ItemOutcome.Failed;
                case LeftoverKind.ScheduledTask:
                    // The task is addressed by it.Name, not Path; /F skips the confirmation
                    // prompt.
                    return Tool("schtasks.exe", "/Delete /TN \"" + it.Name + "\" /F", out why) == 0 ? ItemOutcome.Deleted : ItemOutcome.Failed;
                default:
                    // Every other kind is removed as a path; only Folder is treated as a
                    // directory.
                    return RemovePath(it.Path, it.Kind == LeftoverKind.Folder, recycle, out why);
            }
        }

        static ItemOutcome RemovePath(string path, bool folder, bool recycle, out string why)
        {
            why = null;
            // A path that no longer exists counts as Deleted.
            if (folder ? !Directory.Exists(path) : !File.Exists(path)) return ItemOutcome.Deleted;   // 已经不在了
            try
            {
                if (recycle) Recycle(path, folder);
                else if (folder) Directory.Delete(path, true);
                else File.Delete(path);
                return ItemOutcome.Deleted;
            }
            catch (IOException ex) when (!(ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is PathTooLongException))
            {
                // 正被占用：剩下的文件、文件夹登记为重启后删除
                if (DeleteAtReboot(path, folder)) return ItemOutcome.PendingReboot;
                // Reached only when scheduling the path for deletion at restart also failed.
                why = Diag.Reason(ex);
                return ItemOutcome.Failed;
            }
        }

        /// 删到回收站：框架自带的 Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile / DeleteDirectory
        static void Recycle(string path, bool folder)
        {
            // OnlyErrorDialogs lets the shell show its error dialogs but no progress or
            // confirmation.
            if (folder) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        static bool DeleteAtReboot(string path, bool folder)
        {
            try
            {
                // For a real folder, every entry under it is collected deepest first and the
                // folder itself is added last, so at restart files go before the folders that hold
                // them. A file or a junction is scheduled on its own.
                var all = folder && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 ? Tree(path).ToList() : new List<string>();
                all.Add(path);
                // ok is evaluated after the call, so MoveFileEx still runs for every path after a
                // failure; the result is true only if every registration succeeded.
                return all.Aggregate(true, (ok, f) => MoveFileEx(f, null, MOVEFILE_DELAY_UNTIL_REBOOT) && ok);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// 文件夹里的全部文件和文件夹，下级在前；联接点只算它本身，不进入（免得登记到别处的文件）
        static IEnumerable<string> Tree(string dir)
        {
            // If a folder cannot be listed, GetFileSystemInfos throws, and DeleteAtReboot catches
            // that and returns false.
            foreach (var e in new DirectoryInfo(dir).GetFileSystemInfos())
            {
                if (e is DirectoryInfo d && (d.Attributes & FileAttributes.ReparsePoint) == 0)
                    foreach (var f in Tree(d.FullName)) yield return f;
                // A subfolder is yielded only after everything inside it.
                yield return e.FullName;
            }
        }

        /// <summary>运行 sc.exe、schtasks.exe、powercfg.exe 这类命令行工具，返回退出代码；output 是输出的最后一行。</summary>
        internal static int Tool(string exe, string args, out string output)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and block the child; WaitForExit then makes ExitCode available.
                var err = p.StandardError.ReadToEndAsync();
                string text = p.StandardOutput.ReadToEnd() + "\n" + err.Result;
                p.WaitForExit();
                // Takes the last non-blank line of stdout followed by stderr, so an error on
                // stderr wins over stdout text; with no output at all it falls back to the exit
                // code. If the tool cannot be started, Process.Start's exception reaches the
                // caller.
                output = text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "退出代码 " + p.ExitCode;
                return p.ExitCode;
            }
        }

        // ---------------------------------------------------------------- 备份

        static string Backup(InstalledApp app, List<LeftoverItem> reg)
        {
            Directory.CreateDirectory(BackupDir);
            var now = DateTime.Now;
            // Control characters and characters that file names cannot contain become underscores;
            // an empty name gives a file named "_" plus the timestamp.
            string name = new string((app.Name ?? "").Select(c => c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim();
            string file = Path.Combine(BackupDir, $"{name}_{now:yyyyMMdd_HHmmss}.reg");
            var sb = new StringBuilder(Header + "\r\n\r\n");
            // These header lines start with ";", which Restore skips as comments.
            sb.Append("; 轻卸 注册表备份\r\n; 程序：").Append(app.Name).Append("\r\n; 时间：").Append(now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            foreach (var it in reg)
                using (var root = RegistryKey.OpenBaseKey(it.Hive, RegistryView.Registry64))
                using (var k = root.OpenSubKey(it.KeyPath))
                    if (k != null) Export(sb, k, RegistryUtil.FullPath(it.Hive, it.KeyPath), it.Kind == LeftoverKind.RegistryValue ? it.ValueName ?? "" : null);
            // 与注册表编辑器导出的文件一样用 UTF-16
            File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
            return file;
        }

        /// 写出一个键（onlyValue 不为 null 时只写这一个值，不含子键）
        static void Export(StringBuilder sb, RegistryKey k, string full, string onlyValue)
        {
            sb.Append("\r\n[").Append(full).Append("]\r\n");
            foreach (var n in onlyValue != null ? new[] { onlyValue } : k.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps %VAR% references in expandable strings, so
                // they round-trip unchanged; a value that has vanished is skipped.
                object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) continue;
                // The default value is written as @; other names are quoted with backslashes and
                // quotes escaped.
                sb.Append(n.Length == 0 ? "@" : Quote(n)).Append('=').Append(Format(k.GetValueKind(n), v)).Append("\r\n");
            }
            if (onlyValue == null)
                foreach (var sub in k.GetSubKeyNames())
                    using (var s = k.OpenSubKey(sub))
                        if (s != null) Export(sb, s, full + "\\" + sub, null);
        }

        /// <summary>
        /// Encodes a value in .reg syntax: DWORD as eight hex digits, QWORD as eight little-endian
        /// bytes, and expandable and multi-strings as UTF-16 bytes with their terminators. Example:
        /// DWORD 255 gives dword:000000ff, and a multi-string {"a","b"} is encoded from "a\0b\0\0".
        /// </summary>
        static string Format(RegistryValueKind kind, object v)
        {
            switch (kind)
            {
                // A negative int prints as its two's-complement digits, e.g. -1 gives ffffffff,
                // which SetValue maps back to -1.
                case RegistryValueKind.DWord: return "dword:" + ((int)v).ToString("x8");
                case RegistryValueKind.QWord: return "hex(b):" + Hex(BitConverter.GetBytes((long)v));
                case RegistryValueKind.ExpandString: return "hex(2):" + Hex(Encoding.Unicode.GetBytes(v + "\0"));
                case RegistryValueKind.MultiString: return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])v).Select(s => s + "\0")) + "\0"));
                // byte[] values are written as plain hex; plain strings and other kinds become a
                // quoted string.
                default: return v is byte[] b ? "hex:" + Hex(b) : Quote(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        static string Hex(byte[] b) => string.Join(",", b.Select(x => x.ToString("x2")));
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        // ---------------------------------------------------------------- 恢复

        /// <summary>把备份文件里的键和值写回注册表，返回写回的键和值的个数。不是备份文件时抛出异常。</summary>
        public static int Restore(string backupFile)
        {
            var lines = File.ReadAllLines(backupFile);
            int i = 0;
            while (i < lines.Length && lines[i].Trim().Length == 0) i++;
            // The first non-blank line must be exactly the header, otherwise nothing is written.
            if (i == lines.Length || lines[i].Trim() != Header) throw new InvalidDataException("不是注册表备份文件：" + Path.GetFileName(backupFile));
            int count = 0;
            RegistryKey key = null;
            try
            {
                for (i++; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // 注册表编辑器导出的长行以 \ 续行
                    while (line.EndsWith("\\") && i + 1 < lines.Length) line = line.Substring(0, line.Length - 1) + lines[++i].Trim();
                    if (line.Length == 0 || line[0] == ';') continue;
                    if (line[0] == '[')
                    {
                        key?.Dispose();
                        // Each key line closes the previous key and opens or creates the new one.
                        // A key counts once and each value line counts once, so one key with two
                        // values returns 3.
                        key = OpenForWrite(line.Substring(1, line.Length - 2));
                        count++;
                        continue;
                    }
                    // A value line before any key line throws; values written up to that point
                    // stay in the registry.
                    if (key == null) throw new InvalidDataException("备份文件格式不对：" + line);
                    int eq = ReadName(line, out string name);
                    SetValue(key, name, line.Substring(eq + 1).Trim());
                    count++;
                }
            }
            finally { key?.Dispose(); }
            return count;
        }

        static RegistryKey OpenForWrite(string full)
        {
            // Splits the root name from the subpath at the first backslash. With no subpath the
            // base key itself is returned open; otherwise the base key is disposed after
            // CreateSubKey.
            int slash = full.IndexOf('\\');
            string root = slash < 0 ? full : full.Substring(0, slash), path = slash < 0 ? "" : full.Substring(slash + 1);
            RegistryHive hive;
            switch (root.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": case "HKCU": hive = RegistryHive.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": case "HKLM": hive = RegistryHive.LocalMachine; break;
                case "HKEY_CLASSES_ROOT": case "HKCR": hive = RegistryHive.ClassesRoot; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
                default: throw new InvalidDataException("备份文件里有不认识的根键：" + root);
            }
            var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (path.Length == 0) return b;
            // CreateSubKey opens an existing key for writing or creates it, so a deleted tree is
            // rebuilt key by key.
            using (b) return b.CreateSubKey(path);
        }

        /// 读出 "名称" 或 @（默认值），返回等号的位置
        static int ReadName(string line, out string name)
        {
            // "@=" means the default value, with the equals sign at index 1. A quoted name is read
            // with backslash escapes undone until a quote is directly followed by "="; the index
            // of that "=" is returned. An unquoted or unterminated name throws.
            if (line.StartsWith("@=")) { name = ""; return 1; }
            var sb = new StringBuilder();
            for (int i = 1; line[0] == '"' && i < line.Length; i++)
            {
                if (line[i] == '\\' && i + 1 < line.Length) { sb.Append(line[++i]); continue; }
                if (line[i] == '"' && i + 1 < line.Length && line[i + 1] == '=') { name = sb.ToString(); return i + 1; }
                sb.Append(line[i]);
            }
            throw new InvalidDataException("备份文件格式不对：" + line);
        }

        static void SetValue(RegistryKey key, string name, string data)
        {
            // "-" deletes the value and does not fail when it is already missing.
            if (data == "-") { key.DeleteValue(name, false); return; }
            if (data.StartsWith("\""))
            {
                var sb = new StringBuilder();
                // Drops the first and last characters as the quotes and undoes backslash escapes,
                // so \" becomes " and \\ becomes \.
                for (int i = 1; i < data.Length - 1; i++) sb.Append(data[i] == '\\' && i + 1 < data.Length - 1 ? data[++i] : data[i]);
                key.SetValue(name, sb.ToString(), RegistryValueKind.String);
                return;
            }
            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                // Parsed as unsigned hex and reinterpreted as int, so ffffffff restores as -1.
                key.SetValue(name, unchecked((int)Convert.ToUInt32(data.Substring(6), 16)), RegistryValueKind.DWord);
                return;
            }
            int colon = data.IndexOf(':');
            if (colon < 0 || !data.StartsWith("hex", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("备份文件里有不认识的值：" + data);
            // Everything after the first colon is a comma-separated list of hex bytes;
            // continuation lines have already been joined.
            byte[] bytes = data.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h.Trim(), 16)).ToArray();
            // UTF-16 text with trailing NULs removed.
            string Text() => Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            switch (data.Substring(0, colon).ToLowerInvariant())
            {
                case "hex(2)": key.SetValue(name, Text(), RegistryValueKind.ExpandString); break;
                // Splits on NUL after trimming, so the bytes of "a\0b\0\0" give {"a","b"}; empty
                // data gives an empty array.
                case "hex(7)": key.SetValue(name, Text().Length == 0 ? new string[0] : Text().Split('\0'), RegistryValueKind.MultiString); break;
                // Pads with zero bytes and takes the first eight, so even a short byte list forms
                // a little-endian long.
                case "hex(b)": key.SetValue(name, BitConverter.ToInt64(bytes.Concat(new byte[8]).Take(8).ToArray(), 0), RegistryValueKind.QWord); break;
                // Plain hex and any other hex(n) type are written back as REG_BINARY.
                default: key.SetValue(name, bytes, RegistryValueKind.Binary); break;
            }
        }
    }
}
