using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>页头右侧的公告条：点击打开公告，右端的 × 关闭这一条。Notice 为 null 时隐藏。</summary>
    internal sealed class NoticeBanner : Control
    {
        Notice notice;
        Rectangle closeRect;
        bool hot, closeHot;

        public event Action<Notice> Opened, Dismissed;

        // The title when the notice has one, else its text on one line.
        string Caption => (string.IsNullOrEmpty(notice?.Title) ? notice?.Text ?? "" : notice.Title).Replace("\r", "").Replace('\n', ' ');

        public NoticeBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
            Font = Ui.Font;
            Cursor = Cursors.Hand;
            Visible = false;
        }

        public Notice Notice
        {
            get { return notice; }
            set
            {
                notice = value;
                Visible = value != null;
                if (value != null) Size = GetPreferredSize(Size.Empty);
                Invalidate();
            }
        }

        // Text width plus the glyph and close button, capped so a long notice ends in an ellipsis.
        public override Size GetPreferredSize(Size proposedSize)
        {
            int w = TextRenderer.MeasureText(Caption, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            return new Size(Math.Min(Ui.S(420), w + Ui.S(84)), Ui.S(36));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool c = closeRect.Contains(e.Location);
            if (!hot || c != closeHot) { hot = true; closeHot = c; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hot = closeHot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            var n = notice;
            if (n != null)
            {
                if (closeRect.Contains(e.Location)) Dismissed?.Invoke(n);
                else Opened?.Invoke(n);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            const TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            using (GraphicsPath p = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1) / 2f))
            {
                using (SolidBrush b = new SolidBrush(Ui.BlueSoft)) g.FillPath(b, p);
                if (hot) using (Pen pen = new Pen(Ui.BlueText)) g.DrawPath(pen, p);
            }
            using (Font icon = Ui.IconFont(10f))
            {
                TextRenderer.DrawText(g, "\uE789", icon, new Rectangle(Ui.S(14), 0, Ui.S(18), Height), Ui.BlueText, f | TextFormatFlags.HorizontalCenter);
                closeRect = new Rectangle(Width - Ui.S(34), 0, Ui.S(28), Height);
                TextRenderer.DrawText(g, "\uE711", icon, closeRect, closeHot ? Ui.Text : Ui.BlueText, f | TextFormatFlags.HorizontalCenter);
            }
            TextRenderer.DrawText(g, Caption, Font, new Rectangle(Ui.S(40), 0, Width - Ui.S(80), Height), Ui.BlueText, f);
        }
    }
}
