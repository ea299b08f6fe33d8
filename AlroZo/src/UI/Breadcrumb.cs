/*
 * Draws two owner-painted strips: a path bar that lays out the ancestor chain of the current
 * DirNode, hides middle ancestors when they don't fit, and raises Navigate when an ancestor is
 * clicked; and a detail card that shows one item's level chip, name, size, path, description and
 * advice. Breadcrumb's OnPaint rebuilds the list of hit rectangles on every paint, and the mouse
 * handlers hit-test against that list, so clicks and hover only match segments as they were last
 * drawn. DetailStrip keeps the values passed to Set and paints from them, showing a single prompt
 * line while no advice is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    internal sealed class Breadcrumb : Control
    {
        /// <summary>
        /// The node being shown; it is drawn bold and is never a hover or click target.
        /// </summary>
        private DirNode node;
        /// <summary>
        /// One entry per drawn segment with its text, node and text bounds, refilled by each
        /// OnPaint; the mouse handlers search it, so it always reflects the last painted layout.
        /// </summary>
        private readonly List<(string text, DirNode node, Rectangle r)> parts = new List<(string, DirNode, Rectangle)>();
        /// <summary>
        /// Index into parts of the hovered segment, or -1 for none; OnPaint colors the segment at
        /// this index with the accent color.
        /// </summary>
        private int hot = -1;

        public event Action<DirNode> Navigate;

        public Breadcrumb()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
        }

        /// <summary>
        /// Only stores the node and requests a repaint; parts is not refreshed until that paint
        /// runs.
        /// </summary>
        public void Set(DirNode n) { node = n; Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A segment is clickable only if it has a node, that node is not the current one, and
            // its rectangle contains the pointer; the hand cursor marks it, and a repaint is
            // requested only when the hovered index actually changes.
            int i = parts.FindIndex(p => p.node != null && p.node != node && p.r.Contains(e.Location));
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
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
            // Uses the same test as the move handler; a click on the current node or on a
            // separator does nothing.
            int i = parts.FindIndex(p => p.node != null && p.node != node && p.r.Contains(e.Location));
            if (i >= 0 && Navigate != null) Navigate(parts[i].node);
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Cleared before the null check so that with no node no stale hit targets remain.
            parts.Clear();
            if (node == null) return;
            Graphics g = e.Graphics;
            var chain = new List<DirNode>();
            // Walks Parent up to the root and inserts each at the front, so chain runs root first
            // and current node last.
            for (var c = node; c != null; c = c.Parent) chain.Insert(0, c);
            using (var bold = new Font(Ui.Font, FontStyle.Bold))
            using (var iconF = Ui.IconFont(7f))
            {
                int sep = Ui.S(22);
                // The root's label has trailing backslashes trimmed, e.g. a name "C:\" is shown as
                // "C:".
                Func<DirNode, string> text = n => n.Parent == null ? n.Name.TrimEnd('\\') : n.Name;
                // Measures with the same font the segment is drawn in, bold for the current node,
                // so widths match the drawn text.
                Func<DirNode, int> w = n => TextRenderer.MeasureText(g, text(n), n == node ? bold : Ui.Font,
                    Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter).Width;
                var show = new List<DirNode>(chain);
                bool elided = false;
                // While more than two segments remain and their text widths plus one sep per
                // segment plus Ui.S(40) exceed Width, the segment after the root is dropped; root
                // and current node are never removed. E.g. root, A, B, C, current too wide: A
                // goes, then B, leaving root, C, current if that fits.
                while (show.Count > 2 && show.Sum(w) + show.Count * sep + Ui.S(40) > Width)
                {
                    show.RemoveAt(1);
                    elided = true;
                }
                int x = 0;
                for (int i = 0; i < show.Count; i++)
                {
                    var n = show[i];
                    if (i > 0)
                    {
                        // The ellipsis marker is drawn once, before the first separator, only when
                        // some middle segments were dropped; it takes Ui.S(16) of width.
                        if (i == 1 && elided)
                        {
                            TextRenderer.DrawText(g, "…", Ui.Font, new Rectangle(x, 0, Ui.S(16), Height), Ui.Faint,
                                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                            x += Ui.S(16);
                        }
                        // The separator glyph is centered in a cell sep wide between consecutive
                        // segments.
                        TextRenderer.DrawText(g, "\uE76C", iconF, new Rectangle(x, 0, sep, Height), Ui.Faint,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        x += sep;
                    }
                    int tw = w(n);
                    // Width is clamped to what remains of the control, so the last segment ends
                    // with an ellipsis rather than running past the edge; x still advances by the
                    // full measured width.
                    var r = new Rectangle(x, 0, Math.Min(tw, Math.Max(0, Width - x)), Height);
                    // idx is the position this segment takes in parts, which is what hot is
                    // compared with.
                    int idx = parts.Count;
                    parts.Add((text(n), n, r));
                    // Current node uses the text color, the hovered segment the accent color, all
                    // others the muted color.
                    Color c = n == node ? Ui.Text : (idx == hot ? Ui.Accent : Ui.Muted);
                    TextRenderer.DrawText(g, text(n), n == node ? bold : Ui.Font, r, c,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    x += tw;
                }
            }
        }
    }

    internal sealed class DetailStrip : Control
    {
        private string name, path, extra;
        private DiskAdvice advice;
        /// <summary>
        /// A negative size means no size is shown.
        /// </summary>
        private long size = -1;

        public DetailStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
            Height = Ui.S(118);
        }

        /// <summary>
        /// Stores the values for OnPaint; passing null advice switches the card back to the prompt
        /// line.
        /// </summary>
        public void Set(string name, string path, DiskAdvice advice, string extra, long size)
        {
            this.name = name; this.path = path; this.advice = advice; this.extra = extra; this.size = size;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Half-pixel inset keeps the antialiased one-pixel border inside the control bounds.
            using (var gp = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(12)))
            {
                using (var br = new SolidBrush(Ui.Surface)) g.FillPath(br, gp);
                using (var p = new Pen(Ui.Border)) g.DrawPath(p, gp);
            }
            // ml is the left margin and w the content width, leaving Ui.S(20) on each side.
            int ml = Ui.S(20), w = Width - Ui.S(40);
            if (advice == null)
            {
                TextRenderer.DrawText(g, "选中一项，这里会说明它是什么、建议怎么处理。", Ui.Font, new Rectangle(ml, 0, w, Height), Ui.Faint,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                return;
            }
            var lc = DiskPage.LevelColors(advice.Level);
            Color fill = lc.bg, ink = lc.fg;
            int top = Ui.S(14);
            // The chip is drawn at the left, and its return value gives the x where the name
            // starts.
            int nameX = PageParts.Chip(g, DiskAdvice.LevelText(advice.Level), ml, top + Ui.S(12), fill, ink, Width);
            using (var body = new Font(Ui.ItemFont, FontStyle.Bold))
            {
                // Size text is empty for a negative size, "0" for zero and formatted otherwise;
                // extra is appended after a dot separator when not null, e.g. size -1 with extra
                // "x" gives "  ·  x".
                string sz = (size >= 0 ? size > 0 ? PathUtil.FormatSize(size) : "0" : "") + (extra == null ? "" : "  ·  " + extra);
                // The size text is measured first so it can be right-aligned at ml + w, and the
                // name rectangle shrinks by its width plus Ui.S(20), clamped to zero.
                int szW = TextRenderer.MeasureText(g, sz, Ui.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, name, body,
                    new Rectangle(nameX + Ui.S(4), top, Math.Max(0, ml + w - nameX - szW - Ui.S(20)), Ui.S(24)), Ui.Text,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, sz, Ui.Font, new Rectangle(ml + w - szW, top, szW, Ui.S(24)), Ui.Muted,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            }
            // PathEllipsis trims the middle of a long path so both ends stay readable.
            if (!string.IsNullOrEmpty(path))
                TextRenderer.DrawText(g, path, Ui.SmallFont, new Rectangle(ml, top + Ui.S(28), w, Ui.SmallFont.Height), Ui.Faint,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PathEllipsis);
            // cap is the label column width; the two label rows start at y and are Ui.S(24) apart.
            int y = top + Ui.S(50), cap = Ui.S(74);
            using (var bold = new Font(Ui.Font, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "这是什么", bold, new Rectangle(ml, y, cap, Ui.S(22)), Ui.Muted,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, advice.What, Ui.Font, new Rectangle(ml + cap, y, w - cap, Ui.S(22)), Ui.Text,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // The advice label takes the level's foreground color, matching the chip.
                TextRenderer.DrawText(g, "建议", bold, new Rectangle(ml, y + Ui.S(24), cap, Ui.S(22)), ink,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, advice.Advice, Ui.Font, new Rectangle(ml + cap, y + Ui.S(24), w - cap, Ui.S(22)), Ui.Text,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
