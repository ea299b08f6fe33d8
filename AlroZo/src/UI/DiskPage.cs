/*
 * Shows how space is used on the system drive. The page has a usage banner, three tabs (cleanup
 * suggestions, big files, folder tree), a hand-painted row list, a detail strip and a footer with
 * a clean button. Two background scans fill `junk` (JunkCleaner.Scan) and `scan`
 * (DiskScanner.Scan). Each resumes on the UI thread and calls RefreshBanner, and Rebuild when its
 * tab is showing; Rebuild turns the current tab's data into Row objects and refills the list.
 * Clicks, double-clicks and keys all resolve to an action key that DoAction dispatches. Deleting
 * or moving a file patches the cached tree through Forget, while cleaning and disabling
 * hibernation start a full Rescan. One CancellationTokenSource is shared by both scans and
 * replaced on each rescan, so results that arrive late from an older scan are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>
    /// The constructor only builds and wires the controls; nothing is scanned until Activate is
    /// called.
    /// </summary>
    internal sealed class DiskPage : Panel
    {
        /// <summary>
        /// Root of the system directory, e.g. "C:\\" from "C:\\Windows\\System32". An empty
        /// SystemDirectory is turned into null, GetPathRoot(null) returns null, and the "C:\\"
        /// fallback applies.
        /// </summary>
        private readonly string drive = System.IO.Path.GetPathRoot(Environment.SystemDirectory is "" ? null : Environment.SystemDirectory) ?? "C:\\";
        private readonly Label subtitle = new Label();
        private readonly StatsBanner banner = new StatsBanner();
        private readonly SegmentBar tabs = new SegmentBar();
        private readonly Breadcrumb crumbs = new Breadcrumb();
        private readonly ModernButton up = Ui.MakeButton("上一级", false, GlyphUp);
        private readonly RowList list = new RowList(Ui.S(70));
        private readonly DetailStrip detail = new DetailStrip { Dock = DockStyle.Bottom };
        private readonly Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(64), BackColor = Ui.PageBg };
        private readonly Label footerText = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Muted };
        private readonly ModernButton cleanButton = Ui.MakeButton("立即清理", accent: true, "\uEA99");

        /// <summary>
        /// Holds one of the tab keys "junk", "big" or "dirs". Rebuild, the footer, the key handler
        /// and PaintCell branch on it.
        /// </summary>
        private string mode = "junk";
        /// <summary>
        /// Null until the junk scan delivers. While null, the banner shows "…" and the footer shows
        /// its checking text. A failed scan yields an empty list, not null.
        /// </summary>
        private List<JunkItem> junk;
        /// <summary>
        /// The checked junk items. It is reset to the default picks each time a junk scan completes
        /// and toggled by the "check" action. UpdateFooter and CleanPicked intersect it with
        /// `junk`, so stale entries never count.
        /// </summary>
        private readonly HashSet<JunkItem> picked = new HashSet<JunkItem>();
        /// <summary>
        /// Null both while the full scan runs and after it fails; Rebuild tells the two apart with
        /// scanBusy.
        /// </summary>
        private DiskScanResult scan;
        /// <summary>
        /// The folder listed in the "dirs" tab. It starts at the scan root and is changed by
        /// EnterFolder, GoUp and the breadcrumb.
        /// </summary>
        private DirNode current;
        private bool junkBusy, scanBusy;
        /// <summary>
        /// Last progress count reported by the full scan, so a Rebuild during scanning can show it
        /// in the empty-list text.
        /// </summary>
        private long scannedFiles;
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Keys carry a "d|" or "f|" prefix plus the path and compare case-insensitively. Each path
        /// is explained once per scan; Rescan clears the cache.
        /// </summary>
        private readonly Dictionary<string, DiskAdvice> adviceCache = new Dictionary<string, DiskAdvice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Row index and action key under the mouse. PaintCell uses them to draw hover colours on
        /// the checkbox and buttons.
        /// </summary>
        private int hotItem = -1;
        private string hotAction;
        private readonly Panel bannerGap = PageParts.Gap(Ui.S(14));
        /// <summary>
        /// Shown in the subtitle only in compact mode, where the banner that normally carries this
        /// information is hidden.
        /// </summary>
        private string usageText = "";
        private bool compact;

        /// <summary>
        /// Raised by the "uninstall" action with the app that owns the selected path.
        /// </summary>
        public event Action<InstalledApp> LocateAppRequested;

        /// <summary>
        /// Raised after cleaning, disabling hibernation, deleting or moving, whether or not a
        /// rescan follows.
        /// </summary>
        public event Action DiskChanged;

        public DiskPage()
        {
            BackColor = Ui.PageBg;
            Padding = PageParts.PagePadding;

            var rescan = Ui.MakeButton("重新扫描", accent: false, "\uE72C");
            rescan.Click += (s, e) => Rescan();

            tabs.BackColor = Ui.PageBg;
            tabs.Add("junk", "建议清理");
            tabs.Add("big", "大文件");
            tabs.Add("dirs", "文件夹");
            // Switching tabs only changes `mode` and rebuilds; both data sets stay cached, so no
            // rescan happens.
            tabs.SelectedChanged += key =>
            {
                Diag.Step("切换到“" + (key == "junk" ? "建议清理" : key == "big" ? "大文件" : "文件夹") + "”");
                mode = key;
                Rebuild();
            };

            // A fixed size lets the tab-row layout right-align the button by its width.
            up.AutoSize = false;
            up.Size = up.GetPreferredSize(Size.Empty);
            up.Click += (s, e) => GoUp();
            crumbs.Navigate += node =>
            {
                current = node;
                Rebuild();
            };

            var tabRow = new Panel { Dock = DockStyle.Top, Height = Ui.S(46), BackColor = Ui.PageBg };
            tabRow.Controls.AddRange(new Control[] { tabs, crumbs, up });
            // Tabs sit at the left and the up button at the right; the breadcrumb fills the gap
            // between them. Example: width 1000, tabs.Right 300, up.Left 900 gives a breadcrumb
            // from 318 that is 574 wide, ending 8 short of the button.
            tabRow.Layout += (s, e) =>
            {
                tabs.Location = new Point(0, (tabRow.Height - tabs.Height) / 2);
                up.Location = new Point(tabRow.Width - up.Width, (tabRow.Height - up.Height) / 2);
                crumbs.Bounds = new Rectangle(tabs.Right + Ui.S(18), 0,
                    Math.Max(0, up.Left - tabs.Right - Ui.S(26)), tabRow.Height);
            };

            // Starting widths only: FitColumns later recalculates columns 1 and 3 from the rows
            // and the list width.
            list.Columns.Add("名称", Ui.S(360));
            list.Columns.Add("建议", Ui.S(290));
            list.Columns.Add("大小", Ui.S(110));
            list.Columns.Add("操作", Ui.S(210));
            list.PaintCell = PaintCell;
            list.Resize += (s, e) => FitColumns();
            list.SelectedIndexChanged += (s, e) => UpdateDetail();
            // Hit-tests the row and action under the mouse. It repaints only when either one
            // changes, not on every move.
            list.MouseMove += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                string a = it == null ? null : ActionAt(it, e.Location);
                int item = it?.Index ?? -1;
                list.Cursor = a != null ? Cursors.Hand : Cursors.Default;
                if (item != hotItem || a != hotAction) { hotItem = item; hotAction = a; list.Invalidate(); }
            };
            // Clears hover state so the next repaint draws no hover.
            list.MouseLeave += (s, e) => { hotItem = -1; hotAction = null; };
            // A single click on a checkbox or button runs that action; clicks elsewhere only
            // select the row.
            list.MouseClick += (s, e) =>
            {
                var it = list.GetItemAt(e.X, e.Y);
                string a = it == null ? null : ActionAt(it, e.Location);
                if (a != null) DoAction((Row)it.Tag, a);
            };
            // 双击行本身（不是按钮、不是复选框）：文件夹进入，其余执行默认操作
            list.DoubleClick += (s, e) =>
            {
                Row r = SelectedRow;
                if (r == null) return;
                var pt = list.PointToClient(Cursor.Position);
                var it = list.GetItemAt(pt.X, pt.Y);
                // A double-click on a button or checkbox is ignored here, because MouseClick has
                // already run that action for each click.
                if (it != null && ActionAt(it, pt) != null) return;
                // Priority: folders are entered, checkable junk is toggled, big files are located,
                // and any other row runs its first action.
                if (r.Tag is DirNode d) EnterFolder(d);
                else if (r.Checkable) DoAction(r, "check");
                else if (r.Tag is BigFile) DoAction(r, "locate");
                else if (r.Actions.Count > 0) DoAction(r, r.Actions[0].Action);
            };

            list.KeyDown += (s, e) =>
            {
                Row r = SelectedRow;
                // Backspace goes up in the folder tab even when no row is selected; the other keys
                // need a selected row that supports them.
                if (e.KeyCode == Keys.Back && mode == "dirs") GoUp();
                else if (r != null && (e.KeyCode == Keys.Space) && r.Checkable) DoAction(r, "check");
                else if (r != null && (e.KeyCode == Keys.Return) && r.Tag is DirNode d) EnterFolder(d);
                else if (r != null && (e.KeyCode == Keys.Delete) && r.Actions.Any(a => a.Action == "delete")) DoAction(r, "delete");
                else return;
                // Reached only when a branch ran; unmatched keys return early and keep their
                // default handling.
                e.Handled = e.SuppressKeyPress = true;
            };

            cleanButton.AutoSize = false;
            cleanButton.Size = new Size(Ui.S(150), Ui.S(40));
            cleanButton.CornerRadius = Ui.S(20);
            cleanButton.Click += (s, e) => CleanPicked();
            footer.Controls.AddRange(new Control[] { footerText, cleanButton });
            // The button is pinned right with a 14-unit top margin; the text takes the rest of the
            // width, 16 short of the button.
            footer.Layout += (s, e) =>
            {
                cleanButton.Location = new Point(footer.Width - cleanButton.Width, Ui.S(14));
                footerText.Bounds = new Rectangle(Ui.S(4), Ui.S(14),
                    Math.Max(0, cleanButton.Left - Ui.S(16)), cleanButton.Height);
            };

            // WinForms docks from the last-added control to the first. The header ends up topmost,
            // followed by the banner, the gap and the tab row. At the bottom the footer is lowest,
            // with the detail strip and a 12-unit spacer above it, and the list holder is laid out
            // last.
            var listHolder = PageParts.Wrap(list);
            Controls.Add(listHolder);
            Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = Ui.S(12), BackColor = Ui.PageBg });
            Controls.Add(detail);
            Controls.Add(footer);
            Controls.Add(tabRow);
            Controls.Add(bannerGap);
            Controls.Add(banner);
            Controls.Add(PageParts.Header("C盘清理", subtitle, rescan));

            // With both scans still null, the banner starts with "…" placeholders.
            RefreshBanner();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Below 720 scaled units of height the banner and its gap are hidden. The work runs
            // only when the compact state flips, and RefreshBanner then moves the usage line into
            // the subtitle.
            bool small = Height < Ui.S(720);
            if (small == compact) return;
            compact = small;
            banner.Visible = bannerGap.Visible = !small;
            RefreshBanner();
        }

        /// <summary>
        /// Column 3 gets the width of the widest button set. Each row's buttons are laid out in a
        /// 10000-wide cell, and the width is read from the leftmost button. Example: lay[0].rect.X
        /// of 9820 gives 10000 − 9820 + 8 = 188; 40 is the minimum.
        /// </summary>
        private void FitColumns()
        {
            int actions = Ui.S(40);
            foreach (ListViewItem it in list.Items)
            {
                if (it.Tag is Row r && r.Actions.Count > 0)
                {
                    var lay = ActionLayout(r, new Rectangle(0, 0, 10000, Ui.S(70)));
                    actions = Math.Max(actions, 10000 - lay[0].rect.X + Ui.S(8));
                }
            }
            if (list.Columns[3].Width != actions) list.Columns[3].Width = actions;

            // Column 1 gets two fifths of what columns 2 and 3 and the scrollbar leave, clamped to
            // 190..300. Example: 1200 − 188 − 110 − 17 = 885, and 885 × 2 / 5 = 354 is clamped to
            // 300.
            int remaining = list.ClientSize.Width - actions - list.Columns[2].Width - SystemInformation.VerticalScrollBarWidth;
            int target = Math.Max(Ui.S(190), Math.Min(Ui.S(300), remaining * 2 / 5));
            if (list.Columns[1].Width != target) list.Columns[1].Width = target;
            list.FitColumns();
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling makes the scan continuations see the token and return before they touch
            // disposed controls.
            if (disposing) cts.Cancel();
            base.Dispose(disposing);
        }

        // ---------------- lifecycle ----------------

        public void Activate()
        {
            // Each scan starts only if it has no result and is not running. A failed full scan
            // leaves `scan` null and scanBusy false, so the next Activate retries it.
            if (junk == null && !junkBusy) StartJunkScan();
            if (scan == null && !scanBusy) StartFullScan();
            RefreshBanner();
            Rebuild();
        }

        private void Rescan()
        {
            Diag.Step("重新扫描");
            // The old token is cancelled before it is replaced, so continuations from the previous
            // scans discard their results instead of overwriting the new state.
            cts.Cancel();
            cts = new CancellationTokenSource();
            junk = null;
            scan = null;
            current = null;
            // Resetting the state makes the banner, footer and list show placeholders until the
            // new scans report.
            junkBusy = scanBusy = false;
            adviceCache.Clear();
            StartJunkScan();
            StartFullScan();
            RefreshBanner();
            Rebuild();
        }

        private async void StartJunkScan()
        {
            // The token is captured before awaiting, so the check after the await refers to the
            // scan that was started here.
            var token = cts.Token;
            junkBusy = true;
            List<JunkItem> items;
            try { items = await System.Threading.Tasks.Task.Run(() => JunkCleaner.Scan(null, token)); }
            catch (Exception) { items = new List<JunkItem>(); }
            // A cancelled scan leaves every field alone, because those fields now belong to the
            // newer scan.
            if (token.IsCancellationRequested || IsDisposed) return;

            junkBusy = false;
            junk = items;
            picked.Clear();
            // Only cleanable items marked DefaultChecked are pre-ticked; any earlier ticks are
            // discarded.
            foreach (var j in items.Where(j => j.Cleanable && j.DefaultChecked)) picked.Add(j);
            RefreshBanner();
            if (mode == "junk") Rebuild();
        }

        private async void StartFullScan()
        {
            var token = cts.Token;
            scanBusy = true;
            scannedFiles = 0;

            // A Progress created on the UI thread delivers its callbacks there. The count is
            // written into the empty-list text only outside the junk tab, where the list stays
            // empty until the scan ends.
            var progress = new Progress<long>(n =>
            {
                if (token.IsCancellationRequested || IsDisposed) return;
                scannedFiles = n;
                if (mode != "junk") list.SetEmptyText("正在分析 C 盘…  " + ("已扫描 " + n.ToString("N0") + " 个文件"));
            });

            DiskScanResult result = null;
            // Any exception leaves `result` null, and Rebuild then shows the "analysis failed,
            // rescan" message.
            try { result = await System.Threading.Tasks.Task.Run(() => DiskScanner.Scan(drive, progress, token)); }
            catch (Exception) { }
            if (token.IsCancellationRequested || IsDisposed) return;

            scanBusy = false;
            scan = result;
            // A new tree always restarts folder browsing at its root.
            current = scan?.Root;
            RefreshBanner();
            if (mode != "junk") Rebuild();
        }

        // ---------------- data ----------------

        private void RefreshBanner()
        {
            long total = 0, free = 0;
            // If DriveInfo fails, total stays 0; the banner then says the disk could not be read
            // and passes null usage.
            try
            {
                var di = new System.IO.DriveInfo(drive);
                total = di.TotalSize;
                free = di.AvailableFreeSpace;
            }
            catch { }
            // Example: total 500 GB with 60 GB free gives used 0.88 and pct 88, which shows the
            // "tight" note; 90 or more shows the severe warning.
            double used = total > 0 ? 1.0 - (double)free / total : 0;
            int pct = (int)Math.Round(used * 100);
            string warn = pct >= 90 ? "  ·  空间严重不足，建议尽快清理" : pct >= 80 ? "  ·  空间偏紧" : "";

            // The safe total counts cleanable items at Clean level. The optional total counts
            // cleanable items at other levels, plus the "hiberfil" and "winold" keys even when
            // they are not cleanable.
            long safe = junk?.Where(j => j.Cleanable && j.Level == AdviceLevel.Clean).Sum(j => j.Size) ?? 0;
            long optional = junk?.Where(j => (j.Cleanable && j.Level != AdviceLevel.Clean) || j.Key == "hiberfil" || j.Key == "winold").Sum(j => j.Size) ?? 0;

            banner.Set(GlyphDrive, "本地磁盘 (" + drive.TrimEnd('\\') + ")  已用 " + pct + "%",
                total > 0 ? "可用 " + PathUtil.FormatSize(free) + "，共 " + PathUtil.FormatSize(total) + warn : "无法读取磁盘信息",
                (junk == null ? "…" : safe > 0 ? PathUtil.FormatSize(safe) : "0", "可放心清理"),
                (junk == null ? "…" : optional > 0 ? PathUtil.FormatSize(optional) : "0", "按需可清理"),
                (scan == null ? "…" : scan.BigFiles.Count.ToString(), "大文件"));
            banner.SetUsage(total > 0 ? (double?)used : null);

            usageText = total > 0
                ? string.Format("C 盘已用 {0}%，可用 {1}，共 {2}{3}", pct, PathUtil.FormatSize(free), PathUtil.FormatSize(total), warn) : "";
            // The subtitle carries the usage line only in compact mode. Otherwise it shows a busy
            // hint while either scan runs, or the colour legend.
            subtitle.Text = compact && usageText.Length > 0 ? usageText
                : (junkBusy || scanBusy ? "正在分析 C 盘，每一项都会标明是什么、该怎么处理…" : "每一项都标明了是什么、该怎么处理；绿色可以放心清理，红色请勿删除");
        }

        private Row SelectedRow => list.SelectedItems.Count > 0 ? (Row)list.SelectedItems[0].Tag : null;

        private void Rebuild()
        {
            List<Row> rows;
            string empty;

            // In the big-file and folder tabs a null scan means an empty list with a busy or
            // failure message, chosen by scanBusy.
            if (mode == "junk")
            {
                rows = JunkRows();
                empty = junkBusy || junk == null ? "正在检查可以清理的项目…" : "没有找到需要清理的项目，C 盘很干净";
            }
            else if (scan == null)
            {
                rows = new List<Row>();
                empty = scanBusy ? "正在分析 C 盘…  " + "已扫描 " + scannedFiles.ToString("N0") + " 个文件" : "分析失败，请点“重新扫描”";
            }
            else if (mode == "big")
            {
                rows = BigRows();
                empty = "没有大于 100 MB 的文件";
            }
            else
            {
                rows = DirRows();
                empty = "这个文件夹是空的";
            }

            // The selected path is remembered so that the same row is reselected after the list is
            // refilled. If it is gone, the first row is selected.
            string selectedPath = SelectedRow?.Path;
            list.BeginUpdate();
            list.Items.Clear();
            // Row indices change on refill, so the hover state is reset to avoid highlighting the
            // wrong row.
            list.ResetHot();
            hotItem = -1;
            foreach (var r in rows)
            {
                var it = list.NewItem(r.Name, r);
                it.ToolTipText = r.Path ?? "";
                list.Items.Add(it);
            }
            list.EndUpdate();
            FitColumns();
            list.SetEmptyText(rows.Count == 0 ? empty : null);
            if (list.Items.Count > 0)
            {
                var restore = list.Items.Cast<ListViewItem>().FirstOrDefault(i => selectedPath != null
                    && ((Row)i.Tag).Path == selectedPath) ?? list.Items[0];
                restore.Selected = restore.Focused = true;
                restore.EnsureVisible();
            }
            footer.Visible = mode == "junk";
            // Breadcrumb and up button appear only in the folder tab with a loaded tree. Up is
            // disabled at the root.
            crumbs.Visible = up.Visible = mode == "dirs" && current != null;
            up.Enabled = current?.Parent != null;
            crumbs.Set(current);

            UpdateFooter();
            UpdateDetail();
        }

        private DiskAdvice AdviceOf(string path, bool isDir)
        {
            // The prefix keeps advice for a folder and a file with the same path apart.
            string key = (isDir ? "d|" : "f|") + path;
            if (!adviceCache.TryGetValue(key, out var a)) adviceCache[key] = a = DiskAdvisor.Explain(path, isDir);
            return a;
        }

        /// <summary>
        /// Maps advice action keys to button labels. Any other key gives null, which callers treat
        /// as "no button".
        /// </summary>
        private static string ActionText(string action) => action == null ? null
            : action == "hibernate" ? "关闭休眠" : action == "pagefile" ? "设置"
            : action == "cleanmgr" ? "磁盘清理" : action == "uninstall" ? "去卸载" : null;

        private List<Row> JunkRows()
        {
            var rows = new List<Row>();
            if (junk == null) return rows;
            foreach (var j in junk)
            {
                var r = new Row
                {
                    Tag = j,
                    Name = j.Name,
                    Path = j.OpenPath ?? j.Targets.FirstOrDefault()?.Dir,
                    Advice = new DiskAdvice { Level = j.Level, What = j.What, Advice = j.Advice, Action = j.Action },
                    Size = j.NoSize ? -1 : j.Size,
                    Checkable = j.Cleanable
                };
                // Cleanable items act through their checkbox. Non-cleanable items with an action
                // get that action as their only button.
                if (!j.Cleanable && j.Action != null) r.Actions.Add((j.Action, j.ActionText));
                rows.Add(r);
            }
            return rows;
        }

        private Row FileRow(BigFile b, long max)
        {
            var a = AdviceOf(b.Path, false);
            var r = new Row
            {
                Tag = b,
                Name = System.IO.Path.GetFileName(b.Path),
                Path = b.Path,
                Advice = a,
                Size = b.Size,
                Glyph = GlyphFile,
                Ratio = max > 0 ? (double)b.Size / max : -1,
            };
            r.Actions.Add(("locate", "位置"));
            string t = ActionText(a.Action);
            // The uninstall button is added only when an owning app is known, because DoAction
            // raises LocateAppRequested only with an Owner.
            if (t != null && !(a.Action == "uninstall" && a.Owner == null)) r.Actions.Add((a.Action, t));
            // Move and delete are offered only where DiskAdvisor.CanRemove allows them.
            if (DiskAdvisor.CanRemove(b.Path, a))
            {
                r.Actions.Add(("move", "移动"));
                r.Actions.Add(("delete", "删除"));
            }
            return r;
        }

        private List<Row> BigRows()
        {
            // The first big file's size is the bar's full-scale reference; PaintCell clamps any
            // ratio above 1.
            long max = scan.BigFiles.Count > 0 ? scan.BigFiles[0].Size : 0;
            return scan.BigFiles.Select(b => FileRow(b, max)).ToList();
        }

        private List<Row> DirRows()
        {
            var result = new List<Row>();
            if (current == null) return result;
            // Clamped to 1 so that an empty folder does not divide by zero.
            long scale = Math.Max(1, current.Size);

            if (current.Children != null)
            {
                foreach (var c in current.Children)
                {
                    string path = c.FullPath;
                    var a = AdviceOf(path, true);
                    var r = new Row
                    {
                        Tag = c,
                        Name = c.Name,
                        Path = path,
                        Advice = a,
                        Size = c.Size,
                        Ratio = (double)c.Size / scale,
                        Glyph = GlyphFolder,
                    };
                    // "enter" is offered under the same condition EnterFolder checks, so the
                    // button never leads nowhere.
                    if (c.Children != null || c.FileCount > 0) r.Actions.Add(("enter", "查看"));
                    r.Actions.Add(("open", "打开"));
                    string t = ActionText(a.Action);
                    if (t != null && !(a.Action == "uninstall" && a.Owner == null)) r.Actions.Add((a.Action, t));
                    result.Add(r);
                }
            }

            // 直接放在此文件夹里的文件：大文件单独列出，其余汇总成一行
            string here = current.FullPath.TrimEnd('\\');
            // Both sides drop trailing backslashes so the root matches. Example: current "C:\\"
            // becomes "C:", and "C:\\x.bin" has directory "C:\\", which also becomes "C:".
            var direct = scan.BigFiles.Where(b => string.Equals(
                System.IO.Path.GetDirectoryName(b.Path)?.TrimEnd('\\'), here,
                StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var b in direct) result.Add(FileRow(b, scale));

            // Example: 12 direct files totalling 900 MB, two of them listed big files of 300 and
            // 200 MB, give a summary row "other 10 files" of 400 MB.
            long restSize = current.FilesSize - direct.Sum(b => b.Size);
            int restCount = current.FileCount - direct.Count;
            if (restCount > 0 && restSize > 0)
            {
                result.Add(new Row
                {
                    Tag = "files",
                    Name = direct.Count > 0 ? "其他 " + restCount + " 个文件" : "此文件夹中的 " + restCount + " 个文件",
                    Path = current.FullPath,
                    Advice = new DiskAdvice
                    {
                        Level = AdviceLevel.Unknown,
                        What = "直接放在这个文件夹中的文件（不含子文件夹）",
                        Advice = "大于 100 MB 的文件会单独列出；其余是较小的文件，可以打开文件夹查看",
                    },
                    Size = restSize,
                    Ratio = (double)restSize / scale,
                    Glyph = GlyphFile,
                    Actions = { ("open", "打开") },
                });
            }

            // Folders, big files and the summary row are interleaved by size, largest first.
            result.Sort((x, y) => y.Size.CompareTo(x.Size));
            return result;
        }

        private void UpdateFooter()
        {
            if (mode != "junk") return;
            // Only ticked items still present in `junk` are counted, so the footer matches what
            // CleanPicked would clean.
            var items = junk?.Where(picked.Contains).ToList() ?? new List<JunkItem>();
            long total = items.Sum(i => i.Size);
            footerText.Text = junk == null ? "正在检查…"
                : items.Count == 0 ? "勾选要清理的项目。绿色项目可以放心清理；琥珀色项目请先确认。"
                : "已选 " + items.Count + " 项，可释放 " + PathUtil.FormatSize(total)
                  + "　·　文件会被直接删除（不放入回收站），正在使用的文件自动跳过";
            cleanButton.Enabled = items.Count > 0;
        }

        private void UpdateDetail()
        {
            var r = SelectedRow;
            if (r == null) { detail.Set(null, null, null, null, -1); return; }
            string path = r.Path;
            // For items with several targets, up to three directories are joined with a full-width
            // semicolon; a suffix is added when there are more than three.
            if (r.Tag is JunkItem j && j.Targets.Count > 1)
            {
                path = string.Join("；", j.Targets.Select(t => t.Dir).Take(3)) + (j.Targets.Count > 3 ? " 等" : "");
            }
            // A file count is passed only for cleanable junk with at least one file; other rows
            // get null.
            detail.Set(r.Name, path, r.Advice,
                (r.Tag is JunkItem jj && jj.Cleanable) ? (jj.Files > 0 ? jj.Files.ToString("N0") + " 个文件" : null) : null,
                r.Size);
        }

        // ---------------- painting ----------------

        private const string GlyphDrive = "\uEDA2";
        private const string GlyphFolder = "\uE8B7";
        private const string GlyphFile = "\uE7C3";
        private const string GlyphUp = "\uE74A";

        /// <summary>
        /// Background and foreground pair per advice level, used for the icon tile, the level chip
        /// and the size bar fill. Unknown levels get neutral colours.
        /// </summary>
        internal static (Color bg, Color fg) LevelColors(AdviceLevel l)
        {
            switch (l)
            {
                case AdviceLevel.Clean: return (Ui.OkSoft, Ui.OkText);
                case AdviceLevel.Caution: return (Ui.AmberSoft, Ui.AmberText);
                case AdviceLevel.Move: return (Ui.BlueSoft, Ui.BlueText);
                case AdviceLevel.Uninstall: return (Ui.AccentSoft, Ui.Accent);
                case AdviceLevel.Keep: return (Ui.DangerSoft, Ui.Danger);
                default: return (Ui.TileBg, Ui.Muted);
            }
        }

        /// <summary>
        /// The icon drawn when a row sets no Glyph of its own, as junk rows do.
        /// </summary>
        private static string LevelGlyph(AdviceLevel l)
        {
            switch (l)
            {
                case AdviceLevel.Clean: return "\uEA99";
                case AdviceLevel.Caution: return "\uE7BA";
                case AdviceLevel.Move: return "\uE8DE";
                case AdviceLevel.Uninstall: return "\uE74D";
                case AdviceLevel.Keep: return "\uE72E";
                default: return "\uE9CE";
            }
        }

        /// <summary>
        /// An 18-unit box, 16 units in from the left and vertically centred. Painting and hit
        /// testing both use it, so the clickable area matches the drawn box.
        /// </summary>
        private Rectangle CheckRect(Rectangle rowBounds)
        {
            int d = Ui.S(18);
            return new Rectangle(rowBounds.X + Ui.S(16), rowBounds.Y + (rowBounds.Height - d) / 2, d, d);
        }

        /// <summary>
        /// Lays buttons out right to left from 14 units inside the cell: width is text plus 24, gap
        /// 6, height 28. Insert(0) keeps them in Actions order. Example: widths 60 and 70 with cell
        /// right 500 give 416..486 and 350..410.
        /// </summary>
        private List<(string key, string text, Rectangle rect)> ActionLayout(Row r, Rectangle cell)
        {
            var buttons = new List<(string, string, Rectangle)>();
            int h = Ui.S(28);
            int y = cell.Y + (cell.Height - h) / 2;
            int right = cell.Right - Ui.S(14);
            for (int i = r.Actions.Count - 1; i >= 0; i--)
            {
                var a = r.Actions[i];
                int w = TextRenderer.MeasureText(a.Text, Ui.SmallFont, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Ui.S(24);
                right -= w;
                buttons.Insert(0, (a.Action, a.Text, new Rectangle(right, y, w, h)));
                right -= Ui.S(6);
            }
            return buttons;
        }

        private string ActionAt(ListViewItem it, Point p)
        {
            var r = (Row)it.Tag;
            // The checkbox is tested before the buttons, and it counts only on checkable rows.
            if (r.Checkable && CheckRect(it.Bounds).Contains(p.X, p.Y)) return "check";
            foreach (var b in ActionLayout(r, it.SubItems[3].Bounds))
                if (b.rect.Contains(p)) return b.key;
            return null;
        }

        private void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            var r = (Row)item.Tag;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int mid = cell.Y + cell.Height / 2;

            var (badge, badgeFg) = LevelColors(r.Advice.Level);
            bool hot = item.Index == hotItem;

            switch (col)
            {
                case 0: // 图标 + 名称 + 一句话说明
                    int x = cell.X + Ui.S(14);
                    if (mode == "junk")
                    {
                        if (r.Checkable) Ui.DrawCheckBox(g, CheckRect(cell),
                            picked.Contains((JunkItem)r.Tag), hot && hotAction == "check");
                        // In the junk tab the name column shifts 34 units even for rows without a
                        // checkbox, so icons and names stay aligned.
                        x += Ui.S(34);
                    }
                    int d = Ui.S(40);
                    var tile = new Rectangle(x, mid - d / 2, d, d);
                    using (var path = Ui.RoundRect(tile, Ui.S(10)))
                    using (var fill = new SolidBrush(item.Selected ? Ui.SelectedTile : badge))
                        g.FillPath(fill, path);
                    using (var f = Ui.IconFont(13f))
                        TextRenderer.DrawText(g, r.Glyph ?? LevelGlyph(r.Advice.Level), f, tile, badgeFg,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                    int tx = tile.Right + Ui.S(12);
                    RowList.DrawTwoLines(g, new Rectangle(tx, cell.Y, Math.Max(0, cell.Right - tx - Ui.S(10)), cell.Height),
                        r.Name, r.Advice.What, Ui.Text, Ui.Muted);
                    break;

                case 1: // plain-language advice
                    int px = cell.X + Ui.S(4);
                    PageParts.Chip(g, DiskAdvice.LevelText(r.Advice.Level), px, mid - Ui.S(11), badge, badgeFg, cell.Right);
                    TextRenderer.DrawText(g, r.Advice.Advice, Ui.SmallFont,
                        new Rectangle(px + Ui.S(2), mid + Ui.S(6), Math.Max(0, cell.Width - Ui.S(18)), Ui.SmallFont.Height),
                        Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    break;

                case 2: // 大小 + 比例条
                    var sizeRect = new Rectangle(cell.X, cell.Y, cell.Width - Ui.S(16), cell.Height);
                    if (r.Size < 0)
                    {
                        // 「内存 / 休眠文件 / 页面文件」等动态条目没有固定大小
                        TextRenderer.DrawText(g, "—", Ui.Font, sizeRect, Ui.Faint,
                            TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        break;
                    }
                    // A size of exactly 0 is shown as "0" rather than going through FormatSize.
                    string s = r.Size > 0 ? PathUtil.FormatSize(r.Size) : "0";
                    using (var bold = new Font(Ui.ItemFont, FontStyle.Bold))
                    {
                        int ty = r.Ratio >= 0 ? mid - Ui.S(14) : mid - bold.Height / 2;   // 没有大小条时垂直居中，观感更舒展
                        TextRenderer.DrawText(g, s, bold, new Rectangle(sizeRect.X, ty, sizeRect.Width, bold.Height),
                            Ui.Text, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.NoPadding);
                    }
                    if (r.Ratio >= 0)
                    {
                        var bar = new RectangleF(sizeRect.Right - Ui.S(72), mid + Ui.S(8), Ui.S(72), Ui.S(5));
                        using (var track = Ui.RoundRect(bar, bar.Height / 2f))
                        using (var fill = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.TileBg))
                            g.FillPath(fill, track);
                        // The fill is at least as wide as the bar is tall, so a tiny ratio still
                        // shows as a round dot.
                        float w = Math.Max(bar.Height, (float)(bar.Width * Math.Min(1, r.Ratio)));
                        using (var fillp = Ui.RoundRect(new RectangleF(bar.Right - bar.Width, bar.Y, w, bar.Height), bar.Height / 2f))
                        using (var fill = new SolidBrush(badgeFg))
                            g.FillPath(fill, fillp);
                    }
                    break;

                case 3: // 操作按钮
                    foreach (var b in ActionLayout(r, cell))
                    {
                        bool bh = hot && hotAction == b.key;
                        bool danger = b.key == "delete";
                        // Delete is drawn in danger colours. Uninstall, hibernate and enter use
                        // the accent colour even when not hovered.
                        bool strong = b.key == "uninstall" || b.key == "hibernate" || b.key == "enter";
                        Color bg = bh ? (danger ? Ui.DangerSoft : Ui.AccentSoft)
                            : item.Selected ? Ui.SelectedTile : Ui.TileBg;
                        Color fg = danger ? Ui.Danger : (bh || strong) ? Ui.Accent : Ui.Text;
                        using (var path = Ui.RoundRect(b.rect, b.rect.Height / 2f))
                        using (var fill = new SolidBrush(bg))
                            g.FillPath(fill, path);
                        TextRenderer.DrawText(g, b.text, Ui.SmallFont, b.rect, fg,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    break;
            }
        }

        // ---------------- actions ----------------

        private void DoAction(Row r, string key)
        {
            // Keys come from Row.Actions, the checkbox ("check"), double-clicks and the key
            // handler. Unknown keys do nothing.
            switch (key)
            {
                case "check":
                    var j = (JunkItem)r.Tag;
                    // Remove returns false when the item was not ticked, so the same call both
                    // unticks and ticks.
                    if (!picked.Remove(j)) picked.Add(j);
                    list.Invalidate();
                    UpdateFooter();
                    break;

                case "enter":
                    // Only folder rows enter; the "files" summary row has only "open".
                    if (r.Tag is DirNode node) EnterFolder(node);
                    break;

                case "open":
                    if (r.Path != null) Ui.OpenFolder(r.Path, false);
                    break;

                case "locate":
                    Ui.OpenFolder(r.Path, true);
                    break;

                case "pagefile":
                    JunkCleaner.OpenPagefileSettings();
                    break;

                case "cleanmgr":
                    JunkCleaner.OpenDiskCleanup();
                    break;

                case "uninstall":
                    if (r.Advice.Owner != null) LocateAppRequested?.Invoke(r.Advice.Owner);
                    break;

                case "hibernate":
                    DisableHibernate(r);
                    break;

                case "delete":
                    DeleteFile(r);
                    break;

                case "move":
                    MoveFile(r);
                    break;
            }
        }

        private void EnterFolder(DirNode n)
        {
            // An empty leaf folder is not entered, matching the condition for the "enter" button.
            if (n.Children == null && n.FileCount == 0) return;
            current = n;
            Rebuild();
        }

        private void GoUp()
        {
            if (current?.Parent == null) return;
            string was = current.FullPath;
            current = current.Parent;
            // Rebuild's own reselection looks for the previously selected child path, so the
            // folder just left is selected explicitly afterwards.
            Rebuild();
            var it = list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Row)i.Tag).Path == was);
            if (it != null) { list.SelectedItems.Clear(); it.Selected = it.Focused = true; it.EnsureVisible(); }
        }

        private void CleanPicked()
        {
            // Intersecting with `junk` drops ticks for items that no longer exist.
            var items = junk?.Where(picked.Contains).ToList();
            if (items == null || items.Count == 0) return;
            Diag.Step("点击“立即清理”");

            long total = items.Sum(i => i.Size);
            string what = string.Join("\n", items.Select(i => "· " + i.Name + "（" + PathUtil.FormatSize(i.Size) + "）"));
            if (!Ui.Ask(FindForm(),
                "清理以下 " + items.Count + " 项，预计释放 " + PathUtil.FormatSize(total) + "？\n\n" + what + "\n\n"
                + "这些文件会被直接删除（不放入回收站，否则不会释放 C 盘空间），正在使用的文件会自动跳过。",
                MessageBoxIcon.Question)) return;

            JunkCleanResult r = null;
            try { r = ProgressForm.Run(FindForm(), "正在清理", "正在准备…", (p, ct) => JunkCleaner.Clean(items, p, ct)); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Ui.Error(FindForm(), "清理时出错：" + ex.Message); }

            if (r != null)
            {
                Ui.Info(FindForm(), "清理完成，释放了 " + (r.Freed > 0 ? PathUtil.FormatSize(r.Freed) : "0 B")
                    + "。" + (r.Skipped > 0 ? "\n\n有 " + r.Skipped.ToString("N0")
                    + " 个文件正在被使用，已跳过（关闭相关程序或重启后可以再清理一次）。" : ""));
            }
            // This runs however cleaning ended (completed, cancelled or failed), so the page
            // always re-reads the disk afterwards.
            DiskChanged?.Invoke();
            Rescan();
        }

        private void DisableHibernate(Row r)
        {
            Diag.Step("关闭休眠");
            if (!Ui.Ask(FindForm(),
                "关闭休眠？\n\n"
                + "关闭后会删除休眠文件 hiberfil.sys（" + PathUtil.FormatSize(Math.Max(0, r.Size)) + "）。\n"
                + "电脑将不能休眠（睡眠不受影响），“快速启动”也会一起关闭，开机可能慢几秒。\n\n"
                + "以后需要时，可以用管理员命令提示符运行 powercfg /hibernate on 重新开启。",
                MessageBoxIcon.Warning)) return;

            // A non-null return is the error text; null means success.
            var err = JunkCleaner.DisableHibernate();
            if (err != null) Ui.Error(FindForm(), "关闭休眠失败：" + err);
            else Ui.Info(FindForm(), "已关闭休眠，hiberfil.sys 已删除。");
            DiskChanged?.Invoke();
            Rescan();
        }

        private void DeleteFile(Row r)
        {
            Diag.Step("删除大文件");
            var b = (BigFile)r.Tag;
            if (!Ui.Ask(FindForm(),
                "永久删除这个文件？\n\n" + b.Path + "\n\n大小：" + PathUtil.FormatSize(b.Size)
                + "\n这是什么：" + r.Advice.What + "\n\n删除后不能从回收站找回。",
                MessageBoxIcon.Warning)) return;

            try
            {
                // File.Delete throws on read-only files, so that attribute is cleared first.
                var attr = System.IO.File.GetAttributes(b.Path);
                if ((attr & System.IO.FileAttributes.ReadOnly) != 0)
                    System.IO.File.SetAttributes(b.Path, attr & ~System.IO.FileAttributes.ReadOnly);
                System.IO.File.Delete(b.Path);
            }
            catch (Exception ex)
            {
                Ui.Error(FindForm(), "删除失败：" + ex.Message + "\n\n文件可能正在被使用，关闭相关程序后再试。");
                return;
            }
            // On success the cached tree is patched instead of rescanned.
            Forget(b);
            DiskChanged?.Invoke();
        }

        private void MoveFile(Row r)
        {
            Diag.Step("移动大文件");
            var b = (BigFile)r.Tag;
            // The default destination is the ready fixed drive, other than the system drive, with
            // the most free space. Null means no such drive exists.
            string target = System.IO.DriveInfo.GetDrives()
                .Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady && !string.Equals(d.Name, drive, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.AvailableFreeSpace).Select(d => d.Name).FirstOrDefault();
            if (target == null)
            {
                Ui.Info(FindForm(), "这台电脑只有一个磁盘分区，没有可以移动到的其他盘。");
                return;
            }

            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "把“" + r.Name + "”移动到哪个文件夹？（请选择 C 盘以外的位置）";
                dlg.SelectedPath = target;
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                target = dlg.SelectedPath;
            }

            // Comparing path roots rejects any folder on the file's own drive, since moving there
            // frees no space.
            if (string.Equals(System.IO.Path.GetPathRoot(target), System.IO.Path.GetPathRoot(b.Path), StringComparison.OrdinalIgnoreCase))
            {
                Ui.Info(FindForm(), "请选择其他盘中的文件夹。移动到同一个盘不会释放 C 盘空间。");
                return;
            }
            string dest = System.IO.Path.Combine(target, System.IO.Path.GetFileName(b.Path));
            // Taken names get a numbered suffix: "x.bin", then "x (2).bin", "x (3).bin", until
            // neither a file nor a folder exists.
            for (int n = 2; System.IO.File.Exists(dest) || System.IO.Directory.Exists(dest); n++)
                dest = System.IO.Path.Combine(target, System.IO.Path.GetFileNameWithoutExtension(b.Path) + " (" + n + ")" + System.IO.Path.GetExtension(b.Path));

            // The lambda returns 0 only because Run expects a result. A File.Move across volumes
            // copies and then deletes the source.
            try { ProgressForm.Run(FindForm(), "正在移动", "正在把“" + r.Name + "”移动到 " + target + "…", (p, ct) => { System.IO.File.Move(b.Path, dest); return 0; }); }
            catch (Exception ex) { Ui.Error(FindForm(), "移动失败：" + ex.Message); return; }

            Forget(b);
            DiskChanged?.Invoke();
            Ui.Info(FindForm(), "已移动到：\n" + dest);
        }

        private void Forget(BigFile b)
        {
            // Removes the file from the big list and subtracts its size from its folder and every
            // ancestor. Example: a 2 GB file in C:\\a\\b lowers b's FilesSize and FileCount, and
            // Size and TotalFiles of b, a and C:\\.
            if (scan != null)
            {
                scan.BigFiles.Remove(b);
                var dir = DiskScanner.Find(scan.Root, System.IO.Path.GetDirectoryName(b.Path));
                if (dir != null)
                {
                    dir.FilesSize -= b.Size;
                    dir.FileCount--;
                    for (var n = dir; n != null; n = n.Parent) { n.Size -= b.Size; n.TotalFiles--; }
                }
            }
            RefreshBanner();
            Rebuild();
        }

        // ---------------- row model ----------------

        private sealed class Row
        {
            /// <summary>
            /// The source object: a JunkItem, BigFile, DirNode or the string "files". Double-click,
            /// keys and actions branch on its type.
            /// </summary>
            public object Tag;
            public string Name;
            public string Path;
            public DiskAdvice Advice;
            /// <summary>
            /// −1 means no fixed size; PaintCell then draws a dash instead of a size and bar.
            /// </summary>
            public long Size = -1;
            /// <summary>
            /// −1 means no ratio bar, and the size text is centred vertically instead.
            /// </summary>
            public double Ratio = -1;
            public bool Checkable;
            public string Glyph;
            /// <summary>
            /// Buttons in left-to-right order; the first one is the double-click default for rows
            /// with no other rule.
            /// </summary>
            public readonly List<(string Action, string Text)> Actions = new List<(string, string)>();
        }
    }
}
