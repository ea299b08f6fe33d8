/*
 * Exercises disk scanning, junk cleaning, file-association lookup and notice dismissal against
 * temporary folders and real registry keys. The constructor points six environment variables at
 * same-named subfolders of a fresh temp folder, so each test's files land where the tested code
 * reads. Dispose puts the saved values back and deletes the folder. Environment variables are
 * process-wide, so the "disk" collection turns off parallel runs and no other test sees the
 * redirected values. Write makes files of a given length without writing their content, and the
 * junk test runs chattr to make one file undeletable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlroZo.Core;
using Microsoft.Win32;
using Xunit;

namespace AlroZo.Tests
{
    // These tests point Windows' folder variables at temp folders: process-wide, so they run alone.
    [CollectionDefinition("disk", DisableParallelization = true)]
    public class DiskCollection { }

    [Collection("disk")]
    public class DiskTests : IDisposable
    {
        /// <summary>
        /// Every variable listed here is saved, redirected and restored; a variable the tested code
        /// reads but that is missing here keeps the machine's real value.
        /// </summary>
        static readonly string[] Vars = { "ALROZO_DRIVE_C", "TEMP", "windir", "ProgramData", "LOCALAPPDATA", "SystemDrive" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// any redirection; an unset variable is saved as null, and setting null in Dispose removes
        /// it again.
        /// </summary>
        readonly Dictionary<string, string> old = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "alrozo-disk-" + Guid.NewGuid().ToString("N"));

        public DiskTests()
        {
            Directory.CreateDirectory(tmp);
            // Each variable points to a folder named after it, e.g. TEMP becomes <tmp>/TEMP; these
            // folders are created only when Write puts a file in them.
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, Path.Combine(tmp, v));
        }

        public void Dispose()
        {
            foreach (var v in old) Environment.SetEnvironmentVariable(v.Key, v.Value);
            // The recursive delete can finish only because the junk test's finally clears the
            // immutable flag on its stuck file.
            Directory.Delete(tmp, true);
        }

        /// <summary>
        /// Creates the parent folders first, then sets the file's length with no writes, so a file
        /// as large as BigFileThreshold costs almost nothing; the path is returned so callers can
        /// keep it.
        /// </summary>
        static string Write(string path, long size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = File.Create(path)) f.SetLength(size);
            return path;
        }

        [Fact]
        public void DiskScanner_ScansDriveThroughKernel32()
        {
            // The test expects drive C to resolve to this folder through ALROZO_DRIVE_C, so
            // C:\a\one.txt is <tmp>/ALROZO_DRIVE_C/a/one.txt.
            string c = Path.Combine(tmp, "ALROZO_DRIVE_C");
            Write(Path.Combine(c, "a", "one.txt"), 10);
            Write(Path.Combine(c, "a", "b", "two.txt"), 20);
            // This file is exactly BigFileThreshold bytes, and BigFiles is expected to hold it, so
            // a file at the threshold counts as big.
            Write(Path.Combine(c, "big", "huge.bin"), DiskScanner.BigFileThreshold);   // sparse

            var r = DiskScanner.Scan(@"C:\", null, CancellationToken.None);

            // Sizes roll up to the root: 10 + 20 under a, plus the threshold-sized file under big.
            Assert.Equal(30 + DiskScanner.BigFileThreshold, r.Root.Size);
            Assert.Equal(3, r.TotalFiles);
            var a = DiskScanner.Find(r.Root, @"C:\a");
            Assert.Equal(30, a.Size);
            // FileCount is 1, not 2: it counts only one.txt directly in a, while Size also
            // includes the 20 bytes in a\b.
            Assert.Equal(1, a.FileCount);
            Assert.Equal(20, DiskScanner.Find(r.Root, @"C:\a\b").Size);
            var big = Assert.Single(r.BigFiles);
            Assert.Equal(@"C:\big\huge.bin", big.Path);
            Assert.Equal(DiskScanner.BigFileThreshold, big.Size);
        }

        [Fact]
        public void JunkCleaner_CleansTargetsAndSkipsWhatItCannotDelete()
        {
            string temp = Path.Combine(tmp, "TEMP"), explorer = Path.Combine(tmp, "LOCALAPPDATA", "Microsoft", "Windows", "Explorer");
            Write(Path.Combine(temp, "a.tmp"), 100);
            Write(Path.Combine(temp, "sub", "b.tmp"), 50);
            // 删不掉的文件（Windows 上是正在使用的文件）：不可变属性连 root 也删不了
            string stuck = Write(Path.Combine(temp, "stuck.tmp"), 7);
            // The thumbnail cache is counted and removed; the icon cache beside it must survive
            // cleaning.
            Write(Path.Combine(explorer, "thumbcache_256.db"), 40);
            string iconCache = Write(Path.Combine(explorer, "iconcache_256.db"), 30);
            // The hibernation file is expected in the list but marked not cleanable.
            Write(Path.Combine(tmp, "SystemDrive", "hiberfil.sys"), 4096);
            // If chattr fails, the assertion stops the test before the try, so the finally never
            // runs chattr -i on a file that was never flagged.
            Assert.Equal(0, Run("chattr", "+i " + stuck));
            try
            {
                var items = JunkCleaner.Scan(null, CancellationToken.None);

                var t = items.Single(i => i.Key == "temp");
                // 157 = 100 + 50 + 7: the stuck file counts towards the size and the file count of
                // 3, though it cannot be deleted.
                Assert.Equal(157, t.Size);
                Assert.Equal(3, t.Files);
                Assert.Equal(40, items.Single(i => i.Key == "thumbcache").Size);
                var hiber = items.Single(i => i.Key == "hiberfil");
                Assert.False(hiber.Cleanable);
                Assert.Equal("hibernate", hiber.Action);
                Assert.Equal(4096, hiber.Size);
                // No pagefile or recycle-bin files were created, and the test expects those
                // targets to be absent from the list.
                Assert.DoesNotContain(items, i => i.Key == "pagefile" || i.Key == "recycle");

                var r = JunkCleaner.Clean(items, null, CancellationToken.None);

                // 190 = 100 + 50 from TEMP plus 40 from thumbcache; the 7-byte stuck file is the
                // one skip, and the 4096-byte hiberfil is neither freed nor skipped.
                Assert.Equal(190, r.Freed);
                Assert.Equal(1, r.Skipped);
                // Only the stuck file is left in TEMP; the sub folder is removed together with
                // b.tmp.
                Assert.Equal(new[] { stuck }, Directory.GetFileSystemEntries(temp));
                Assert.True(File.Exists(iconCache));
                Assert.True(File.Exists(Path.Combine(tmp, "SystemDrive", "hiberfil.sys")));
            }
            finally { Run("chattr", "-i " + stuck); }
        }

        /// <summary>
        /// Starts the program without the shell, blocks until it exits and returns its exit code;
        /// output is not redirected.
        /// </summary>
        static int Run(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void FileAssoc_ReadsWorkingBrokenAndMissingDefaults()
        {
            string viewer = Write(Path.Combine(tmp, "Viewer", "viewer.exe"), 0);
            // Every key this test creates under HKEY_CLASSES_ROOT; the finally deletes each one,
            // and false ignores any that were never made.
            string[] keys = { ".azw", ".azb", ".azn", "AZT.Working", "AZT.Broken", @"Applications\viewer.exe" };
            try
            {
                using (var k = Registry.ClassesRoot.CreateSubKey(".azw")) k.SetValue("", "AZT.Working");
                // .azb also defaults to the working ProgId; only the user choice below turns it
                // into the broken one.
                using (var k = Registry.ClassesRoot.CreateSubKey(".azb")) k.SetValue("", "AZT.Working");
                // .azn gets a content type but no default value, so it has no default program.
                using (var k = Registry.ClassesRoot.CreateSubKey(".azn")) k.SetValue("Content Type", "application/x-azn");
                using (var k = Registry.ClassesRoot.CreateSubKey(@"AZT.Working\shell\open\command")) k.SetValue("", "\"" + viewer + "\" \"%1\"");
                // The command names an exe in a Gone folder that is never created, which is what
                // makes this association broken.
                using (var k = Registry.ClassesRoot.CreateSubKey(@"AZT.Broken\shell\open\command"))
                    k.SetValue("", "\"" + Path.Combine(tmp, "Gone", "gone.exe") + "\" \"%1\"");
                // The friendly name is keyed by the exe's file name and is expected back as
                // AppName for .azw.
                using (var k = Registry.ClassesRoot.CreateSubKey(@"Applications\viewer.exe")) k.SetValue("FriendlyAppName", "AZT 看图");
                // 用户的选择优先于 HKCR 的默认类型
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.azb\UserChoice"))
                    k.SetValue("ProgId", "AZT.Broken");

                var w = FileAssoc.Query(".azw", true);
                // ExePath is the quoted first part of the open command, without the "%1" argument.
                Assert.Equal(viewer, w.ExePath);
                Assert.Equal("AZT 看图", w.AppName);
                Assert.False(w.Broken);

                var b = FileAssoc.Query(".azb", true);
                Assert.Equal("AZT.Broken", b.ProgId);
                Assert.True(b.Broken);

                var n = FileAssoc.Query(".azn", true);
                Assert.False(n.HasDefault);
                Assert.False(n.Broken);
                // An extension with no default program is still listed among the registered ones.
                Assert.Contains(".azn", FileAssoc.RegisteredExtensions());
            }
            finally
            {
                foreach (var k in keys) Registry.ClassesRoot.DeleteSubKeyTree(k, false);
                // The user-choice key is under HKEY_CURRENT_USER, so it needs its own delete;
                // removing the .azb parent takes the whole entry.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.azb", false);
            }
        }

        [Fact]
        public void NoticeService_RemembersDismissedNotice()
        {
            var n = new Notice { Id = "n-1", Text = "维护通知" };
            Assert.False(NoticeService.IsDismissed(n));
            NoticeService.Dismiss(n);
            // A new Notice with the same Id and text counts as dismissed, so dismissal is kept by
            // value, not by the object passed to Dismiss.
            Assert.True(NoticeService.IsDismissed(new Notice { Id = "n-1", Text = "维护通知" }));
            Assert.False(NoticeService.IsDismissed(new Notice { Id = "n-2", Text = "新公告" }));
        }
    }
}
