/*
 * Builds a size tree of a whole drive by listing directories with FindFirstFileExW, and also
 * offers a flat file enumerator and a wildcard matcher built on the same call. Scan reads the
 * drive root itself, then hands each top-level folder to Parallel.ForEach, where Walk lists that
 * subtree with an explicit stack. ReadDir adds each directory's direct file sizes to its node and
 * drops files of at least 100 MiB into a shared bag. Only after every walk finishes does Sum roll
 * sizes and counts up the tree and sort children, so Size and TotalFiles stay zero until then;
 * Find looks nodes up by path afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AlroZo.Core
{
    /// <summary>磁盘目录树节点。大小含子树。</summary>
    internal sealed class DirNode
    {
        public string Name;
        public DirNode Parent;
        public List<DirNode> Children;
        public long FilesSize;     // 仅直属文件
        public int FileCount;
        public long Size;          // 含子树
        /// <summary>
        /// Counts files in this directory and all its subdirectories; like Size, it is set only by
        /// Sum after the walk.
        /// </summary>
        public long TotalFiles;
        public bool Denied;        // 没权限进

        public string FullPath
        {
            get
            {
                if (Parent == null) return Name;              // 盘根，如 "C:\"
                // Climbs to the root pushing names, so the stack yields them root-first for Join;
                // e.g. root "C:\" → Users → x trims the root to "C:" and appends "\Users\x",
                // giving "C:\Users\x" without a doubled backslash.
                var parts = new Stack<string>();
                var n = this;
                while (n.Parent != null) { parts.Push(n.Name); n = n.Parent; }
                return n.Name.TrimEnd('\\') + "\\" + string.Join("\\", parts);
            }
        }
    }

    /// <summary>大文件清单项</summary>
    internal sealed class BigFile
    {
        /// <summary>
        /// EnumerateFiles reuses this type for every matched file, so entries are not always over
        /// the big-file threshold.
        /// </summary>
        public string Path;
        public long Size;
        public DateTime LastWrite;
    }

    /// <summary>一次扫描的完整结果</summary>
    internal sealed class DiskScanResult
    {
        public DirNode Root;
        public List<BigFile> BigFiles;
        /// <summary>
        /// Both totals come from the root after Sum, so they cover only directories the walk could
        /// open and did not skip as junctions.
        /// </summary>
        public long TotalFiles;
        public long ScannedBytes;
        public TimeSpan Elapsed;
        /// <summary>
        /// Stays 0, like DriveFree, when DriveInfo throws in Scan.
        /// </summary>
        public long DriveTotal;
        public long DriveFree;
    }

    /// <summary>
    /// 并行扫描引擎。用 FindFirstFileEx(LARGE_FETCH) 枚举，带 FileSize 的属性信息一次拿齐。
    /// </summary>
    internal static class DiskScanner
    {
        /// <summary>
        /// Equals 104,857,600 bytes; a file of exactly this size already counts as big.
        /// </summary>
        public const long BigFileThreshold = 100L * 1024 * 1024;   // 100MB
        /// <summary>
        /// Caps the list after sorting by size descending, so the 300 largest survive.
        /// </summary>
        const int MaxBigFiles = 300;

        /// <summary>
        /// Sequential wide-char layout so the record marshals onto the native find-data structure,
        /// with the names as fixed 260- and 14-char buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstFileExW(string fileName, int infoLevel, out WIN32_FIND_DATAW data,
                                              int searchOp, IntPtr filter, int flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool FindNextFileW(IntPtr h, out WIN32_FIND_DATAW data);
        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr h);

        /// <summary>
        /// The -1 value FindFirstFileExW returns when it cannot open a search.
        /// </summary>
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>扫描整盘。progress 回报目前已数到多少文件；token 可中途取消。</summary>
        public static DiskScanResult Scan(string drive, IProgress<long> progress, CancellationToken token)
        {
            var t0 = DateTime.Now;
            // Normalizes "C:" and "C:\" alike to "C:\", the form DirNode.FullPath expects at the
            // root.
            string root = drive.TrimEnd('\\') + "\\";

            var rootNode = new DirNode { Name = root };
            var big = new ConcurrentBag<BigFile>();
            long files = 0;

            // 第一层先读出来，把顶层子文件夹分给各核并行吃
            var tops = new List<DirNode>();
            // Runs on the caller's thread: the root's own files are counted here, and its
            // subfolders become the parallel work items, so a drive with no subfolders leaves tops
            // empty.
            ReadDir(root, rootNode, tops, big, ref files);

            // 进度定时器单独跑，不占扫描线程
            using (new Timer(_ => progress?.Report(Interlocked.Read(ref files)), null, 200, 200))
            {
                // Each top-level folder is walked by one worker, so a DirNode and its Children are
                // only touched by one thread, while files is shared through Interlocked.
                // Cancellation comes out of here as OperationCanceledException, so Scan then
                // returns no partial result.
                Parallel.ForEach(tops,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount), CancellationToken = token },
                    node => Walk(node, big, ref files, token));
            }
            // The timer is disposed by now, so this final report carries the exact count that the
            // last tick may have missed.
            progress?.Report(files);

            // 子树大小从下往上汇总。
            Sum(rootNode);

            // 大文件排序截断
            var bigList = big.OrderByDescending(b => b.Size).Take(MaxBigFiles).ToList();

            // Sum has run, so the root's Size and TotalFiles are final here.
            var r = new DiskScanResult
            {
                Root = rootNode,
                BigFiles = bigList,
                TotalFiles = rootNode.TotalFiles,
                ScannedBytes = rootNode.Size,
                Elapsed = DateTime.Now - t0
            };
            try { var d = new DriveInfo(root); r.DriveTotal = d.TotalSize; r.DriveFree = d.AvailableFreeSpace; }
            catch { }
            return r;
        }

        /// <summary>
        /// Walks one subtree depth-first with an explicit stack rather than recursion, so very deep
        /// folder trees cannot overflow the call stack; the token is checked once per directory.
        /// </summary>
        static void Walk(DirNode start, ConcurrentBag<BigFile> big, ref long files, CancellationToken token)
        {
            var stack = new Stack<DirNode>();
            stack.Push(start);
            // Reused for every directory; its entries are all pushed onto the stack before the
            // next Clear, so nothing is lost.
            var children = new List<DirNode>();
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var node = stack.Pop();
                children.Clear();
                ReadDir(node.FullPath, node, children, big, ref files);
                foreach (var c in children) stack.Push(c);
            }
        }

        /// <summary>读一个目录：把文件的大小/时间累到 node 里，子文件夹建成 DirNode 返回给 subs</summary>
        static void ReadDir(string path, DirNode node, List<DirNode> subs, ConcurrentBag<BigFile> big, ref long files)
        {
            // Adds the long-path prefix unless the path is already a "\\" path, then appends the
            // wildcard: "C:\" becomes "\\?\C:\*".
            string pattern = (path.StartsWith("\\\\") ? path : "\\\\?\\" + path).TrimEnd('\\') + "\\*";
            // Basic info skips the short 8.3 name, and LARGE_FETCH asks the system for bigger
            // directory buffers.
            var h = FindFirstFileExW(pattern, 1 /*FindExInfoBasic*/, out var d,
                                     0, IntPtr.Zero, 0x00000002 /*LARGE_FETCH*/);
            // Any failure to open marks the node Denied and leaves its file totals at zero.
            if (h == InvalidHandle) { node.Denied = true; return; }
            try
            {
                do
                {
                    string name = d.cFileName;
                    // Skipping "." and ".." keeps a directory from listing itself and its parent
                    // as children.
                    if (name == "." || name == "..") continue;
                    var attrs = (FileAttributes)d.dwFileAttributes;
                    if ((attrs & FileAttributes.Directory) != 0)
                    {
                        if ((attrs & FileAttributes.ReparsePoint) == 0)           // 跳过目录联接，省得绕圈
                        {
                            var child = new DirNode { Name = name, Parent = node };
                            (node.Children ?? (node.Children = new List<DirNode>())).Add(child);
                            subs.Add(child);
                        }
                    }
                    else
                    {
                        // Joins the two 32-bit halves: high 1 and low 5 give 4,294,967,301 bytes.
                        long size = ((long)d.nFileSizeHigh << 32) | d.nFileSizeLow;
                        node.FilesSize += size;
                        node.FileCount++;
                        // Interlocked because every worker bumps the same counter that the
                        // progress timer reads.
                        Interlocked.Increment(ref files);
                        // The big-file path is built from the unprefixed path argument, so it
                        // carries no "\\?\".
                        if (size >= BigFileThreshold)
                            big.Add(new BigFile
                            {
                                Path = path.TrimEnd('\\') + "\\" + name,
                                Size = size,
                                LastWrite = DateTime.FromFileTime(((long)d.ftLastWriteTime.dwHighDateTime << 32) | (uint)d.ftLastWriteTime.dwLowDateTime)
                            });
                    }
                } while (FindNextFileW(h, out d));
            }
            finally { FindClose(h); }
        }

        /// <summary>
        /// Rolls FilesSize and FileCount up into Size and TotalFiles for every node, without
        /// recursion.
        /// </summary>
        static void Sum(DirNode root)
        {
            // 栈序：先把所有节点压出来，再反着算
            var all = new List<DirNode>();
            var st = new Stack<DirNode>();
            st.Push(root);
            while (st.Count > 0)
            {
                var n = st.Pop();
                all.Add(n);
                if (n.Children != null) foreach (var c in n.Children) st.Push(c);
            }
            // Every child enters the list after its parent, so walking backwards completes each
            // child before its parent reads it; e.g. a node with 10 bytes of files and children of
            // 30 and 50 ends at 90.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var n = all[i];
                n.Size = n.FilesSize;
                n.TotalFiles = n.FileCount;
                if (n.Children != null)
                {
                    foreach (var c in n.Children) { n.Size += c.Size; n.TotalFiles += c.TotalFiles; }
                    // Sorted largest first only after the children's sizes are final.
                    n.Children.Sort((a, b) => b.Size.CompareTo(a.Size));
                }
            }
        }

        /// <summary>按完整路径找节点，用于"展开到这里"和重扫后恢复位置</summary>
        public static DirNode Find(DirNode root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            // Takes the relative part by the root name's length: root "C:\" and "C:\Users\x" give
            // "Users\x"; a path no longer than the root name returns the root itself.
            string rel = path.Length > root.Name.Length ? path.Substring(root.Name.Length).Trim('\\') : "";
            var cur = root;
            if (rel.Length == 0) return cur;
            foreach (var part in rel.Split('\\'))
            {
                // Segments match case-insensitively; a missing segment, or a leaf with no
                // Children, returns null.
                cur = cur.Children?.Find(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
                if (cur == null) return null;
            }
            return cur;
        }

        // ---------------- 通用文件枚举：复用上面那套 Basic+LARGE_FETCH，不再用 DirectoryInfo 逐个取属性 ----------------
        public static IEnumerable<BigFile> EnumerateFiles(string dir, string pattern = "*", bool recurse = true,
                                                          List<string> dirs = null, CancellationToken token = default)
        {
            // A lazy iterator: each directory is read whole and its handle closed before its files
            // are yielded, so no find handle stays open while the caller runs. Subdirectories are
            // pushed as found and popped last-in-first-out; dirs, when given, receives each
            // subdirectory path before it is listed.
            var stack = new Stack<string>();
            // A trailing backslash is trimmed so the "\\" joins below don't double it.
            stack.Push(dir.TrimEnd('\\'));
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string d = stack.Pop();
                var list = new List<BigFile>();
                // Only a drive path takes "\\?\"; network ("\\") and relative paths stay as they are.
                var h = FindFirstFileExW((d.Length > 1 && d[1] == ':' ? "\\\\?\\" + d : d) + "\\*", 1, out var data, 0, IntPtr.Zero, 0x00000002);
                // An unreadable directory is skipped without error and yields nothing.
                if (h != InvalidHandle)
                {
                    try
                    {
                        do
                        {
                            string name = data.cFileName;
                            if (name == "." || name == "..") continue;
                            var attrs = (FileAttributes)data.dwFileAttributes;
                            if ((attrs & FileAttributes.Directory) != 0)
                            {
                                // With recurse false, subdirectories are neither listed nor added
                                // to dirs.
                                if (recurse && (attrs & FileAttributes.ReparsePoint) == 0)
                                {
                                    string sub = d + "\\" + name;
                                    dirs?.Add(sub);
                                    stack.Push(sub);
                                }
                            }
                            else if (pattern == "*" || PatternMatch(name, pattern))
                                list.Add(new BigFile
                                {
                                    Path = d + "\\" + name,
                                    Size = ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow,
                                    LastWrite = DateTime.FromFileTime(((long)data.ftLastWriteTime.dwHighDateTime << 32) | (uint)data.ftLastWriteTime.dwLowDateTime)
                                });
                        } while (FindNextFileW(h, out data));
                    }
                    finally { FindClose(h); }
                }
                // Files are yielded only after the handle is closed by the finally above.
                foreach (var f in list) yield return f;
            }
        }

        /// <summary>"*.txt;data_*.dat"这样的多模式匹配，Windows 文件名本身不区分大小写</summary>
        public static bool PatternMatch(string name, string pattern)
        {
            // Splits on ";" and succeeds on the first match, so "*.txt;data_*.dat" accepts either
            // form.
            foreach (var p in pattern.Split(';'))
            {
                // Escapes the segment, then turns the escaped wildcards back into regex: "*.txt" →
                // "\*\.txt" → "^.*\.txt$"; an empty segment becomes "^$", which matches only an
                // empty name.
                var rx = "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(name, rx, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }
}
