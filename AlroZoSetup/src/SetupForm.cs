/*
 * Runs an install or uninstall in a borderless window that moves through three stages: options,
 * working and done. SetStage places the two real buttons, and OnPaint draws everything else.
 * OnPaint rebuilds the hits list on every paint, and the mouse handlers look up those regions to
 * set the hot id, the cursor and the click action, so a painted link or checkbox is clickable only
 * after it has been drawn once. OnPrimary checks the folder and running instances, then runs
 * Installer.Install or Installer.Uninstall on a worker task and feeds its progress into percent
 * and status. While that task runs, the working flag blocks Escape, closing and the painted window
 * buttons.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.UI;

namespace AlroZo.Setup
{
    /// <summary>
    /// 安装/卸载界面。一个无边框窗口承载三个页面：选项 → 进度 → 完成。
    /// </summary>
    sealed class SetupForm : Form
    {
        /// <summary>
        /// The declaration order matters, because ShowPage casts a plain int to Stage: 0 is
        /// Options, 1 is Working and 2 is Done.
        /// </summary>
        enum Stage { Options, Working, Done }

        readonly bool uninstallMode;
        /// <summary>
        /// A null value means no earlier install was found, so the options page offers a fresh
        /// install rather than an update, and the version pill shows only the new version.
        /// </summary>
        readonly string existingVersion;

        /// <summary>
        /// Read by OnPaint, OnPrimary and Twinkle to choose what to draw and which clicks to
        /// accept.
        /// </summary>
        Stage stage;

        // 安装选项
        string installDir;
        /// <summary>
        /// Starts checked. OnPrimary copies this value into a local before the worker task starts.
        /// </summary>
        bool desktopShortcut = true;
        /// <summary>
        /// Used only in uninstall mode, where it is passed to Installer.Uninstall.
        /// </summary>
        bool removeData;

        // 进度
        int percent;
        /// <summary>
        /// Starts empty, so nothing shows as status text until a stage or progress report sets it.
        /// </summary>
        string status = "";

        // 进度页动画
        readonly Timer twinkle = new Timer { Interval = 40 };
        /// <summary>
        /// Advanced by 0.08 on each 40 ms tick, about 2 radians per second, so one sine cycle in
        /// Twinkle takes roughly 3.1 seconds.
        /// </summary>
        float phase;
        /// <summary>
        /// Loaded once in the constructor and released in Dispose.
        /// </summary>
        readonly Bitmap logo;

        readonly ModernButton btnPrimary = Ui.MakeButton("", true, null);
        readonly ModernButton btnSecondary = Ui.MakeButton("", false, null);

        /// <summary>
        /// Clickable regions registered during the most recent paint, in drawing order.
        /// </summary>
        readonly System.Collections.Generic.List<Hit> hits = new System.Collections.Generic.List<Hit>();
        [DllImport("user32.dll")] static extern bool ReleaseCapture();

        /// <summary>
        /// The two hero gradient colours. HeroTop also starts the progress bar gradient.
        /// </summary>
        static readonly Color HeroTop = Color.FromArgb(0x70, 0x63, 0xE6);
        static readonly Color HeroBottom = Color.FromArgb(0x4C, 0x3F, 0xBA);
        static readonly Color Success = Color.FromArgb(0x10, 0x96, 0x5A);

        /// <summary>
        /// Height of the coloured top band. Dragging, the sparkle repaint and the page content
        /// below all use it as their boundary.
        /// </summary>
        int HeroH { get { return Ui.S(262); } }
        /// <summary>
        /// Id of the hit region under the pointer, or null when there is none. OnPaint and Check
        /// use it for hover colours.
        /// </summary>
        string hot;
        /// <summary>
        /// True only while the worker task runs. It is cleared on both success and failure.
        /// </summary>
        bool working;

        public SetupForm(bool uninstall)
        {
            uninstallMode = uninstall;
            existingVersion = Installer.ExistingVersion();
            installDir = Installer.DefaultDir;

            Text = uninstall ? "卸载 轻卸" : "轻卸 安装程序";
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Surface;
            ClientSize = new Size(Ui.S(520), Ui.S(500));
            DoubleBuffered = true;
            KeyPreview = true;

            // If the icon cannot be extracted, the failure is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            logo = LoadLogo(Ui.S(96));

            // Each button gets its own clone, because the temporary font f is disposed when this
            // block ends.
            using (var f = new Font(Ui.Font.FontFamily, 10.5f, FontStyle.Bold))
            {
                btnPrimary.Font = (Font)f.Clone();
                btnSecondary.Font = (Font)f.Clone();
            }
            foreach (var b in new[] { btnPrimary, btnSecondary })
            {
                b.AutoSize = false;
                b.CornerRadius = Ui.S(23);
                b.Margin = Padding.Empty;
                Controls.Add(b);
            }
            btnPrimary.Click += OnPrimary;
            btnSecondary.Click += OnSecondary;

            // The tick repaints only the hero band, since the sparkles are the only animated part.
            twinkle.Tick += (s, e) =>
            {
                phase += 0.08f;
                Invalidate(new Rectangle(0, 0, ClientSize.Width, HeroH));
            };

            // Escape closes the form only when no install or uninstall is running. FormClosing
            // below also cancels any other close attempt during work.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !working) Close(); };
            FormClosing += (s, e) => { if (working) e.Cancel = true; };

            // Sets the initial button text, bounds and visibility before the form is first shown.
            SetStage(Stage.Options);
        }

        protected override CreateParams CreateParams
        {
            // Adds an extra bit to the class style of the base parameters without touching the
            // other bits.
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The value is passed by reference with a size of 4 bytes, the size of an int.
            int pref = 2;
            NativeMethods.DwmSetWindowAttribute(Handle, 33, ref pref, 4);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses inside the hero band that hit no painted region reach the native
            // calls, so the window buttons still get their own clicks.
            if (e.Button == MouseButtons.Left && e.Y < HeroH && HitAt(e.Location) == null)
            {
                ReleaseCapture();
                NativeMethods.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns the first region in paint order that contains the point, or null.
        /// </summary>
        Hit HitAt(Point p) { return hits.Find(h => h.Rect.Contains(p)); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Hit h = HitAt(e.Location);
            // Regions whose id starts with "win" keep the default cursor. Every other region shows
            // a hand.
            Cursor = (h != null && !h.Id.StartsWith("win")) ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered id actually changes, not on every mouse move.
            if ((h != null ? h.Id : null) != hot) { hot = h != null ? h.Id : null; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hot = null; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            Hit h = HitAt(e.Location);
            // Regions without an action are ignored.
            if (h != null && h.Click != null) h.Click();
            base.OnMouseClick(e);
        }

        public void ShowPage(int index)
        {
            // Index 1 also presets a sample progress of 62 and a status message. Other indices
            // switch the stage without touching progress.
            if (index == 1) { percent = 62; status = uninstallMode ? "正在删除程序文件…" : "正在复制程序文件…"; }
            SetStage((Stage)index);
        }

        void SetStage(Stage s)
        {
            stage = s;
            int w = ClientSize.Width, bw = Ui.S(200), bh = Ui.S(46);

            // Both buttons are hidden first, so each branch shows only what it needs. The Working
            // stage shows no buttons at all.
            btnPrimary.Visible = btnSecondary.Visible = false;
            if (s == Stage.Working) twinkle.Start(); else twinkle.Stop();

            // The install options page uses a single wide button, 260 units across, centred under
            // the hero.
            if (s == Stage.Options && !uninstallMode)
            {
                btnPrimary.Text = existingVersion != null ? "立即更新" : "立即安装";
                btnPrimary.Bounds = new Rectangle((w - Ui.S(260)) / 2, HeroH + Ui.S(34), Ui.S(260), bh);
                btnPrimary.Visible = true;
            }
            else if (s == Stage.Options)
            {
                btnPrimary.Text = "卸载"; btnSecondary.Text = "取消";
                PlacePair(bw, bh, HeroH + Ui.S(140));
            }
            else if (s == Stage.Done)
            {
                if (uninstallMode)
                {
                    btnPrimary.Text = "关闭";
                    btnPrimary.Bounds = new Rectangle((w - bw) / 2, HeroH + Ui.S(104), bw, bh);
                    btnPrimary.Visible = true;
                }
                else
                {
                    btnPrimary.Text = "立即体验"; btnSecondary.Text = "完成";
                    PlacePair(bw, bh, HeroH + Ui.S(104));
                }
            }
            // AcceptButton is assigned only when the primary button is visible. It is never
            // cleared otherwise.
            if (btnPrimary.Visible) AcceptButton = btnPrimary;
            Invalidate();
        }

        void PlacePair(int bw, int bh, int y)
        {
            int gap = Ui.S(14);
            // The pair is centred as a group. For example, with a width of 520, bw of 200 and a
            // gap of 14, left is (520 - 400 - 14) / 2 = 53, so the secondary button starts at 53
            // and the primary at 267.
            int left = (ClientSize.Width - bw * 2 - gap) / 2;
            btnSecondary.Bounds = new Rectangle(left, y, bw, bh);
            btnPrimary.Bounds = new Rectangle(left + bw + gap, y, bw, bh);
            btnPrimary.Visible = btnSecondary.Visible = true;
        }

        void ChangeDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择轻卸的安装位置";
                dlg.SelectedPath = installDir;
                // Cancelling the dialog leaves installDir unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The trailing backslash is trimmed first so the EndsWith test sees a bare folder
                // name; Combine takes the picked path as it is, so a drive root D:\ becomes
                // D:\AlroZo and a parent such as D:\Apps becomes D:\Apps\AlroZo, while a folder
                // already ending in AlroZo (any case) is kept as is.
                string path = dlg.SelectedPath.TrimEnd('\\');
                if (!path.EndsWith("AlroZo", StringComparison.OrdinalIgnoreCase))
                    path = System.IO.Path.Combine(dlg.SelectedPath, "AlroZo");
                installDir = path;
                Invalidate();
            }
        }

        /// <summary>
        /// On both the uninstall options page and the install done page, the secondary button
        /// simply closes the form.
        /// </summary>
        void OnSecondary(object sender, EventArgs e) { Close(); }

        async void OnPrimary(object sender, EventArgs e)
        {
            // On the done page, install mode first tries to start AlroZo.exe from installDir and
            // ignores any failure. Both modes then close the form.
            if (stage == Stage.Done) { if (!uninstallMode) { try { System.Diagnostics.Process.Start(System.IO.Path.Combine(installDir, "AlroZo.exe")); } catch { } } Close(); return; }
            // Clicks during the Working stage do nothing.
            if (stage != Stage.Options) return;

            string dir = null;
            if (!uninstallMode)
            {
                // A non-null result is a message to show the user, and the install does not start.
                string problem = Installer.ValidateDir(installDir);
                if (problem != null) { MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The normalised path is written back to installDir, so the done page shows the
                // full path that was actually used.
                dir = installDir = System.IO.Path.GetFullPath(installDir).TrimEnd('\\');
            }

            // The folder checked for running copies is the chosen folder when installing. When
            // uninstalling, dir is null, so it falls back to the existing install folder and then
            // to the folder of Installer.SelfPath.
            if (Installer.RunningInstances(dir ?? Installer.ExistingDir() ?? System.IO.Path.GetDirectoryName(Installer.SelfPath)).Length > 0)
            {
                // Cancel aborts and OK continues. Nothing in this method closes the running copies
                // itself.
                if (MessageBox.Show(this, "轻卸正在运行，需要先关闭它才能继续。是否立即关闭？",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            }

            working = true; percent = 0;
            status = uninstallMode ? "正在卸载…" : "正在安装…";
            SetStage(Stage.Working);

            // The Progress object is built on the UI thread, so its callback runs there and can
            // update fields and invalidate safely. Values above 100 are clamped.
            var progress = new Progress<Tuple<int, string>>(t =>
            {
                percent = Math.Min(100, t.Item1); status = t.Item2;
                Invalidate();
            });

            // Field values are copied into locals, so the worker reads the choices as they stood
            // when it started.
            bool desktop = desktopShortcut, data = removeData;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    if (uninstallMode)
                        Installer.Uninstall(data, (p, s) => ((IProgress<Tuple<int, string>>)progress).Report(Tuple.Create(p, s)));
                    else
                        Installer.Install(dir, desktop, (p, s) => ((IProgress<Tuple<int, string>>)progress).Report(Tuple.Create(p, s)));
                });
                // The short delay keeps the last progress report on screen before the done page
                // replaces it.
                await System.Threading.Tasks.Task.Delay(500);
                working = false;
                SetStage(Stage.Done);
            }
            catch (Exception ex)
            {
                // On failure, the form returns to the options page with working cleared, so the
                // user can change settings and retry.
                working = false;
                MessageBox.Show(this, (uninstallMode ? "卸载失败：" : "安装失败：") + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStage(Stage.Options);
            }
        }

        // ---------------- 绘制 ----------------

        static Bitmap LoadLogo(int px)
        {
            // Asks the executable for one icon at px by px. A count of 0 or uint.MaxValue, or a
            // zero handle, counts as failure.
            IntPtr[] ptr = new IntPtr[1]; int[] id = new int[1];
            uint n = NativeMethods.PrivateExtractIcons(Application.ExecutablePath, 0, px, px, ptr, id, 1, 0);
            if (n != 0 && n != uint.MaxValue && ptr[0] != IntPtr.Zero)
            {
                // A separate Bitmap copy is made before the finally block destroys the native icon
                // handle.
                try { using (var ic = Icon.FromHandle(ptr[0])) return new Bitmap(ic.ToBitmap()); }
                finally { NativeMethods.DestroyIcon(ptr[0]); }
            }
            // The fallback is the stock application icon, stretched to px by px.
            return new Bitmap(SystemIcons.Application.ToBitmap(), px, px);
        }

        static void Sparkle(Graphics g, float cx, float cy, float r, Color color)
        {
            // Stars with a radius of 0.5 or less are skipped entirely.
            if (r <= 0.5f) return;
            // 四角星：四个长顶点加四个短顶点
            var pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                // Angles start at -90 degrees, straight up, and step 45 degrees. Even points sit
                // at full radius and odd points at 0.30 of it, so r = 30 gives tips 30 out and
                // notches 9 out.
                double a = Math.PI / 4 * i - Math.PI / 2;
                float rr = (i % 2 == 0) ? r : r * 0.30f;
                pts[i] = new PointF(cx + rr * (float)Math.Cos(a), cy + rr * (float)Math.Sin(a));
            }
            using (var b = new SolidBrush(color)) g.FillPolygon(b, pts);
        }

        float Twinkle(float offset)
        {
            // Outside the Working stage the scale is fixed at 1. During work it swings between 0.4
            // and 1.0, and each offset shifts that star's phase.
            if (stage != Stage.Working) return 1f;
            return 0.7f + 0.3f * (float)Math.Sin(phase + offset);
        }

        void AddHit(string id, Rectangle r, Action click) { hits.Add(new Hit { Id = id, Rect = r, Click = click }); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Regions are rebuilt from scratch on every paint, so clicks always match what was
            // last drawn.
            hits.Clear();
            int w = ClientSize.Width;

            // 顶部渐变
            Rectangle hero = new Rectangle(0, 0, w, HeroH);
            using (var b = new LinearGradientBrush(hero, HeroTop, HeroBottom, 70f)) g.FillRectangle(b, hero);
            // Two large, faint white circles spill past the hero edges as background decoration.
            using (var b = new SolidBrush(Color.FromArgb(14, 255, 255, 255)))
            {
                g.FillEllipse(b, -Ui.S(80), HeroH - Ui.S(110), Ui.S(260), Ui.S(260));
                g.FillEllipse(b, w - Ui.S(150), -Ui.S(120), Ui.S(280), Ui.S(280));
            }
            // 星星闪动
            Sparkle(g, w - Ui.S(78), Ui.S(96), Ui.S(30) * Twinkle(0f), Color.FromArgb(40, 255, 255, 255));
            Sparkle(g, Ui.S(70), Ui.S(70), Ui.S(16) * Twinkle(1.7f), Color.FromArgb(34, 255, 255, 255));
            Sparkle(g, w - Ui.S(128), Ui.S(196), Ui.S(11) * Twinkle(3.1f), Color.FromArgb(150, 250, 199, 117));
            Sparkle(g, Ui.S(118), Ui.S(206), Ui.S(7) * Twinkle(4.4f), Color.FromArgb(120, 250, 199, 117));

            int logoSize = Ui.S(88), logoX = (w - logoSize) / 2, logoY = Ui.S(40);
            // Two translucent rings of increasing size surround the logo as a halo.
            using (var b = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
                g.FillEllipse(b, logoX - Ui.S(16), logoY - Ui.S(16), logoSize + Ui.S(32), logoSize + Ui.S(32));
            using (var b = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
                g.FillEllipse(b, logoX - Ui.S(30), logoY - Ui.S(30), logoSize + Ui.S(60), logoSize + Ui.S(60));
            g.DrawImage(logo, logoX, logoY, logoSize, logoSize);

            if (stage == Stage.Done)
            {
                int bd = Ui.S(30);
                // The badge sits at the logo's lower-right corner, pushed 6 units further out,
                // with a white rim drawn 3 units larger.
                var badge = new Rectangle(logoX + logoSize - bd + Ui.S(6), logoY + logoSize - bd + Ui.S(6), bd, bd);
                using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, Rectangle.Inflate(badge, Ui.S(3), Ui.S(3)));
                using (var b = new SolidBrush(uninstallMode ? Ui.Muted : Success)) g.FillEllipse(b, badge);
                using (var p = new Pen(Color.White, Ui.S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] { new PointF(badge.X + bd * 0.28f, badge.Y + bd * 0.52f), new PointF(badge.X + bd * 0.44f, badge.Y + bd * 0.68f), new PointF(badge.X + bd * 0.74f, badge.Y + bd * 0.36f) });
            }

            string title = uninstallMode ? (stage == Stage.Done ? "已卸载 轻卸" : "卸载 轻卸")
                : (stage == Stage.Done ? "安装完成" : "轻卸");
            using (var f = new Font(Ui.Font.FontFamily, 21f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, f, new Rectangle(0, Ui.S(146), w, Ui.S(40)),
                    Color.White, Ui.Center);
            TextRenderer.DrawText(g, "干净卸载，不留痕迹", Ui.ItemFont, new Rectangle(0, Ui.S(188), w, Ui.S(22)),
                Color.FromArgb(226, 223, 252), Ui.Center);

            // The old-to-new arrow appears only when installing over a different version and the
            // done page is not yet shown.
            string ver = (!uninstallMode && existingVersion != null && existingVersion != Installer.Version && stage != Stage.Done)
                ? "v" + existingVersion + "  →  v" + Installer.Version + "　·　mireza"
                : "v" + Installer.Version + "　·　开发者 mireza";
            Size vs = TextRenderer.MeasureText(g, ver, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The pill is the text width plus 24 units of padding, with a corner radius of half
            // its height so the ends are fully round.
            var badgeR = new Rectangle((w - vs.Width - Ui.S(24)) / 2, Ui.S(220), vs.Width + Ui.S(24), vs.Height + Ui.S(8));
            using (var p = Ui.RoundRect(badgeR, badgeR.Height / 2f))
            using (var b = new SolidBrush(Color.FromArgb(44, 255, 255, 255))) { g.FillPath(b, p); }
            TextRenderer.DrawText(g, ver, Ui.SmallFont, badgeR, Color.White, Ui.Center);

            // 窗口按钮
            int wbw = Ui.S(46), wbh = Ui.S(34);
            var rMin = new Rectangle(w - wbw * 2, 0, wbw, wbh);
            var rClose = new Rectangle(w - wbw, 0, wbw, wbh);
            // The window buttons are registered only when not working, so during work they are
            // drawn dimmed and cannot be clicked.
            if (!working) { AddHit("win-min", rMin, () => WindowState = FormWindowState.Minimized); AddHit("win-close", rClose, Close); }
            if (hot == "win-min") using (var b = new SolidBrush(Color.FromArgb(36, 255, 255, 255))) g.FillRectangle(b, rMin);
            if (hot == "win-close") using (var b = new SolidBrush(Color.FromArgb(232, 17, 35))) g.FillRectangle(b, rClose);
            using (var f = Ui.IconFont(8.5f))
            {
                Color ic = working ? Color.FromArgb(120, 255, 255, 255) : Color.White;
                TextRenderer.DrawText(g, "\uE921", f, rMin, ic, Ui.Center);
                TextRenderer.DrawText(g, "\uE8BB", f, rClose, ic, Ui.Center);
            }

            // Stage content starts at the bottom of the hero band.
            int y = HeroH;
            switch (stage)
            {
                case Stage.Options:
                    if (uninstallMode)
                    {
                        TextRenderer.DrawText(g, "确定要从这台电脑上卸载轻卸吗？", Ui.ItemFont,
                            new Rectangle(0, y + Ui.S(26), w, Ui.S(26)), Ui.Text, Ui.Center);
                        TextRenderer.DrawText(g, "程序文件与开始菜单、桌面快捷方式将被移除", Ui.SmallFont,
                            new Rectangle(0, y + Ui.S(52), w, Ui.S(20)), Ui.Faint, Ui.Center);
                        // The first call only measures the checkbox row. Its width centres the
                        // second call, which draws the row and registers the toggle.
                        int cw = Check(g, "data", "同时删除注册表备份和卸载历史", removeData, 0, y + Ui.S(92), null, true);
                        Check(g, "data", "同时删除注册表备份和卸载历史", removeData, (w - cw) / 2, y + Ui.S(92),
                            () => removeData = !removeData);
                    }
                    else
                    {
                        int cw = Check(g, "desktop", "创建桌面快捷方式", desktopShortcut, 0, y + Ui.S(100), null, true);
                        Check(g, "desktop", "创建桌面快捷方式", desktopShortcut, (w - cw) / 2, y + Ui.S(100),
                            () => desktopShortcut = !desktopShortcut);

                        // The install location row: a divider line, then the label, the path and a
                        // "change" link inside a row 40 units high.
                        int ly = y + Ui.S(146);
                        using (var p = new Pen(Ui.Border)) g.DrawLine(p, Ui.S(40), ly, w - Ui.S(40), ly);
                        string label = "安装位置", change = "更改";
                        int lw = TextRenderer.MeasureText(g, label, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                        int cwb = TextRenderer.MeasureText(g, change, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                        int rowH = Ui.S(40);
                        TextRenderer.DrawText(g, label, Ui.SmallFont,
                            new Rectangle(Ui.S(40), ly, lw, rowH), Ui.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        int pathX = Ui.S(40) + lw + Ui.S(12);
                        var chgRect = new Rectangle(w - Ui.S(40) - cwb, ly, cwb, rowH);
                        // The path fills the space between the label and the link, leaving a
                        // 12-unit gap before the link. Long paths are shortened in the middle by
                        // PathEllipsis.
                        TextRenderer.DrawText(g, installDir, Ui.SmallFont,
                            new Rectangle(pathX, ly, chgRect.X - pathX - Ui.S(12), rowH),
                            Ui.Muted, TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                        using (var f = hot == "dir" ? new Font(Ui.SmallFont, FontStyle.Underline) : (Font)Ui.SmallFont.Clone())
                            TextRenderer.DrawText(g, change, f, chgRect, hot == "dir" ? Ui.AccentPressed : Ui.Accent,
                                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        // The link's click area extends 6 units on each side of the text.
                        AddHit("dir", Rectangle.Inflate(chgRect, Ui.S(6), 0), ChangeDir);
                    }
                    break;
                case Stage.Working:
                    TextRenderer.DrawText(g, status, Ui.ItemFont, new Rectangle(0, y + Ui.S(40), w, Ui.S(26)), Ui.Text, Ui.Center);
                    int barX = Ui.S(70), barW = w - Ui.S(140), barY = y + Ui.S(82), barH = Ui.S(10);
                    var barRect = new RectangleF(barX, barY, barW, barH);
                    using (var bg = Ui.RoundRect(barRect, barH / 2f))
                    using (var tr = new SolidBrush(Ui.TileBg)) g.FillPath(tr, bg);
                    // At 0 percent only the track is drawn.
                    if (percent > 0)
                    {
                        // The fill is never narrower than the bar height, so the rounded shape
                        // stays valid. For example, 1 percent of a 380-wide bar is 3.8, which is
                        // raised to 10.
                        float fw = Math.Max(barH, barW * percent / 100f);
                        using (var fg = Ui.RoundRect(new RectangleF(barX, barY, fw, barH), barH / 2f))
                        using (var b = new LinearGradientBrush(new RectangleF(barX, barY, barW, barH), HeroTop, Color.FromArgb(0xA0, 0x78, 0xF0), 0f))
                            g.FillPath(b, fg);
                    }
                    TextRenderer.DrawText(g, percent + "%", Ui.SmallFont, new Rectangle(0, y + Ui.S(102), w, Ui.S(20)), Ui.Muted, Ui.Center);
                    TextRenderer.DrawText(g, uninstallMode ? "请稍候，马上就好" : "请稍候，安装通常只需几秒钟", Ui.SmallFont,
                        new Rectangle(0, y + Ui.S(150), w, Ui.S(20)), Ui.Faint, Ui.Center);
                    break;
                case Stage.Done:
                    string msg = uninstallMode ? "轻卸已从你的电脑中移除" : "轻卸已准备就绪";
                    TextRenderer.DrawText(g, msg, Ui.ItemFont, new Rectangle(0, y + Ui.S(30), w, Ui.S(26)), Ui.Text, Ui.Center);
                    TextRenderer.DrawText(g, uninstallMode ? "感谢使用，期待与你再次相见" : "已安装到 " + installDir, Ui.SmallFont,
                        new Rectangle(Ui.S(40), y + Ui.S(58), w - Ui.S(80), Ui.S(20)), Ui.Faint,
                        TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix | Ui.Center);
                    break;
            }

            // The year shown in the footer comes from the current clock on each paint.
            TextRenderer.DrawText(g, string.Format("© {0} {1}", DateTime.Now.Year, "mireza"),
                Ui.SmallFont, new Rectangle(0, ClientSize.Height - Ui.S(30), w, Ui.S(20)),
                Color.FromArgb(185, 185, 198), Ui.Center);

            // A one-pixel translucent outline marks the borderless window's edge.
            using (var p = new Pen(Color.FromArgb(60, 0, 0, 0))) g.DrawRectangle(p, 0, 0, w - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Returns the full row width: box plus gap plus text. With measureOnly set, it returns
        /// before drawing anything or registering a region.
        /// </summary>
        int Check(Graphics g, string id, string text, bool value, int x, int y, Action toggle = null, bool measureOnly = false)
        {
            int box = Ui.S(18), gap = Ui.S(8);
            int tw = TextRenderer.MeasureText(g, text, Ui.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            int cw = box + gap + tw;
            if (measureOnly) return cw;
            int rowH = Ui.S(26);
            // The box is centred vertically in its 26-unit row. With an 18-unit box, it starts 4
            // units down.
            var r = new RectangleF(x + .5f, y + (rowH - box) / 2f, box - 1, box - 1);
            // Hovering darkens a checked box's fill, or colours an unchecked box's outline with
            // the accent.
            bool over = hot == id;
            using (var p = Ui.RoundRect(r, Ui.S(5)))
            {
                if (value) { using (var b = new SolidBrush(over ? Ui.AccentHover : Ui.Accent)) g.FillPath(b, p); }
                else
                {
                    using (var b = new SolidBrush(Ui.Surface)) g.FillPath(b, p);
                    using (var pen = new Pen(over ? Ui.Accent : Ui.ControlBorder, Ui.S(3) / 2f)) g.DrawPath(pen, p);
                }
            }
            if (value)
            {
                using (var pen = new Pen(Color.White, Ui.S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(r.X + box * .25f, r.Y + box * .52f), new PointF(r.X + box * .43f, r.Y + box * .70f), new PointF(r.X + box * .75f, r.Y + box * .32f) });
            }
            TextRenderer.DrawText(g, text, Ui.Font, new Rectangle(x + box + gap, y, tw + 2, rowH), Ui.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The click region is 4 units wider on each side than the row. A click runs the toggle
            // and then repaints to show the new state.
            if (toggle != null) AddHit(id, new Rectangle(x - Ui.S(4), y, cw + Ui.S(8), rowH), () => { toggle(); Invalidate(); });
            return cw;
        }

        protected override void Dispose(bool disposing)
        {
            // The logo and timer are owned here. The buttons are released through the Controls
            // collection by the base class.
            if (disposing) { if (logo != null) logo.Dispose(); twinkle.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A painted clickable area: its id for hover tracking, its bounds and an optional action.
        /// </summary>
        sealed class Hit { public string Id; public Rectangle Rect; public Action Click; }
    }
}
