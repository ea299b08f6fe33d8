/*
 * Draws a rounded card with a thin border. It first clears the whole control to the parent's
 * background, so the area outside the rounded corners matches the parent. Child controls are then
 * painted on top.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 白色圆角卡片，细边框；圆角外露出父控件的底色。子控件放在 Padding 以内。
    internal class CardPanel : Panel
    {
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Ui.PageBg);
            // The path is inset by half a pixel so the one-pixel pen falls on whole pixels. This
            // keeps the right and bottom edges inside the control.
            using (GraphicsPath path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(12)))
            {
                using (SolidBrush fill = new SolidBrush(Ui.Surface)) g.FillPath(fill, path);
                using (Pen pen = new Pen(Ui.Border)) g.DrawPath(pen, path);
            }
            base.OnPaint(e);
        }
    }
}
