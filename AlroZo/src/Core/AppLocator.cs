/*
 * Maps a dropped path to the installed program that owns it. Find cleans the path and, for an
 * existing .lnk, swaps in the local target that ShortcutTarget reads from the file's bytes. It
 * then checks the target against every directory that LeftoverScanner.AppDirs reports for each
 * app, and keeps the app whose matching directory string is longest. On any failure it returns
 * null and fills explain with a user-facing reason. explain stays null on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>拖进来的文件、文件夹或快捷方式属于哪个已安装程序（快捷方式按它指向的目标算）。</summary>
    internal static class AppLocator
    {
        public static InstalledApp Find(IList<InstalledApp> apps, string path, out string explain)
        {
            explain = null;
            string target = PathUtil.Clean(path);
            if (target == null) { explain = "无法识别的路径：" + path; return null; }
            string what = "“" + target + "”";
            // Only a .lnk that exists on disk is followed; a name ending in .lnk that is not there
            // is matched as an ordinary path.
            if (target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
            {
                string t = ShortcutTarget(target);
                if (t == null) { explain = what + " 是快捷方式，但读不出它指向本机上的哪个文件"; return null; }
                what = "快捷方式指向的“" + t + "”";
                target = t;
            }
            // 安装目录、图标和卸载程序所在的目录中，最深的那个算主人
            InstalledApp best = null;
            // Depth is the matched directory's string length, so a nested folder beats its parent:
            // if C:\A and C:\A\B both contain the target, the app owning C:\A\B wins. Because the
            // test is strictly greater, on equal lengths the first app in the list keeps the
            // match.
            int depth = -1;
            foreach (var a in apps)
                foreach (var d in LeftoverScanner.AppDirs(a))
                    if (d.Length > depth && PathUtil.IsSameOrUnder(target, d)) { best = a; depth = d.Length; }
            if (best == null) explain = what + " 不在任何已安装程序的安装目录、图标或卸载程序所在的文件夹中";
            return best;
        }

        /// <summary>
        /// 快捷方式（.lnk，Shell Link 二进制格式）指向的本机路径：取 LinkInfo 中的 LocalBasePath 加
        /// CommonPathSuffix。读不出来或指向网络位置时为 null。
        /// </summary>
        internal static string ShortcutTarget(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                // A Shell Link file starts with its 4-byte header size 0x4C; anything shorter or
                // with another value is not parsed.
                if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return null;
                // pos starts right after the fixed header, and flags is the LinkFlags field at
                // offset 0x14.
                int flags = BitConverter.ToInt32(b, 0x14), pos = 0x4C;
                // The IDList is preceded by its own 2-byte size, hence the extra 2 when skipping
                // it.
                if ((flags & 1) != 0) pos += 2 + BitConverter.ToUInt16(b, pos);    // HasLinkTargetIDList：跳过 IDList
                if ((flags & 2) == 0) return null;                                  // 没有 LinkInfo
                int headerSize = BitConverter.ToInt32(b, pos + 4), infoFlags = BitConverter.ToInt32(b, pos + 8);
                if ((infoFlags & 1) == 0) return null;                              // 没有本机路径（网络位置）
                // Offsets are relative to the LinkInfo start at pos. When the LinkInfo header is
                // at least 0x24 bytes and the offset at 0x1C is nonzero, the UTF-16 base path and
                // suffix at 0x1C and 0x20 are joined; otherwise the code-page strings at 0x10 and
                // 0x18 are used.
                string path = headerSize >= 0x24 && BitConverter.ToInt32(b, pos + 0x1C) != 0
                    ? Str(b, pos + BitConverter.ToInt32(b, pos + 0x1C), true) + Str(b, pos + BitConverter.ToInt32(b, pos + 0x20), true)
                    : Str(b, pos + BitConverter.ToInt32(b, pos + 0x10), false) + Str(b, pos + BitConverter.ToInt32(b, pos + 0x18), false);
                return PathUtil.Clean(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is IndexOutOfRangeException) { return null; }
        }

        /// 以 0 结尾的字符串：Unicode 为 UTF-16，否则按系统代码页
        static string Str(byte[] b, int at, bool unicode)
        {
            int step = unicode ? 2 : 1, end = at;
            while (end + step <= b.Length && (b[end] != 0 || unicode && b[end + 1] != 0)) end += step;
            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(b, at, end - at);
        }
    }
}
