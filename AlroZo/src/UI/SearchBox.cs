using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 圆角搜索框：左侧放大镜，右边是无边框的 Box；Box 有焦点时边框变紫。点框内任意处都会聚焦 Box。
    internal sealed class SearchBox : Control
    {
        public readonly TextBox Box = new TextBox();

        public SearchBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Cursor = Cursors.IBeam;
            Box.BorderStyle = BorderStyle.None;
            Box.Font = Ui.Font;
            Box.ForeColor = Ui.Text;
            Box.BackColor = Ui.SurfaceAlt;
            // 没有焦点时略灰的底，聚焦后变白。
            Box.GotFocus += (s, e) => { Box.BackColor = Ui.Surface; Invalidate(); };
            Box.LostFocus += (s, e) => { Box.BackColor = Ui.SurfaceAlt; Invalidate(); };
            Controls.Add(Box);
            Size = new Size(Ui.S(260), Ui.S(34));
        }

        public void SetCue(string text) => Ui.SetCueBanner(Box, text);

        protected override void OnClick(System.EventArgs e) { Box.Focus(); base.OnClick(e); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int left = Ui.S(36);
            Box.Location = new Point(left, (Height - Box.Height) / 2);
            Box.Width = System.Math.Max(10, Width - left - Ui.S(12));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Ui.Surface);
            bool focus = Box.Focused;
            using (GraphicsPath path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (SolidBrush fill = new SolidBrush(Box.BackColor)) g.FillPath(fill, path);
                using (Pen pen = new Pen(focus ? Ui.Accent : Ui.ControlBorder, focus ? Ui.S(2) / 1.5f : 1f)) g.DrawPath(pen, path);
            }
            using (Font f = Ui.IconFont(10f))
                TextRenderer.DrawText(g, "\uE721", f, new Rectangle(Ui.S(10), 0, Ui.S(20), Height), focus ? Ui.Accent : Ui.Faint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}
