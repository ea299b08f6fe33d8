/*
 * A detail card beside the program list, with three modes chosen in OnPaint. It shows a batch
 * summary when Batch is set, one program's details when Current is set, and a centered prompt
 * otherwise. ShowApp and ShowBatch switch modes by setting one property and clearing the other,
 * choosing which button pair is visible, then re-laying out and repainting. The buttons only raise
 * events; the host decides what happens. ButtonsTop, derived from the visible pair, bounds all
 * painted text so it never runs under the buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>
    /// 列表右侧的详情卡片：选中一个程序时显示它的信息和卸载 / 强制删除按钮；
    /// 多选时显示批量清单、总大小和批量卸载按钮；没有选中时显示提示。
    /// </summary>
    internal sealed class DetailsPane : Control
    {
        readonly ModernButton btnUninstall = Ui.MakeButton("卸载", true, "\uE74D");
        readonly ModernButton btnForce = Ui.MakeButton("强制删除", false, "\uE7BA");
        readonly ModernButton btnBatch = Ui.MakeButton("批量卸载", true, "\uE74D");
        readonly ModernButton btnClear = Ui.MakeButton("取消选择", false, "\uE711");
        readonly Font bold = new Font(Ui.Font, FontStyle.Bold);
        Bitmap icon;
        Func<InstalledApp, Bitmap> iconOf;

        /// <summary>单选时显示的程序；多选或没有选中时为 null。</summary>
        public InstalledApp Current { get; private set; }
        /// <summary>多选时的清单；否则为 null。</summary>
        public List<InstalledApp> Batch { get; private set; }

        /// <summary>参数为 true 表示强制删除。</summary>
        public event Action<bool> UninstallRequested;
        public event Action BatchRequested, ClearSelectionRequested;

        public DetailsPane()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Font = Ui.Font;
            foreach (var b in new[] { btnUninstall, btnForce, btnBatch, btnClear })
            {
                b.AutoSize = false;
                b.CornerRadius = Ui.S(20);
                b.Visible = false;
                Controls.Add(b);
            }
            btnUninstall.Font = btnBatch.Font = bold;
            btnUninstall.Click += (s, e) => UninstallRequested?.Invoke(false);
            btnForce.Click += (s, e) => UninstallRequested?.Invoke(true);
            btnBatch.Click += (s, e) => BatchRequested?.Invoke();
            btnClear.Click += (s, e) => ClearSelectionRequested?.Invoke();
        }

        /// <summary>显示一个程序（null 表示没有选中）。</summary>
        public void ShowApp(InstalledApp app, Bitmap icon)
        {
            Current = app;
            // Batch must be cleared because OnPaint checks it before Current.
            Batch = null;
            // The pane owns the icon it is handed: the previous one is freed here.
            if (this.icon != icon) this.icon?.Dispose();
            this.icon = icon;
            // With no program, both single-app buttons are hidden and the empty prompt is painted.
            btnUninstall.Visible = btnForce.Visible = app != null;
            btnBatch.Visible = btnClear.Visible = false;
            PerformLayout();
            Invalidate();
        }

        public void ShowBatch(List<InstalledApp> apps, Func<InstalledApp, Bitmap> iconOf)
        {
            Current = null;
            Batch = apps;
            // Icons are looked up at paint time, so those loaded later in the background show up.
            this.iconOf = iconOf;
            btnUninstall.Visible = btnForce.Visible = false;
            btnBatch.Visible = btnClear.Visible = true;
            btnBatch.Text = $"批量卸载 {apps.Count} 个程序";
            PerformLayout();
            Invalidate();
        }

        /// <summary>程序的信息（大小、最近使用）有了变化时重画。</summary>
        public void RefreshInfo(InstalledApp app)
        {
            // A null argument always forces a repaint. Otherwise only a change to the shown
            // program or to a batch member triggers one.
            if (app == null || app == Current || (Batch != null && Batch.Contains(app))) Invalidate();
        }

        public void SetBusy(bool busy)
        {
            // All four buttons are toggled, including hidden ones, so switching modes while busy
            // still leaves them disabled.
            foreach (var b in new[] { btnUninstall, btnForce, btnBatch, btnClear }) b.Enabled = !busy;
        }

        int Pad => Ui.S(18);
        /// <summary>
        /// Gives the top of the visible pair's secondary button minus 12 scaled pixels. It is only
        /// meaningful after OnLayout has placed the buttons.
        /// </summary>
        int ButtonsTop => (Batch != null ? btnClear : btnForce).Top - Ui.S(12);

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The width never drops below 40 scaled pixels, even when the pane is narrower than
            // its padding.
            int w = Math.Max(Ui.S(40), Width - Pad * 2);
            // Primary button above the secondary one, both pinned to the bottom edge.
            foreach (var (main, second) in new[] { (btnUninstall, btnForce), (btnBatch, btnClear) })
            {
                // Both pairs get the same two slots. Only one pair is visible at a time, so they
                // never overlap on screen.
                second.Bounds = new Rectangle(Pad, Height - Pad - Ui.S(40), w, Ui.S(40));
                main.Bounds = new Rectangle(Pad, second.Top - Ui.S(10) - Ui.S(40), w, Ui.S(40));
            }
            Invalidate();
        }

        /// <summary>
        /// Line keeps text to one line with an ellipsis. Wrap breaks on words like a text box and
        /// ellipsizes whatever does not fit the rectangle's height.
        /// </summary>
        const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (Batch != null) PaintBatch(g);
            else if (Current != null) PaintApp(g, Current);
            else PaintEmpty(g);
        }

        void PaintEmpty(Graphics g)
        {
            // The icon circle sits about 100 scaled pixels above the vertical center, but never
            // closer than 30 to the top.
            int d = Ui.S(72), x = (Width - d) / 2, y = Math.Max(Ui.S(30), Height / 2 - Ui.S(100));
            using (SolidBrush b = new SolidBrush(Ui.AccentSoft)) g.FillEllipse(b, x, y, d, d);
            using (Font f = Ui.IconFont(22f))
                TextRenderer.DrawText(g, "\uE71D", f, new Rectangle(x, y, d, d), Ui.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            using (Font f = new Font(Ui.Font.FontFamily, 12f, FontStyle.Bold))
                TextRenderer.DrawText(g, "选择一个程序", f, new Rectangle(0, y + d + Ui.S(20), Width, Ui.S(26)), Ui.Text, Line | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "查看它的详细信息；按住 Ctrl 或 Shift 多选可以批量卸载", Ui.SmallFont,
                new Rectangle(Pad, y + d + Ui.S(52), Width - Pad * 2, Ui.S(40)), Ui.Muted, Wrap | TextFormatFlags.HorizontalCenter);
        }

        void PaintApp(Graphics g, InstalledApp app)
        {
            int tile = Ui.S(64), y = Pad + Ui.S(4);
            using (GraphicsPath p = Ui.RoundRect(new RectangleF(Pad, y, tile, tile), Ui.S(16)))
            using (SolidBrush b = new SolidBrush(Ui.TileBg)) g.FillPath(b, p);
            // The 48-pixel icon is centered in the 64-pixel tile. At 100% scaling the offset is
            // (64-48)/2 = 8 on each axis.
            if (icon != null) g.DrawImage(icon, Pad + (tile - Ui.S(48)) / 2, y + (tile - Ui.S(48)) / 2, Ui.S(48), Ui.S(48));

            int tx = Pad + tile + Ui.S(14), tw = Math.Max(Ui.S(40), Width - tx - Pad);
            using (Font f = new Font(Ui.Font.FontFamily, 12f, FontStyle.Bold))
                TextRenderer.DrawText(g, app.Name, f, new Rectangle(tx, y + Ui.S(2), tw, Ui.S(44)), Ui.Text, Wrap);
            TextRenderer.DrawText(g, string.IsNullOrEmpty(app.Publisher) ? "未知发布者" : app.Publisher, Ui.SmallFont,
                new Rectangle(tx, y + Ui.S(46), tw, Ui.S(18)), Ui.Muted, Line);
            y += tile + Ui.S(18);

            // Everything below the header is clipped to the area above the buttons, so long
            // details are cut off rather than drawn over them. The saved state is restored at the
            // end.
            var state = g.Save();
            g.SetClip(new Rectangle(0, 0, Width, Math.Max(0, ButtonsTop)));
            if (app.UninstallerMissing)
            {
                var strip = new Rectangle(Pad, y, Width - Pad * 2, Ui.S(34));
                using (GraphicsPath p = Ui.RoundRect(strip, Ui.S(8)))
                using (SolidBrush b = new SolidBrush(Ui.DangerSoft)) g.FillPath(b, p);
                TextRenderer.DrawText(g, app.IsOrphan ? "无效条目：程序文件已不存在" : "卸载程序已丢失，可使用“强制删除”清除", Ui.SmallFont,
                    new Rectangle(strip.X + Ui.S(10), strip.Y, strip.Width - Ui.S(20), strip.Height), Ui.DangerText, Line | TextFormatFlags.VerticalCenter);
                y += strip.Height + Ui.S(14);
            }

            // Shows an in-progress text until the usage scan has run and a cannot-tell text when
            // there is no install location. The used suffix is appended only when a last-use time
            // exists.
            string usage = !app.UsageScanned ? "正在分析…"
                : app.InstallLocation == null ? "无法判断"
                : UsageTracker.Describe(app.LastUsed) + (app.LastUsed != null ? "使用过" : "");
            int half = (Width - Pad * 2) / 2;
            // Each pair splits the inner width into two equal columns and advances y by 50 scaled
            // pixels.
            y = Pair(g, y, half, "版本", string.IsNullOrEmpty(app.Version) ? "—" : app.Version,
                "大小", app.SizeBytes > 0 ? PathUtil.FormatSize(app.SizeBytes) : "—");
            y = Pair(g, y, half, "安装日期", app.InstallDate?.ToString("yyyy-MM-dd") ?? "未知",
                "最近使用", usage, UsageTracker.IsRarelyUsed(app) ? Ui.AmberText : Ui.Text);
            y = Field(g, y, "安装位置", app.InstallLocation ?? "未知");
            y = Field(g, y, "卸载命令", string.IsNullOrEmpty(app.UninstallString) ? "无" : app.UninstallString);
            Field(g, y, "注册表", app.RegistryDisplayPath);
            g.Restore(state);
        }

        int Pair(Graphics g, int y, int half, string l1, string v1, string l2, string v2, Color? c2 = null)
        {
            Cell(g, Pad, y, half, l1, v1, Ui.Text);
            Cell(g, Pad + half, y, half, l2, v2, c2 ?? Ui.Text);
            return y + Ui.S(50);
        }

        void Cell(Graphics g, int x, int y, int w, string label, string value, Color color)
        {
            TextRenderer.DrawText(g, label, Ui.SmallFont, new Rectangle(x, y, w - Ui.S(8), Ui.S(18)), Ui.Faint, Line);
            TextRenderer.DrawText(g, value, Font, new Rectangle(x, y + Ui.S(20), w - Ui.S(8), Ui.S(22)), color, Line);
        }

        // Long values such as paths wrap to at most three lines.
        int Field(Graphics g, int y, string label, string value)
        {
            int w = Width - Pad * 2;
            TextRenderer.DrawText(g, label, Ui.SmallFont, new Rectangle(Pad, y, w, Ui.S(18)), Ui.Faint, Line);
            // The value is measured with the same Wrap flags used to draw it, then capped at 54
            // scaled pixels. The returned y adds 28 for the label and gap, so the next field
            // starts right below this one.
            int h = Math.Min(TextRenderer.MeasureText(g, value, Ui.SmallFont, new Size(w, int.MaxValue), Wrap).Height, Ui.S(54));
            TextRenderer.DrawText(g, value, Ui.SmallFont, new Rectangle(Pad, y + Ui.S(20), w, h), Ui.Text, Wrap);
            return y + Ui.S(28) + h;
        }

        void PaintBatch(Graphics g)
        {
            int y = Pad + Ui.S(4), w = Width - Pad * 2;
            using (Font f = new Font(Ui.Font.FontFamily, 13f, FontStyle.Bold))
                TextRenderer.DrawText(g, $"已选择 {Batch.Count} 个程序", f, new Rectangle(Pad, y, w, Ui.S(28)), Ui.Text, Line);
            // Unknown sizes (zero or negative) are skipped. If every size is unknown, the total is
            // zero and the unknown-size text is shown.
            long total = Batch.Where(a => a.SizeBytes > 0).Sum(a => a.SizeBytes);
            TextRenderer.DrawText(g, total > 0 ? "共占用 " + PathUtil.FormatSize(total) : "占用空间未知", Ui.Font,
                new Rectangle(Pad, y + Ui.S(32), w, Ui.S(22)), Ui.Muted, Line);
            y += Ui.S(66);
            using (Pen pen = new Pen(Ui.Border)) g.DrawLine(pen, Pad, y, Width - Pad, y);
            y += Ui.S(8);

            int rowH = Ui.S(38), bottom = ButtonsTop;
            // Rows that do not fit are summed up in a last "等 N 个" line.
            int fit = Math.Max(0, (bottom - y) / rowH);
            // When not every row fits, one row is given up for the overflow line. For example,
            // with fit 5 and 9 apps, 4 rows are drawn and the last line counts the other 5.
            int shown = Batch.Count <= fit ? Batch.Count : Math.Max(0, fit - 1);
            for (int i = 0; i < shown; i++)
            {
                var a = Batch[i];
                int ic = Ui.S(24);
                var bmp = iconOf?.Invoke(a);
                if (bmp != null) g.DrawImage(bmp, Pad, y + (rowH - ic) / 2, ic, ic);
                string size = a.SizeBytes > 0 ? PathUtil.FormatSize(a.SizeBytes) : "—";
                // The size text is measured first, so the name gets the remaining width and
                // ellipsizes before reaching it.
                int sw = TextRenderer.MeasureText(g, size, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, a.Name, Font, new Rectangle(Pad + ic + Ui.S(10), y, w - ic - sw - Ui.S(20), rowH),
                    a.UninstallerMissing ? Ui.DangerText : Ui.Text, Line | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, size, Ui.SmallFont, new Rectangle(Width - Pad - sw - 2, y, sw + 2, rowH), Ui.Faint, Line | TextFormatFlags.VerticalCenter);
                y += rowH;
            }
            // The fit > 0 check stops the overflow line from being drawn when there is no room for
            // even one row.
            if (shown < Batch.Count && fit > 0)
                TextRenderer.DrawText(g, $"…… 等 {Batch.Count - shown} 个", Ui.SmallFont, new Rectangle(Pad, y, w, rowH), Ui.Muted, Line | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            // After the buttons that use the bold font are gone.
            base.Dispose(disposing);
            if (disposing) { icon?.Dispose(); bold.Dispose(); }
        }
    }
}
