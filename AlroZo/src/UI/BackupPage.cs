/*
 * Lists the registry backup files in LeftoverCleaner.BackupDir, newest first, on the shared
 * row-list page, with restore and delete pills on each row. Reload reads the folder and refills
 * the list, so the page shows nothing until it is called. Delete calls Reload again after every
 * attempt. Restore passes the file path to LeftoverCleaner.Restore and reports the item count it
 * returns. Double-clicking a row passes that file's full path to Ui.OpenFolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// 备份与恢复：清理残留前自动备份的注册表项，每次清理一个文件，可以还原、删除或在资源管理器中查看。
    /// </summary>
    internal sealed class BackupPage : RowListPage
    {
        /// <summary>
        /// Pill column 2 shows the same two buttons on every row. Their order matters: in the
        /// Clicked handler, index 0 means restore and any other index means delete.
        /// </summary>
        public BackupPage() : base(2, it => new[] { "还原", "删除" },
            new EmptyState { Glyph = "\uEA18", Title = "还没有备份", Description = "清理残留时，注册表项会在删除前自动备份到这里，随时可以还原" })
        {
            var open = Ui.MakeButton("打开备份文件夹", false, "\uE838");
            open.Click += (s, e) =>
            {
                // The folder may not exist before the first cleanup, so it is created before it is
                // opened.
                Directory.CreateDirectory(LeftoverCleaner.BackupDir);
                Ui.OpenFolder(LeftoverCleaner.BackupDir);
            };

            list.Columns.Add("备份", Ui.S(400));
            list.Columns.Add("大小", Ui.S(110));
            list.Columns.Add("操作", Ui.S(170));
            list.PaintCell = PaintCell;
            pills.Clicked += (it, i) => { if (i == 0) Restore((FileInfo)it.Tag); else Delete((FileInfo)it.Tag); };
            list.DoubleClick += (s, e) => { if (list.SelectedItems.Count > 0) Ui.OpenFolder(((FileInfo)list.SelectedItems[0].Tag).FullName, true); };
            Controls.Add(PageParts.Header("备份与恢复", subtitle, open));
        }

        public void Reload()
        {
            var dir = new DirectoryInfo(LeftoverCleaner.BackupDir);
            // A missing backup folder gives an empty list, which switches the page to its empty
            // state.
            List<FileInfo> files = dir.Exists ? dir.GetFiles().OrderByDescending(f => f.LastWriteTime).ToList() : new List<FileInfo>();
            subtitle.Text = files.Count == 0 ? "清理残留前会自动备份注册表项，备份会出现在这里"
                : $"共 {files.Count} 份备份，合计 {PathUtil.FormatSize(files.Sum(f => f.Length))}；还原会把备份里的注册表项写回注册表";
            Fill(files.Select(f =>
            {
                var it = list.NewItem(f.Name, f);
                it.ToolTipText = f.FullName;
                return it;
            }));
        }

        void Restore(FileInfo f)
        {
            if (!Ui.Ask(FindForm(), "把备份“" + f.Name + "”中的注册表项写回注册表？", MessageBoxIcon.Question)) return;
            Diag.Step("还原备份 " + f.Name);
            try { Ui.Info(FindForm(), "已还原 " + LeftoverCleaner.Restore(f.FullName) + " 个注册表项。"); }
            catch (Exception ex) { Ui.Error(FindForm(), "还原失败：" + Diag.Why(ex)); }
        }

        void Delete(FileInfo f)
        {
            if (!Ui.Ask(FindForm(), "删除备份“" + f.Name + "”？\n\n删除后就不能再还原其中的注册表项了。", MessageBoxIcon.Warning)) return;
            Diag.Step("删除备份 " + f.Name);
            try { f.Delete(); }
            catch (Exception ex) { Ui.Error(FindForm(), "删除失败：" + Diag.Reason(ex)); }
            // Reload runs even when the delete throws, so the list always reflects what is
            // actually on disk.
            Reload();
        }

        void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            var f = (FileInfo)item.Tag;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int mid = cell.Y + cell.Height / 2;
            if (col == 0)
            {
                var tile = new Rectangle(cell.X + Ui.S(14), mid - Ui.S(20), Ui.S(40), Ui.S(40));
                using (var path = Ui.RoundRect(tile, Ui.S(10)))
                using (var b = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.AccentSoft))
                    g.FillPath(b, path);
                using (var icon = Ui.IconFont(13f))
                    TextRenderer.DrawText(g, "\uEA18", icon, tile, Ui.Accent, Ui.Center);
                int tx = tile.Right + Ui.S(12);
                // The text width is clamped at zero, so a very narrow column never produces a
                // negative rectangle.
                RowList.DrawTwoLines(g, new Rectangle(tx, cell.Y, Math.Max(0, cell.Right - tx - Ui.S(8)), cell.Height),
                    f.Name, "备份于 " + Stamp(f.LastWriteTime), Ui.Text, Ui.Muted);
            }
            else if (col == 1)
                RowList.DrawSize(g, f.Length, Ui.Font, cell, Ui.S(16));
            else pills.Paint(g, item, cell);
        }
    }
}
