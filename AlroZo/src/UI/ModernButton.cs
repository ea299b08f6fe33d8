using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 圆角按钮：主色（紫底白字）或普通（白底细边框），可带一个图标字形。
    // AutoSize 时按文字和图标自动定宽；调用方关掉 AutoSize 后自行定尺寸。
    internal sealed class ModernButton : Control, IButtonControl
    {
        private readonly bool accent;
        private readonly string glyph;
        private bool hot, pressed;
        private int radius = Ui.S(8);

        public ModernButton(bool accent, string glyph)
        {
            this.accent = accent;
            this.glyph = string.IsNullOrEmpty(glyph) ? null : glyph;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            BackColor = Color.Transparent;
            Font = Ui.Font;
            Cursor = Cursors.Hand;
            TabStop = true;
            AutoSize = true;
            Size = GetPreferredSize(Size.Empty);
        }

        public int CornerRadius
        {
            get { return radius; }
            set { radius = value; Invalidate(); }
        }

        public DialogResult DialogResult { get; set; }

        public void NotifyDefault(bool value) { }

        public void PerformClick() { if (CanSelect) OnClick(EventArgs.Empty); }

        public override Size GetPreferredSize(Size proposedSize)
        {
            int h = Ui.S(34);
            if (string.IsNullOrEmpty(Text)) return new Size(h, h);      // 只有图标：正方形
            int w = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            return new Size(w + Ui.S(28) + (glyph != null ? Ui.S(22) : 0), h);
        }

        private void Fit() { if (AutoSize) Size = GetPreferredSize(Size.Empty); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnClick(EventArgs e)
        {
            // 像系统按钮一样：设了 DialogResult 就交给所在窗体关闭。
            Form form = FindForm();
            if (form != null && DialogResult != DialogResult.None) form.DialogResult = DialogResult;
            base.OnClick(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) { PerformClick(); e.Handled = true; }
            base.OnKeyUp(e);
        }

        protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill, border, fore;
            if (!Enabled)
            {
                fill = accent ? Ui.AccentRing : Ui.SurfaceAlt;
                border = accent ? fill : Ui.Border;
                fore = accent ? Color.White : Ui.Faint;
            }
            else if (accent)
            {
                fill = pressed ? Ui.AccentPressed : hot ? Ui.AccentHover : Ui.Accent;
                border = fill;
                fore = Color.White;
            }
            else
            {
                fill = pressed ? Ui.SegmentHot : hot ? Ui.TileBg : Ui.Surface;
                border = Focused || hot ? Ui.ControlBorder : Ui.Border;
                fore = Ui.Text;
            }
            // 半像素内缩让 1px 边框完整落在控件内。
            using (GraphicsPath path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), radius))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(Focused && ShowFocusCues ? Ui.Accent : border)) g.DrawPath(p, path);
            }

            string text = Text ?? "";
            int textW = text.Length == 0 ? 0 : TextRenderer.MeasureText(g, text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            int glyphW = glyph == null ? 0 : Ui.S(16);
            int gap = glyph != null && textW > 0 ? Ui.S(6) : 0;
            // 图标和文字作为一个整体居中。
            int x = (Width - glyphW - gap - textW) / 2;
            if (glyph != null)
                using (Font f = Ui.IconFont(10f))
                    TextRenderer.DrawText(g, glyph, f, new Rectangle(x, 0, glyphW, Height), accent || !Enabled ? fore : Ui.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (textW > 0)
                TextRenderer.DrawText(g, text, Font, new Rectangle(x + glyphW + gap, 0, textW + 2, Height), fore,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}
