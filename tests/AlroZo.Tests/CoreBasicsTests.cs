/*
 * xUnit tests run core services against real machine state: the 64-bit HKLM and HKCU registry
 * views, the settings file in Settings.DataDir, and static state held by Settings and DiskAdvisor.
 * Each test seeds its own data, using an "AZT" key prefix or a fresh temp folder, and removes or
 * restores it in finally, so leftovers do not show up in later scans or runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlroZo.Core;
using AlroZo.Models;
using Microsoft.Win32;
using Xunit;

namespace AlroZo.Tests
{
    public class CoreBasicsTests
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// CreateSubKey opens or creates every missing part of the path; SetValue infers the kind
        /// from the CLR type, so ints become DWORD and strings REG_SZ.
        /// </summary>
        static void Seed(RegistryKey root, string path, Dictionary<string, object> values)
        {
            using (var k = root.CreateSubKey(path))
                foreach (var v in values) k.SetValue(v.Key, v.Value);
        }

        [Fact]
        public void AppScanner_ListsWhatWindowsShows()
        {
            // A GUID-named temp folder keeps parallel or repeated runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "alrozo-scan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "unins000.exe");
            // An empty file sits at the UninstallString path, and the normal entry is then
            // expected not to report UninstallerMissing.
            File.WriteAllText(exe, "");
            // gone is never created, so the orphan entry points at a folder that does not exist.
            string gone = Path.Combine(dir, "gone");
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // These HKLM keys are removed in finally; AZT_32 and the HKCU copy are removed
            // separately.
            string[] keys = { "AZT_Normal", "AZT_Hidden", "AZT_Patch", "AZT_Orphan" };
            try
            {
                Seed(hklm, Uninstall + @"\AZT_Normal", new Dictionary<string, object>
                {
                    ["DisplayName"] = "AZT 测试程序", ["DisplayVersion"] = "1.2", ["Publisher"] = "AZT",
                    ["InstallLocation"] = dir + Path.DirectorySeparatorChar, ["UninstallString"] = "\"" + exe + "\" /S", ["DisplayIcon"] = exe + ",0",
                    ["EstimatedSize"] = 2048, ["InstallDate"] = "20240105",
                });
                // 同一程序在 HKCU 里再登记一次，信息更少
                Seed(hkcu, Uninstall + @"\AZT_Normal", new Dictionary<string, object> { ["DisplayName"] = "AZT 测试程序", ["DisplayVersion"] = "1.2" });
                Seed(hklm, Uninstall32 + @"\AZT_32", new Dictionary<string, object>
                {
                    ["DisplayName"] = "AZT 重庆地图", ["UninstallString"] = "MsiExec.exe /X{AZT}", ["WindowsInstaller"] = 1,
                });
                // Entries marked SystemComponent or carrying ParentKeyName are expected to be left
                // out: the name check below lists only three entries.
                Seed(hklm, Uninstall + @"\AZT_Hidden", new Dictionary<string, object> { ["DisplayName"] = "AZT Hidden", ["SystemComponent"] = 1 });
                Seed(hklm, Uninstall + @"\AZT_Patch", new Dictionary<string, object> { ["DisplayName"] = "AZT Patch", ["ParentKeyName"] = "AZT_Normal" });
                Seed(hklm, Uninstall + @"\AZT_Orphan", new Dictionary<string, object>
                {
                    ["DisplayName"] = "AZT Orphan", ["UninstallString"] = Path.Combine(gone, "uninst.exe"),
                    ["InstallLocation"] = gone, ["DisplayIcon"] = Path.Combine(gone, "app.exe"),
                });

                // Scan returns every program on the machine, so results are narrowed to the seeded
                // prefix.
                var apps = AppScanner.Scan().Where(a => a.Name.StartsWith("AZT")).ToList();

                // Exactly three names means the hidden and patch entries are dropped and the HKCU
                // duplicate is merged into the single HKLM entry.
                Assert.Equal(new[] { "AZT Orphan", "AZT 测试程序", "AZT 重庆地图" }, apps.Select(a => a.Name).OrderBy(n => n, StringComparer.Ordinal));
                var normal = apps.Single(a => a.Name == "AZT 测试程序");
                Assert.Equal(RegistryHive.LocalMachine, normal.Hive);
                Assert.Equal(Uninstall + @"\AZT_Normal", normal.KeyPath, ignoreCase: true);
                // EstimatedSize is read as KB: 2048 becomes 2,097,152 bytes.
                Assert.Equal(2048L * 1024, normal.SizeBytes);
                Assert.Equal(new DateTime(2024, 1, 5), normal.InstallDate);
                // The seeded location ends with a separator, so this checks that it is trimmed.
                Assert.Equal(dir, normal.InstallLocation);
                Assert.False(normal.UninstallerMissing);
                Assert.False(normal.IsOrphan);
                var x86 = apps.Single(a => a.Name == "AZT 重庆地图");
                // The 32-bit entry keeps its WOW6432Node path, and KeyExists must find it under
                // the returned hive.
                Assert.Equal(Uninstall32 + @"\AZT_32", x86.KeyPath, ignoreCase: true);
                Assert.True(x86.IsMsi);
                Assert.True(RegistryUtil.KeyExists(x86.Hive, x86.KeyPath));
                Assert.True(apps.Single(a => a.Name == "AZT Orphan").IsOrphan);
            }
            finally
            {
                // false suppresses errors for missing keys, so cleanup works even if seeding
                // stopped partway.
                foreach (var k in keys) hklm.DeleteSubKeyTree(Uninstall + "\\" + k, false);
                hklm.DeleteSubKeyTree(Uninstall32 + @"\AZT_32", false);
                hkcu.DeleteSubKeyTree(Uninstall + @"\AZT_Normal", false);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Settings_SetSavesAndNotifies()
        {
            var seen = new List<string>();
            Action<string> onChange = n => { lock (seen) seen.Add(n); };
            Settings.Changed += onChange;
            try
            {
                // Set receives the setting name and a mutator; the test expects it to raise
                // Changed with that name and to persist settings.json.
                Settings.Set(nameof(Settings.RareDays), s => s.RareDays = 45);
                Assert.Contains(nameof(Settings.RareDays), seen);
                Assert.Equal(45, Settings.ReadJson<Settings>("settings.json").RareDays);

                // 损坏的文件读不出来，下次启动用默认值
                File.WriteAllText(Path.Combine(Settings.DataDir, "settings.json"), "{ not json");
                Assert.Null(Settings.ReadJson<Settings>("settings.json"));
            }
            finally
            {
                Settings.Changed -= onChange;
                // Resets RareDays to 90 and rewrites settings.json, replacing the corrupt content.
                Settings.Set(nameof(Settings.RareDays), s => s.RareDays = 90);
            }
        }

        [Fact]
        public void Pinyin_PolyphonicNameGivesEachReading()
        {
            // Initials returns the variants joined by '|'; the first character has two readings,
            // so both "zq…" and "cq…" appear, and the Latin words add "h" and "p".
            var variants = Pinyin.Initials("重庆火锅 Hot Pot").Split('|');
            Assert.Contains("zqhghp", variants);
            Assert.Contains("cqhghp", variants);
            // Latin initials are accepted and Chinese text is rejected.
            Assert.True(Pinyin.LooksLikeInitials("cqhg"));
            Assert.False(Pinyin.LooksLikeInitials("重庆"));
        }

        [Fact]
        public void DiskAdvisor_ExplainsWindowsPaths()
        {
            var foo = new InstalledApp { Name = "Foo Editor 2.0 (x64)", InstallLocation = @"C:\Program Files\Foo", Initials = "fe" };
            // 装在 Program Files 本身的登记项不能认领其下的一切
            var broad = new InstalledApp { Name = "Broad", InstallLocation = @"C:\Program Files", Initials = "b" };
            // SetApps replaces the app list that Explain consults for ownership.
            DiskAdvisor.SetApps(new[] { foo, broad });

            Assert.Equal(AdviceLevel.Clean, DiskAdvisor.Explain(@"C:\Windows\Temp", true).Level);
            Assert.Equal(AdviceLevel.Keep, DiskAdvisor.Explain(@"C:\Windows\System32", true).Level);
            Assert.Equal(AdviceLevel.Clean, DiskAdvisor.Explain(@"C:\Users\bob\AppData\Local\Temp", true).Level);
            // The path equals foo's location, so it is attributed to foo; the description keeps
            // "Foo Editor" and drops the "(x64)" part.
            var owned = DiskAdvisor.Explain(@"C:\Program Files\Foo", true);
            Assert.Equal(AdviceLevel.Uninstall, owned.Level);
            Assert.Same(foo, owned.Owner);
            Assert.Contains("Foo Editor", owned.What);
            Assert.DoesNotContain("x64", owned.What);
            // No app's location covers Bar, and broad, registered at Program Files itself, does
            // not claim it, so the result is only Caution.
            Assert.Equal(AdviceLevel.Caution, DiskAdvisor.Explain(@"C:\Program Files\Bar", true).Level);
        }
    }
}
