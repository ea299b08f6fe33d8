/*
 * Shows which program opens each of a fixed set of common file types, and finds file types whose
 * associated program is broken. Activate loads once through Reload, which queries the common
 * extensions on a worker thread, caches their icons, rebuilds the list, and then starts ScanBroken
 * over every registered extension. Rebuild picks the rows from one of three sources: search
 * results first, otherwise the broken list for the "失效" tab, otherwise the common list filtered by
 * tab. Change hands one extension to the Windows chooser, and Watch polls it afterwards; Apply
 * patches that one row in place instead of rebuilding. PaintCell custom-draws both columns, and
 * ChangeRect is shared between painting and mouse hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// “默认打开方式”：把 Windows 藏得最深的文件关联摆出来。它的价值在两端——
    /// 平时能看清常见文件各由谁打开、双击会发生什么；真出事时（比如某次
    /// 更新删掉了某个播放器）能指出哪些扩展名的关联已经指向一个不存在
    /// 的程序，并一键重新指定。修复走的是系统自带的“选择程序”弹窗。
    /// </summary>
    internal sealed class OpenWithPage : Panel
    {
        /// <summary>
        /// Fallback glyph for a non-store program whose icon is not in the cache.
        /// </summary>
        const string GlyphOpenWith = "\uE7AC";

        // 常见扩展名的分类颜色：和“人的归属”页同一组色账，只换语义。
        static readonly Dictionary<string, (Color bg, Color fg)> GroupColors = new Dictionary<string, (Color, Color)>
        {
            // Keys must equal the AssocInfo.Group strings, which also serve as tab keys; PaintCell
            // gives a row with a null or unlisted group the plain TileBg/Muted colors.
            ["图片"] = (Color.FromArgb(225, 245, 238), Color.FromArgb(15, 110, 86)),
            ["视频"] = (Color.FromArgb(251, 234, 240), Color.FromArgb(153, 53, 86)),
            ["音频"] = (Color.FromArgb(250, 238, 218), Color.FromArgb(133, 79, 11)),
            ["文档"] = (Color.FromArgb(230, 241, 251), Color.FromArgb(24, 95, 165)),
            ["文本"] = (Color.FromArgb(241, 239, 232), Color.FromArgb(95, 94, 90)),
            ["压缩包"] = (Color.FromArgb(250, 236, 231), Color.FromArgb(153, 60, 29)),
            ["网页与邮件"] = (Color.FromArgb(238, 237, 254), Color.FromArgb(83, 74, 183)),
        };

        readonly Label subtitle = new Label();
        readonly SearchBox search = new SearchBox { Width = Ui.S(230) };
        readonly SegmentBar tabs = new SegmentBar();
        readonly AlertStrip alert = new AlertStrip { Dock = DockStyle.Top, Visible = false };
        readonly Panel alertGap = PageParts.Gap(Ui.S(12));
        readonly RowList list = new RowList(Ui.S(64));
        /// <summary>
        /// Debounces typing: every text change restarts this timer, so RunSearch fires only after
        /// 300 ms without a keystroke.
        /// </summary>
        readonly Timer searchTimer = new Timer { Interval = 300 };
        /// <summary>
        /// Icons are cached per executable path, ignoring case. LoadIcons fills the cache and
        /// PaintCell reads it, so a row only shows an icon that was loaded before it was painted.
        /// </summary>
        readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        string group = "全部";
        /// <summary>
        /// common stays null until the first Reload finishes, and broken stays null until the first
        /// scan finishes; Rebuild uses these nulls to show loading text. A non-null searchResults
        /// means search mode and overrides the selected tab.
        /// </summary>
        List<AssocInfo> common, broken, searchResults;
        List<string> registered;      // 全部已登记的扩展名：扫哪些、搜哪些都从这里来
        /// <summary>
        /// loading and scanning stop overlapping Reload and ScanBroken runs; hotChange is true
        /// while the pointer is over the Change button of the hot row.
        /// </summary>
        bool loading, scanning, hotChange;
        /// <summary>
        /// hotItem is the index of the row under the mouse, or -1. Each RunSearch increments
        /// searchVersion, so a slower earlier search can tell it is stale and drop its results.
        /// </summary>
        int hotItem = -1, searchVersion;
        /// <summary>
        /// Only one watch runs at a time; Watch stops the previous timer before creating a new one.
        /// </summary>
        Timer watchTimer;

        public OpenWithPage()
        {
            BackColor = Ui.PageBg;
            Padding = PageParts.PagePadding;
            search.SetCue("搜索扩展名，如 psd");
            search.Box.TextChanged += (s, e) => { searchTimer.Stop(); searchTimer.Start(); };
            // Stopping the timer inside Tick makes each pause in typing run exactly one search.
            searchTimer.Tick += (s, e) => { searchTimer.Stop(); RunSearch(); };

            var sysDefault = Ui.MakeButton("系统默认应用", false, "\uE713");
            sysDefault.Click += (s, e) => FileAssoc.OpenDefaultAppsSettings();
            var refresh = Ui.MakeButton("刷新", false, "\uE72C");
            refresh.Click += (s, e) => Reload();

            tabs.BackColor = Ui.PageBg;
            tabs.Add("全部", "全部", -1);
            // One tab per common group, keyed by the group name; Rebuild compares that key with
            // AssocInfo.Group.
            foreach (var g in FileAssoc.Common) tabs.Add(g.Group, g.Group, -1);
            tabs.Add("失效", "失效", -1);
            tabs.SelectedChanged += key =>
            {
                group = key;
                // Clearing the box fires TextChanged, which restarts the debounce; the later
                // RunSearch with an empty query then sets searchResults to null and rebuilds.
                if (search.Box.TextLength > 0) search.Box.Clear();
                Rebuild();
            };
            // 标签条放进一个固定高度的容器，垂直居中。
            var tabRow = new Panel { Dock = DockStyle.Top, Height = Ui.S(46), BackColor = Ui.PageBg };
            tabRow.Controls.Add(tabs);
            // Recomputed on every layout so the tab strip stays vertically centred when the row's
            // height changes.
            tabRow.Layout += (s, e) => tabs.Location = new Point(0, (tabRow.Height - tabs.Height) / 2);

            // Clicking the alert does what a tab switch does, but sets group and rebuilds
            // directly.
            alert.Click += (s, e) => { tabs.Select("失效"); group = "失效"; if (search.Box.TextLength > 0) search.Box.Clear(); Rebuild(); };

            list.Columns.Add("文件类型与打开方式", Ui.S(600));
            list.Columns.Add("操作", Ui.S(110));
            list.PaintCell = PaintCell;
            list.MouseMove += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                // Hit-tests against the same ChangeRect that PaintCell draws, so the clickable
                // area matches the pill exactly.
                var hc = it != null && ChangeRect(it.SubItems[1].Bounds).Contains(e.Location);
                var ni = it != null ? it.Index : -1;
                list.Cursor = hc ? Cursors.Hand : Cursors.Default;
                // Repaints only when the hot row or the button-hover state actually changes, not
                // on every mouse move.
                if (ni != hotItem || hc != hotChange) { hotItem = ni; hotChange = hc; list.Invalidate(); }
            };
            list.MouseLeave += (s, e) => { hotItem = -1; hotChange = false; list.Invalidate(); };
            list.MouseClick += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                if (it != null && ChangeRect(it.SubItems[1].Bounds).Contains(e.Location)) Change((AssocInfo)it.Tag);
            };
            // Double-click and Enter act on the selected row as a whole, without aiming at the
            // button.
            list.DoubleClick += (s, e) => { if (list.SelectedItems.Count > 0) Change((AssocInfo)list.SelectedItems[0].Tag); };
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && list.SelectedItems.Count > 0)
                { Change((AssocInfo)list.SelectedItems[0].Tag); e.Handled = e.SuppressKeyPress = true; }
            };

            var tableWrap = PageParts.Wrap(list);
            // 从上往下压栈：先是表格体，再是标签行、告警条、页头；
            // 页头上方的边距由 Padding 提供。
            Controls.Add(tableWrap);
            Controls.Add(PageParts.Gap(Ui.S(4)));
            Controls.Add(tabRow);
            Controls.Add(alertGap);
            Controls.Add(alert);
            Controls.Add(PageParts.Header("默认打开方式", subtitle, search, sysDefault, refresh));
            // The gap is shown and hidden together with the alert in UpdateBrokenUi.
            alertGap.Visible = false;

            subtitle.Text = "查看每种文件用什么程序打开；点“更改”选择新程序并点“始终”，Windows 会用它打开一个示例文件，关掉即可";
        }

        public void Activate()
        {
            // Loads lazily on the first activation only; later reloads come from the refresh
            // button.
            if (common == null && !loading) Reload();
        }

        async void Reload()
        {
            // A refresh click during a load is ignored.
            if (loading) return;
            loading = true;
            Diag.Step("读取默认打开方式");
            list.SetEmptyText("正在读取…");
            try
            {
                // Runs one Query per common extension on the thread pool. If anything throws, the
                // list becomes empty, so the page shows "没有内容" instead of staying on the loading
                // text.
                common = await System.Threading.Tasks.Task.Run(() =>
                    FileAssoc.CommonExts.Select(e => FileAssoc.Query(e, true)).ToList());
                // Runs after the await on the UI thread, so the icon cache is only touched from
                // the UI thread.
                LoadIcons(common);
            }
            catch { common = new List<AssocInfo>(); }
            loading = false;
            // The page may have been disposed while the query was running.
            if (IsDisposed) return;
            Rebuild();
            // The scan starts only after the common list has loaded; the scanning flag keeps a
            // refresh during a scan from starting a second one.
            if (!scanning) ScanBroken();
        }

        // 扫全部已登记扩展名是为了告警自检，不属于“加载页面”这条主路径，
        // 所以它自己在后台跑，每次都从当前登记表重新取，不做进程内缓存——
        // 页面打开后装上的软件，下次回来就能看到它带来的失效关联。
        async void ScanBroken()
        {
            scanning = true;
            List<AssocInfo> found;
            try
            {
                found = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Stored for RunSearch, which reads the registry list itself while this is
                    // still null.
                    registered = FileAssoc.RegisteredExtensions();
                    return registered.Select(e => FileAssoc.Query(e, true))
                                     .Where(a => a.Broken).ToList();
                });
            }
            catch { found = new List<AssocInfo>(); }
            scanning = false;
            if (IsDisposed) return;
            // 常见扩展名排前面；其余按扩展名排序，列表始终稳定。
            var commonSet = new HashSet<string>(FileAssoc.CommonExts, StringComparer.OrdinalIgnoreCase);
            // Example: if only .b is common, found [.c, .b, .a] becomes [.b, .a, .c].
            broken = found.OrderBy(a => commonSet.Contains(a.Ext) ? 0 : 1)
                          .ThenBy(a => a.Ext, StringComparer.Ordinal).ToList();
            UpdateBrokenUi();
        }

        /// <summary>
        /// 把“失效”这件事同时反映到告警条、分段条的数字和“失效”列表。
        /// 弹窗选完、修复完、重新扫完都走这里。
        /// refreshSelf = false 供修复路径用：它会就地把那一行换成修好的样子，
        /// 这时重建整张表既抖又多余。
        /// </summary>
        void UpdateBrokenUi(bool refreshSelf = true)
        {
            // A scan that has not finished (null) counts as zero, so the alert stays hidden.
            int n = broken?.Count ?? 0;
            alert.Visible = alertGap.Visible = n > 0;
            if (n > 0)
            {
                // Example: with n = 8, the first six display names are joined with "、" and " 等" is
                // appended.
                var names = broken.Take(6).Select(a => a.Display);
                alert.Text = $"发现 {n} 种文件的打开方式已失效（{string.Join("、", names)}{(n > 6 ? " 等" : "")}）：打开它们的程序已不存在，双击会报错。点这里查看";
            }
            tabs.SetCount("失效", n);
            // The list is rebuilt only when the "失效" tab is the one being viewed.
            if (refreshSelf && group == "失效") Rebuild();
        }

        void RunSearch()
        {
            // Normalises the query, e.g. " *.PSD " becomes "psd", so it matches extensions without
            // their dot.
            var q = search.Box.Text.Trim().TrimStart('.', '*').ToLowerInvariant();
            // The version is bumped before the empty check, so clearing the box also discards any
            // search still running.
            var version = ++searchVersion;
            if (q.Length == 0) { searchResults = null; Rebuild(); return; }
            list.SetEmptyText("正在搜索…");
            // “任意扩展名”的本质是把登记表里搜到的扩展名当表格来读——
            // 探测是磁盘读写，必须后台做，否则输入时界面会顿。
            System.Threading.Tasks.Task.Run(() =>
            {
                // Substring(1) drops each extension's leading dot. Ranking puts an exact match at
                // 0, a prefix match at 1 and any other substring at 2, then shorter extensions
                // first, capped at 120. For "ps": .ps, then .psd, then .eps.
                var exts = (registered ?? FileAssoc.RegisteredExtensions())
                    .Where(e => e.Substring(1).Contains(q))
                    .OrderBy(e => e.Substring(1) == q ? 0 : e.Substring(1).StartsWith(q) ? 1 : 2)
                    .ThenBy(e => e.Length).Take(120).ToList();
                // 协议也能搜，搜“http”就该看到它；排在扩展名前面。
                if ("http".StartsWith(q) || "https".StartsWith(q) || "mailto".StartsWith(q))
                    exts.InsertRange(0, new[] { "http", "https", "mailto" }.Where(p => p.StartsWith(q)));
                return exts.Select(e => FileAssoc.Query(e, true)).ToList();
            }).ContinueWith(t =>
            {
                // Drops the result if the page is gone or a newer search has started.
                if (IsDisposed || version != searchVersion) return;
                // A faulted search gives an empty list, which shows "没有找到这个扩展名".
                searchResults = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : new List<AssocInfo>();
                LoadIcons(searchResults);
                Rebuild();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Skips broken entries, store apps, entries without a path, and paths already cached, so
        /// each executable is loaded at most once at 24 px (scaled).
        /// </summary>
        void LoadIcons(IEnumerable<AssocInfo> items)
        {
            foreach (var it in items)
                if (it.ExePath != null && !it.Broken && !it.IsStoreApp && !icons.ContainsKey(it.ExePath))
                    icons[it.ExePath] = IconLoader.FromFile(it.ExePath, 0, Ui.S(24));
        }

        void Rebuild()
        {
            List<AssocInfo> rows;
            string empty;
            // Search results win over whichever tab is selected.
            if (searchResults != null) { rows = searchResults; empty = "没有找到这个扩展名"; }
            else if (group == "失效")
            {
                rows = broken ?? new List<AssocInfo>();
                empty = broken == null ? "正在检查所有文件类型…" : "没有失效的打开方式";
            }
            else
            {
                rows = common == null ? new List<AssocInfo>() : group == "全部" ? common : common.Where(a => a.Group == group).ToList();
                empty = common == null ? "正在读取…" : "没有内容";
            }
            // Remembers the selection by extension, because the rebuilt items are new objects.
            var keep = list.SelectedItems.Count > 0 ? ((AssocInfo)list.SelectedItems[0].Tag).Ext : null;
            list.BeginUpdate();
            list.Items.Clear();
            // Row indices change, so hover state from before the rebuild would point at the wrong
            // row.
            list.ResetHot();
            hotItem = -1;
            foreach (var r in rows)
            {
                var item = list.NewItem(r.Display, r);
                item.ToolTipText = r.ExePath ?? r.ProgId ?? "";
                list.Items.Add(item);
                if (r.Ext == keep) item.Selected = true;
            }
            list.EndUpdate();
            list.FitColumns();
            // Null clears the empty-state text whenever there are rows.
            list.SetEmptyText(rows.Count == 0 ? empty : null);
        }

        // ---------------------------------------------------------- 更改

        void Change(AssocInfo a)
        {
            Diag.Step($"更改 {a.Display} 的打开方式");
            // Protocols bypass the chooser and go straight to the system settings page.
            if (a.IsProtocol)
            {
                // 网址和邮件协议的默认程序只能在系统设置里改，直接跳到系统页。
                Ui.Info(FindForm(), $"网址（{a.Display}）的默认程序需要在 Windows 设置中更改。\n\n即将打开“设置 → 应用 → 默认应用”，在其中选择浏览器或邮件程序。");
                FileAssoc.OpenDefaultAppsSettings();
                return;
            }
            // Uses a zero owner handle when the page is not in a form. If the chooser fails to
            // open, the user is sent to the settings page instead.
            if (!FileAssoc.ShowChooser(FindForm()?.Handle ?? IntPtr.Zero, a.Ext))
            {
                Ui.Info(FindForm(), "没能打开 Windows 的选择窗口，将改为打开系统的“默认应用”设置。");
                FileAssoc.OpenDefaultAppsSettings();
                return;
            }
            // Re-reads the association right away, then keeps watching it because the chooser
            // finishes on its own schedule.
            Apply(a, FileAssoc.Query(a.Ext, true));
            // 弹窗是异步的：它什么时候关、选了什么都不经过我们。就地盯这一个扩展名即可，
            // 不需要回头重扫全部——关掉窗口后列表自己就是对的。
            Watch(a.Ext);
        }

        void Watch(string ext)
        {
            watchTimer?.Stop();
            // The snapshot comes from the displayed lists, so it is null for an extension that is
            // in none of them.
            var before = Current(ext);
            int ticks = 0;
            watchTimer = new Timer { Interval = 1000 };
            watchTimer.Tick += (s, e) =>
            {
                // At 1 s per tick, the watch gives up after about 90 seconds, or earlier if the
                // page is disposed.
                if (++ticks > 90 || IsDisposed) { watchTimer.Stop(); return; }
                var now = FileAssoc.Query(ext, true);
                // Stops at the first change in program id, path or broken state. A null snapshot
                // applies on the first tick, using the new reading as both the old and new value.
                if (before == null || now.ProgId != before.ProgId || now.ExePath != before.ExePath || now.Broken != before.Broken)
                { watchTimer.Stop(); Apply(before ?? now, now); }
            };
            watchTimer.Start();
        }

        /// <summary>
        /// Looks up search results, then common, then broken, and returns the first match.
        /// </summary>
        AssocInfo Current(string ext) =>
            searchResults?.FirstOrDefault(x => x.Ext == ext) ?? common?.FirstOrDefault(x => x.Ext == ext) ?? broken?.FirstOrDefault(x => x.Ext == ext);

        /// <summary>
        /// 把刚重新读到的关联写回去，单独刷这一行——重建整张表会丢滚动位置，
        /// 而用户刚选完弹窗回来，最不该被打断。
        /// 修好时顺手把它从失效列表里摘掉。
        /// </summary>
        void Apply(AssocInfo a, AssocInfo fresh)
        {
            // Keeps the row's group so tab filtering and square colours stay the same after the
            // refresh.
            fresh.Group = a.Group;
            LoadIcons(new[] { fresh });
            void put(List<AssocInfo> l)
            {
                if (l == null) return;
                var i = l.FindIndex(x => x.Ext == a.Ext);
                // Replaces the entry in place; an extension not already in a list is not added to
                // it.
                if (i >= 0) l[i] = fresh;
            }
            put(common); put(searchResults);
            // RemoveAll runs only when the new reading is not broken, so healed means a broken
            // entry was actually removed.
            bool healed = broken != null && !fresh.Broken
                          && broken.RemoveAll(x => x.Ext == a.Ext) > 0;
            var row = list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((AssocInfo)i.Tag).Ext == a.Ext);
            if (row != null)
            {
                // A row healed while viewing the unfiltered "失效" tab disappears from it;
                // everywhere else it is redrawn with the new data.
                if (group == "失效" && searchResults == null && healed)
                    list.Items.Remove(row);              // 在“失效”里修好了 = 该从这一行消失
                else
                {
                    row.Tag = fresh;
                    row.ToolTipText = fresh.ExePath ?? fresh.ProgId ?? "";
                    list.Invalidate(row.Bounds);
                }
            }
            // The row has already been handled here, so the broken-list UI is refreshed without a
            // full rebuild.
            if (healed) UpdateBrokenUi(refreshSelf: false);
        }

        // ---------------------------------------------------------- 绘制

        Rectangle ChangeRect(Rectangle cell) =>
            new Rectangle(cell.Right - Ui.S(16) - Ui.S(72), cell.Y + (cell.Height - Ui.S(30)) / 2, Ui.S(72), Ui.S(30));

        /// <summary>
        /// Column 1 holds only the pill-shaped button. Column 0 holds the extension square, the
        /// type text and the current program.
        /// </summary>
        void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            var a = (AssocInfo)item.Tag;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int mid = cell.Y + cell.Height / 2;
            if (col == 1)
            {
                // The pill is 72×30 (scaled), sits 16 from the cell's right edge and is centred
                // vertically; MouseMove and MouseClick test the same rectangle.
                var br = ChangeRect(cell);
                var hc = item.Index == hotItem && hotChange;
                using (var path = Ui.RoundRect(br, br.Height / 2f))
                using (var f = new SolidBrush(hc ? Ui.AccentSoft : item.Selected ? Ui.SelectedTile : Ui.TileBg))
                    g.FillPath(f, path);
                // A broken association labels the button "修复" in the danger colour; otherwise it
                // reads "更改" and turns accent-coloured on hover.
                TextRenderer.DrawText(g, a.Broken ? "修复" : "更改", Ui.SmallFont, br, a.Broken ? Ui.Danger : hc ? Ui.Accent : Ui.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                return;
            }
            // 左：扩展名方块 + 类型
            var (bg, fg) = GroupColors.TryGetValue(a.Group ?? "", out var gc) ? Ui.Soft(gc.bg, gc.fg) : (Ui.TileBg, Ui.Muted);
            var sq = Ui.S(40);
            var sqRect = new Rectangle(cell.X + Ui.S(16), mid - sq / 2, sq, sq);
            using (var path = Ui.RoundRect(sqRect, Ui.S(10)))
            using (var f = new SolidBrush(item.Selected ? Ui.SelectedTile : bg))
                g.FillPath(f, path);
            // Protocols show their whole name; extensions drop the dot. Tags longer than five
            // characters are cut to four plus "…", e.g. ".markdown" becomes "MARK…", drawn at
            // 6.5pt; "JPEG" uses 7.5pt, "PNG" 8.5pt.
            var tag = a.IsProtocol ? a.Ext.ToUpperInvariant() : a.Ext.TrimStart('.').ToUpperInvariant();
            if (tag.Length > 5) tag = tag.Substring(0, 4) + "…";
            using (var f = new Font(Ui.Font.FontFamily, tag.Length > 4 ? 6.5f : tag.Length > 3 ? 7.5f : 8.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, tag, f, sqRect, fg,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            int left = cell.X + Ui.S(16) + sq + Ui.S(12);
            // The name column is at most 240 (scaled) and at most a third of the cell.
            int contentW = Math.Min(Ui.S(240), cell.Width / 3);
            RowList.DrawTwoLines(g, new Rectangle(left, cell.Y, contentW, cell.Height),
                a.Display, a.TypeName ?? "", Ui.Text, Ui.Muted);

            // 中：当前打开方式
            int opsLeft = left + contentW + Ui.S(8);
            using (var f = Ui.IconFont(9f))
                TextRenderer.DrawText(g, "\uE72A", f, new Rectangle(opsLeft, cell.Y, Ui.S(20), cell.Height), Ui.Faint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            int iconX = opsLeft + Ui.S(30);
            int right = cell.Right - Ui.S(10);
            var ir = new Rectangle(iconX, mid - Ui.S(16), Ui.S(32), Ui.S(32));
            // Draws one of three states: broken, no default program, or a normal program.
            if (a.Broken)
            {
                using (var path = Ui.RoundRect(ir, Ui.S(8)))
                using (var f = new SolidBrush(Ui.DangerSoft)) g.FillPath(f, path);
                using (var f = Ui.IconFont(11f))
                    TextRenderer.DrawText(g, "\uE7BA", f, ir, Ui.Danger,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                // The width is clamped at zero so a very narrow cell yields an empty rectangle,
                // not a negative one.
                RowList.DrawTwoLines(g, new Rectangle(ir.Right + Ui.S(10), cell.Y, Math.Max(0, right - ir.Right - Ui.S(10)), cell.Height),
                    "已失效：" + (a.AppName ?? a.ProgId ?? "未知程序"),
                    "打开它的程序已不存在（可能已卸载），双击会报错：" + (a.ExePath ?? a.ProgId), Ui.Danger, Ui.Muted);
            }
            else if (!a.HasDefault)
            {
                using (var path = Ui.RoundRect(ir, Ui.S(8)))
                using (var f = new SolidBrush(Ui.TileBg)) g.FillPath(f, path);
                using (var f = Ui.IconFont(11f))
                    TextRenderer.DrawText(g, "\uE9CE", f, ir, Ui.Faint,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                RowList.DrawTwoLines(g, new Rectangle(ir.Right + Ui.S(10), cell.Y, Math.Max(0, right - ir.Right - Ui.S(10)), cell.Height),
                    "未设置", "双击这类文件时，Windows 会询问用什么打开", Ui.Muted, Ui.Faint);
            }
            else
            {
                // A cached icon is drawn at 24 px inside the 32 px box, offset by 4; without one,
                // an accent tile with a glyph is drawn instead.
                Bitmap ico = a.ExePath != null && icons.TryGetValue(a.ExePath, out var x) ? x : null;
                if (ico != null) g.DrawImage(ico, ir.X + Ui.S(4), ir.Y + Ui.S(4), Ui.S(24), Ui.S(24));
                else
                {
                    using (var path = Ui.RoundRect(ir, Ui.S(8)))
                    using (var f = new SolidBrush(Ui.AccentSoft)) g.FillPath(f, path);
                    using (var f = Ui.IconFont(11f))
                        TextRenderer.DrawText(g, a.IsStoreApp ? "\uE719" : GlyphOpenWith, f, ir, Ui.Accent,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                }
                RowList.DrawTwoLines(g, new Rectangle(ir.Right + Ui.S(10), cell.Y, Math.Max(0, right - ir.Right - Ui.S(10)), cell.Height),
                    a.AppName,
                    a.IsStoreApp ? "微软商店应用" : a.Owner != null ? "属于“" + a.Owner.Name + "”  ·  " + a.ExePath : (a.ExePath ?? ""),
                    Ui.Text, Ui.Muted);
            }
        }
    }
}
