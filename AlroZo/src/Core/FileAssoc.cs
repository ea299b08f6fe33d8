/*
 * Reports which program opens each file extension or URL protocol, and leaves changes to the
 * shell's own windows. Query resolves the ProgId, trying the per-user UserChoice first and then
 * the HKCR class. It then follows that ProgId's shell command to an executable to derive a display
 * name, a missing-target flag and, on request, the owning app through DiskAdvisor.OwnerOf.
 * RegisteredExtensions collects every known extension. ShowChooser and OpenDefaultAppsSettings
 * start Windows' own UI instead of writing associations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using static AlroZo.Core.RegistryUtil;

namespace AlroZo.Core
{
    /// <summary>
    /// 文件关联：读出每种文件（和网址协议）现在由谁打开。用户的选择（UserChoice）优先，
    /// 没有时用 HKCR 中登记的默认类型；修改交给 Windows 自己的“打开方式”窗口。
    /// </summary>
    internal static class FileAssoc
    {
        /// <summary>常见扩展名，按分类（“默认打开方式”页的标签和颜色）</summary>
        public static readonly List<(string Group, string[] Exts)> Common = new List<(string, string[])>
        {
            ("图片", new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".svg" }),
            ("视频", new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv" }),
            ("音频", new[] { ".mp3", ".flac", ".wav", ".m4a", ".aac" }),
            ("文档", new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" }),
            ("文本", new[] { ".txt", ".log", ".md", ".json", ".xml", ".ini" }),
            ("压缩包", new[] { ".zip", ".rar", ".7z" }),
            ("网页与邮件", new[] { ".htm", ".html", ".eml", "http", "https", "mailto" }),
        };

        /// <summary>
        /// Flat list of every Common entry in group order, including the protocol names.
        /// </summary>
        public static readonly string[] CommonExts = Common.SelectMany(g => g.Exts).ToArray();

        const string FileExts = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\";
        const string UrlAssoc = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\";

        /// <summary>
        /// 读一个扩展名（".pdf"）或协议（"http"）的当前打开方式。withOwner 时顺带找出程序属于哪个已安装软件。
        /// </summary>
        public static AssocInfo Query(string ext, bool withOwner)
        {
            // Anything without a leading dot, such as "http", is treated as a protocol.
            bool proto = !ext.StartsWith(".");
            var a = new AssocInfo
            {
                Ext = ext,
                IsProtocol = proto,
                Group = Common.FirstOrDefault(g => g.Exts.Contains(ext, StringComparer.OrdinalIgnoreCase)).Group,
            };
            // 扩展名的默认值是类名；协议自己就是类（HKCR\http\shell\open\command）
            string cls = !proto ? Value(RegistryHive.ClassesRoot, ext, "")
                       : Value(RegistryHive.ClassesRoot, ext + @"\shell\open\command", "") != null ? ext : null;
            // A protocol counts as its own class only when HKCR has a shell\open\command for it,
            // and UserChoice overrides the class. With neither present ProgId is null, and the
            // result carries only Ext, IsProtocol and Group.
            a.ProgId = Value(RegistryHive.CurrentUser, (proto ? UrlAssoc : FileExts) + ext + @"\UserChoice", "ProgId") ?? cls;
            if (a.ProgId == null) return a;
            // The type name comes from the HKCR class when there is one, otherwise from the ProgId
            // key's own default value.
            a.TypeName = Value(RegistryHive.ClassesRoot, cls ?? a.ProgId, "");

            // 商店应用的 ProgId 以 AppX 开头，没有可执行文件
            a.IsStoreApp = a.ProgId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase);
            string name = Value(RegistryHive.ClassesRoot, a.ProgId + @"\Application", "ApplicationName");
            // The ProgId's shell key may name a default verb, whose command is tried first with
            // open as the fallback, so a ProgId whose default verb is edit still resolves.
            string verb = Value(RegistryHive.ClassesRoot, a.ProgId + @"\shell", "") ?? "open";
            string cmd = Value(RegistryHive.ClassesRoot, a.ProgId + @"\shell\" + verb + @"\command", "")
                         ?? Value(RegistryHive.ClassesRoot, a.ProgId + @"\shell\open\command", "");
            // SplitCommand separates the executable from the arguments; store apps skip this step
            // because they have no executable.
            if (!a.IsStoreApp && PathUtil.SplitCommand(cmd, out var exe, out _))
            {
                a.ExePath = exe;
                // 只有带路径的程序才能确定已经不在了
                a.Broken = exe.IndexOfAny(new[] { '\\', '/' }) >= 0 && !File.Exists(exe);
                // Name sources are tried in order: the ProgId's Application\ApplicationName, then
                // FriendlyAppName under HKCR\Applications\ for the exe's file name, then the exe's
                // file description. The file description is read only when the file is not known
                // to be missing, and read errors are ignored.
                name = name ?? Value(RegistryHive.ClassesRoot, @"Applications\" + Path.GetFileName(exe), "FriendlyAppName");
                if (name == null && !a.Broken)
                    try { name = FileVersionInfo.GetVersionInfo(exe).FileDescription; } catch (Exception) { }
                // Owner stays null when no executable was found or withOwner is false.
                if (withOwner) a.Owner = DiskAdvisor.OwnerOf(exe);
            }
            // "@shell32.dll,-1234" 这样的资源引用读不出文字，不显示
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("@")) name = Value(RegistryHive.ClassesRoot, a.ProgId, "");
            // Last resort is the exe's file name without its extension, so ...\foo.exe gives
            // "foo"; with no exe the name stays null.
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("@")) name = a.ExePath == null ? null : Path.GetFileNameWithoutExtension(a.ExePath);
            a.AppName = name;
            return a;
        }

        /// <summary>登记过的全部扩展名（HKCR 和用户的 FileExts），按字母排序</summary>
        public static List<string> RegisteredExtensions()
        {
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only names that begin with a dot and have at least one more character are taken. The
            // set ignores case, so .TXT and .txt appear once, spelled as first added.
            foreach (var n in Registry.ClassesRoot.GetSubKeyNames()) if (n.Length > 1 && n[0] == '.') set.Add(n);
            using (var k = Registry.CurrentUser.OpenSubKey(FileExts))
                if (k != null) foreach (var n in k.GetSubKeyNames()) if (n.Length > 1 && n[0] == '.') set.Add(n);
            return set.ToList();
        }

        /// <summary>
        /// 打开 Windows 的“打开方式”窗口：让它打开一个这种类型的示例文件，用户选好后点“始终”。
        /// 窗口打不开时返回 false。
        /// </summary>
        public static bool ShowChooser(IntPtr owner, string ext)
        {
            try
            {
                // The sample lives in a fixed temp subfolder and is created empty only when
                // missing, so later calls reuse it.
                string dir = Path.Combine(Path.GetTempPath(), "AlroZo-OpenWith");
                Directory.CreateDirectory(dir);
                string sample = Path.Combine(dir, "示例" + ext);
                if (!File.Exists(sample)) File.WriteAllBytes(sample, new byte[0]);
                // The process handle is disposed at once and nothing waits for the user's choice;
                // true only means that rundll32 started.
                using (Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + sample) { UseShellExecute = false })) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>打开“设置 → 应用 → 默认应用”。</summary>
        public static void OpenDefaultAppsSettings()
        {
            // explorer.exe opens the ms-settings URI; a failure to start is ignored.
            try { using (Process.Start(new ProcessStartInfo("explorer.exe", "ms-settings:defaultapps") { UseShellExecute = false })) { } }
            catch (Exception) { }
        }
    }
}
