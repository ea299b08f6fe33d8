/*
 * Checks undo from the cleanup history: once for a batch clean whose registry backup two programs
 * share, and once for a backup file that cannot be read. The first test makes real keys under a
 * unique HKEY_CURRENT_USER path, removes them with LeftoverCleaner, books the result per program
 * through BatchCleanup.Account and HistoryStore.Append, and then undoes one entry through
 * HistoryPage. The second gives HistoryPage.Undo a plain text file and expects an error message,
 * not an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlroZo.Core;
using AlroZo.Models;
using AlroZo.UI;
using Microsoft.Win32;
using Xunit;

namespace AlroZo.Tests
{
    public class HistoryUndoTests
    {
        // 批量清理的两个程序共用一份备份：从历史里撤销其中一条，两者的注册表项都回来
        [Fact]
        public void Undo_RestoresTheBackupOfThatEntry()
        {
            // The GUID in both the key root and the app names keeps runs apart and lets Single
            // find this run's entry among older history.
            string id = Guid.NewGuid().ToString("N"), root = @"Software\AZT_Undo_" + id;
            var a = new InstalledApp { Name = "AZT 甲 " + id, SizeBytes = 1 };
            var b = new InstalledApp { Name = "AZT 乙 " + id, SizeBytes = 1 };
            // Creates the key with one value and returns a leftover item that points at it, giving
            // both the relative KeyPath and the full HKEY_CURRENT_USER path.
            LeftoverItem Key(string sub, InstalledApp owner)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(root + "\\" + sub)) k.SetValue("Path", @"C:\" + sub);
                return new LeftoverItem { Kind = LeftoverKind.RegistryKey, Hive = RegistryHive.CurrentUser, KeyPath = root + "\\" + sub,
                    Path = @"HKEY_CURRENT_USER\" + root + "\\" + sub, Owner = owner, Recommended = true };
            }
            var items = new List<LeftoverItem> { Key("A", a), Key("B", b) };
            try
            {
                var result = LeftoverCleaner.Clean(new InstalledApp { Name = "批量卸载 2 个程序" }, items, false, null);
                // The key must be gone before the undo, so the final check proves a restore and
                // not a delete that never happened.
                Assert.False(RegistryUtil.KeyExists(RegistryHive.CurrentUser, root + @"\B"));
                foreach (var e in BatchCleanup.Account(new[] { a, b }, items, result).Values) HistoryStore.Append(e);

                var entry = HistoryStore.Load().Single(h => h.Name == a.Name);
                Assert.True(HistoryPage.CanUndo(entry));
                // error is the assertion message, so a failed undo shows its reason.
                Assert.True(HistoryPage.Undo(entry, out int restored, out string error), error);

                Assert.True(restored > 0);
                foreach (var sub in new[] { "A", "B" })
                    using (var k = Registry.CurrentUser.OpenSubKey(root + "\\" + sub))
                        Assert.Equal(@"C:\" + sub, k?.GetValue("Path"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(root, false); }
        }

        // 备份文件损坏时撤销报告 Restore 给的原因，不把异常抛给界面
        [Fact]
        public void Undo_ReportsABrokenBackup()
        {
            string file = Path.Combine(Path.GetTempPath(), "azt-broken-" + Guid.NewGuid().ToString("N") + ".reg");
            File.WriteAllText(file, "not a backup");
            try
            {
                Assert.False(HistoryPage.Undo(new HistoryEntry { Name = "AZT", BackupFile = file }, out _, out string error));
                // The expected message names only the file, not its folder.
                Assert.Equal("不是注册表备份文件：" + Path.GetFileName(file), error);
            }
            finally { File.Delete(file); }
        }
    }
}
