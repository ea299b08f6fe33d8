/*
 * HistoryPage shows uninstall records loaded from HistoryStore and offers an undo pill on rows
 * whose backup file still exists. It builds on RowListPage, the shared base that owns the
 * subtitle, the RowList and its pills, and swaps between the list and an empty-state card.
 * RowPills draws inline buttons in one column and turns mouse moves and clicks into hover state
 * and Clicked events. Subclasses add columns and a header in their constructors, then call Fill
 * from Reload to replace the rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>
    /// 卸载历史：每次卸载（或强制删除）记一条，最新的在最上面。
    /// 清理时备份过注册表的记录可以撤销——把那份备份写回注册表。
    /// </summary>
    internal sealed class HistoryPage : RowListPage
    {
        List<HistoryEntry> entries = new List<HistoryEntry>();

        /// <summary>
        /// Labels are computed per row on every paint and hit test. Because CanUndo checks the file
        /// each time, the undo pill disappears once its backup file is gone, without a reload.
        /// </summary>
        public HistoryPage() : base(3, it => CanUndo((HistoryEntry)it.Tag) ? new[] { "撤销" } : new string[0],
            new EmptyState { Glyph = "\uE81C", Title = "还没有卸载记录", Description = "用轻卸卸载程序、清理残留后，每一次的结果都会记在这里" })
        {
            list.Columns.Add("程序", Ui.S(300));
            list.Columns.Add("结果", Ui.S(330));
            list.Columns.Add("释放空间", Ui.S(110));
            list.Columns.Add("操作", Ui.S(100));
            list.PaintCell = PaintCell;
            pills.Clicked += (it, i) => UndoClicked((HistoryEntry)it.Tag);
            Controls.Add(PageParts.Header("卸载历史", subtitle));
        }

        public void Reload()
        {
            entries = HistoryStore.Load();
            long freed = entries.Sum(h => h.FreedBytes);
            subtitle.Text = entries.Count == 0 ? "卸载并清理残留后，记录会出现在这里"
                : $"共 {entries.Count} 条记录，累计释放 {PathUtil.FormatSize(freed)}；带备份的记录可以撤销，恢复当时删除的注册表项";
            Fill(entries.Select(e => list.NewItem(e.Name, e)));
        }

        /// <summary>备份文件还在，才能撤销。</summary>
        internal static bool CanUndo(HistoryEntry e) => !string.IsNullOrEmpty(e.BackupFile) && File.Exists(e.BackupFile);

        /// <summary>
        /// 撤销一条记录：把它的注册表备份写回去，restored 是恢复的项数。
        /// 同一次批量清理的各条记录共用一份备份，所以撤销一条就撤销了整批的注册表项。
        /// </summary>
        internal static bool Undo(HistoryEntry e, out int restored, out string error)
        {
            restored = 0;
            error = null;
            // The backup file is checked again here, so a record whose file has vanished returns
            // an error instead of attempting a restore.
            if (!CanUndo(e)) { error = "这条记录的备份文件已不存在"; return false; }
            try { restored = LeftoverCleaner.Restore(e.BackupFile); return true; }
            catch (Exception ex) { error = Diag.Why(ex); return false; }
        }

        void UndoClicked(HistoryEntry e)
        {
            // Collects the other records that share this backup path, compared case-insensitively.
            // Restoring the file also brings back their registry items, so they are named in the
            // prompt. Distinct stops the same name from being listed twice.
            var batch = entries.Where(x => x != e && string.Equals(x.BackupFile, e.BackupFile, StringComparison.OrdinalIgnoreCase))
                               .Select(x => "“" + x.Name + "”").Distinct().ToList();
            string msg = "撤销对“" + e.Name + "”的清理？\n\n将从备份中恢复当时删除的注册表项。";
            if (batch.Count > 0)
                msg += "\n这次清理和 " + string.Join("、", batch) + " 是同一批进行的，共用一份备份，它们的注册表项也会一起恢复。";
            msg += "\n\n删除的文件不在备份里（放入回收站的可以从回收站还原）。";
            if (!Ui.Ask(FindForm(), msg, MessageBoxIcon.Question)) return;
            Diag.Step("撤销“" + e.Name + "”的清理");
            if (Undo(e, out int n, out string error)) Ui.Info(FindForm(), "已恢复 " + n + " 个注册表项。");
            else Ui.Error(FindForm(), "撤销失败：" + error);
        }

        void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            var e = (HistoryEntry)item.Tag;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int mid = cell.Y + cell.Height / 2;
            switch (col)
            {
                case 0:
                    var av = new Rectangle(cell.X + Ui.S(14), mid - Ui.S(20), Ui.S(40), Ui.S(40));
                    PageParts.DrawAvatar(g, av, e.Name);
                    string sub = Stamp(e.Time) + (string.IsNullOrEmpty(e.Publisher) ? "" : "  ·  " + e.Publisher);
                    int tx = av.Right + Ui.S(12);
                    RowList.DrawTwoLines(g, new Rectangle(tx, cell.Y, Math.Max(0, cell.Right - tx - Ui.S(8)), cell.Height),
                        e.Name, sub, Ui.Text, Ui.Muted);
                    break;
                case 1:
                    int x = cell.X + Ui.S(4);
                    // Chips are laid out left to right. Each Chip call returns the x for the next
                    // chip and receives cell.Right as its limit.
                    if (e.Forced) x = PageParts.Chip(g, "强制删除", x, mid, Ui.BlueSoft, Ui.BlueText, cell.Right);
                    if (e.Found == 0) x = PageParts.Chip(g, "没有残留", x, mid, Ui.TileBg, Ui.Muted, cell.Right);
                    else
                    {
                        x = PageParts.Chip(g, "发现 " + e.Found + " 项", x, mid, Ui.TileBg, Ui.Muted, cell.Right);
                        if (e.Deleted > 0) x = PageParts.Chip(g, "已删除 " + e.Deleted, x, mid, Ui.OkSoft, Ui.OkText, cell.Right);
                        if (e.Pending > 0) x = PageParts.Chip(g, "重启后删除 " + e.Pending, x, mid, Ui.AmberSoft, Ui.AmberText, cell.Right);
                        if (e.Failed > 0) x = PageParts.Chip(g, "失败 " + e.Failed, x, mid, Ui.DangerSoft, Ui.DangerText, cell.Right);
                        // Items were found but none were deleted, scheduled or failed, so the
                        // record is marked as not cleaned.
                        if (e.Deleted + e.Pending + e.Failed == 0) PageParts.Chip(g, "未清理", x, mid, Ui.TileBg, Ui.Faint, cell.Right);
                    }
                    break;
                case 2:
                    // The bold font is created for each paint and disposed right after use.
                    using (var bold = new Font(Ui.ItemFont, FontStyle.Bold))
                        RowList.DrawSize(g, e.FreedBytes, bold, cell, Ui.S(16));
                    break;
                case 3:
                    pills.Paint(g, item, cell);
                    break;
            }
        }
    }

    /// <summary>
    /// 历史页和备份页共用的骨架：页头（由子类加上）、带行内按钮的列表，没有行时换成空状态。
    /// </summary>
    internal abstract class RowListPage : Panel
    {
        protected readonly Label subtitle = new Label();
        protected readonly RowList list = new RowList(Ui.S(64));
        protected readonly RowPills pills;
        readonly Panel listHolder, emptyHolder;

        protected RowListPage(int pillColumn, Func<ListViewItem, string[]> pillLabels, EmptyState empty)
        {
            BackColor = Ui.PageBg;
            Padding = PageParts.PagePadding;
            // RowPills attaches its own mouse handlers to the list here, so subclasses only need
            // to handle its Clicked event.
            pills = new RowPills(list, pillColumn, pillLabels);
            listHolder = PageParts.Wrap(list);
            emptyHolder = PageParts.Wrap(empty);
            Controls.Add(listHolder);
            Controls.Add(emptyHolder);
        }

        /// <summary>换上新的一组行。</summary>
        protected void Fill(IEnumerable<ListViewItem> items)
        {
            list.BeginUpdate();
            list.Items.Clear();
            // Hover state is cleared along with the rows because it stores row indexes that would
            // otherwise point at the new rows.
            list.ResetHot();
            pills.Reset();
            foreach (var it in items) list.Items.Add(it);
            list.EndUpdate();
            // Columns are fitted after EndUpdate, once the new rows are in place.
            list.FitColumns();
            // Exactly one of the list card and the empty-state card is visible at any time.
            listHolder.Visible = list.Items.Count > 0;
            emptyHolder.Visible = list.Items.Count == 0;
        }

        /// <summary>“今天 14:05”这样的时间。</summary>
        protected static string Stamp(DateTime t) => PageParts.Day(t) + " " + t.ToString("HH:mm");
    }

    /// <summary>
    /// 行内的胶囊按钮（历史页的“撤销”，备份页的“还原”“删除”）：画在某一列的右侧，
    /// 悬停变色、点击回调。绘制和命中测试用同一个矩形。
    /// </summary>
    internal sealed class RowPills
    {
        readonly RowList list;
        readonly int col;
        readonly Func<ListViewItem, string[]> labels;
        /// <summary>
        /// These hold the hovered row index and the pill index within that row; -1 means none. Both
        /// are indexes, not item references.
        /// </summary>
        int hotItem = -1, hotIndex = -1;

        /// <summary>点中了哪一行的第几个按钮（按 labels 的顺序）。</summary>
        public event Action<ListViewItem, int> Clicked;

        public RowPills(RowList list, int col, Func<ListViewItem, string[]> labels)
        {
            this.list = list; this.col = col; this.labels = labels;
            list.MouseMove += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                // ni holds the row index only when the pointer is over a pill, so hovering
                // elsewhere in a row clears the highlight.
                int i = it == null ? -1 : IndexAt(it, e.Location), ni = i < 0 ? -1 : it.Index;
                list.Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
                // The list is repainted only when the hovered pill changes, not on every mouse
                // move.
                if (ni != hotItem || i != hotIndex) { hotItem = ni; hotIndex = i; list.Invalidate(); }
            };
            list.MouseLeave += (s, e) => { if (hotItem >= 0) { Reset(); list.Invalidate(); } };
            list.MouseClick += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                int i = it == null ? -1 : IndexAt(it, e.Location);
                if (i >= 0) Clicked?.Invoke(it, i);
            };
        }

        public void Reset() { hotItem = hotIndex = -1; }

        Rectangle Rect(Rectangle cell, int i, int n)
        {
            int w = Ui.S(64), gap = Ui.S(8);
            // Pills are right-aligned 16 pixels in from the cell edge, in index order from left to
            // right. Unscaled, with two pills, pill 0 starts at Right-16-2*64-8 and pill 1 at
            // Right-16-64.
            return new Rectangle(cell.Right - Ui.S(16) - (n - i) * w - (n - 1 - i) * gap, cell.Y + (cell.Height - Ui.S(30)) / 2, w, Ui.S(30));
        }

        int IndexAt(ListViewItem it, Point p)
        {
            var texts = labels(it);
            for (int i = 0; i < texts.Length; i++)
                if (Rect(it.SubItems[col].Bounds, i, texts.Length).Contains(p)) return i;
            return -1;
        }

        public void Paint(Graphics g, ListViewItem item, Rectangle cell)
        {
            var texts = labels(item);
            for (int i = 0; i < texts.Length; i++)
            {
                var r = Rect(cell, i, texts.Length);
                bool hot = item.Index == hotItem && i == hotIndex;
                using (var path = Ui.RoundRect(r, r.Height / 2f))
                using (var b = new SolidBrush(hot ? Ui.AccentSoft : item.Selected ? Ui.SelectedTile : Ui.TileBg))
                    g.FillPath(b, path);
                TextRenderer.DrawText(g, texts[i], Ui.SmallFont, r, hot ? Ui.Accent : Ui.Text, Ui.Center);
            }
        }
    }
}
