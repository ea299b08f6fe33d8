/*
 * Runs the program's main window: a left navigation panel and six docked pages, with one page
 * visible at a time. The programs page lists installed apps, filtered by the chosen category and
 * by search text. ReloadAsync takes the splash screen's prefetched scan or runs a new one, builds
 * one reusable ListViewItem per app in itemOf, and applies the filter. It then starts
 * StartBackgroundWork, which loads icons, usage data and missing folder sizes off the UI thread
 * and hands results back through SafeInvoke under a token that the next reload cancels. Uninstall,
 * BatchUninstall and CleanOrphans hold the shared busy flag while they run modal progress dialogs
 * and write history, then call ReloadAsync. Timers drive debounced search, temporary subtitle
 * messages, and periodic update and notice checks that wait until no dialog is open before popping
 * up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>主窗口。</summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// The programs page is the only page visible at start; ShowPage hides all six pages and
        /// then shows exactly one.
        /// </summary>
        readonly Panel programsPage = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PageBg };
        readonly HistoryPage historyPage = new HistoryPage { Dock = DockStyle.Fill, Visible = false };
        readonly BackupPage backupPage = new BackupPage { Dock = DockStyle.Fill, Visible = false };
        readonly SettingsPage settingsPage = new SettingsPage { Dock = DockStyle.Fill, Visible = false };
        readonly DiskPage diskPage = new DiskPage { Dock = DockStyle.Fill, Visible = false };
        readonly OpenWithPage openWithPage = new OpenWithPage { Dock = DockStyle.Fill, Visible = false };

        /// <summary>
        /// Hidden at start; UpdateSubtitle shows it only while the "broken" category is active and
        /// at least one orphan entry exists.
        /// </summary>
        readonly ModernButton btnOrphans = Ui.MakeButton("清理无效条目", false, "\uEA99");
        /// <summary>
        /// One-shot timer: its Tick handler stops it and clears flashText, so a Flash message stays
        /// in the subtitle for 3.5 seconds.
        /// </summary>
        readonly System.Windows.Forms.Timer flashTimer = new System.Windows.Forms.Timer { Interval = 3500 };
        readonly Label pageTitle = new Label();
        readonly Label pageSubtitle = new Label();
        readonly NavPanel nav;

        HeroCard hero = new HeroCard();
        readonly RowList list = new RowList(Ui.S(64));
        readonly SearchBox search = new SearchBox();
        readonly Label listCount = new Label();
        readonly ModernButton btnSort = Ui.MakeButton("按名称", false, "\uE8CB");
        readonly ModernButton btnRefresh = Ui.MakeButton("", false, "\uE72C");
        readonly DetailsPane details = new DetailsPane();
        readonly NoticeBanner noticeBanner = new NoticeBanner();
        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms between notice refreshes. The update timer below uses 600,000
        /// ms (10 minutes). Both timers are started only from Shown or OnSettingChanged.
        /// </summary>
        readonly System.Windows.Forms.Timer noticeTimer = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
        readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 10 * 60 * 1000 };
        /// <summary>
        /// Debounce for search: every keystroke restarts the timer, so ApplyFilter runs once, 200
        /// ms after typing stops.
        /// </summary>
        readonly System.Windows.Forms.Timer searchTimer = new System.Windows.Forms.Timer { Interval = 200 };
        readonly AppSorter sorter = new AppSorter();
        readonly ContextMenuStrip itemMenu = new ContextMenuStrip();

        /// <summary>
        /// One prebuilt list item per app from the latest scan, keyed by object reference.
        /// ApplyFilter only moves these items in and out of the list and never recreates them, so
        /// an item's Selected state and Tag stay tied to the same app until the next reload
        /// rebuilds the map.
        /// </summary>
        readonly Dictionary<InstalledApp, ListViewItem> itemOf = new Dictionary<InstalledApp, ListViewItem>();
        /// <summary>
        /// Owns the loaded row icons. ReloadAsync disposes every bitmap before clearing the map.
        /// Apps with no entry are painted with defaultIcon.
        /// </summary>
        readonly Dictionary<InstalledApp, Bitmap> iconOf = new Dictionary<InstalledApp, Bitmap>();
        readonly int iconSize = Ui.S(32);
        readonly Bitmap defaultIcon;
        /// <summary>
        /// Token source for the running background pass. ReloadAsync cancels it before rescanning,
        /// and FormClosed cancels it so no queued UI update runs against a closed window.
        /// </summary>
        CancellationTokenSource bgCts;

        /// <summary>
        /// Replaced as a whole on each reload. Filters, counts and the size-bar scale are all
        /// computed over this full list, not over the filtered rows.
        /// </summary>
        List<InstalledApp> apps = new List<InstalledApp>();
        /// <summary>
        /// The first entry is the default and the fallback for unknown keys. Each Filter decides
        /// membership and is also used by UpdateOverview for the nav counts. The "recent" filter
        /// reads DateTime.Now each time it runs, so with RecentDays = 30 an app installed 31 days
        /// ago drops out without a rescan.
        /// </summary>
        static readonly Category[] Categories = new[]
        {
            new Category { Key="all", Text="全部程序", Glyph="\uE71D", Description="电脑上安装的所有程序",
                Filter=a=>true, Empty="没有找到匹配的程序" },
            new Category { Key="large", Text="大型程序", Glyph="\uEDA2", Description="占用 500 MB 以上的程序",
                Filter=a=>a.SizeBytes>=LargeBytes, Empty="没有占用 500 MB 以上的程序" },
            new Category { Key="recent", Text="最近安装", Glyph="\uE823", Description="最近 "+RecentDays+" 天内安装的程序",
                Filter=a=>a.InstallDate!=null && a.InstallDate>=DateTime.Now.AddDays(-RecentDays),
                Empty="最近 "+RecentDays+" 天没有安装新程序" },
            new Category { Key="rare", Text="很少使用", Glyph="\uE708", Description="超过 "+UsageTracker.RarelyUsedDays+" 天没有运行过，可以考虑卸载",
                Filter=UsageTracker.IsRarelyUsed, Empty="没有长期未使用的程序" },
            new Category { Key="broken", Text="卸载程序丢失", Glyph="\uE7BA", Description="卸载程序已丢失，可使用“强制删除”清除",
                Filter=a=>a.UninstallerMissing, Danger=true, Empty="所有程序的卸载程序都完好" },
        };
        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes is the threshold for the "large" category.
        /// </summary>
        const long LargeBytes = 500L * 1024 * 1024;
        const int RecentDays = 30;

        /// <summary>
        /// The active program category. ShowPage sets it, and ApplyFilter, UpdateSubtitle and the
        /// background pass read it.
        /// </summary>
        Category category = Categories[0];
        /// <summary>
        /// usageReady stays false from a reload until the usage-analysis phase finishes, and the
        /// "rare" count shows as unknown meanwhile. busy blocks overlapping reloads, uninstalls,
        /// drag-and-drop and locating.
        /// </summary>
        bool usageReady, busy;
        /// <summary>
        /// bgText is progress text that UpdateSubtitle appends to the subtitle. flashText is a
        /// temporary message that replaces the subtitle entirely while it is set.
        /// </summary>
        string bgText = "";
        string flashText;
        /// <summary>启动时已在后台开始的扫描任务（启动画面预启动）。</summary>
        public static Task<List<InstalledApp>> Prefetch;
        /// <summary>启动后首次扫描完成时触发（启动画面据此关闭）。</summary>
        public event EventHandler AppsLoaded;
        /// <summary>已发现的新版本，未发现时为 null。</summary>
        UpdateInfo pendingUpdate;
        /// <summary>
        /// Re-entrancy guards: each one keeps its async method from running twice at once when a
        /// timer tick and a user action overlap.
        /// </summary>
        bool checkingUpdate, autoChecking, refreshingNotice;

        /// <summary>轻卸刚刚完成的在线更新目标版本，非 null 时启动后提示用户。</summary>
        public string UpdatedTo { get; set; }
        /// <summary>是否执行联网更新检查/公告。</summary>
        public bool CheckUpdates { get; set; } = true;

        /// <summary>
        /// Builds the window. The navigation, pages and event wiring are created here, but the
        /// first scan waits for the Shown event.
        /// </summary>
        public MainForm()
        {
            Text = "轻卸";
            Font = Ui.Font;
            ClientSize = new Size(Ui.S(1300), Ui.S(840));
            MinimumSize = new Size(Ui.S(1060), Ui.S(640));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            BackColor = Ui.PageBg;
            Ui.StyleTitleBar(this, Ui.PageBg);

            // If the icon cannot be extracted from the executable, the exception is ignored and
            // the window keeps the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            defaultIcon = IconLoader.Default(iconSize);

            // The nav header shows the executable's first icon (index 0). The category items come
            // first, and only the first one carries the "程序" group heading.
            nav = new NavPanel(IconLoader.FromFile(Application.ExecutablePath, 0, Ui.S(40))) { Dock = DockStyle.Left };
            for (int i = 0; i < Categories.Length; i++)
            {
                var c = Categories[i];
                nav.Add(new NavItem { Key=c.Key, Text=c.Text, Glyph=c.Glyph, Danger=c.Danger,
                    GroupBefore = i == 0 ? "程序" : null });
            }
            // The tool and management pages follow the categories. Their keys are the ones
            // ShowPage handles before falling back to category lookup.
            nav.Add(new NavItem { Key = "disk", Text = "C盘清理", Glyph = "\uEDA2", GroupBefore = "工具" });
            nav.Add(new NavItem { Key = "openwith", Text = "打开方式", Glyph = "\uE7AC" });
            nav.Add(new NavItem { Key = "history", Text = "卸载历史", Glyph = "\uE81C", GroupBefore = "管理" });
            nav.Add(new NavItem { Key = "backup", Text = "备份与恢复", Glyph = "\uEA18" });
            nav.Add(new NavItem { Key = "settings", Text = "设置", Glyph = "\uE713" });
            nav.SelectedChanged += ShowPage;
            nav.AboutClicked += ShowAbout;
            nav.FeedbackClicked += () => ShowFeedback(null);
            nav.UpdateClicked += async () => await CheckUpdateManuallyAsync();

            // BuildProgramsPage and BuildMenus must run before the pages are added, so the
            // programs page is fully built and itemMenu is filled when the list first shows.
            BuildProgramsPage();
            BuildMenus();

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PageBg };
            content.Controls.Add(programsPage);
            content.Controls.Add(historyPage);
            content.Controls.Add(backupPage);
            content.Controls.Add(settingsPage);
            content.Controls.Add(diskPage);
            content.Controls.Add(openWithPage);
            // WinForms docks controls in reverse order of addition, so nav, added last, claims the
            // left edge first and content fills the rest.
            Controls.Add(content); Controls.Add(nav);

            settingsPage.CheckUpdateRequested += async () => await CheckUpdateManuallyAsync();
            settingsPage.FeedbackRequested += () => ShowFeedback(null);
            settingsPage.NoticeCenterRequested += ShowNoticeCenter;
            diskPage.LocateAppRequested += SelectApp;
            diskPage.DiskChanged += () => nav.RefreshDrives();
            // Settings.Changed is a static event. FormClosed removes this handler so the settings
            // object does not keep calling into a closed form.
            Settings.Changed += OnSettingChanged;

            AllowDrop = true; // 把快捷方式或文件拖进窗口，自动定位到所属程序
            // The drop is accepted only for file lists, and only while no scan or uninstall is
            // running.
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) && !busy
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            DragDrop += (s, e) =>
            {
                // Only the first dropped path is used, even when several files are dropped.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                    LocateDropped(files[0]);
            };
            flashTimer.Tick += (s, e) => { flashTimer.Stop(); flashText = null; UpdateSubtitle(); };
            searchTimer.Tick += (s, e) => { searchTimer.Stop(); ApplyFilter(); };
            KeyDown += OnFormKeyDown;
            // Runs after the window first appears. The scan comes first, so the post-update
            // message and any crash prompt appear over a filled list. Everything after the
            // CheckUpdates test needs the network, and the timer Tick handlers are attached here
            // once, only when online features are enabled.
            Shown += async (s, e) =>
            {
                await ReloadAsync();
                if (UpdatedTo != null) Ui.Info(this, "轻卸已更新到 v" + UpdatedTo + "。");
                if (!CheckUpdates) return;   // 已关闭联网：不联网
                // Called without awaiting, so resending queued feedback never delays startup.
                AlroZo.Core.FeedbackService.RetryOutboxAsync();   // 补发上次没发出去的反馈和崩溃
                AskPendingCrash();
                noticeTimer.Tick += async (s2, e2) => await RefreshNoticeAsync();
                updateTimer.Tick += async (s2, e2) => await CheckUpdateAsync();
                if (Settings.Current.ShowNotices) { noticeTimer.Start(); _ = RefreshNoticeAsync(); }    // 启动公告
                // The first update check is awaited here; it may wait until the user closes any
                // open dialog before showing its prompt.
                if (Settings.Current.AutoUpdate) { updateTimer.Start(); await CheckUpdateAsync(); }     // 启动自动更新
            };
            // Stops the periodic work and unhooks the static settings event when the window
            // closes.
            FormClosed += (s, e) => { bgCts?.Cancel(); noticeTimer.Stop(); updateTimer.Stop(); Settings.Changed -= OnSettingChanged; };
        }

        // ================================================================ 程序列表页

        void BuildProgramsPage()
        {
            // Builds the category/search page. The header, hero card, gap and main area are added
            // in reverse docking order at the end of this method.
            programsPage.Padding = PageParts.PagePadding;

            noticeBanner.Opened += _ => ShowNoticeCenter();
            // Dismissing records the notice through NoticeService and clears the banner.
            // RefreshNoticeAsync then treats a dismissed notice as absent, so it does not
            // reappear.
            noticeBanner.Dismissed += n => { NoticeService.Dismiss(n); noticeBanner.Notice = null; };

            btnOrphans.Visible = false;
            btnOrphans.Click += (s, e) => CleanOrphans();
            // Explains that this action only removes registry uninstall information, which is
            // backed up first.
            new ToolTip().SetToolTip(btnOrphans, "卸载程序、安装目录和图标都已不存在的条目：只删除注册表中的卸载信息（会先备份）");

            var header = PageParts.Header(pageTitle, pageSubtitle, new Control[] { btnOrphans, noticeBanner });

            hero.Dock = DockStyle.Top;
            hero.RareClicked += () => nav.Select("rare");       // "有N个可以清理"卡片/芯片 → 很少使用分类
            var gap = new Panel { Dock = DockStyle.Top, Height = Ui.S(16), BackColor = Ui.PageBg };

            // 工具条：搜索框、计数、排序、刷新 → 白色卡片
            var toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = Ui.S(58), ColumnCount = 4, RowCount = 1,
                Padding = new Padding(Ui.S(10), Ui.S(12), Ui.S(8), Ui.S(10)), BackColor = Ui.Surface,
            };
            // Column 0 takes all the remaining width (100 percent). The count label, sort button
            // and refresh button autosize to their content, so only the search box stretches.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 3; i++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            search.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Caps the stretched search box at a fixed maximum width.
            search.MaximumSize = new Size(Ui.S(400), Ui.S(34));
            search.Margin = new Padding(0);
            search.SetCue("搜索名称、拼音首字母（如 wx），或把快捷方式拖进来");  // 弱化：进入框体的水印，不占工具条高度
            // Restarts the debounce timer instead of filtering on every keystroke.
            search.Box.TextChanged += (s, e) => { searchTimer.Stop(); searchTimer.Start(); };
            search.Box.KeyDown += (s, e) =>
            {
                // Escape clears the box. The resulting TextChanged starts the debounce, which
                // restores the unfiltered category list.
                if (e.KeyCode == Keys.Escape) { search.Box.Clear(); e.SuppressKeyPress = true; return; }
                // Down or Enter moves keyboard focus into the list and selects the first row if
                // nothing is selected, so arrow keys continue from there.
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Return)
                {
                    if (list.Items.Count > 0) { list.Focus(); if (list.SelectedItems.Count == 0) list.Items[0].Selected = true; }
                    e.SuppressKeyPress = true;
                }
            };
            listCount.AutoSize = true;
            listCount.Anchor = AnchorStyles.Right;
            listCount.ForeColor = Ui.Faint;
            listCount.Margin = new Padding(Ui.S(12), 0, Ui.S(4), 0);

            btnSort.Anchor = AnchorStyles.Right;
            btnSort.Margin = new Padding(Ui.S(8), 0, 0, 0);
            btnSort.Click += (s, e) => ShowSortMenu();

            btnRefresh.Anchor = AnchorStyles.Right;
            btnRefresh.Margin = new Padding(Ui.S(8), 0, 0, 0);
            btnRefresh.Click += async (s, e) => await ReloadAsync();
            var tip = new ToolTip();
            tip.SetToolTip(btnRefresh, "刷新（F5）");
            tip.SetToolTip(btnSort, "排序方式");

            toolbar.Controls.Add(search, 0, 0);
            toolbar.Controls.Add(listCount, 1, 0);
            toolbar.Controls.Add(btnSort, 2, 0);
            toolbar.Controls.Add(btnRefresh, 3, 0);

            // 主体：圆角列表卡片 + 右侧详情卡片
            list.Columns.Add("名称", Ui.S(360));
            list.Columns.Add("大小", Ui.S(220));
            list.Columns.Add("日期", Ui.S(150));
            // With this comparer set, the ListView keeps rows ordered whenever ApplyFilter adds
            // them and whenever ShowSortMenu calls Sort.
            list.ListViewItemSorter = sorter;
            // All row drawing goes through PaintCell, which reads the app from each item's Tag.
            list.PaintCell = PaintCell;
            list.MultiSelect = true;
            // Double-click uninstalls only when exactly one row is selected, and never forces.
            list.DoubleClick += (s, e) => { if (list.SelectedItems.Count == 1) Uninstall(false); };
            list.KeyDown += (s, e) =>
            {
                // With several rows selected, Delete or Enter starts the batch flow. Otherwise the
                // single-app flow runs, forced only for Shift+Delete. With nothing selected,
                // Uninstall returns at once because SelectedApp is null.
                if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Return)
                {
                    if (list.SelectedItems.Count > 1) BatchUninstall();
                    else Uninstall(e.KeyCode == Keys.Delete && e.Shift);
                    e.Handled = true;
                }
                else if (e.Control && e.KeyCode == Keys.A)
                {
                    // Selecting rows one at a time would repaint the list for each row; wrapping
                    // the loop in BeginUpdate/EndUpdate gives a single repaint.
                    list.BeginUpdate();
                    foreach (ListViewItem it in list.Items) it.Selected = true;
                    list.EndUpdate();
                    e.Handled = true;
                }
            };
            // Every selection change refreshes the button states and the right-hand details pane,
            // including the switch between single and batch views.
            list.SelectedIndexChanged += (s, e) => { UpdateButtons(); UpdateDetails(); };
            list.ContextMenuStrip = itemMenu;
            list.Dock = DockStyle.Fill;

            // The list card's docking order: toolbar (added last) at the top, then the one-pixel
            // divider, with the list filling the rest.
            var listCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(Ui.S(6), Ui.S(4), Ui.S(4), Ui.S(8)) };
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border };
            listCard.Controls.Add(list);
            listCard.Controls.Add(divider);
            listCard.Controls.Add(toolbar);
            // The details card has a fixed width. It is docked right inside main, with a spacer
            // between it and the list.
            var detailsCard = new CardPanel { Dock = DockStyle.Right, Width = Ui.S(320), Padding = new Padding(Ui.S(4)) };

            details.Dock = DockStyle.Fill;
            details.UninstallRequested += force => Uninstall(force);
            details.BatchRequested += BatchUninstall;
            details.ClearSelectionRequested += () =>
            {
                list.BeginUpdate();
                // The selected items are copied to a list first, because clearing Selected changes
                // the SelectedItems collection during enumeration.
                foreach (ListViewItem it in list.SelectedItems.Cast<ListViewItem>().ToList()) it.Selected = false;
                list.EndUpdate();
            };
            detailsCard.Controls.Add(details);

            var spacer = new Panel { Dock = DockStyle.Right, Width = Ui.S(16), BackColor = Ui.PageBg };
            var main = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PageBg };
            main.Controls.Add(listCard);
            main.Controls.Add(spacer);
            // detailsCard, added last, docks right first, then the spacer to its left; listCard
            // fills what remains.
            main.Controls.Add(detailsCard);

            programsPage.Controls.Add(main);
            programsPage.Controls.Add(gap);
            programsPage.Controls.Add(hero);
            programsPage.Controls.Add(header);
            // Sets the title and subtitle for the default category before anything is loaded.
            ApplyCategoryTitle();
        }

        void BuildMenus()
        {
            // The key text is only shown in the menu; the actual Delete handling is in
            // list.KeyDown. Bold marks the default action.
            var miU = new ToolStripMenuItem("卸载(&U)", null, (s, e) => Uninstall(false)) { ShortcutKeyDisplayString = "Delete" };
            miU.Font = new Font(miU.Font, FontStyle.Bold);
            var miF = new ToolStripMenuItem("强制删除(&F)", null, (s, e) => Uninstall(true)) { ShortcutKeyDisplayString = "Shift+Delete" };
            var miOpenDir = new ToolStripMenuItem("打开安装目录(&O)", null, (s, e) =>
            {
                var a = SelectedApp;
                // The folder is opened only if it still exists on disk, since the registry can
                // point at a removed directory.
                if (a?.InstallLocation != null && Directory.Exists(a.InstallLocation)) Ui.OpenFolder(a.InstallLocation);
            });
            var miReg = new ToolStripMenuItem("在注册表中定位(&R)", null, (s, e) =>
            {
                var a = SelectedApp;
                if (a != null) Ui.OpenRegedit(a.RegistryDisplayPath);
            });
            var miWeb = new ToolStripMenuItem("在网上搜索(&S)", null, (s, e) =>
            {
                var a = SelectedApp;
                if (a == null) return;
                // Opens a web search for the app name, escaped for use in a URL. Errors while
                // launching the browser are ignored.
                try { Process.Start("https://www.bing.com/search?q=" + Uri.EscapeDataString(a.Name)); } catch { }
            });
            var miCopy = new ToolStripMenuItem("复制程序名称(&C)", null, (s, e) =>
            {
                var a = SelectedApp;
                if (a != null) Clipboard.SetText(a.Name);
            });

            // A separate bold entry used only when more than one row is selected.
            var miBatch = new ToolStripMenuItem("批量卸载所选", null, (s, e) => BatchUninstall()) { ShortcutKeyDisplayString = "Delete" };
            miBatch.Font = new Font(miBatch.Font, FontStyle.Bold);
            var single = new ToolStripItem[] { miU, miF, new ToolStripSeparator(), miOpenDir, miReg, miWeb, new ToolStripSeparator(), miCopy };
            itemMenu.Items.Add(miBatch);
            itemMenu.Items.AddRange(single);
            // The menu is rebuilt for the current selection before it opens. With no selection it
            // does not open. With several rows (for example 3), only "批量卸载所选 (3)" is visible. With
            // one row, only the single-app items are shown.
            itemMenu.Opening += (s, e) =>
            {
                var a = SelectedApp;
                if (a == null) { e.Cancel = true; return; }
                int n = list.SelectedItems.Count;
                miBatch.Visible = n > 1;
                miBatch.Text = $"批量卸载所选 ({n})";
                foreach (var it in single) it.Visible = n == 1;
                // Checked again on each opening because the install directory may have been
                // removed since the scan.
                miOpenDir.Enabled = a.InstallLocation != null && Directory.Exists(a.InstallLocation);
            };
        }

        void ShowSortMenu()
        {
            // A new menu is built on every click. Dispose is queued with BeginInvoke so the menu
            // finishes its close and click processing before it is destroyed.
            var menu = new ContextMenuStrip();
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            foreach (var (key, text) in new[] { (SortKey.Name, "名称"), (SortKey.Size, "大小"), (SortKey.InstallDate, "安装日期"),
                (SortKey.LastUsed, "最近使用") })
            {
                // Shows a check mark on the current sort key.
                var item = new ToolStripMenuItem(text) { Checked = sorter.Key == key };
                item.Click += (s, e) =>
                {
                    // Clicking the active key reverses the direction. Choosing a new key resets
                    // the direction: ascending for Name, descending for Size, InstallDate and
                    // LastUsed.
                    if (sorter.Key == key) sorter.Ascending = !sorter.Ascending;
                    else { sorter.Key = key; sorter.Ascending = key == SortKey.Name; }
                    list.Sort();
                    UpdateSortButton();
                };
                menu.Items.Add(item);
            }
            // Right-aligns the menu under the sort button: x = button width − menu width, y = just
            // below the button.
            menu.Show(btnSort, new Point(btnSort.Width - menu.PreferredSize.Width, btnSort.Height + Ui.S(2)));
        }

        void UpdateSortButton()
        {
            // Maps the sort key to its label. Any key other than the three named ones reads as
            // "名称". For example, Size descending gives "按大小 ↓".
            string what = sorter.Key == SortKey.Size ? "大小" : sorter.Key == SortKey.InstallDate ? "安装日期"
                : sorter.Key == SortKey.LastUsed ? "最近使用" : "名称";
            btnSort.Text = "按" + what + (sorter.Ascending ? " ↑" : " ↓");
        }

        // ================================================================ 页面切换

        protected override void WndProc(ref Message m)
        {
            // A zero message id means none was registered, so the check is skipped and message 0
            // is never treated as the forward request.
            if (SplashForm.ShowMessage != 0 && m.Msg == SplashForm.ShowMessage)
            {
                // 再次启动时来自启动画面的转发消息：把已经运行的轻卸带到前台。
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                // The last visible owned form, such as an open modal dialog, is brought forward
                // rather than the main window, which a dialog leaves disabled. The message is
                // consumed and not passed to base.WndProc.
                var target = OwnedForms.LastOrDefault(f => f.Visible) ?? this;
                NativeMethods.SetForegroundWindow(target.Handle);
                target.Activate();
                return;
            }
            base.WndProc(ref m);
        }
        void ShowAbout()
        {
            using (var dlg = new AboutForm()) dlg.ShowDialog(this);
        }

        void ShowNoticeCenter()
        {
            // The notice center opens showing the banner's current notice, which may be null.
            Diag.Step("打开公告中心");
            using (var dlg = new NoticeCenterForm(noticeBanner.Notice)) dlg.ShowDialog(this);
        }

        public void ShowFeedback(FeedbackReport report = null)
        {
            using (var dlg = new FeedbackForm(report)) dlg.ShowDialog(this);
        }

        // 上次意外关闭后的崩溃证据：启动时询问一次，用户确认后带着它打开反馈窗口
        void AskPendingCrash()
        {
            // PendingCrash returns a nullable value. Without a recorded crash nothing is asked.
            // The summary falls back to a generic text when the report has no "summary" key.
            var pending = Diag.PendingCrash();
            if (pending == null) return;
            var info = pending.Value.report;
            string summary = info.TryGetValue("summary", out var s) ? Convert.ToString(s) : "轻卸意外关闭";
            if (Ui.Ask(this, "轻卸上次意外关闭了：\n" + summary + "\n\n要把错误信息发给开发者，帮助修复这个问题吗？", MessageBoxIcon.Warning))
            {
                var report = new FeedbackReport();
                report.AttachCrash(info);
                ShowFeedback(report);
            }
            // Crash records are cleared whether or not the user agreed, so the prompt appears only
            // once per crash.
            Diag.ClearCrashes();
        }

        async Task CheckUpdateAsync()
        {
            // Timer ticks and settings changes can overlap; this flag makes a second call return
            // immediately.
            if (autoChecking) return;
            autoChecking = true;
            try
            {
                UpdateInfo info;
                // Any network or parsing exception ends the check silently.
                try { info = await Updater.CheckAsync(CancellationToken.None); }
                catch { return; }// 静默：联网失败时不打扰用户
                if (info == null || IsDisposed) return;
                // The prompt appears only for a version newer than the one already pending. For
                // example, with v1.3 pending, fetching v1.3 again just refreshes the nav button,
                // while fetching v1.4 prompts.
                bool firstTime = pendingUpdate == null || info.Version > pendingUpdate.Version;
                SetPendingUpdate(info);
                if (!firstTime) return;  // 同一版本已经弹过一次，不再反复弹
                // 若用户正在操作设置等弹窗，延后提示，避免弹窗相互抢渲染或层级混乱
                while (!IsDisposed && (busy || ActiveForm != this || OwnedForms.Any(f => f.Visible)))
                    await Task.Delay(2000);
                // The loop above polls every 2 seconds until no operation is running, this window
                // is active and no owned dialog is open. The update is shown only if no later
                // check has replaced pendingUpdate in the meantime.
                if (!IsDisposed && ReferenceEquals(pendingUpdate, info)) UpdateForm.ShowFor(this, info);
            }
            finally { autoChecking = false; }
        }

        async Task CheckUpdateManuallyAsync()
        {
            // A known update is shown immediately without contacting the network again.
            if (pendingUpdate != null) { UpdateForm.ShowFor(this, pendingUpdate); return; }
            if (checkingUpdate) return;
            checkingUpdate = true;
            // The nav button shows the "checking" state while the manual check runs. The finally
            // block sets the new-version label if a result was found, or restores the "检查更新" label
            // otherwise, even when the check throws.
            nav.SetUpdateButton("正在检查…", false, true);
            UpdateInfo result = null;
            try { result = await UpdateForm.CheckManuallyAsync(this); }
            finally
            {
                checkingUpdate = false;
                if (result != null) SetPendingUpdate(result);
                else nav.SetUpdateButton("检查更新", false, false);
            }
        }

        async Task RefreshNoticeAsync()
        {
            // Guards against a timer tick arriving while a previous fetch or popup wait is still
            // pending.
            if (refreshingNotice) return;
            refreshingNotice = true;
            try
            {
                Notice n;
                try { n = await NoticeService.FetchAsync(CancellationToken.None); }
                catch { return; }    // 静默：接口未部署或网络异常时不打扰用户
                if (IsDisposed) return;
                // A notice the user dismissed is treated as no notice, so the banner clears.
                if (n != null && NoticeService.IsDismissed(n)) n = null;
                // The banner is reassigned only when the id or text actually changes, so a
                // repeated fetch of the same notice leaves it untouched.
                if (n?.Id != noticeBanner.Notice?.Id || n?.Text != noticeBanner.Notice?.Text)
                    noticeBanner.Notice = n;
                // Popup notices open a dialog at most once: WasPopped is checked here and again
                // after the wait, and MarkPopped records the notice before the dialog opens.
                if (n == null || !n.Popup || NoticeService.WasPopped(n)) return;   // 弹窗公告只弹一次
                while (!IsDisposed && (busy || ActiveForm != this || OwnedForms.Any(f => f.Visible)))
                    await Task.Delay(2000);
                // The banner may have changed, or another call may have popped the notice, during
                // the 2-second waits. Either case ends the call.
                if (IsDisposed || noticeBanner.Notice?.Id != n.Id || NoticeService.WasPopped(n)) return;
                NoticeService.MarkPopped(n);
                NoticeForm.ShowFor(this, n);
            }
            finally { refreshingNotice = false; }
        }

        void SetPendingUpdate(UpdateInfo info)
        {
            pendingUpdate = info;
            // Records the update for CheckUpdateManuallyAsync and highlights the nav button with
            // the version number.
            nav.SetUpdateButton("新版本 v" + info.Version, true, false);
        }

        void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // F5 starts a reload without awaiting. ReloadAsync itself ignores the key while busy.
            if (e.KeyCode == Keys.F5) { _ = ReloadAsync(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.F)
            {
                // Ctrl+F switches to the "all" category only when another page is showing. If the
                // programs page is already visible, the current category is kept and the search
                // box is focused with its text selected.
                if (!programsPage.Visible) nav.Select("all");
                search.Box.Focus(); search.Box.SelectAll(); e.Handled = true;
            }
        }

        public void ShowPage(string key)
        {
            // Keeps the nav highlight in step when ShowPage is called from code, such as SelectApp
            // or Ctrl+F.
            nav.Select(key);
            // Logs a readable page name. An unknown key logs as the first category's name,
            // matching the fallback below.
            Diag.OpenPage(key == "openwith" ? "打开方式" : key == "disk" ? "C盘清理" : key == "settings" ? "设置" : key == "history" ? "卸载历史" : key == "backup" ? "备份与恢复" : Categories.FirstOrDefault(c => c.Key == key)?.Text ?? Categories[0].Text);
            programsPage.Visible = historyPage.Visible = backupPage.Visible = settingsPage.Visible =
                diskPage.Visible = openWithPage.Visible = false;
            // Tool pages are activated, and management pages reloaded, each time they are shown,
            // so they display current data. These branches return before the category is changed.
            if (key == "openwith") { openWithPage.Visible = true; openWithPage.Activate(); return; }
            if (key == "disk") { diskPage.Visible = true; diskPage.Activate(); return; }
            if (key == "settings") { settingsPage.Reload(); settingsPage.Visible = true; return; }
            if (key == "history") { historyPage.Reload(); historyPage.Visible = true; return; }
            if (key == "backup") { backupPage.Reload(); backupPage.Visible = true; return; }
            // Any other key is taken as a category key, and unknown keys fall back to "all". The
            // title and filter are then reapplied for that category.
            category = Categories.FirstOrDefault(c => c.Key == key) ?? Categories[0];
            programsPage.Visible = true;
            ApplyCategoryTitle();
            ApplyFilter();
        }

        void ApplyCategoryTitle()
        {
            pageTitle.Text = category.Text;
            UpdateSubtitle();
        }

        void UpdateSubtitle()
        {
            // The "rare" description is rebuilt here because the static Description captured
            // RarelyUsedDays once when the type was initialized. Rebuilding picks up a changed
            // setting.
            string sub = category.Key == "rare"
                ? "超过 " + UsageTracker.RarelyUsedDays + " 天没有运行过，可以考虑卸载"
                : category.Description;
            // A flash message replaces the whole subtitle. Otherwise any background progress text
            // is appended after a separator. The accent color marks a flash message.
            if (!string.IsNullOrEmpty(flashText)) sub = flashText;
            else if (!string.IsNullOrEmpty(bgText)) sub += "　·　" + bgText;
            pageSubtitle.Text = sub;
            pageSubtitle.ForeColor = flashText != null ? Ui.Accent : Ui.Muted;

            // Empty until the first scan has returned apps, then counts only the rows that passed
            // the current filter.
            listCount.Text = apps.Count == 0 ? "" : $"{list.Items.Count} 个程序";

            int orphans = apps.Count(a => a.IsOrphan);
            btnOrphans.Visible = category.Key == "broken" && orphans > 0;   // 仅在“卸载程序丢失”分类显示
            // The count is refreshed on every call, even while the button is hidden.
            btnOrphans.Text = $"清理无效条目 ({orphans})";
        }

        /// <summary>在副标题处显示一条临时消息，几秒后自动恢复。</summary>
        void Flash(string text)
        {
            // Restarting the timer gives each new message a full 3.5 seconds, even when a previous
            // flash is still showing.
            flashText = text;
            UpdateSubtitle();
            flashTimer.Stop();
            flashTimer.Start();
        }

        // ================================================================ 绘制

        void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            // Called by RowList for each visible cell; every item's Tag holds its InstalledApp.
            var app = (InstalledApp)item.Tag;
            bool rare = UsageTracker.IsRarelyUsed(app);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            switch (col)
            {
                case 0:
                    // Draws a rounded tile centered vertically in the row, ty = top + (row height
                    // − tile)/2, and centers the icon inside it the same way.
                    int tile = Ui.S(44);
                    int tx = cell.X + Ui.S(14), ty = cell.Y + (cell.Height - tile) / 2;
                    using (var tilePath = Ui.RoundRect(new RectangleF(tx, ty, tile, tile), Ui.S(11)))
                    using (var br = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.TileBg))
                        g.FillPath(br, tilePath);

                    // Rows whose icon has not been loaded yet, or has no icon, use the shared
                    // default bitmap.
                    var icon = iconOf.TryGetValue(app, out var ic) ? ic : defaultIcon;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(icon, tx + (tile - iconSize) / 2, ty + (tile - iconSize) / 2, iconSize, iconSize);

                    var sub = new List<string>();
                    if (!string.IsNullOrEmpty(app.Publisher)) sub.Add(app.Publisher);
                    if (!string.IsNullOrEmpty(app.Version)) sub.Add(app.Version);
                    var subColor = Ui.Muted;
                    // A missing uninstaller puts a warning first on the second line, in the danger
                    // color. Orphan entries get a stronger wording than entries that only lost the
                    // uninstaller.
                    if (app.UninstallerMissing)
                    {
                        sub.Insert(0, app.IsOrphan ? "无效条目：程序文件已不存在" : "卸载程序已丢失");
                        subColor = Ui.Danger;
                    }
                    int textX = tx + tile + Ui.S(14);
                    // The text width is clamped at zero so a very narrow column never yields a
                    // negative rectangle.
                    var tb = new Rectangle(textX, cell.Y, Math.Max(0, cell.Right - textX - Ui.S(8)), cell.Height);
                    RowList.DrawTwoLines(g, tb, app.Name,
                        sub.Count > 0 ? string.Join("  ·  ", sub) : "未知发布者", Ui.Text, subColor, null, false);
                    break;

                case 1:
                    int sizeW = Ui.S(76);
                    var sb = new Rectangle(cell.Right - sizeW - Ui.S(8), cell.Y, sizeW, cell.Height);
                    // A zero or negative size, including sizes the background pass has not
                    // computed yet, shows a dash and no bar.
                    if (app.SizeBytes <= 0)
                    {
                        TextRenderer.DrawText(g, "—", Ui.Font, sb, Ui.Faint,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right |
                            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        break;
                    }
                    // The size bar uses a log scale in MB across all apps: max = log10(largest
                    // size in MB), with a 2 MB floor so max is never 0. Example: largest 10,240 MB
                    // gives max ≈ 4.01, and a 100 MB app gives frac = 2 / 4.01 ≈ 0.50. Apps under
                    // 1 MB give frac 0 and keep the minimum bar width.
                    double max = Math.Log10(Math.Max(2.0 * 1024 * 1024, apps.Max(v => v.SizeBytes)) / 1048576.0);
                    double frac = Math.Max(0, Math.Log10(Math.Max(1048576.0, app.SizeBytes) / 1048576.0)) / max;
                    int barW = cell.Width - sizeW - Ui.S(24);
                    var track = new RectangleF(cell.X + Ui.S(4), cell.Y + cell.Height / 2f - Ui.S(3), barW, Ui.S(6));
                    // Draws the track first, then the fill. Rarely used apps get the amber fill so
                    // they stand out in the size column.
                    using (var p = Ui.RoundRect(track, Ui.S(3))) using (var b = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.TrackBg)) g.FillPath(b, p);
                    using (var p = Ui.RoundRect(new RectangleF(track.X, track.Y, Math.Max(Ui.S(6), barW * (float)frac), Ui.S(6)), Ui.S(3)))
                    using (var b = new SolidBrush(rare ? Ui.Amber : Ui.BarAccent)) g.FillPath(b, p);
                    TextRenderer.DrawText(g, PathUtil.FormatSize(app.SizeBytes), Ui.Font, sb, Ui.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right |
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    break;

                case 2:
                    var db = new Rectangle(cell.X + Ui.S(12), cell.Y, cell.Width - Ui.S(16), cell.Height);
                    // The first line is the install date, or a fallback text.
                    string date = app.InstallDate != null ? app.InstallDate.Value.ToString("yyyy-MM-dd") + " 安装" : "安装日期未知";
                    // The usage line exists only after usage analysis ran for this app and it has
                    // an install location. Otherwise it is null.
                    string usage = app.UsageScanned && app.InstallLocation != null
                        ? UsageTracker.Describe(app.LastUsed) + (app.LastUsed != null ? "使用过" : "")
                        : null;
                    // The second line is amber for rarely used apps.
                    RowList.DrawTwoLines(g, db, date, usage, Ui.Muted, rare ? Ui.AmberText : Ui.Faint, Ui.Font, false);
                    break;
            }
        }

        // ================================================================ 加载

        InstalledApp SelectedApp => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as InstalledApp : null;
        /// <summary>
        /// SelectedApp is the first selected row's app, or null. SelectedApps lists every selected
        /// row's app in selection-collection order.
        /// </summary>
        List<InstalledApp> SelectedApps => list.SelectedItems.Cast<ListViewItem>().Select(i => (InstalledApp)i.Tag).ToList();

        async Task ReloadAsync()
        {
            // Skips if an operation holds busy. The uninstall paths clear busy just before calling
            // here so their follow-up reload still runs.
            if (busy) return;
            busy = true;
            // The previous background pass must stop before its icons are disposed and its apps
            // are replaced.
            bgCts?.Cancel();
            UpdateButtons();
            SetBackgroundText("正在扫描已安装的程序…");
            UseWaitCursor = true;
            try
            {
                // The selection is remembered by registry KeyPath because the rescan creates new
                // app objects.
                var selectedKey = SelectedApp?.KeyPath;
                // Usage data is reset and usageReady cleared, so the "rare" count shows as unknown
                // until the new background pass finishes.
                UsageTracker.Reset();
                usageReady = false;
                // The prefetched task is cleared before awaiting, so only the first reload uses it
                // and later reloads always scan fresh.
                var prefetched = Prefetch; Prefetch = null;   // 启动画面预启动的扫描，只用一次
                apps = await (prefetched ?? Task.Run(() => AppScanner.Scan()));
                DiskAdvisor.SetApps(apps);
                itemOf.Clear();
                // Cached icons belong to the old app objects; they are disposed before the map is
                // cleared so no bitmap is lost undisposed.
                foreach (var bmp in iconOf.Values) bmp.Dispose();
                iconOf.Clear();
                list.ResetHot();

                // Items are built for every app, not only the filtered ones, so ApplyFilter can
                // later show any of them without creating new items.
                foreach (var a in apps)
                {
                    var item = list.NewItem(a.Name, a);
                    if (a.UninstallerMissing) item.ToolTipText = "卸载程序已丢失，可使用“强制删除”清除";
                    itemOf[a] = item;
                }
                ApplyFilter();

                var selected = selectedKey == null ? null : apps.FirstOrDefault(a => a.KeyPath == selectedKey);
                // The old selection is restored only if that app still exists and passes the
                // current filter (its item is in the list). Otherwise the list scrolls to its
                // first row.
                if (selected != null && itemOf.TryGetValue(selected, out var it) && it.ListView != null)
                {
                    it.Selected = true;
                    it.EnsureVisible();
                }
                else if (list.Items.Count > 0) list.Items[0].EnsureVisible();

                UpdateDetails();
                UpdateOverview();
                UpdateSidebarCard();
                // Starts the icon, usage and size pass for this new app list.
                StartBackgroundWork();
            }
            catch (Exception ex)
            {
                // A failed scan is reported in a dialog. The finally block still clears busy and
                // the wait cursor.
                Ui.Error(this, "扫描已安装程序时出错：" + ex.Message);
            }
            finally
            {
                UseWaitCursor = false;
                busy = false;
                UpdateButtons();
            }
            // Raised after every reload that got past the busy check, even a failed one, so the
            // splash screen still closes.
            AppsLoaded?.Invoke(this, EventArgs.Empty);
        }

        void ApplyFilter()
        {
            // initials is decided from the trimmed query. Initials matching uses the lowercased
            // query, while name and publisher matching use culture-aware IgnoreCase.
            string q = search.Box.Text.Trim();
            bool initials = Pinyin.LooksLikeInitials(q);
            string ql = q.ToLowerInvariant();
            // The category filter always applies first. Search then narrows within that category.
            IEnumerable<InstalledApp> stream = apps.Where(a => category.Filter(a));
            if (q.Length > 0)
            {
                stream = stream.Where(a => Match(a.Name, q)
                    || Match(a.Publisher, q) || (initials && InitialsMatch(a.Initials, ql)));
            }
            var filtered = stream.Select(a => itemOf[a]).ToArray();

            // The selection is captured before Items.Clear, which would drop it. Selected apps
            // that no longer pass the filter are set unselected (ListView is null for them).
            var selected = SelectedApps;
            list.BeginUpdate();
            list.Items.Clear();
            list.ResetHot();
            list.Items.AddRange(filtered);
            foreach (var a in selected)
                if (itemOf.TryGetValue(a, out var it)) it.Selected = it.ListView != null;
            list.EndUpdate();
            // Column widths are fitted again after the row set changes.
            list.FitColumns();
            // Empty-list text: blank before the first scan, a no-match message while searching,
            // otherwise the category's own empty text.
            list.SetEmptyText(apps.Count == 0 ? "" : q.Length > 0 ? "没有找到匹配的程序" : category.Empty);
            UpdateSubtitle();
            UpdateButtons();
            UpdateDetails();
        }

        static bool InitialsMatch(string initials, string q)
        {
            // initials holds '|'-separated variants. A variant matches when it starts with the
            // query, or, for queries of 3 or more characters, when it contains the query anywhere.
            // Example: "ab" matches "abc" but not "xabc", while "abc" also matches "xabcd".
            foreach (var v in initials.Split('|'))
                if (v.StartsWith(q, StringComparison.Ordinal) || (q.Length >= 3 && v.Contains(q))) return true;
            return false;
        }

        static bool Match(string text, string q)
        {
            // A missing publisher or name never matches.
            if (text == null) return false;
            // Culture-aware search ignoring case and character width, so a full-width Latin query
            // matches half-width text and vice versa.
            return CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, q,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth) >= 0;
        }

        void UpdateOverview()
        {
            // The hero card and the nav counts are recomputed over all apps. The "rare" count is
            // passed as null (unknown) until usage analysis has finished.
            hero.SetData(apps, usageReady);
            foreach (var c in Categories)
                nav.SetCount(c.Key, c.Key == "rare" && !usageReady ? (int?)null : apps.Count(c.Filter));
        }

        void UpdateSidebarCard()
        {
            nav.RefreshDrives();
            // Reloads history from the store on each call. For example, 3 entries freeing 1.5 GB
            // in total give "已清理 3 个程序 · 释放 " plus the formatted size, and the size part is
            // omitted when nothing was freed.
            var history = HistoryStore.Load();
            long freed = history.Sum(h => h.FreedBytes);
            nav.SetHistorySummary(history.Count == 0
                ? "还没有清理记录"
                : $"已清理 {history.Count} 个程序" + (freed > 0 ? " · 释放 " + PathUtil.FormatSize(freed) : ""));
        }

        void SetBackgroundText(string text)
        {
            // The text is appended to the subtitle, and an empty string removes it.
            bgText = text;
            UpdateSubtitle();
        }

        void UpdateButtons()
        {
            // The details pane's action buttons and the refresh button are disabled while busy.
            details.SetBusy(busy);
            btnRefresh.Enabled = !busy;
        }

        void UpdateDetails()
        {
            // With several rows selected, the batch view is rebuilt only when the selected apps
            // differ from what it already shows, so repeated selection events do not redraw it.
            if (list.SelectedItems.Count > 1)
            {
                var batch = SelectedApps;
                if (details.Batch == null || !details.Batch.SequenceEqual(batch))
                    details.ShowBatch(batch, x => iconOf.TryGetValue(x, out var ic) ? ic : defaultIcon);
                details.SetBusy(busy);
                return;
            }
            var current = SelectedApp;
            // Skips when the same single app is already shown and the pane is not in batch view.
            // Otherwise the 48-pixel icon is loaded on the UI thread, falling back to the default
            // icon. A null selection clears the pane.
            if (current == details.Current && details.Batch == null) return;
            details.ShowApp(current, current != null
                ? (IconLoader.Load(current, Ui.S(48)) ?? IconLoader.Default(Ui.S(48))) : null);
            details.SetBusy(busy);
        }

        void StartBackgroundWork()
        {
            // Stores the new token source in bgCts so the next ReloadAsync can cancel this pass.
            var cts = bgCts = new CancellationTokenSource();
            var token = cts.Token;
            // A copy of the list, so enumeration on the worker thread is unaffected when a reload
            // assigns a new list to apps.
            var snapshot = apps.ToList();
            int px = iconSize;

            SetBackgroundText("正在加载图标…");

            Task.Run(() =>
            {
                // Phase 1 loads icons and sends them to the UI in batches of 20, so rows fill in
                // progressively rather than all at the end.
                var batch = new List<KeyValuePair<InstalledApp, Bitmap>>();
                foreach (var a in snapshot)
                {
                    // A cancel still pushes the loaded batch, so PushIcons disposes it.
                    if (token.IsCancellationRequested) break;
                    var bmp = IconLoader.Load(a, px);
                    if (bmp != null) batch.Add(new KeyValuePair<InstalledApp, Bitmap>(a, bmp));
                    if (batch.Count >= 20)
                    {
                        // A copy is passed because batch is cleared and refilled right after,
                        // while the UI callback may run later.
                        PushIcons(batch.ToList(), token);
                        batch.Clear();
                    }
                }
                // Pushes the final partial batch. An empty batch makes PushIcons return at once.
                PushIcons(batch, token);

                SafeInvoke(() => SetBackgroundText("正在分析使用情况…"), token);
                // Phase 2 runs usage analysis for each app and checks the token between apps.
                foreach (var a in snapshot)
                {
                    if (token.IsCancellationRequested) return;
                    UsageTracker.Analyze(a, token);
                }
                SafeInvoke(() =>
                {
                    // Once all apps are analyzed, the "rare" counts become real, the list
                    // refilters if the "rare" category is showing, and rows and details repaint.
                    usageReady = true;
                    UpdateOverview();
                    if (category.Key == "rare") ApplyFilter();
                    list.Invalidate();
                    details.RefreshInfo(details.Current);
                }, token);

                // Phase 3 computes sizes only for apps reported as exactly 0 bytes, with an
                // existing install folder that is not a protected path.
                var withoutSize = snapshot.Where(a => a.SizeBytes == 0 && a.InstallLocation != null
                    && !SafetyGuard.IsProtectedPath(a.InstallLocation) && Directory.Exists(a.InstallLocation)).ToList();
                for (int i = 0; i < withoutSize.Count; i++)
                {
                    if (token.IsCancellationRequested) return;
                    var a = withoutSize[i];
                    // n is captured per iteration so each queued update shows its own position.
                    // For example, the third of seven shows "正在计算占用空间 3/7…".
                    int n = i + 1;
                    SafeInvoke(() => SetBackgroundText($"正在计算占用空间 {n}/{withoutSize.Count}…"), token);
                    long size = PathUtil.GetDirectorySize(a.InstallLocation, token);
                    if (token.IsCancellationRequested) return;
                    // The result is stored on the app before the UI callback, so the repaint and
                    // the details refresh read the new size.
                    a.SizeBytes = size;
                    SafeInvoke(() =>
                    {
                        if (itemOf.TryGetValue(a, out var item) && item.ListView != null) list.Invalidate(item.Bounds);
                        details.RefreshInfo(a);
                    }, token);
                }

                // Final step: clear the progress text, refresh the counts that depend on size,
                // refilter the "large" category and re-sort if sorting by size.
                SafeInvoke(() =>
                {
                    SetBackgroundText("");
                    UpdateOverview();
                    if (category.Key == "large") ApplyFilter();
                    if (sorter.Key == SortKey.Size) list.Sort();
                    list.Invalidate();
                }, token);
            }, token);
        }

        void PushIcons(List<KeyValuePair<InstalledApp, Bitmap>> batch, CancellationToken token)
        {
            // Nothing to hand over for an empty batch.
            if (batch.Count == 0) return;
            // Bitmaps of a batch that a cancel keeps from the cache are disposed at the cancel.
            var pending = token.Register(() => { foreach (var kv in batch) kv.Value.Dispose(); });
            SafeInvoke(() =>
            {
                // Removing the registration first means a later cancel cannot dispose bitmaps that
                // iconOf now owns.
                pending.Dispose();
                foreach (var kv in batch) iconOf[kv.Key] = kv.Value;
                list.Invalidate();
            }, token);
        }

        void SafeInvoke(Action action, CancellationToken token)
        {
            // No call is queued once cancelled, closed or before the window handle exists.
            if (token.IsCancellationRequested || IsDisposed || !IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the action on the UI thread without waiting. The token and
                // disposal are checked again inside because either can change while the call is
                // queued. Exceptions from BeginInvoke itself are ignored.
                BeginInvoke(new Action(() =>
                {
                    if (token.IsCancellationRequested || IsDisposed) return;
                    action();
                }));
            }
            catch { }
        }

        // ================================================================ 卸载

        void Uninstall(bool force)
        {
            // Acts on the first selected app, and does nothing while another operation holds busy.
            var app = SelectedApp;
            if (app == null || busy) return;

            if (!force)
            {
                // A normal uninstall of an app whose uninstaller is missing asks to switch to
                // forced mode. A refusal cancels the whole operation.
                if (app.UninstallerMissing)
                {
                    if (!Ui.Ask(this,
                        "“" + app.Name + "”的卸载程序已丢失：\n" + app.UninstallString +
                        "\n\n是否改用“强制删除”，直接清除该程序的所有文件和注册表？",
                        MessageBoxIcon.Warning)) return;
                    force = true;
                }
                else if (!Ui.Ask(this,
                    "确定要卸载“" + app.Name + "”吗？\n\n将先运行程序自带的卸载程序，完成后自动扫描残留的文件和注册表。",
                    MessageBoxIcon.Question)) return;
            }
            else if (!Ui.Ask(this,
                "强制删除“" + app.Name + "”？\n\n" +
                "不会运行程序自带的卸载程序，而是直接扫描并删除该程序的安装目录、注册表、服务等全部内容。\n" +
                "适用于卸载程序丢失或损坏的情况。\n\n删除前会让你确认清单，注册表会自动备份。",
                MessageBoxIcon.Warning)) return;

            Diag.Step(force ? "强制删除“" + app.Name + "”" : "卸载“" + app.Name + "”");
            // busy blocks reloads, drops and other operations until the finally block below, which
            // runs even for an early return.
            busy = true;
            UpdateButtons();
            try
            {
                // A false result from RunUninstaller means the user declined to continue. The
                // return still goes through finally, which reloads.
                if (!force && !RunUninstaller(app)) return;

                // Every other app is passed to the scanner as a reference set, which it receives
                // along with the app itself.
                var others = apps.Where(a => !ReferenceEquals(a, app)).ToList();
                var leftovers = ProgressForm.Run(this, "正在扫描残留", "正在准备扫描…",
                    (p, ct) => LeftoverScanner.Scan(app, others, p, ct));

                // A normal uninstall starts FreedBytes at the app's recorded size. A forced
                // removal starts at 0 and counts only what the leftover dialog frees. Example: a
                // 300 MB app uninstalled normally, plus 20 MB freed in the dialog, is recorded as
                // 320 MB.
                var entry = new HistoryEntry
                {
                    Time = DateTime.Now, Name = app.Name, Publisher = app.Publisher, Forced = force,
                    Found = leftovers.Count, FreedBytes = force ? 0 : app.SizeBytes,
                };
                if (leftovers.Count == 0)
                {
                    Ui.Info(this, "没有发现残留，“" + app.Name + "”已被彻底卸载。");
                }
                else
                {
                    using (var dlg = new LeftoverForm(app, leftovers))
                    {
                        dlg.ShowDialog(this);
                        // Result is null when the dialog closed without a cleanup. The entry then
                        // keeps only the scan counts.
                        if (dlg.Result != null)
                        {
                            entry.Deleted = dlg.Result.Deleted;
                            entry.Pending = dlg.Result.PendingReboot;
                            entry.Failed = dlg.Result.Failed;
                            entry.BackupFile = dlg.Result.BackupFile;
                            entry.FreedBytes += dlg.FreedBytes;
                        }
                    }
                }
                // A history entry is written for every completed scan, including one with no
                // leftovers.
                HistoryStore.Append(entry);
            }
            catch (Exception ex)
            {
                Ui.Error(this, "操作失败：" + ex.Message);
            }
            finally
            {
                // busy is cleared before ReloadAsync, because ReloadAsync returns immediately
                // while busy is set.
                busy = false;
                _ = ReloadAsync();
            }
        }

        void BatchUninstall()
        {
            // This local list of selected apps hides the apps field; the full list is reached as
            // this.apps further down.
            var apps = SelectedApps;
            if (apps.Count == 0 || busy) return;
            // A single selection goes through the one-app flow with its own confirmations.
            if (apps.Count == 1) { Uninstall(false); return; }

            bool silent;
            using (var dlg = new BatchConfirmForm(apps, a => iconOf.TryGetValue(a, out var ic) ? ic : defaultIcon))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Silent is the user's choice in the confirmation dialog. It applies only to apps
                // that report they can uninstall silently.
                silent = dlg.Silent;
            }

            Diag.Step($"批量卸载 {apps.Count} 个程序");
            busy = true;
            UpdateButtons();
            var skipped = new List<string>();
            var toScan = new List<InstalledApp>();
            try
            {
                for (int i = 0; i < apps.Count; i++)
                {
                    var app = apps[i];
                    // Apps without an uninstaller skip the run step and go straight to the
                    // leftover scan.
                    if (app.UninstallerMissing) { toScan.Add(app); continue; }

                    bool quiet = silent && app.CanUninstallSilently;
                    string error = null;
                    var outcome = ProgressForm.Run(this,
                        $"正在卸载（{i + 1}/{apps.Count}）",
                        quiet ? $"正在后台静默卸载“{app.Name}”，请稍候…"
                              : $"正在运行“{app.Name}”的卸载程序，请在弹出的卸载向导中完成操作。",
                        (p, ct) => UninstallRunner.Run(app, ct, out error, quiet), "跳过等待，继续下一个");
                    // An app is scanned only if its uninstaller started and its registry key is
                    // gone afterward. Otherwise it is listed as skipped with the reason.
                    if (outcome == UninstallOutcome.StartFailed)
                        skipped.Add(app.Name + "：无法启动卸载程序（" + error + "）");
                    else if (RegistryUtil.KeyExists(app.Hive, app.KeyPath))
                        skipped.Add(app.Name + "：卸载可能被取消，或需要重启后才能完成");
                    else toScan.Add(app);
                }
                // 所有已卸载的程序合并为一次残留扫描，批量清单以外的程序作为参照
                var batchSet = new HashSet<InstalledApp>(apps);
                // The reference set is every app outside the batch. Skipped batch apps are left
                // out of it as well.
                var others = this.apps.Where(a => !batchSet.Contains(a)).ToList();
                var merged = toScan.Count == 0 ? new List<LeftoverItem>() :
                    ProgressForm.Run(this, "正在扫描残留", "正在准备扫描…",
                        (p, ct) => BatchCleanup.ScanMerged(toScan, others, p, ct));
                CleanResult result = null;
                if (merged.Count > 0)
                {
                    // The leftover dialog needs an app object, so a placeholder named after the
                    // batch size is used, shown with the program's own icon.
                    var virtualApp = new InstalledApp { Name = $"批量卸载 {toScan.Count} 个程序" };
                    using (var dlg = new LeftoverForm(virtualApp, merged, IconLoader.FromFile(Application.ExecutablePath, 0, Ui.S(40))))
                    {
                        dlg.ShowDialog(this);
                        result = dlg.Result;
                    }
                }
                // Splits the merged results into per-app history entries. It runs even when
                // nothing was found or the dialog returned no result.
                foreach (var e in BatchCleanup.Account(toScan, merged, result).Values)
                    HistoryStore.Append(e);

                // Example: 5 selected, 1 failed to start and 1 still registered gives toScan = 3,
                // then "已卸载 3 个程序…" followed by the 2 skipped lines in a warning box. With no
                // skips, a summary appears only when nothing was found, because the leftover
                // dialog already covered the other case.
                string summary = toScan.Count > 0
                    ? $"已卸载 {toScan.Count} 个程序" + (merged.Count == 0 ? "，没有发现残留。" : "。")
                    : "没有程序完成卸载。";
                if (skipped.Count > 0)
                {
                    summary += $"\n\n以下 {skipped.Count} 个程序未完成，已跳过残留扫描：\n" +
                        string.Join("\n", skipped.Select(s => "· " + s));
                    MessageBox.Show(this, summary, "轻卸", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (merged.Count == 0) Ui.Info(this, summary);
            }
            catch (Exception ex)
            {
                Ui.Error(this, "批量卸载失败：" + ex.Message);
            }
            finally
            {
                busy = false;
                _ = ReloadAsync();
            }
        }

        void LocateDropped(string path)
        {
            // Nothing is located while busy or before the first scan has produced apps.
            if (busy || apps.Count == 0) return;
            // explain holds the locator's reasoning. It is shown when nothing matches, with the
            // raw path as fallback.
            var app = AppLocator.Find(apps, path, out var explain);
            if (app == null)
            {
                Ui.Info(this, "没有找到这个文件所属的程序：\n" + (explain ?? path) +
                    "\n\n它可能是免安装的绿色软件（没有安装信息），或者不属于任何已安装的程序。");
                return;
            }
            SelectApp(app);
        }

        void SelectApp(InstalledApp app)
        {
            // The caller may hold an app object from an earlier scan. Since itemOf is keyed by
            // reference, it is mapped to the current instance with the same KeyPath and Hive.
            app = apps.FirstOrDefault(a => a.KeyPath == app.KeyPath && a.Hive == app.Hive) ?? app;
            // Clearing the search fires TextChanged and starts the debounce. The timer is stopped
            // because ShowPage("all") filters immediately with the empty text.
            if (search.Box.TextLength > 0) { search.Box.Clear(); searchTimer.Stop(); }
            ShowPage("all");
            // Returns quietly if the app is not among the listed rows.
            if (!itemOf.TryGetValue(app, out var item) || item.ListView == null) return;
            list.BeginUpdate();
            // Clears the other selected rows so that only the located app stays selected and
            // focused.
            foreach (var other in list.SelectedItems.Cast<ListViewItem>().ToList()) other.Selected = false;
            item.Selected = true;
            item.Focused = true;
            list.EndUpdate();
            item.EnsureVisible();
            list.Focus();
            Activate();
            // The subtitle briefly names the located app to confirm the jump.
            Flash("已定位到“" + app.Name + "”");
        }

        void CleanOrphans()
        {
            // Only orphan entries are removed here. Apps that merely lost their uninstaller are
            // left alone.
            var orphans = apps.Where(a => a.IsOrphan).ToList();
            if (orphans.Count == 0 || busy) return;

            // The confirmation lists at most 12 names. For example, 15 orphans show 12 lines and
            // then "…… 等 15 个".
            string list = string.Join("\n", orphans.Take(12).Select(a => "· " + a.Name)) +
                (orphans.Count > 12 ? $"\n…… 等 {orphans.Count} 个" : "");
            if (!Ui.Ask(this,
                $"以下 {orphans.Count} 个条目的卸载程序、安装目录和图标都已不存在，只剩注册表里的卸载信息：\n\n{list}\n\n" +
                "删除这些卸载信息？删除前会自动备份，可在“备份与恢复”中还原。", MessageBoxIcon.Warning)) return;

            Diag.Step("清理无效条目");
            // Each orphan becomes a registry-key leftover pointing at its uninstall key, so the
            // regular cleaner handles deletion and backup.
            var items = orphans.Select(a => new LeftoverItem
            {
                Kind = LeftoverKind.RegistryKey, Hive = a.Hive, KeyPath = a.KeyPath,
                Path = a.RegistryDisplayPath, Reason = "无效条目", Owner = a
            }).ToList();

            busy = true;
            UpdateButtons();
            try
            {
                var result = ProgressForm.Run(this, "正在清理", "正在清理无效条目…",
                    (p, ct) => LeftoverCleaner.Clean(new InstalledApp { Name = "无效条目" }, items, false, p));
                // Reports the deleted count, or a warning with up to 8 error messages when any
                // deletion failed.
                if (result.Failed == 0) Ui.Info(this, $"已清理 {result.Deleted} 个无效条目。");
                else MessageBox.Show(this, $"已清理 {result.Deleted} 个，{result.Failed} 个失败：\n" +
                    string.Join("\n", result.Errors.Take(8)), "轻卸", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Ui.Error(this, "清理失败：" + ex.Message);
            }
            finally
            {
                busy = false;
                _ = ReloadAsync();
            }
        }

        // ================================================================ 设置变更响应

        void OnSettingChanged(string name)
        {
            // Settings events can arrive after the window has closed; they are ignored then.
            if (IsDisposed) return;
            // A new rarely-used threshold changes the "rare" membership, the row amber
            // highlighting and the subtitle, so all of them are refreshed.
            if (name == nameof(Settings.RareDays))
            {
                UpdateOverview();
                if (category.Key == "rare") ApplyFilter(); else UpdateSubtitle();
                list.Invalidate();
                details.RefreshInfo(details.Current);
            }
            else if (name == nameof(Settings.AutoUpdate))
            {
                // Timers change only when online features are enabled, matching Shown, which
                // attaches the Tick handlers only in that case.
                if (CheckUpdates)
                {
                    if (Settings.Current.AutoUpdate) { updateTimer.Start(); _ = CheckUpdateAsync(); }
                    else { updateTimer.Stop(); }
                }
            }
            else if (name == nameof(Settings.ShowNotices))
            {
                if (CheckUpdates)
                {
                    // Turning notices off stops polling and clears the banner straight away.
                    if (Settings.Current.ShowNotices) { noticeTimer.Start(); _ = RefreshNoticeAsync(); }
                    else { noticeTimer.Stop(); noticeBanner.Notice = null; }
                }
            }
        }

        // ================================================================ 卸载器

        bool RunUninstaller(InstalledApp app)
        {
            // 必须等卸载程序结束再扫描，否则扫描结果会包含程序自身的文件
            string error = null;
            // Returns true to continue with the leftover scan. When the uninstaller cannot start,
            // the user can choose to continue scanning anyway. When the registry key is still
            // present, the user is warned that the scan will include the program's own files.
            var outcome = ProgressForm.Run(this, "正在卸载", "正在运行“" + app.Name + "”的卸载程序，请在弹出的卸载向导中完成操作。\n卸载程序结束后将自动扫描残留。",
                (p, ct) => UninstallRunner.Run(app, ct, out error), "跳过等待，直接扫描残留");
            if (outcome == UninstallOutcome.StartFailed)
            {
                return Ui.Ask(this, "无法启动卸载程序：" + error + "\n\n是否改用“强制删除”继续清理？", MessageBoxIcon.Warning);
            }
            if (RegistryUtil.KeyExists(app.Hive, app.KeyPath))
            {
                return Ui.Ask(this, "“" + app.Name + "”的卸载信息仍然存在，卸载可能被取消或尚未完成（部分程序需要重启后才能完成卸载）。\n\n" +
                    "是否继续扫描残留？\n注意：此时扫描结果会包含程序本身的文件，请仔细核对。", MessageBoxIcon.Warning);
            }
            return true;
        }

        // ================================================================ 内嵌类型

        sealed class Category
        {
            /// <summary>
            /// Key matches the nav item key. Text and Description fill the page title and subtitle.
            /// Empty is the empty-list text. Danger marks the nav item.
            /// </summary>
            public string Key, Text, Glyph, Description, Empty;
            public Func<InstalledApp, bool> Filter;
            public bool Danger;
        }
    }
}
