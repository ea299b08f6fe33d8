/*
 * Tests uninstalling, leftover scanning and cleaning, history storage, finding a file's owner and
 * batch accounting against temp folders and real registry keys. The constructor points six folder
 * variables at created subfolders of a fresh temp folder, so scanners and cleaners see a small
 * fake system. Dispose restores the variables, deletes the fixed test keys and the test service
 * key, then the folder. Write and Dir build paths under that folder. WriteShortcut writes a bare
 * .lnk byte by byte, so finding a program from a shortcut can be tested with no shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlroZo.Core;
using AlroZo.Models;
using Microsoft.Win32;
using Xunit;

namespace AlroZo.Tests
{
    // These tests point Windows' folder variables at temp folders: process-wide, so they run alone.
    [CollectionDefinition("uninstall", DisableParallelization = true)]
    public class UninstallCollection { }

    [Collection("uninstall")]
    public class UninstallTests : IDisposable
    {
        /// <summary>
        /// Ends with a backslash so a key name can be appended directly.
        /// </summary>
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        static readonly string[] Vars = { "APPDATA", "LOCALAPPDATA", "ProgramData", "ProgramFiles", "ProgramFiles(x86)", "windir" };
        readonly Dictionary<string, string> old = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        readonly string tmp = Path.Combine(Path.GetTempPath(), "alrozo-uninst-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Explicit 64-bit views, so the keys the tests create and the keys Dispose deletes are in
        /// the same view.
        /// </summary>
        static readonly RegistryKey HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        static readonly RegistryKey HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public UninstallTests()
        {
            // CreateDirectory returns the new folder, and FullName gives an absolute path, so
            // every variable points at an existing folder before any file is written.
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, Directory.CreateDirectory(Path.Combine(tmp, v)).FullName);
        }

        public void Dispose()
        {
            foreach (var v in old) Environment.SetEnvironmentVariable(v.Key, v.Value);
            // These are the fixed key names the tests create; false ignores any that a test never
            // made or already removed.
            foreach (var k in new[] { "Software\\AZU", "Software\\Acme", Uninstall + "AZU_Foo" }) HKCU.DeleteSubKeyTree(k, false);
            HKLM.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\AZU_FooSvc", false);
            Directory.Delete(tmp, true);
        }

        /// <summary>
        /// Writes the text, by default a single "x", and returns the full path; callers use the
        /// text length as the expected size, e.g. "12345" counts as 5 bytes.
        /// </summary>
        string Write(string relative, string text = "x")
        {
            string path = Path.Combine(tmp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds the path only; nothing is created.
        /// </summary>
        string Dir(string relative) => Path.Combine(tmp, relative);

        /// 一个最小的 .lnk：文件头 + LinkInfo（VolumeID 和本机路径）
        static void WriteShortcut(string lnk, string target)
        {
            // The target goes in as a zero-terminated string in Encoding.Default.
            byte[] path = Encoding.Default.GetBytes(target + "\0");
            using (var w = new BinaryWriter(File.Create(lnk)))
            {
                // 4 + 16 + 4 bytes of header size, class id and flags are written, so 0x4C - 0x18
                // zero bytes fill the header to 0x4C.
                w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x2); w.Write(new byte[0x4C - 0x18]);                       // LinkFlags = HasLinkInfo
                // 0x11 = four ints plus the one zero byte of the empty volume label.
                int volume = 0x11;
                // The size counts the 0x1C-byte header, the volume block, the path with its
                // terminator, and one zero byte for an empty common suffix.
                w.Write(0x1C + volume + path.Length + 1); w.Write(0x1C); w.Write(1);  // LinkInfoSize, HeaderSize, VolumeIDAndLocalBasePath
                // Offsets from the start of LinkInfo: the volume block right after the header, the
                // local path after the volume block, no network part, and the suffix just past the
                // path.
                w.Write(0x1C); w.Write(0x1C + volume); w.Write(0); w.Write(0x1C + volume + path.Length);
                w.Write(volume); w.Write(3); w.Write(0x1234); w.Write(0x10); w.Write((byte)0);
                w.Write(path); w.Write((byte)0); w.Write(0);
            }
        }

        [Fact]
        public void UninstallRunner_WaitsForUninstallerToFinish()
        {
            using (var k = HKCU.CreateSubKey(Uninstall + "AZU_Foo")) k.SetValue("DisplayName", "AZU Foo");
            // 像样例程序的卸载程序一样：过一会儿再删掉自己的卸载信息（Mono 注册表中的文件夹）
            string script = Write(@"ProgramFiles/Foo/uninst.exe",
                "#!/bin/sh\nsleep 1\nrm -rf \"$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/azu_foo\"\n");
            // chmod makes the script runnable, because it is started straight from
            // UninstallString.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            var app = new InstalledApp { Name = "Foo", Hive = RegistryHive.CurrentUser, KeyPath = Uninstall + "AZU_Foo",
                                         UninstallString = "\"" + script + "\" /x", InstallLocation = Dir("ProgramFiles/Foo") };

            // Completed plus the missing key show that Run waited for the script, which deletes
            // the entry only after a one-second sleep.
            Assert.Equal(UninstallOutcome.Completed, UninstallRunner.Run(app, CancellationToken.None, out string error));
            Assert.Null(error);
            Assert.False(RegistryUtil.KeyExists(app.Hive, app.KeyPath));
        }

        [Fact]
        public void UninstallRunner_ReportsCommandThatCannotStart()
        {
            // The quoted exe is in a folder that is never created.
            var app = new InstalledApp { Name = "Foo", UninstallString = "\"" + Dir("gone/uninst.exe") + "\" /S" };

            Assert.Equal(UninstallOutcome.StartFailed, UninstallRunner.Run(app, CancellationToken.None, out string error));
            // The error names the program that failed to start.
            Assert.Contains("uninst.exe", error);
        }

        [Fact]
        public void LeftoverCleaner_RemovesItemsAndRestoreBringsRegistryBack()
        {
            // One folder with a file in it and one loose file, both removed by path.
            string folder = Path.GetDirectoryName(Write("data/Foo/settings.ini")), file = Write("data/Foo.lnk");
            // One value of each kind: a default value, a quote inside a string, an unexpanded
            // variable, a negative DWord, 2^40 as a QWord, a multi-string with non-ASCII text,
            // bytes up to 255, and a subkey, so the backup round trip covers each.
            using (var k = HKCU.CreateSubKey(@"Software\AZU\Foo"))
            {
                k.SetValue("", "默认值");
                k.SetValue("Path", @"C:\Program Files\Foo ""x""");
                k.SetValue("Expand", @"%ProgramFiles%\Foo", RegistryValueKind.ExpandString);
                k.SetValue("Count", -2, RegistryValueKind.DWord);
                k.SetValue("Big", 1L << 40, RegistryValueKind.QWord);
                k.SetValue("List", new[] { "一", "two" }, RegistryValueKind.MultiString);
                k.SetValue("Bin", new byte[] { 1, 0, 255 }, RegistryValueKind.Binary);
                using (var s = k.CreateSubKey("Sub")) s.SetValue("Level", 5, RegistryValueKind.DWord);
            }
            // Only the Foo value is a leftover; Other must stay.
            using (var k = HKCU.CreateSubKey(@"Software\AZU\Run")) { k.SetValue("Foo", "foo.exe"); k.SetValue("Other", "other.exe"); }
            var items = new List<LeftoverItem>
            {
                new LeftoverItem { Kind = LeftoverKind.Folder, Path = folder },
                new LeftoverItem { Kind = LeftoverKind.File, Path = file },
                new LeftoverItem { Kind = LeftoverKind.RegistryKey, Hive = RegistryHive.CurrentUser, KeyPath = @"Software\AZU\Foo" },
                new LeftoverItem { Kind = LeftoverKind.RegistryValue, Hive = RegistryHive.CurrentUser, KeyPath = @"Software\AZU\Run", ValueName = "Foo" },
            };

            var r = LeftoverCleaner.Clean(new InstalledApp { Name = "Foo" }, items, true, null);

            Assert.Equal(4, r.Deleted);
            Assert.All(items, i => Assert.Equal(ItemOutcome.Deleted, r.Outcomes[i]));
            Assert.False(Directory.Exists(folder) || File.Exists(file));
            Assert.Null(HKCU.OpenSubKey(@"Software\AZU\Foo"));
            using (var k = HKCU.OpenSubKey(@"Software\AZU\Run")) Assert.Equal(new[] { "Other" }, k.GetValueNames());
            // The backup file is written into BackupDir.
            Assert.Equal(LeftoverCleaner.BackupDir, Path.GetDirectoryName(r.BackupFile));

            // 12 = keys Foo, Foo\Sub and Run, plus 7 values in Foo, Level in Sub and Foo in Run.
            Assert.Equal(12, LeftoverCleaner.Restore(r.BackupFile));   // 3 个键，9 个值
            using (var k = HKCU.OpenSubKey(@"Software\AZU\Foo"))
            {
                Assert.Equal("默认值", k.GetValue(""));
                Assert.Equal(@"C:\Program Files\Foo ""x""", k.GetValue("Path"));
                Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("Expand"));
                // DoNotExpandEnvironmentNames returns the stored text; without it %ProgramFiles%
                // would expand, here to the redirected folder.
                Assert.Equal(@"%ProgramFiles%\Foo", k.GetValue("Expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(-2, k.GetValue("Count"));
                Assert.Equal(1L << 40, k.GetValue("Big"));
                Assert.Equal(new[] { "一", "two" }, k.GetValue("List"));
                Assert.Equal(new byte[] { 1, 0, 255 }, k.GetValue("Bin"));
                using (var s = k.OpenSubKey("Sub")) Assert.Equal(5, s.GetValue("Level"));
            }
            using (var k = HKCU.OpenSubKey(@"Software\AZU\Run")) Assert.Equal("foo.exe", k.GetValue("Foo"));

            // Restore rejects a file that is not a backup with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => LeftoverCleaner.Restore(Write("not-a-backup.reg", "hello")));
        }

        [Fact]
        public void LeftoverCleaner_CountsItemItCannotRemoveAsFailed()
        {
            // A service name that no service has, so removing it fails.
            var gone = new LeftoverItem { Kind = LeftoverKind.Service, Path = "AZU_NoSuchService" };

            var r = LeftoverCleaner.Clean(new InstalledApp { Name = "Foo" }, new List<LeftoverItem> { gone }, false, null);

            Assert.Equal(ItemOutcome.Failed, r.Outcomes[gone]);
            Assert.Equal(1, r.Failed);
            // Each error starts with the item's path and a full-width colon.
            Assert.StartsWith("AZU_NoSuchService：", Assert.Single(r.Errors));
            Assert.Null(r.BackupFile);
        }

        [Fact]
        public void HistoryStore_KeepsEntriesAcrossReload()
        {
            // 1 << 20 = 1,048,576 bytes checks that a larger number survives the round trip.
            var first = new HistoryEntry { Time = DateTime.Now.AddDays(-1), Name = "旧的", Found = 3, Deleted = 2, FreedBytes = 1 << 20 };
            var second = new HistoryEntry { Time = DateTime.Now, Name = "新的", Publisher = "Acme", Forced = true, BackupFile = "a.reg" };
            HistoryStore.Append(first);
            HistoryStore.Append(second);

            var list = HistoryStore.Load();

            // The newer entry comes first.
            Assert.Equal(new[] { "新的", "旧的" }, list.Select(e => e.Name));
            // Time is compared to within a second rather than exactly.
            Assert.True(Math.Abs((list[0].Time - second.Time).TotalSeconds) < 1);
            Assert.True(list[0].Forced);
            Assert.Equal("a.reg", list[0].BackupFile);
            Assert.Equal(1 << 20, list[1].FreedBytes);

            // A history file that is not valid JSON loads as an empty list instead of throwing.
            File.WriteAllText(Path.Combine(Settings.DataDir, "history.json"), "{ broken");
            Assert.Empty(HistoryStore.Load());
        }

        [Fact]
        public void AppLocator_FindsOwnerOfFileAndShortcut()
        {
            // Foo is known by its install folder, Bar only by its icon path with a ",0" icon index
            // after it.
            var foo = new InstalledApp { Name = "Foo", InstallLocation = Dir("ProgramFiles/Foo") };
            var bar = new InstalledApp { Name = "Bar", DisplayIcon = Dir("ProgramFiles/Bar/bar.exe") + ",0" };
            var apps = new List<InstalledApp> { bar, foo };
            string exe = Write("ProgramFiles/Foo/bin/foo.exe"), lnk = Dir("Foo.lnk");
            WriteShortcut(lnk, exe);

            // A file deep under Foo's folder, a file beside Bar's icon exe, and a shortcut to
            // Foo's exe each resolve to their owner.
            Assert.Same(foo, AppLocator.Find(apps, exe, out _));
            Assert.Same(bar, AppLocator.Find(apps, Write("ProgramFiles/Bar/readme.txt"), out _));
            Assert.Same(foo, AppLocator.Find(apps, lnk, out _));
            string stray = Write("elsewhere/stray.txt");
            // With no owner, Find returns null and the explanation names the path it tried.
            Assert.Null(AppLocator.Find(apps, stray, out string explain));
            Assert.Contains(stray, explain);
        }

        [Fact]
        public void LeftoverScanner_FindsLeftoversAndLeavesSharedUnticked()
        {
            // Acme 的两个程序：Foo Studio（已卸载）和 Bar
            string install = Dir("ProgramFiles/Acme/Foo Studio");
            // 5 bytes, which the test later expects as the install folder's Size.
            Write("ProgramFiles/Acme/Foo Studio/foo.exe", "12345");
            Write("APPDATA/Foo Studio/settings.ini");
            // FooStudio without the space still counts as a leftover of Foo Studio.
            Write("ProgramData/Acme/FooStudio/license.dat");
            // Bar's licence folder and the unrelated folder must not show up in the results.
            Write("ProgramData/Acme/Bar/license.dat");
            Write("LOCALAPPDATA/Acme/cache.db");
            Write("APPDATA/Unrelated/x.ini");
            // A task file whose command runs foo.exe from the install folder; it is expected as
            // the task \Acme\Foo Update.
            Write(@"windir/System32/Tasks/Acme/Foo Update",
                  "<Task><Actions><Exec><Command>\"" + install + "/foo.exe\"</Command><Arguments>/update</Arguments></Exec></Actions></Task>");
            using (var k = HKCU.CreateSubKey(@"Software\Acme\Foo Studio")) k.SetValue("Theme", "dark");
            using (var k = HKCU.CreateSubKey(Uninstall + "AZU_Foo")) k.SetValue("DisplayName", "Foo Studio 2.1 (x64)");
            // A service whose ImagePath points into the install folder.
            using (var k = HKLM.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\AZU_FooSvc")) k.SetValue("ImagePath", "\"" + install + "/foo.exe\" -service");
            var foo = new InstalledApp { Name = "Foo Studio 2.1 (x64)", Publisher = "Acme", InstallLocation = install,
                                         Hive = RegistryHive.CurrentUser, KeyPath = Uninstall + "AZU_Foo" };
            // Bar's publisher name has a suffix; Bar is passed as the other installed program, so
            // the Acme folder in LOCALAPPDATA is found but left unticked.
            var bar = new InstalledApp { Name = "Bar", Publisher = "Acme Inc.", InstallLocation = Dir("ProgramFiles/Acme/Bar") };

            var items = LeftoverScanner.Scan(foo, new List<InstalledApp> { bar }, null, CancellationToken.None);

            // Mono 的注册表把键名存成小写，比较时不分大小写
            string Of(LeftoverItem i) => (i.Kind + " " + (i.IsFileSystem ? i.Path.Substring(tmp.Length + 1) : i.KeyPath ?? i.Path)).ToLowerInvariant();
            // Sorted ordinally, so the check does not depend on the order of the scan.
            Assert.Equal(new[]
            {
                "folder appdata/foo studio", "folder localappdata/acme", "folder programdata/acme/foostudio", "folder programfiles/acme/foo studio",
                @"registrykey software\acme\foo studio", ("registrykey " + Uninstall + "AZU_Foo").ToLowerInvariant(),
                "scheduledtask \\acme\\foo update", "service azu_foosvc",
            }, items.Select(Of).OrderBy(s => s, StringComparer.Ordinal));
            // LOCALAPPDATA\Acme 是发布者的文件夹，Bar 也可能在用
            Assert.Equal(new[] { "folder localappdata/acme" }, items.Where(i => !i.Recommended).Select(Of));
            Assert.Equal(5, items.Single(i => i.Path == install).Size);
            // Every item points back to foo as its Owner.
            Assert.All(items, i => Assert.Same(foo, i.Owner));
        }

        [Fact]
        public void BatchCleanup_MergesScansAndAccountsEachProgram()
        {
            var foo = new InstalledApp { Name = "AzuFoo", Publisher = "Acme" };
            var baz = new InstalledApp { Name = "AzuBaz", Publisher = "Acme" };
            Write("APPDATA/AzuFoo/a.txt", "12345");
            Write("APPDATA/AzuBaz/data.bin", "1234567890");
            // A publisher folder both programs could claim.
            Write("LOCALAPPDATA/Acme/cache.db");
            using (var k = HKCU.CreateSubKey(@"Software\Acme\AzuFoo")) k.SetValue("Theme", "dark");
            var batch = new List<InstalledApp> { foo, baz };

            // An empty list of other installed programs.
            var merged = BatchCleanup.ScanMerged(batch, new List<InstalledApp>(), null, CancellationToken.None);
            var result = LeftoverCleaner.Clean(new InstalledApp { Name = "批量卸载 2 个程序" }, merged, false, null);
            var entries = BatchCleanup.Account(batch, merged, result);

            // 发布者文件夹两个程序都扫到，只记在先扫的 AzuFoo 名下
            var shared = Assert.Single(merged, i => i.Kind == LeftoverKind.Folder && i.Path.EndsWith("Acme"));
            Assert.Same(foo, shared.Owner);
            Assert.StartsWith("AzuFoo · ", shared.Reason);
            // AzuFoo gets its 5-byte APPDATA folder, the 1-byte shared Acme folder and its
            // registry key: 3 found, 3 deleted, 6 bytes freed.
            Assert.Equal((3, 3, 6L), (entries[foo].Found, entries[foo].Deleted, entries[foo].FreedBytes));
            // AzuBaz gets only its 10-byte folder, since the shared one is booked under AzuFoo.
            Assert.Equal((1, 1, 10L), (entries[baz].Found, entries[baz].Deleted, entries[baz].FreedBytes));
            Assert.NotNull(result.BackupFile);
            // Both programs' entries point to the single backup of the merged clean.
            Assert.Equal(result.BackupFile, entries[baz].BackupFile);
            Assert.False(Directory.Exists(Dir("APPDATA/AzuBaz")) || RegistryUtil.KeyExists(RegistryHive.CurrentUser, @"Software\Acme"));
        }
    }
}
