/*
 * Builds the installed-program list from the three Uninstall registry locations. Scan has Read
 * walk each location's subkeys through RegistryUtil.Read, and FromKey turns each subkey into an
 * InstalledApp or rejects it. The merged list is then deduplicated by name and version, keeping
 * the entry that Completeness scores highest. Finally it is sorted by name in the current culture,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlroZo.Models;
using Microsoft.Win32;
using static AlroZo.Core.RegistryUtil;

namespace AlroZo.Core
{
    /// <summary>
    /// 读取已安装程序：与 Windows“程序和功能”一样，来自 HKLM（64 位和 32 位）与 HKCU 的 Uninstall 键，
    /// 并且同样隐藏系统组件、没有显示名称的项和附属于其他程序的更新。
    /// </summary>
    internal static class AppScanner
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// ReleaseType values that mark an entry as an update to another product; FromKey compares
        /// them ignoring case.
        /// </summary>
        static readonly string[] UpdateTypes = { "Update", "Hotfix", "Security Update", "Update Rollup", "Service Pack" };

        public static List<InstalledApp> Scan()
        {
            var all = new List<InstalledApp>();
            Read(RegistryHive.LocalMachine, Uninstall, all);
            Read(RegistryHive.LocalMachine, Uninstall32, all);
            Read(RegistryHive.CurrentUser, Uninstall, all);
            // 同一个程序在两处登记（名称、版本都相同）时只留一个，取信息更全的那个
            return all.GroupBy(a => (a.Name.ToLowerInvariant(), (a.Version ?? "").ToLowerInvariant()))
                      .Select(g => g.OrderByDescending(Completeness).First())
                      .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
        }

        static void Read(RegistryHive hive, string path, List<InstalledApp> into)
        {
            // 一项读不出时跳过它，其余照读
            RegistryUtil.Read(hive, path, parent =>
            {
                foreach (var sub in parent.GetSubKeyNames())
                    RegistryUtil.Read(hive, path + "\\" + sub, k =>
                    {
                        // The path relative to the hive is stored together with the hive, so the
                        // entry's key can be opened again later.
                        var app = FromKey(k, hive, path + "\\" + sub);
                        if (app != null) into.Add(app);
                    });
            });
        }

        static InstalledApp FromKey(RegistryKey k, RegistryHive hive, string keyPath)
        {
            string name = Str(k, "DisplayName");
            // An entry needs a DisplayName, and it is dropped when SystemComponent is 1 or when it
            // names a ParentKeyName.
            if (name == null || Int(k, "SystemComponent") == 1 || Str(k, "ParentKeyName") != null) return null;
            string release = Str(k, "ReleaseType");
            if (release != null && UpdateTypes.Contains(release, StringComparer.OrdinalIgnoreCase)) return null;

            DateTime? date = null;
            // Only these four formats are accepted, with the invariant culture: an eight-digit
            // value matches yyyyMMdd, while a missing value or any other text leaves the date
            // null.
            if (DateTime.TryParseExact(Str(k, "InstallDate"), new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy/M/d", "M/d/yyyy" },
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                date = d;
            return new InstalledApp
            {
                Hive = hive,
                KeyPath = keyPath,
                Name = name,
                Publisher = Str(k, "Publisher"),
                Version = Str(k, "DisplayVersion"),
                InstallDate = date,
                InstallLocation = PathUtil.Clean(Str(k, "InstallLocation")),
                DisplayIcon = Str(k, "DisplayIcon"),
                UninstallString = Str(k, "UninstallString"),
                QuietUninstallString = Str(k, "QuietUninstallString"),
                IsMsi = Int(k, "WindowsInstaller") == 1,
                SizeBytes = (uint)Int(k, "EstimatedSize") * 1024L,   // EstimatedSize 以 KB 计
                Initials = Pinyin.Initials(name),
            };
        }

        /// <summary>
        /// One point for each optional field that is present plus one for a nonzero size, so
        /// publisher, location and size give 3. OrderByDescending is stable, so on a tie the entry
        /// read first wins, in the order HKLM 64-bit, HKLM 32-bit, HKCU.
        /// </summary>
        static int Completeness(InstalledApp a)
            => new object[] { a.Publisher, a.InstallDate, a.InstallLocation, a.DisplayIcon, a.UninstallString, a.QuietUninstallString }
                   .Count(x => x != null) + (a.SizeBytes > 0 ? 1 : 0);

        /// <summary>
        /// A DWORD is returned as is; any other value is parsed from its invariant text, so a
        /// string "1" also counts. Missing or unparsable values give 0.
        /// </summary>
        static int Int(RegistryKey k, string name)
        {
            var v = k.GetValue(name);
            if (v is int i) return i;
            return int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out i) ? i : 0;
        }
    }
}
