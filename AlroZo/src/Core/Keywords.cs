/*
 * Reduces a program's display name to its core product name by blanking noise patterns in a fixed
 * order and then tidying what is left. GenericDirNames, compared ignoring case, holds folder names
 * too common to tie a folder to any one program.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AlroZo.Core
{
    /// <summary>
    /// 软件名里的关键词：去掉版本号、位数、版本类型这些“噪音”，剩下真正的产品名，
    /// 用来给用户看，也用来和文件夹名比对。
    /// </summary>
    internal static class Keywords
    {
        /// <summary>太笼统、不能说明属于哪个软件的文件夹名。</summary>
        public static readonly HashSet<string> GenericDirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Common Files", "Microsoft", "Windows", "Microsoft.NET", "Program Files", "Program Files (x86)", "ProgramData",
            "Programs", "Packages", "Package Cache", "Temp", "Tmp", "Cache", "Caches", "Logs", "Log", "Data", "Config",
            "Settings", "Installer", "Install", "Setup", "Update", "Updates", "Updater", "Download", "Downloads", "Backup",
            "Plugins", "Bin", "Lib", "Resources", "Users", "User", "User Data", "Default", "Public", "AppData",
            "Application Data", "Local", "LocalLow", "Roaming", "CrashDumps", "Crashpad", "CrashReports", "Crash Reports",
            "Desktop", "Documents", "Apps", "Software", "Tools", "Common", "Shared", "Runtime", "Runtimes", "Drivers",
            "Fonts", "Help", "Docs", "Uninstall", "Assets", "Profiles", "Start Menu", "Startup", "x64", "x86",
        };

        /// <summary>
        /// Applied in array order, with each match replaced by a space. Bracketed text goes first,
        /// so "(64-bit zh-CN)" disappears whole before the bitness and language rules run. The dash
        /// rule removes everything after a " - " that is followed by a digit.
        /// </summary>
        static readonly Regex[] Noise =
        {
            new Regex(@"[\(\[（【][^\)\]）】]*[\)\]）】]"),                                      // 括号里的内容：(x64)、(64-bit zh-CN)
            new Regex(@"\s+[-–—]\s*v?\d[\d.]*.*$", RegexOptions.IgnoreCase),                     // " - 14.36.32532"
            new Regex(@"\b(x64|x86|amd64|arm64|win64|win32|64[- ]?bit|32[- ]?bit)\b|(64|32)\s*位", RegexOptions.IgnoreCase),
            new Regex(@"\b(v|ver\.?|version)?\s*\d+(\.\d+)+[\w.-]*|\bv\d+\b|\b(version|build)\b", RegexOptions.IgnoreCase),
            new Regex(@"\b(19|20)\d\d(\s*[-–]\s*(19|20)\d\d)?\b"),                                  // 年份：2015-2022
            new Regex(@"\b[a-z]{2}-[a-z]{2}\b", RegexOptions.IgnoreCase),                        // 语言：zh-CN
            new Regex(@"\b(Professional|Pro|Enterprise|Community|Ultimate|Standard|Home|Premium|Edition|Portable|Setup|Installer|" +
                      @"Trial|Beta|Preview|Insider|Stable|Release|Express|Lite)\b", RegexOptions.IgnoreCase),
            new Regex(@"(简体中文|中文|专业|企业|个人|免费|正式|绿色|便携|标准|旗舰|家庭|社区|官方|电脑|桌面|体验|测试)版"),
            new Regex(@"\s+(by|from)\s+.*$|,?\s+(Inc|Ltd|LLC|Corp|Corporation|Co\.?,?\s*Ltd)\.?$", RegexOptions.IgnoreCase), // 结尾的发布者
        };

        /// <summary>整理后的产品名："7-Zip 23.01 (x64)" → "7-Zip"，"Python 3.11.4 (64-bit)" → "Python"。</summary>
        public static string CleanProductName(string name)
        {
            // Null becomes empty, so the result is never null.
            string s = name ?? "";
            foreach (var re in Noise) s = re.Replace(s, " ");
            // Collapses the whitespace left by the replacements, then trims spaces and punctuation
            // at both ends. Example: "Foo Setup 2.0 (x64)" loses "(x64)", "2.0" and "Setup" and
            // ends as "Foo".
            s = Regex.Replace(s, @"\s{2,}", " ");
            return s.Trim(' ', '-', '_', '.', ',', ':', '–', '—');
        }
    }
}
