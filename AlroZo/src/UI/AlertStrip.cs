/*
 * A clickable alert strip that paints itself: a rounded, red-tinted box, an icon glyph on the left
 * and the control's Text on a single line beside it. The hot flag and Text are its only state, and
 * each change to either triggers a repaint. Hovering switches the border to the stronger danger
 * colour.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 固定留在页顶的红色提醒条，整条可点击。
    internal sealed class AlertStrip : Control
    {
        private bool hot;
        public AlertStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
            Height = Ui.S(44);
            Cursor = Cursors.Hand;
        }
        /// <summary>
        /// The text is drawn in OnPaint, not by the base control, so a new Text has to force a
        /// repaint.
        /// </summary>
        protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(System.EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset, with width and height minus 1.5, keeps the 1px border fully
            // inside the client area.
            using (GraphicsPath path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(10)))
            {
                using (SolidBrush fill = new SolidBrush(Ui.DangerSoft)) g.FillPath(fill, path);
                using (Pen pen = new Pen(hot ? Ui.Danger : Ui.DangerBorder)) g.DrawPath(pen, path);
            }
            using (Font sf = Ui.IconFont(11f))
                TextRenderer.DrawText(g, "\uE7BA", sf, new Rectangle(Ui.S(14), 0, Ui.S(20), Height), Ui.Danger,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The text box starts after the icon box, which spans Ui.S(14) to Ui.S(34). Its width
            // of Width - Ui.S(58) leaves a Ui.S(14) right margin, and longer text ends in an
            // ellipsis.
            TextRenderer.DrawText(g, Text, Ui.Font, new Rectangle(Ui.S(44), 0, Width - Ui.S(58), Height), Ui.DangerText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
