/*
 * String helpers that normalize Windows-style paths and command lines read from the registry so
 * they can be compared. Clean is the central normalizer, and Join, Parent, Env and SplitCommand
 * route through it. Their results share one form: backslashes, no quotes, and no trailing
 * separator except at a drive root. IsSameOrUnder compares by path segment, and the two
 * file-system walkers skip unreadable folders and junctions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlroZo.Core
{
    /// <summary>
    /// 路径小工具：注册表里读到的路径五花八门（带引号、环境变量、末尾反斜杠），统一整理后再比较。
    /// 只做字符串处理，按 Windows 路径的规则来，不依赖当前系统的分隔符。
    /// </summary>
    internal static class PathUtil
    {
        /// <summary>
        /// 整理一个路径：展开环境变量、去掉引号和末尾的反斜杠（盘符根目录保留为 "C:\"）。
        /// 空的、相对的或含非法字符的路径返回 null。
        /// </summary>
        public static string Clean(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Variables are expanded before quotes are trimmed, so a quoted "%ProgramFiles%\App\"
            // still ends up as a plain folder path.
            path = Environment.ExpandEnvironmentVariables(path).Trim().Trim('"').Trim();
            // Drops the \\?\ long-path prefix so that prefixed and plain forms compare equal.
            if (path.StartsWith(@"\\?\")) path = path.Substring(4);
            if (path.Length == 0) return null;
            // Control characters and characters invalid in Windows paths reject the whole path.
            foreach (char c in path)
                if (c < 32 || "\"<>|*?".IndexOf(c) >= 0) return null;

            bool drive = path.Length >= 2 && path[1] == ':' && IsAsciiLetter(path[0]);
            if (drive || path.StartsWith(@"\\"))
            {
                // Windows 路径：统一成反斜杠，合并重复的分隔符（UNC 开头的两个除外）
                var sb = new StringBuilder(path.Length);
                for (int i = 0; i < path.Length; i++)
                {
                    char c = path[i] == '/' ? '\\' : path[i];
                    // The i > 1 test lets the two leading backslashes of a UNC path through while
                    // later repeats collapse. Example: C:/Foo//bar/ becomes C:\Foo\bar.
                    if (c == '\\' && i > 1 && sb[sb.Length - 1] == '\\') continue;
                    sb.Append(c);
                }
                path = sb.ToString().TrimEnd('\\');
                // A bare drive such as "C:" or "C:\" becomes "C:\", so the root keeps its
                // separator.
                if (drive && path.Length == 2) return path + @"\";
                if (drive && path[2] != '\\') return null;          // "C:foo" 是相对路径
                // A UNC string with nothing after the leading \\ is rejected.
                return path.Length > 2 ? path : null;
            }
            // 以 / 开头的绝对路径照样接受
            if (path[0] == '/') return path.Length > 1 ? path.TrimEnd('/') : path;
            // Anything else, including relative paths, is rejected.
            return null;
        }

        /// <summary>path 就是 dir，或在 dir 之下（按路径段比较，不分大小写）。</summary>
        public static bool IsSameOrUnder(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            path = path.TrimEnd('\\', '/');
            dir = dir.TrimEnd('\\', '/');
            // Requiring a separator or the end right after the prefix makes C:\App\bin count as
            // under C:\App, but not C:\Apps.
            if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return false;
            return path.Length == dir.Length || path[dir.Length] == '\\' || path[dir.Length] == '/';
        }

        static readonly Regex CommandExe = new Regex(@"^(.+?\.(exe|com|bat|cmd))(?=[\s""/]|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// 把卸载命令拆成程序和参数：带引号的取引号内的部分；不带引号的取到第一个 .exe 为止
        /// （路径里可以有空格），找不到扩展名时取第一段。只有文件名时按 Windows 的搜索顺序找程序
        /// （System32、Windows、PATH）。找不出程序时返回 false。
        /// </summary>
        public static bool SplitCommand(string command, out string exe, out string args)
        {
            exe = null; args = "";
            if (string.IsNullOrWhiteSpace(command)) return false;
            command = Environment.ExpandEnvironmentVariables(command).Trim();
            if (command[0] == '"')
            {
                // An unterminated quote takes the rest of the string as the executable, with no
                // arguments.
                int end = command.IndexOf('"', 1);
                exe = end < 0 ? command.Substring(1) : command.Substring(1, end - 1);
                args = end < 0 ? "" : command.Substring(end + 1);
            }
            else
            {
                var m = CommandExe.Match(command);
                // Without an extension match, the first space or tab ends the executable. A
                // command with neither is taken whole.
                int end = m.Success ? m.Length : command.IndexOfAny(new[] { ' ', '\t' });
                if (end < 0) end = command.Length;
                exe = command.Substring(0, end);
                args = command.Substring(end);
            }
            exe = exe.Trim();
            args = args.Trim();
            if (exe.Length == 0) { exe = null; return false; }
            // Bare names go through Search. Names containing a separator are cleaned, keeping the
            // raw text when Clean rejects it, so true is returned even when the file doesn't
            // exist.
            if (exe.IndexOfAny(new[] { '\\', '/' }) < 0) exe = Search(exe);
            else exe = Clean(exe) ?? exe;
            return true;
        }

        /// 只有文件名的程序：像 CreateProcess 一样依次在系统目录、Windows 目录和 PATH 中找
        static string Search(string name)
        {
            // A name without an extension is searched for as .exe.
            string file = Path.HasExtension(name) ? name : name + ".exe";
            var dirs = new List<string> { Path.Combine(WinDir, "System32"), WinDir };
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (var d in dirs)
            {
                try
                {
                    // Empty PATH entries are skipped, and entries whose characters make
                    // Path.Combine throw are ignored.
                    if (d.Length == 0) continue;
                    string p = Path.Combine(d, file);
                    if (File.Exists(p)) return p;
                }
                catch (ArgumentException) { }
            }
            // When nothing is found, the bare name comes back unchanged.
            return name;
        }

        /// <summary>Windows 文件夹：%windir%，没有时 %SystemRoot%，再没有时 C:\Windows。</summary>
        internal static string WinDir => Env("windir") ?? Env("SystemRoot") ?? @"C:\Windows";

        /// <summary>Windows 位置：先看环境变量，没有时取系统登记的特殊文件夹（给了的话）。整理过，都没有时为 null。</summary>
        internal static string Env(string name, Environment.SpecialFolder? fallback = null)
            => Clean(Environment.GetEnvironmentVariable(name)) ?? (fallback == null ? null : Clean(Environment.GetFolderPath(fallback.Value)));

        /// <summary>dir 下的 names（可含 \），分隔符跟随 dir 的写法；dir 为 null 时为 null。</summary>
        internal static string Join(string dir, params string[] names)
        {
            if (dir == null) return null;
            string rest = string.Join(@"\", names);
            // A root written with forward slashes keeps forward slashes; any other root is joined
            // with backslashes. Both results pass through Clean.
            return dir.StartsWith("/") ? Clean(dir.TrimEnd('/') + "/" + rest.Replace('\\', '/')) : Clean(dir.TrimEnd('\\') + @"\" + rest);
        }

        /// <summary>上一级目录（整理过），没有时为 null。</summary>
        internal static string Parent(string path)
        {
            if (path == null) return null;
            int i = path.TrimEnd('\\', '/').LastIndexOfAny(new[] { '\\', '/' });
            // Math.Max keeps "/" for a path like "/foo". For C:\App the cut leaves "C:", which
            // Clean turns into C:\.
            return i < 0 ? null : Clean(path.Substring(0, Math.Max(i, 1)));
        }

        /// <summary>路径的最后一段（文件或文件夹名）。</summary>
        internal static string Leaf(string path)
        {
            // Trailing separators are removed first, so C:\App\ yields App. A null path stays
            // null.
            path = path?.TrimEnd('\\', '/');
            return path?.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// 解析 "路径,图标序号" 形式的图标位置（路径可带引号，序号可为负的资源 ID）。
        /// 返回整理过的文件路径，没有时为 null。
        /// </summary>
        public static string ParseIconLocation(string location, out int index)
        {
            index = 0;
            if (string.IsNullOrWhiteSpace(location)) return null;
            string s = location.Trim();
            int comma = s.LastIndexOf(',');
            // Only the last comma counts, and only when an integer follows it, so a path
            // containing a comma without an index stays whole. Example: "C:\App\a.exe",-101 gives
            // index -101 and the path C:\App\a.exe.
            if (comma > 0 && int.TryParse(s.Substring(comma + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                index = i;
                s = s.Substring(0, comma);
            }
            return Clean(s);
        }

        /// <summary>易读的大小："0 B"、"12 KB"、"320 MB"、"1.5 GB"。</summary>
        public static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            if (bytes < 1024) return bytes + " B";
            double v = bytes;
            int u = 0;
            // Divides by 1024 until the value drops below 1024 or the unit reaches PB. Example:
            // 1536 bytes gives 1.5 and prints "1.5 KB"; 20480 bytes gives 20 and prints "20 KB".
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            // 小于 10 的保留一位小数，其余取整
            return (v < 10 ? v.ToString("0.#", CultureInfo.InvariantCulture) : v.ToString("0", CultureInfo.InvariantCulture)) + " " + units[u];
        }

        /// <summary>
        /// 目录下全部文件的总大小。读不了的子目录跳过，不进入符号链接/联接点；
        /// 取消时返回已统计的部分。
        /// </summary>
        public static long GetDirectorySize(string dir, CancellationToken token)
        {
            long total = 0;
            // An explicit stack replaces recursion, so deep trees can't overflow the call stack,
            // and a failure skips only the folder that failed.
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(dir));
            while (stack.Count > 0 && !token.IsCancellationRequested)
            {
                var d = stack.Pop();
                try
                {
                    foreach (var fi in d.EnumerateFileSystemInfos())
                    {
                        // Files are summed, but reparse-point folders are not entered, which
                        // avoids junction loops and counting the same data twice.
                        if (fi is FileInfo f) total += f.Length;
                        else if ((fi.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push((DirectoryInfo)fi);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException) { }
            }
            return total;
        }

        /// <summary>
        /// 列出目录及其下 depth 层子目录中匹配 pattern 的文件；读不了的目录跳过，不进入联接点。
        /// </summary>
        public static IEnumerable<string> EnumerateFilesSafe(string dir, string pattern, int depth)
        {
            // A breadth-first queue carries each folder's depth; depth 0 lists only dir itself.
            var queue = new Queue<(string Dir, int Level)>();
            queue.Enqueue((dir, 0));
            while (queue.Count > 0)
            {
                var (d, level) = queue.Dequeue();
                string[] files = null;
                try
                {
                    // Files are read before subfolders, so a folder whose subfolder listing fails
                    // still yields its files.
                    files = Directory.GetFiles(d, pattern);
                    if (level < depth)
                        foreach (var sub in new DirectoryInfo(d).GetDirectories())
                            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) queue.Enqueue((sub.FullName, level + 1));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException) { }
                // Yielding happens outside the try block, because C# does not allow yield return
                // inside a try that has a catch clause.
                if (files != null)
                    foreach (var f in files) yield return f;
            }
        }

        /// <summary>
        /// Drive letters are ASCII only, and char.IsLetter would also accept non-ASCII letters.
        /// </summary>
        static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
    }
}
