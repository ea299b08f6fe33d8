/*
 * Paints the purple summary card on the home page, showing the app count, the total size, a
 * "rarely used" pill and a stacked size bar with a legend. SetData reduces the app list to fields
 * and then invalidates. OnPaint draws from those fields and also records pillRect, the pill's
 * bounds. The mouse handlers hit-test against pillRect, so hover and click follow whatever was
 * last painted. rareCount of -1 marks usage analysis as unfinished, which keeps the pill
 * unclickable.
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
    /// 首页紫色总览卡片：应用数量 + 占用总和 + 「很少使用」提醒，以及一条按
    /// 体积堆叠的占用条。
    /// </summary>
    internal sealed class HeroCard : Control
    {
        /// <summary>
        /// Raised only when at least one rarely used app exists and the click lands inside the pill
        /// as last painted.
        /// </summary>
        public event Action RareClicked;

        private int count;
        /// <summary>
        /// Number of app rows whose name matches a bar segment; the legend subtracts it from count
        /// to get the "other programs" figure.
        /// </summary>
        private int segmentApps;
        private long total;
        private long rareBytes;
        /// <summary>
        /// Holds at most SegmentColors.Length entries, largest first, one per distinct app name.
        /// OnPaint indexes SegmentColors with the same index.
        /// </summary>
        private readonly List<KeyValuePair<string, long>> segments = new List<KeyValuePair<string, long>>();
        /// <summary>
        /// Set only during OnPaint; before the first paint it is empty, so Contains returns false.
        /// </summary>
        private Rectangle pillRect;
        private bool pillHot;
        private int rareCount = -1; // -1 = 还没分析完

        public HeroCard()
        {
            // Double buffering avoids flicker. ResizeRedraw repaints on width changes because the
            // legend position depends on Width.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Ui.PageBg;
            Height = Ui.S(164);
        }

        public void SetData(IList<InstalledApp> apps, bool usageReady)
        {
            count = apps.Count;
            // Zero-size apps still count in count. A total of zero shows the "still counting" text
            // and hides the legend.
            total = apps.Sum(a => a.SizeBytes);

            segments.Clear();
            // Grouping merges rows with the same name; for example, X with 100 and X with 50
            // become one segment of 150. Zero-size apps are dropped, and Take keeps SegmentColors
            // indices in range.
            foreach (KeyValuePair<string, long> s in apps
                .Where(a => a.SizeBytes > 0)
                .GroupBy(a => a.Name)
                .Select(g => new KeyValuePair<string, long>(g.Key, g.Sum(a => a.SizeBytes)))
                .OrderByDescending(p => p.Value)
                .Take(SegmentColors.Length))
                segments.Add(s);
            // Counts rows, not groups, so both X rows count here. Zero-size apps never count, so
            // they end up in the "other" figure.
            segmentApps = apps.Count(a => a.SizeBytes > 0 && segments.Any(seg => seg.Key == a.Name));

            // rareBytes is left unchanged when usage is not ready; the pill ignores it because
            // rareCount is -1.
            if (usageReady)
            {
                List<InstalledApp> rare = apps.Where(UsageTracker.IsRarelyUsed).ToList();
                rareCount = rare.Count;
                rareBytes = rare.Sum(a => a.SizeBytes);
            }
            else rareCount = -1;

            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The pill is interactive only in the "rare apps found" state.
            bool over = rareCount > 0 && pillRect.Contains(e.Location);
            Cursor = over ? Cursors.Hand : Cursors.Default;
            // Repaints only on a hover change, and only the pill area, rather than on every mouse
            // move.
            if (over != pillHot)
            {
                pillHot = over;
                Invalidate(pillRect);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // The whole control is repainted here because the pointer may have left straight from
            // the pill.
            pillHot = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (rareCount > 0 && pillRect.Contains(e.Location)) RareClicked?.Invoke();
            base.OnMouseClick(e);
        }

        /// <summary>四角星闪光装饰。</summary>
        private static void Sparkle(Graphics g, float cx, float cy, float r, Color color)
        {
            // Eight points alternate between radius r and 0.3r every 45°. Starting at -π/2 puts
            // the first long tip straight up, which gives four long tips and four short notches.
            PointF[] pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                double a = Math.PI / 4 * i - Math.PI / 2;
                float len = i % 2 == 0 ? r : r * 0.3f;
                pts[i] = new PointF(cx + len * (float)Math.Cos(a), cy + len * (float)Math.Sin(a));
            }
            using (SolidBrush b = new SolidBrush(color)) g.FillPolygon(b, pts);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // 底：紫色渐变 + 闪光装饰
            RectangleF rect = new RectangleF(0, 0, Width - 1, Height - 1);
            // The sparkles are clipped to the rounded card so that they do not spill past its
            // corners.
            using (GraphicsPath path = Ui.RoundRect(rect, Ui.S(14)))
            {
                using (LinearGradientBrush bg = new LinearGradientBrush(rect,
                    Color.FromArgb(108, 96, 226), Color.FromArgb(72, 60, 176), 25))
                    g.FillPath(bg, path);
                // The previous clip is saved and restored so the text below is not clipped. The
                // region read from Clip is a copy, so it is disposed after being put back.
                Region old = g.Clip;
                g.SetClip(path);
                Sparkle(g, Width - Ui.S(70), Ui.S(46), Ui.S(54), Color.FromArgb(18, 255, 255, 255));
                Sparkle(g, Width - Ui.S(150), Height - Ui.S(18), Ui.S(30), Color.FromArgb(14, 255, 255, 255));
                g.Clip = old;
                old.Dispose();
            }

            int x = Ui.S(26);
            Color white = Color.White;
            Color muted = Color.FromArgb(215, 212, 245);

            TextRenderer.DrawText(g, "已安装程序", Ui.Font, new Point(x, Ui.S(22)),
                muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            using (Font numFont = new Font(Ui.Font.FontFamily, 26f, FontStyle.Bold))
            {
                string num = count.ToString();
                TextRenderer.DrawText(g, num, numFont, new Point(x - Ui.S(2), Ui.S(42)),
                    white, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                // The measured width of the number places the unit right after it, whatever the
                // digit count.
                int numW = TextRenderer.MeasureText(g, num, numFont, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                TextRenderer.DrawText(g, "个", Ui.ItemFont, new Point(x + numW + Ui.S(4), Ui.S(66)),
                    muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }

            TextRenderer.DrawText(g,
                total > 0 ? "共占用 " + PathUtil.FormatSize(total) : "正在统计占用空间…",
                Ui.Font, new Point(x, Ui.S(94)), muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            // 下：「很少使用」提醒胶囊
            string pill;
            Color pillBg, pillText;
            // There are three pill states: analysing (-1), none rare (0), and rare apps found,
            // which is the only coloured and clickable state.
            if (rareCount < 0)
            {
                pill = "正在分析使用情况…";
                pillBg = Color.FromArgb(40, 255, 255, 255);
                pillText = white;
            }
            else if (rareCount == 0)
            {
                pill = "✓  所有程序最近都用过";
                pillBg = Color.FromArgb(40, 255, 255, 255);
                pillText = white;
            }
            else
            {
                // For example, with rareCount 3 and rareBytes > 0 the text becomes "✦  3 个程序很少使用 ·
                // <size>   查看 ›"; the size part is omitted when rareBytes is 0.
                pill = $"✦  {rareCount} 个程序很少使用" +
                       (rareBytes > 0 ? " · " + PathUtil.FormatSize(rareBytes) : "") + "   查看 ›";
                pillBg = pillHot ? Color.FromArgb(252, 210, 140) : Color.FromArgb(250, 199, 117);
                pillText = Color.FromArgb(99, 56, 6);
            }
            Size ps = TextRenderer.MeasureText(g, pill, Ui.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // Width is the text width plus 28 for 14 of padding on each side. The same rectangle
            // is used for painting and for the mouse handlers.
            pillRect = new Rectangle(x, Height - Ui.S(46), ps.Width + Ui.S(28), Ui.S(30));
            using (GraphicsPath pp = Ui.RoundRect(pillRect, pillRect.Height / 2f))
            using (SolidBrush b = new SolidBrush(pillBg))
                g.FillPath(b, pp);
            TextRenderer.DrawText(g, pill, Ui.Font, pillRect, pillText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            // 右：占用构成
            int legendX = Math.Max(x + Ui.S(260), Width / 2 - Ui.S(40));
            // legendX is the larger of 260 past the text column and just left of centre. At scale
            // 1 with Width 900: legendX = max(286, 410) = 410, and legendW = 900 − 410 − 26 = 464.
            int legendW = Width - legendX - x;
            // Also guards the division by total when sizing segments.
            if (legendW < Ui.S(200) || total <= 0) return;

            TextRenderer.DrawText(g, "空间都去哪儿了", Ui.Font, new Point(legendX, Ui.S(22)),
                muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            RectangleF barRect = new RectangleF(legendX, Ui.S(48), legendW, Ui.S(14));
            using (GraphicsPath bar = Ui.RoundRect(barRect, barRect.Height / 2f))
            {
                using (SolidBrush track = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    g.FillPath(track, bar);

                Region old = g.Clip;
                // Segments are filled as plain rectangles; clipping to the rounded bar gives the
                // ends their round shape.
                g.SetClip(bar);
                float fx = barRect.X;
                for (int i = 0; i < segments.Count; i++)
                {
                    // Each width is proportional to its share of total. For example, 2 of 8 units
                    // on a 464-wide bar gives 116. Space left after the segments shows the
                    // translucent track, which stands for the other apps.
                    float segW = (float)(barRect.Width * segments[i].Value / total);
                    using (SolidBrush sb = new SolidBrush(SegmentColors[i]))
                        g.FillRectangle(sb, fx, barRect.Y, segW, barRect.Height);
                    fx += segW;
                    // A thin line is drawn after each segment to separate neighbouring colours.
                    using (Pen sep = new Pen(Color.FromArgb(90, 72, 60, 176), Ui.S(2)))
                        g.DrawLine(sep, fx, barRect.Y, fx, barRect.Bottom);
                }
                g.Clip = old;
                old.Dispose();
            }

            int legendTop = Ui.S(76);
            // Legend entries fill two columns row by row: i % 2 picks the column and i / 2 the
            // row, so i = 3 goes in column 1, row 1.
            int colW = legendW / 2;
            int rowH = Ui.S(22);
            for (int i = 0; i < segments.Count; i++)
            {
                int cx = legendX + (i % 2) * colW;
                int cy = legendTop + (i / 2) * rowH;
                using (SolidBrush dot = new SolidBrush(SegmentColors[i]))
                    g.FillEllipse(dot, cx, cy + Ui.S(5), Ui.S(9), Ui.S(9));

                string name = segments[i].Key;
                string size = PathUtil.FormatSize(segments[i].Value);
                // The size is measured first so the name gets the remaining column width and is
                // cut with an ellipsis when too long.
                int sizeW = TextRenderer.MeasureText(g, size, Ui.SmallFont, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                TextRenderer.DrawText(g, name, Ui.SmallFont, new Rectangle(cx + Ui.S(16), cy, colW - sizeW - Ui.S(32), rowH),
                    white, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, size, Ui.SmallFont, new Rectangle(cx + colW - sizeW - Ui.S(12), cy, sizeW + 2, rowH),
                    muted, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }

            // 余数汇总
            int rest = count - segmentApps;
            // The "other" entry is drawn only when the segment count is odd, which leaves the
            // right column of the last row free. With 5 segments it lands in row 2, column 1; with
            // an even count it is not shown.
            if (rest > 0 && segments.Count % 2 == 1)
            {
                int cy = legendTop + (segments.Count / 2) * rowH;
                int cx = legendX + (segments.Count % 2) * colW;
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    g.FillEllipse(dot, cx, cy + Ui.S(5), Ui.S(9), Ui.S(9));
                TextRenderer.DrawText(g, $"其余 {rest} 个程序", Ui.SmallFont, new Point(cx + Ui.S(16), cy),
                    muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
        }

        // 给占用条用的分段色，按杏黄、薄荷、粉、天蓝、淡紫排。
        private static readonly Color[] SegmentColors =
        {
            Color.FromArgb(250, 199, 117), Color.FromArgb(159, 225, 203), Color.FromArgb(244, 192, 209),
            Color.FromArgb(181, 212, 244), Color.FromArgb(220, 216, 255),
        };
    }
}
