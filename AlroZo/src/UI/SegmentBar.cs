/*
 * Draws a pill-shaped segmented switcher in which each segment has a key, a label and an optional
 * count. Segments are appended with Add, and the control resizes itself to fit their measured
 * text. Painting rebuilds the list of segment rectangles that the mouse handlers hit-test against,
 * so hover and clicks use positions from the last paint. Only a user click raises SelectedChanged;
 * Select moves the highlight without raising it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AlroZo.UI
{
    sealed class SegmentBar : Control
    {
        /// <summary>
        /// A negative count, such as the default -1, means no count is shown for that segment.
        /// </summary>
        private readonly List<(string key, string text, int count)> segments = new List<(string, string, int)>();
        /// <summary>
        /// Rebuilt on each paint in the same order as segments. It is empty until the first paint,
        /// so earlier clicks hit nothing.
        /// </summary>
        private readonly List<Rectangle> rects = new List<Rectangle>();
        /// <summary>
        /// The first segment is selected by default, and hot is -1 when no segment is under the
        /// mouse.
        /// </summary>
        private int selectedIndex = 0, hot = -1;

        public event Action<string> SelectedChanged;

        public SegmentBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Font = Ui.Font;
            Height = Ui.S(34);
            Margin = Padding.Empty;
        }

        /// <summary>
        /// Each call recomputes Width, so the bar grows with every new segment.
        /// </summary>
        public void Add(string key, string text, int count = -1)
        {
            segments.Add((key, text, count));
            Width = Measure();
            Invalidate();
        }

        public void SetCount(string key, int count)
        {
            // FindIndex matches the first segment with the key, so with duplicate keys only that
            // one is updated. Unknown keys and unchanged counts return without resizing.
            int i = segments.FindIndex(s => s.key == key);
            if (i < 0 || segments[i].count == count) return;
            segments[i] = (segments[i].key, segments[i].text, count);
            Width = Measure();
            Invalidate();
        }

        public void Select(string key)
        {
            int i = segments.FindIndex(s => s.key == key);
            // Unknown keys and the segment already selected are ignored, and no event is raised
            // here.
            if (i < 0 || i == selectedIndex) return;
            selectedIndex = i;
            Invalidate();
        }

        string CountText(int i) => segments[i].count >= 0 ? " " + segments[i].count : "";

        int SegmentWidth(int i)
        {
            // Measures the label and count together in the regular font, then adds S(28) of
            // horizontal padding.
            int width = TextRenderer.MeasureText(segments[i].text + CountText(i), Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            return width + Ui.S(28);
        }

        int Measure()
        {
            // Starts with S(4) of track inset at each end, matching the starting x used in
            // OnPaint.
            int width = Ui.S(4) * 2;
            for (int i = 0; i < segments.Count; i++) width += SegmentWidth(i);
            return width;
        }

        public override Size GetPreferredSize(Size proposedSize) => new Size(Measure(), Ui.S(34));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = rects.FindIndex(r => r.Contains(e.Location));
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered segment actually changes.
            if (i != hot) { hot = i; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hot = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = rects.FindIndex(r => r.Contains(e.Location));
            // Clicking the selected segment again does nothing; a new selection repaints before
            // notifying listeners.
            if (i >= 0 && i != selectedIndex)
            {
                selectedIndex = i;
                Invalidate();
                SelectedChanged?.Invoke(segments[i].key);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (GraphicsPath track = Ui.RoundRect(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
            using (SolidBrush trackBrush = new SolidBrush(Ui.TileBg))
                g.FillPath(trackBrush, track);

            rects.Clear();
            int x = Ui.S(4);
            for (int i = 0; i < segments.Count; i++)
            {
                int width = SegmentWidth(i);
                Rectangle rect = new Rectangle(x, Ui.S(4), width, Height - Ui.S(8));
                rects.Add(rect);

                bool active = i == selectedIndex;
                // Selected and hovered segments get a filled pill, and only the selected one also
                // gets a border.
                if (active || i == hot)
                {
                    using (GraphicsPath pill = Ui.RoundRect(rect, rect.Height / 2f))
                    using (SolidBrush brush = new SolidBrush(active ? Ui.SegmentOn : Ui.SegmentHot))
                        g.FillPath(brush, pill);
                    if (active)
                        using (GraphicsPath pill = Ui.RoundRect(rect, rect.Height / 2f))
                        using (Pen border = new Pen(Ui.Border))
                            g.DrawPath(border, pill);
                }

                string label = segments[i].text;
                string badge = CountText(i);
                int labelWidth = TextRenderer.MeasureText(g, label, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                int badgeWidth = TextRenderer.MeasureText(g, badge, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                // Centers label and count as one run: in a rect 100 wide, with a label 50 wide and
                // a count 16 wide, the text starts 17 in from the left.
                int textX = rect.X + (rect.Width - labelWidth - badgeWidth) / 2;
                // The bold font exists only for the active segment; for the others it is null and
                // the regular font is used. The label box is 4 wider than its regular-font
                // measurement, which leaves room when it is drawn bold.
                using (Font bold = active ? new Font(Font, FontStyle.Bold) : null)
                    TextRenderer.DrawText(g, label, bold ?? Font, new Rectangle(textX, rect.Y, labelWidth + 4, rect.Height), active ? Ui.Text : Ui.Muted,
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The count follows the label directly and is drawn in the accent colour when its
                // segment is active.
                TextRenderer.DrawText(g, badge, Font, new Rectangle(textX + labelWidth, rect.Y, badgeWidth + 2, rect.Height), active ? Ui.Accent : Ui.Faint,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                x += width;
            }
        }
    }
}
