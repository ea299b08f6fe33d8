/*
 * Shows the leftover items found for one application, lets the user tick which ones to remove, and
 * runs the cleanup. The ticked state lives in the `selected` set, which starts with the
 * recommended items. Toggle, SetAll and the bulk links change it, UpdateSummary reports it in the
 * footer, and PaintCell reads it when it owner-draws each row. The filter bar sets filterKey, and
 * Populate rebuilds the visible rows from `items` through InFilter without touching the ticks.
 * CleanSelected confirms, runs LeftoverCleaner.Clean under a progress dialog and hands the outcome
 * to ShowResult, which swaps the list and footer for the result panel and exposes Result and
 * FreedBytes to the caller.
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
    /// Dialog opened centred on its parent and kept out of the taskbar; it has two phases: the
    /// selection list, and then the result panel after a clean.
    /// </summary>
    internal sealed class LeftoverForm : Form
    {
        private readonly InstalledApp app;
        private readonly List<LeftoverItem> items;
        /// <summary>
        /// Items ticked for cleanup, separate from the list view's highlighted row. Items hidden by
        /// the current filter stay in the set, so counts and the clean action cover every category.
        /// </summary>
        private readonly HashSet<LeftoverItem> selected;
        /// <summary>
        /// Disposed in Dispose whether the caller passed it in or it was loaded here.
        /// </summary>
        private readonly Bitmap appIcon;

        /// <summary>
        /// Result and FreedBytes are set only by ShowResult; if the form closes before a clean they
        /// stay null and 0.
        /// </summary>
        public CleanResult Result { get; private set; }
        public long FreedBytes { get; private set; }

        private readonly LeftoverHero hero;
        private readonly SegmentBar filter = new SegmentBar();
        private readonly RowList list = new RowList(Ui.S(58));
        private readonly CardPanel listCard = new CardPanel();
        private readonly Panel footer = new Panel();
        private readonly CheckToggle chkRecycle = new CheckToggle();
        private readonly Label selectionInfo = new Label();
        private readonly ModernButton btnClean = Ui.MakeButton("清理选中项", true, "\uE74D");
        private readonly ModernButton btnCancel = Ui.MakeButton("暂不清理");
        private readonly ResultPanel result = new ResultPanel();
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Matches the keys registered on the filter bar; any other value shows every item.
        /// </summary>
        private string filterKey = "all";

        public LeftoverForm(InstalledApp app, List<LeftoverItem> items, Bitmap icon = null)
        {
            this.app = app;
            this.items = items;
            selected = new HashSet<LeftoverItem>(items.Where(i => i.Recommended));
            // Falls back from the caller's icon, to the app's own icon, to the default icon.
            appIcon = icon ?? IconLoader.Load(app, Ui.S(40)) ?? IconLoader.Default(Ui.S(40));

            Text = "残留清理 - " + app.Name;
            Font = Ui.Font;
            ClientSize = new Size(Ui.S(1000), Ui.S(700));
            MinimumSize = new Size(Ui.S(760), Ui.S(540));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Ui.PageBg;
            Padding = new Padding(Ui.S(20), Ui.S(16), Ui.S(20), 0);
            KeyPreview = true;
            Ui.StyleTitleBar(this, Ui.PageBg);
            // If extracting the executable's icon fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            hero = new LeftoverHero(app, items, appIcon) { Dock = DockStyle.Top };
            Panel gap = new Panel { Dock = DockStyle.Top, Height = Ui.S(16), BackColor = Ui.PageBg };

            BuildListCard();
            BuildFooter();

            chkRecycle.Checked = Settings.Current.RecycleByDefault;

            result.Dock = DockStyle.Fill;
            result.Visible = false;
            // Only the result panel's Done action sets DialogResult to OK; closing through the
            // cancel button does not.
            result.Done += () => { DialogResult = DialogResult.OK; Close(); };

            Panel bottomGap = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(16), BackColor = Ui.PageBg };

            // WinForms docks the last-added control first, so the footer takes the bottom edge,
            // the hero and gap stack at the top, bottomGap sits above the footer, and the list
            // card (or the hidden result panel) fills what remains.
            Controls.Add(result);
            Controls.Add(listCard);
            Controls.Add(bottomGap);
            Controls.Add(gap);
            Controls.Add(hero);
            Controls.Add(footer);
            CancelButton = btnCancel;
            // Runs last because UpdateSummary sizes btnClean and lays out the footer, which must
            // already be built.
            Populate();
        }

        // ---------------------------------------------------------------- 清理表卡片

        private void BuildListCard()
        {
            listCard.Dock = DockStyle.Fill;
            listCard.Padding = new Padding(Ui.S(6), Ui.S(4), Ui.S(4), Ui.S(8));

            TableLayoutPanel bar = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = Ui.S(56), ColumnCount = 3, RowCount = 1,
                Padding = new Padding(Ui.S(10), Ui.S(10), Ui.S(10), Ui.S(10)), BackColor = Ui.Surface
            };
            // Three columns: the filter on the left, a stretching spacer, and the bulk-select
            // links on the right.
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // The counts are taken once from the full item list; "system" counts everything that
            // is neither file system nor registry, matching InFilter.
            filter.Add("all", "全部", items.Count);
            filter.Add("files", "文件", items.Count(i => i.IsFileSystem));
            filter.Add("registry", "注册表", items.Count(i => i.IsRegistry));
            filter.Add("system", "服务与任务", items.Count(i => !i.IsFileSystem && !i.IsRegistry));
            filter.Anchor = AnchorStyles.Left;
            // Changing the category rebuilds the rows and keeps the existing ticks.
            filter.SelectedChanged += key => { filterKey = key; Populate(); };

            FlowLayoutPanel bulk = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false, BackColor = Ui.Surface, Margin = Padding.Empty };
            foreach ((string label, bool all) in new[] { ("全选", true), ("全不选", false) })
            {
                LinkLabel link = new LinkLabel
                {
                    Text = label, AutoSize = true, LinkColor = Ui.Accent, ActiveLinkColor = Ui.AccentPressed,
                    LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(Ui.S(12), Ui.S(4), 0, 0)
                };
                // Each foreach iteration has its own `all`, so one link ticks and the other
                // unticks.
                link.LinkClicked += (s, e) => SetAll(all);
                bulk.Controls.Add(link);
            }

            bar.Controls.Add(filter, 0, 0);
            bar.Controls.Add(bulk, 2, 0);

            list.Columns.Add("项目", Ui.S(420));
            list.Columns.Add("说明", Ui.S(200));
            list.Columns.Add("大小", Ui.S(90));
            list.PaintCell = PaintCell;
            list.MouseDown += (s, e) =>
            {
                var item = list.GetItemAt(e.X, e.Y);
                if (item == null || e.Button != MouseButtons.Left) return;
                // Only left clicks in the first 46 scaled pixels of a row toggle it. That zone
                // covers the checkbox PaintCell draws at 16 to 34 pixels; clicks elsewhere only
                // highlight the row.
                if (e.X - item.Bounds.X < Ui.S(46)) Toggle(item);
            };
            list.KeyDown += (s, e) =>
            {
                // Space toggles only the first highlighted row.
                if (e.KeyCode == Keys.Space && list.SelectedItems.Count > 0) { Toggle(list.SelectedItems[0]); e.Handled = true; }
            };
            list.DoubleClick += (s, e) => OpenSelected();
            list.MouseMove += (s, e) =>
            {
                var hit = list.GetItemAt(e.X, e.Y);
                string text = hit == null ? null : ((LeftoverItem)hit.Tag).Path;
                // The tooltip shows the hovered item's full path and is reassigned only when the
                // text changes, not on every mouse move within the same row.
                if (tip.GetToolTip(list) != text) tip.SetToolTip(list, text);
            };

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem miToggle = new ToolStripMenuItem("勾选 / 取消勾选", null, (s, e) => { if (list.SelectedItems.Count > 0) Toggle(list.SelectedItems[0]); }) { ShortcutKeyDisplayString = "Space" };
            ToolStripMenuItem miOpen = new ToolStripMenuItem("打开所在位置(&O)", null, (s, e) => OpenSelected());
            ToolStripMenuItem miCopy = new ToolStripMenuItem("复制路径(&C)", null, (s, e) => { var it = Selected; if (it != null) Clipboard.SetText(it.Path); });
            menu.Items.AddRange(new ToolStripItem[] { miToggle, new ToolStripSeparator(), miOpen, miCopy });
            // The menu does not open when no row is highlighted. Open location is disabled for
            // services and tasks because OpenSelected handles only files, folders and registry
            // entries.
            menu.Opening += (s, e) => { var it = Selected; if (it == null) { e.Cancel = true; return; } miOpen.Enabled = it.IsFileSystem || it.IsRegistry; };
            list.ContextMenuStrip = menu;

            Panel divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border };
            list.Dock = DockStyle.Fill;
            listCard.Controls.Add(list);
            // Added in reverse of the visual order, so the bar docks at the top, the divider under
            // it, and the list fills the rest.
            listCard.Controls.Add(divider);
            listCard.Controls.Add(bar);
        }

        // ---------------------------------------------------------------- 底栏

        private void BuildFooter()
        {
            footer.Dock = DockStyle.Bottom;
            footer.Height = Ui.S(72);
            footer.BackColor = Ui.Surface;
            footer.Paint += (s, e) =>
            {
                // Draws a one-pixel border along the top edge of the footer.
                using (Pen pen = new Pen(Ui.Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            chkRecycle.Text = "删除的文件放入回收站";
            chkRecycle.BackColor = Ui.Surface;
            tip.SetToolTip(chkRecycle, "更安全，但文件会暂时占用磁盘空间，直到清空回收站");

            selectionInfo.AutoSize = true;
            selectionInfo.ForeColor = Ui.Muted;

            foreach (ModernButton b in new[] { btnClean, btnCancel })
            {
                b.AutoSize = false;
                b.Height = Ui.S(42);
                b.CornerRadius = Ui.S(21);
            }
            btnClean.Font = new Font(Ui.Font, FontStyle.Bold);
            btnCancel.Width = Ui.S(112);
            btnClean.Click += (s, e) => CleanSelected();
            btnCancel.Click += (s, e) => Close();

            footer.Controls.AddRange(new Control[] { chkRecycle, selectionInfo, btnClean, btnCancel });
            // Manual layout, centred vertically: the checkbox and selection text on the left, the
            // clean button at the right edge, and cancel to its left, sharing its top.
            footer.Layout += (s, e) =>
            {
                int m = Ui.S(24);
                int mid = footer.Height / 2;
                chkRecycle.Location = new Point(m, mid - chkRecycle.Height / 2);
                selectionInfo.Location = new Point(chkRecycle.Right + Ui.S(24), mid - selectionInfo.Height / 2);
                btnClean.Location = new Point(footer.Width - m - btnClean.Width, mid - btnClean.Height / 2);
                btnCancel.Location = new Point(btnClean.Left - Ui.S(10) - btnCancel.Width, btnClean.Top);
            };
        }

        // ---------------------------------------------------------------- 数据

        private bool InFilter(LeftoverItem i)
        {
            // Applies the current category to one item; used by Populate and SetAll.
            switch (filterKey)
            {
                case "files": return i.IsFileSystem;
                case "registry": return i.IsRegistry;
                case "system": return !i.IsFileSystem && !i.IsRegistry;
                default: return true;
            }
        }

        /// <summary>
        /// Each row's Tag holds its LeftoverItem, which PaintCell, Toggle, the tooltip and Selected
        /// cast back.
        /// </summary>
        private void Populate()
        {
            list.BeginUpdate();
            list.Items.Clear();
            list.ResetHot();
            foreach (LeftoverItem it in items.Where(InFilter))
                list.Items.Add(list.NewItem(it.Path, it));
            list.EndUpdate();
            list.FitColumns();
            list.SetEmptyText("该分类下没有残留");
            UpdateSummary();
        }

        /// <summary>
        /// The highlighted row's item, which is not the same as the ticked items; null when no row
        /// is highlighted.
        /// </summary>
        private LeftoverItem Selected => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as LeftoverItem : null;

        private void Toggle(ListViewItem it)
        {
            LeftoverItem item = (LeftoverItem)it.Tag;
            // Remove returns false when the item was not ticked, in which case it is added, so one
            // call flips the state.
            if (!selected.Remove(item)) selected.Add(item);
            // Only the toggled row is repainted.
            list.Invalidate(it.Bounds);
            UpdateSummary();
        }

        /// <summary>
        /// Affects only items in the current category. For example, choosing Select none under the
        /// registry filter unticks registry items and leaves ticked files alone.
        /// </summary>
        private void SetAll(bool value)
        {
            foreach (LeftoverItem item in items.Where(InFilter))
            {
                if (value) selected.Add(item); else selected.Remove(item);
            }
            list.Invalidate();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Adds up only positive sizes of all ticked items, including hidden ones. For example,
            // ticked sizes 1024, 0 and -1 give 1024, and the freeable-space text appears only when
            // the total is above zero.
            long total = selected.Where(i => i.Size > 0).Sum(i => i.Size);
            selectionInfo.Text = string.Format("已选 {0} / {1} 项", selected.Count, items.Count)
                               + (total > 0 ? "　·　可释放 " + PathUtil.FormatSize(total) : "");
            btnClean.Text = selected.Count > 0 ? string.Format("清理选中项 ({0})", selected.Count) : "清理选中项";
            // The button is at least 170 scaled pixels wide, or the width of its text plus 64,
            // whichever is larger.
            btnClean.Width = Math.Max(Ui.S(170), TextRenderer.MeasureText(btnClean.Text, btnClean.Font).Width + Ui.S(64));
            btnClean.Enabled = selected.Count > 0;
            // Re-runs the footer layout so the cancel button moves with the clean button's new
            // width.
            footer.PerformLayout();
        }

        // ---------------------------------------------------------------- 交互

        private void OpenSelected()
        {
            LeftoverItem it = Selected;
            if (it == null) return;
            // Opens a folder or a file's location only if it still exists on disk; otherwise
            // registry items open in the registry editor, and anything else does nothing.
            if (it.Kind == LeftoverKind.Folder && Directory.Exists(it.Path)) { Ui.OpenFolder(it.Path); return; }
            if (it.Kind == LeftoverKind.File && File.Exists(it.Path)) { Ui.OpenFolder(it.Path, true); return; }
            if (it.IsRegistry) Ui.OpenRegedit(RegistryUtil.FullPath(it.Hive, it.KeyPath));
        }

        /// <summary>
        /// Registry kinds keep the light palette as it is; the other kinds go through Ui.Soft,
        /// which takes and returns background first, then foreground.
        /// </summary>
        private static (string icon, Color fg, Color bg) KindStyle(LeftoverKind k)
        {
            (string icon, Color fg, Color bg) = KindStyleLight(k);
            if (k == LeftoverKind.RegistryKey || k == LeftoverKind.RegistryValue) return (icon, fg, bg);
            (Color bg2, Color fg2) = Ui.Soft(bg, fg);
            return (icon, fg2, bg2);
        }

        private static (string icon, Color fg, Color bg) KindStyleLight(LeftoverKind k)
        {
            switch (k)
            {
                case LeftoverKind.Folder: return ("\uE8B7", Color.FromArgb(0xBA, 0x75, 0x17), Color.FromArgb(0xFD, 0xF3, 0xE1));
                case LeftoverKind.File: return ("\uE8A5", Ui.BlueText, Ui.BlueSoft);
                case LeftoverKind.RegistryKey:
                case LeftoverKind.RegistryValue: return ("\uE943", Ui.Accent, Ui.AccentSoft);
                case LeftoverKind.Service: return ("\uE713", Color.FromArgb(0x0F, 0x6E, 0x56), Color.FromArgb(0xE1, 0xF5, 0xEE));
                default: return ("\uE787", Color.FromArgb(0x99, 0x35, 0x56), Color.FromArgb(0xFB, 0xEA, 0xF0));
            }
        }

        /// <summary>
        /// Abbreviates only the local-machine and current-user hive prefixes; other roots are left
        /// unchanged.
        /// </summary>
        private static string ShortHive(string path)
            => path.Replace("HKEY_LOCAL_MACHINE\\", "HKLM\\").Replace("HKEY_CURRENT_USER\\", "HKCU\\");

        /// <summary>
        /// Builds the two text lines for column 0 by kind. A trailing backslash is trimmed so a
        /// folder shows its own name: "C:\A\B\" gives "B". With no backslash, LastIndexOf returns
        /// -1 and Substring(0) keeps the whole string.
        /// </summary>
        private static void Lines(LeftoverItem i, out string title, out string sub)
        {
            switch (i.Kind)
            {
                case LeftoverKind.Folder:
                case LeftoverKind.File:
                    title = Path.GetFileName(i.Path.TrimEnd('\\')); sub = i.Path; break;
                case LeftoverKind.RegistryKey:
                    title = i.KeyPath.Substring(i.KeyPath.LastIndexOf('\\') + 1);
                    sub = ShortHive(RegistryUtil.FullPath(i.Hive, i.KeyPath)); break;
                case LeftoverKind.RegistryValue:
                    title = string.IsNullOrEmpty(i.ValueName) ? "(默认值)" : i.ValueName;
                    sub = ShortHive(RegistryUtil.FullPath(i.Hive, i.KeyPath)); break;
                case LeftoverKind.Service:
                    title = i.Path; sub = i.Reason; break;
                default:
                    // Scheduled tasks and any other kind show the last segment of Name, with the
                    // full name prefixed in the sub line.
                    title = i.Name.Substring(i.Name.LastIndexOf('\\') + 1); sub = "计划任务 " + i.Name; break;
            }
        }

        /// <summary>
        /// Called by the list for each cell. Column 0 is checkbox, kind tile and two text lines;
        /// column 1 is the reason pill; column 2 is the size.
        /// </summary>
        private void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            LeftoverItem it = (LeftoverItem)item.Tag;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            switch (col)
            {
                case 0:
                {
                    int cb = Ui.S(18);
                    // At x + 16 with size 18, this box lies inside the 46-pixel click zone that
                    // MouseDown uses to toggle.
                    Ui.DrawCheckBox(g, new Rectangle(cell.X + Ui.S(16), cell.Y + (cell.Height - cb) / 2, cb, cb),
                        selected.Contains(it), false);
                    var (icon, fg, bg) = KindStyle(it.Kind);
                    int t = Ui.S(36);
                    Rectangle tile = new Rectangle(cell.X + Ui.S(48), cell.Y + (cell.Height - t) / 2, t, t);
                    using (GraphicsPath p = Ui.RoundRect(tile, Ui.S(9))) using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, p);
                    using (Font fi = Ui.IconFont(12f))
                        TextRenderer.DrawText(g, icon, fi, tile, fg,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                    Lines(it, out string title, out string sub);
                    // The text starts 12 scaled pixels after the tile, which runs from x + 48 to x
                    // + 84.
                    int x = tile.Right + Ui.S(12);
                    // Clamped to zero so a very narrow column does not produce a negative width.
                    Rectangle text = new Rectangle(x, cell.Y, Math.Max(0, cell.Right - x - Ui.S(8)), cell.Height);
                    int h1 = Ui.ItemFont.Height, h2 = Ui.SmallFont.Height;
                    // Centres the title and subtitle block, with 1 pixel between them, vertically
                    // in the cell.
                    int top = cell.Y + (cell.Height - h1 - h2 - Ui.S(1)) / 2;
                    bool on = selected.Contains(it);
                    // Unticked items draw their title muted.
                    TextRenderer.DrawText(g, title, Ui.ItemFont, new Rectangle(text.X, top, text.Width, h1),
                        on ? Ui.Text : Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, sub, Ui.SmallFont, new Rectangle(text.X, top + h1 + Ui.S(1), text.Width, h2),
                        Ui.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    break;
                }
                case 1:
                {
                    string reason = it.Reason ?? "";
                    bool mark = !it.Recommended;
                    // For items that are not recommended, the reason is cut before the first
                    // full-width parenthesis, and an amber "可能共用" tag is drawn in front of it.
                    if (mark && reason.Contains("（")) reason = reason.Substring(0, reason.IndexOf('（'));
                    Size s = TextRenderer.MeasureText(g, reason, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    int avail = cell.Width - Ui.S(16);
                    Rectangle pill = new Rectangle(cell.X + Ui.S(4), cell.Y + cell.Height / 2 - Ui.S(12),
                                                   Math.Min(s.Width + Ui.S(18), avail), Ui.S(24));
                    if (mark)
                    {
                        string extra = "可能共用";
                        Size s2 = TextRenderer.MeasureText(g, extra, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        Rectangle tag = new Rectangle(pill.X, pill.Y, s2.Width + Ui.S(16), pill.Height);
                        using (GraphicsPath p = Ui.RoundRect(tag, Ui.S(12))) using (SolidBrush b = new SolidBrush(Ui.AmberSoft)) g.FillPath(b, p);
                        TextRenderer.DrawText(g, extra, Ui.SmallFont, tag, Ui.AmberText,
                            TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        // After the tag, the cap shrinks by the tag width plus 6. With a 70-pixel
                        // tag, the pill becomes min(118, 184 - 76) = 108.
                        pill = new Rectangle(tag.Right + Ui.S(6), pill.Y, Math.Min(s.Width + Ui.S(18), avail - tag.Width - Ui.S(6)), pill.Height);
                    }
                    // The pill is skipped entirely when 30 scaled pixels or less remain.
                    if (pill.Width > Ui.S(30))
                    {
                        using (GraphicsPath p = Ui.RoundRect(pill, Ui.S(12))) using (SolidBrush b = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.TileBg)) g.FillPath(b, p);
                        TextRenderer.DrawText(g, reason, Ui.SmallFont, pill, Ui.Muted,
                            TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    }
                    break;
                }
                case 2:
                {
                    Rectangle r = new Rectangle(cell.X, cell.Y, cell.Width - Ui.S(16), cell.Height);
                    // Right-aligned with a 16-pixel margin; a size of zero or less shows a faint
                    // dash.
                    TextRenderer.DrawText(g, it.Size > 0 ? PathUtil.FormatSize(it.Size) : "—", Ui.Font, r,
                        it.Size > 0 ? Ui.Text : Ui.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- 清理

        private void CleanSelected()
        {
            // Keeps the order of `items` instead of the hash set's order.
            List<LeftoverItem> chosen = items.Where(i => selected.Contains(i)).ToList();
            if (chosen.Count == 0) return;

            string msg = string.Format("确定清理选中的 {0} 项残留吗？", chosen.Count);
            // The permanent-deletion warning appears only when the recycle option is off and
            // file-system items are chosen.
            if (!chkRecycle.Checked && chosen.Any(i => i.IsFileSystem)) msg += "\n\n文件将被永久删除。";
            if (chosen.Any(i => i.IsRegistry)) msg += "\n注册表项会先自动备份，可在“备份与恢复”中还原。";
            if (!Ui.Ask(this, msg, MessageBoxIcon.Warning)) return;

            // Read once before the work starts, so the cleaner gets a fixed value.
            bool recycle = chkRecycle.Checked;
            CleanResult r;
            try
            {
                Diag.Step("清理“" + app.Name + "”的残留");
                // If the clean throws, the error is shown and the form stays on the list with the
                // ticks unchanged.
                r = ProgressForm.Run(this, "正在清理", "正在清理残留…",
                    (p, ct) => LeftoverCleaner.Clean(app, chosen, recycle, p));
            }
            catch (Exception ex) { Ui.Error(this, "清理失败：" + ex.Message); return; }

            // Only deleted file-system items count as freed space; registry and other items are
            // left out even when they have a size.
            long freed = chosen.Where(i => i.IsFileSystem && i.Size > 0 && r.Outcomes.TryGetValue(i, out var o) && o == ItemOutcome.Deleted).Sum(i => i.Size);
            // Registry and other items do not add to the freed total, as the comment above says,
            // but they are still reported in the result panel.
            ShowResult(r, freed);
        }

        /// <summary>
        /// Switches the form to its result phase. The hero shows success only when r.Failed is 0,
        /// Esc no longer closes the form, and Enter triggers the panel's Done button.
        /// </summary>
        internal void ShowResult(CleanResult r, long freedBytes)
        {
            Result = r;
            FreedBytes = freedBytes;
            listCard.Visible = false;
            footer.Visible = false;
            result.Show(app, r, FreedBytes);
            result.Visible = true;
            result.BringToFront();
            hero.SetDone(r.Failed == 0);
            CancelButton = null;
            AcceptButton = result.DoneButton;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the app icon and tooltip only on an explicit dispose, not from the
            // finalizer.
            if (disposing) { appIcon?.Dispose(); tip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
