/*
 * Two self-painted controls. StatsBanner draws a purple gradient card with an icon tile, a title
 * and subtitle, an optional usage bar and right-aligned value/label cells. Set and SetUsage only
 * store data and invalidate, and the layout is worked out again from the current size on every
 * paint. EmptyState paints a centred icon in a halo, a small amber star, a bold title and a
 * wrapped description, all taken from its public fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 紫色统计条：左侧图标 + 标题 + 副标题，右侧若干统计格。
    internal sealed class StatsBanner : Control
    {
        /// <summary>
        /// Null hides the usage bar. Any other value is clamped to 0..1 when painted.
        /// </summary>
        private double? usage;
        private string glyph = "", title = "", subtitle = "";
        private (string v, string l)[] stats = new (string, string)[0];
        public StatsBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
            Height = Ui.S(112);
            Dock = DockStyle.Top;
        }

        /// <summary>
        /// The stats array is kept as given and read on every paint. Its length decides how much
        /// width the cells reserve.
        /// </summary>
        public void Set(string glyph, string title, string subtitle, params (string v, string l)[] stats)
        {
            this.glyph = glyph; this.title = title; this.subtitle = subtitle; this.stats = stats;
            Invalidate();
        }

        // 额度用量版：副标题下方 8px 进度条，<80% 白 / 80–89% 警告 / ≥90% 危险；null 表示不显示
        public void SetUsage(double? ratio) { usage = ratio; Invalidate(); }

        // 一颗小四角星（扫光）
        private static void Sparkle(Graphics g, float cx, float cy, float r, Color color)
        {
            // Eight points at 45-degree steps, starting straight up and alternating between radius
            // r and 0.3r, make a four-pointed star with tips at the top, right, bottom and left.
            PointF[] pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                double a = Math.PI / 4 * i - Math.PI / 2;
                float rr = i % 2 == 0 ? r : r * 0.3f;
                pts[i] = new PointF(cx + rr * (float)Math.Cos(a), cy + rr * (float)Math.Sin(a));
            }
            using (SolidBrush b = new SolidBrush(color))
                g.FillPolygon(b, pts);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF full = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Ui.RoundRect(full, Ui.S(14)))
            {
                using (LinearGradientBrush grad = new LinearGradientBrush(full, Color.FromArgb(108, 96, 226), Color.FromArgb(72, 60, 176), 25f))
                    g.FillPath(grad, path);
                // The sparkle sits near the top-right corner with radius Ui.S(26), so it is
                // clipped to the rounded card to stop it spilling past the corner. Afterwards the
                // previous clip is restored and the saved region disposed.
                var oldClip = g.Clip;
                g.SetClip(path);
                Sparkle(g, Width - Ui.S(40), Ui.S(26), Ui.S(26), Color.FromArgb(18, 255, 255, 255));
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            const int av = 58;
            // The icon tile is square and vertically centred. Its top, avY, also anchors the
            // title, subtitle, bar and stat cells.
            int avX = Ui.S(26), avY = (Height - Ui.S(av)) / 2;
            using (GraphicsPath path = Ui.RoundRect(new RectangleF(avX, avY, Ui.S(av), Ui.S(av)), Ui.S(15)))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                g.FillPath(b, path);
            using (Font f = Ui.IconFont(18f))
                TextRenderer.DrawText(g, glyph, f, new Rectangle(avX, avY, Ui.S(av), Ui.S(av)), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int left = avX + Ui.S(av) + Ui.S(18);
            // statsX is where the stat block starts, with one Ui.S(116) cell per stat. The title
            // and subtitle get the width between left and statsX, but never less than Ui.S(100).
            int statsX = Width - Ui.S(26) - stats.Length * Ui.S(116);
            // When the usage bar is shown, the title and subtitle move up by Ui.S(8) to make room
            // for it.
            int lift = usage.HasValue ? Ui.S(8) : 0;
            using (Font f = new Font(Ui.Font.FontFamily, 16f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, f, new Rectangle(left, avY + Ui.S(4) - lift, Math.Max(Ui.S(100), statsX - left), Ui.S(30)), Color.White,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, subtitle, Ui.Font, new Rectangle(left, avY + Ui.S(36) - lift, Math.Max(Ui.S(100), statsX - left), Ui.S(22)),
                Color.FromArgb(222, 219, 250),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            if (usage.HasValue)
            {
                // The track spans the text column minus Ui.S(20), kept between Ui.S(100) and
                // Ui.S(420) wide.
                RectangleF track = new RectangleF(left, avY + Ui.S(60) - lift, Math.Max(Ui.S(100), Math.Min(Ui.S(420), statsX - left - Ui.S(20))), Ui.S(8));
                using (GraphicsPath path = Ui.RoundRect(track, track.Height / 2f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(55, 255, 255, 255)))
                    g.FillPath(b, path);
                double ratio = Math.Max(0, Math.Min(1, usage.Value));
                // The fill is at least as wide as the track is tall, so a ratio of 0 still shows a
                // round dot. A ratio of 1.3 is clamped to 1, fills the whole track and takes the
                // danger colour.
                RectangleF fill = new RectangleF(track.X, track.Y, Math.Max(track.Height, (float)(track.Width * ratio)), track.Height);
                Color usageFill = ratio >= 0.9 ? Color.FromArgb(255, 112, 112) : ratio >= 0.8 ? Color.FromArgb(255, 200, 92) : Color.White;
                using (GraphicsPath path = Ui.RoundRect(fill, fill.Height / 2f))
                using (SolidBrush b = new SolidBrush(usageFill))
                    g.FillPath(b, path);
            }

            int cellW = Ui.S(116);
            int statsRight = Width - Ui.S(22);
            for (int i = 0; i < stats.Length; i++)
            {
                // Cells are laid out leftward from statsRight, so with three stats, cell 0 starts
                // three cell widths left of it. A cell whose left edge would fall within Ui.S(200)
                // of the text column is skipped, so a narrowing banner drops its leftmost cells
                // first.
                int cx = statsRight - (stats.Length - i) * cellW;
                if (cx < left + Ui.S(200)) continue;
                // A faint divider marks the left edge of every cell after the first.
                if (i > 0)
                    using (Pen pen = new Pen(Color.FromArgb(50, 255, 255, 255)))
                        g.DrawLine(pen, cx, avY + Ui.S(8), cx, avY + Ui.S(av) - Ui.S(8));
                using (Font f = new Font(Ui.Font.FontFamily, 15f, FontStyle.Bold))
                    TextRenderer.DrawText(g, stats[i].v, f, new Rectangle(cx, avY + Ui.S(4), cellW, Ui.S(30)), Color.White,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, stats[i].l, Ui.SmallFont, new Rectangle(cx, avY + Ui.S(38), cellW, Ui.S(20)), Color.FromArgb(215, 212, 245),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }

    // 页面空状态：紫色光环底 + 图标 + 标题 + 描述
    internal sealed class EmptyState : Control
    {
        /// <summary>
        /// These are plain fields that trigger no repaint of their own, so call Invalidate after
        /// changing them.
        /// </summary>
        public string Glyph = "\uE81C", Title = "", Description = "";
        public EmptyState()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int disk = Ui.S(96);
            int x = (Width - disk) / 2;
            // The disk is centred horizontally and placed Ui.S(110) above the middle, but it never
            // comes closer than Ui.S(30) to the top on short controls.
            int y = Math.Max(Ui.S(30), Height / 2 - Ui.S(110));
            using (SolidBrush b = new SolidBrush(Ui.AccentSoft))
                g.FillEllipse(b, x - Ui.S(14), y - Ui.S(14), disk + Ui.S(28), disk + Ui.S(28));
            using (SolidBrush b = new SolidBrush(Ui.AccentRing))
                g.FillEllipse(b, x, y, disk, disk);
            using (Font f = Ui.IconFont(30f))
                TextRenderer.DrawText(g, Glyph, f, new Rectangle(x, y, disk, disk), Ui.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // 一颗扫光星
            using (SolidBrush b = new SolidBrush(Ui.Amber))
            {
                PointF[] pts = new PointF[8];
                // Same star geometry as StatsBanner.Sparkle, placed just off the disk's top-right.
                float cx0 = x + disk + Ui.S(6), cy0 = y + Ui.S(10), r = Ui.S(9);
                for (int i = 0; i < 8; i++)
                {
                    double a = Math.PI / 4 * i - Math.PI / 2;
                    float rr = i % 2 == 0 ? r : r * 0.3f;
                    pts[i] = new PointF(cx0 + rr * (float)Math.Cos(a), cy0 + rr * (float)Math.Sin(a));
                }
                g.FillPolygon(b, pts);
            }
            int ty = y + disk + Ui.S(34);
            using (Font f = new Font(Ui.Font.FontFamily, 13f, FontStyle.Bold))
                TextRenderer.DrawText(g, Title, f, new Rectangle(0, ty, Width, Ui.S(28)), Ui.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The description wraps within a box inset Ui.S(40) on each side and Ui.S(44) tall.
            TextRenderer.DrawText(g, Description, Ui.Font, new Rectangle(Ui.S(40), ty + Ui.S(32), Width - Ui.S(80), Ui.S(44)), Ui.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
