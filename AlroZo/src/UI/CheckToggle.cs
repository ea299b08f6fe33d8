/*
 * A custom-drawn checkbox whose width tracks its text. Changing Text or Font re-measures the label
 * and resizes the control. Painting puts the box at the left and starts the label 26 scaled pixels
 * in. The Checked setter is the only place that repaints and raises CheckedChanged, and both a
 * left click and the Space key go through it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 圆角复选框 + 文字，宽度随文字自动变化；点击或空格切换。
    internal sealed class CheckToggle : Control
    {
        private bool isChecked, hot;

        public event EventHandler CheckedChanged;

        public CheckToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Standard double-click handling is turned off, so a quick second click arrives as
            // another click and toggles the box again.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            BackColor = Ui.Surface;
            Font = Ui.Font;
            Cursor = Cursors.Hand;
            TabStop = true;
            Size = new Size(Ui.S(26), Ui.S(24));
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Assigning the current value is ignored, so CheckedChanged fires only on a real
                // change.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // 复选框 18px，间隔 8px，文字紧随其后。
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The 26 is the 18-pixel box plus the 8-pixel gap. The 2 at the end adds a little
            // slack after the measured text, which is measured without padding or prefix handling.
            Width = Ui.S(26) + TextRenderer.MeasureText(Text ?? "", Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Ui.S(2);
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); OnTextChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { Focus(); Checked = !Checked; }
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int box = Ui.S(18);
            Ui.DrawCheckBox(g, new Rectangle(0, (Height - box) / 2, box, box), isChecked, hot);
            // Disabled toggles draw their label in the faint color, while the box itself is drawn
            // the same way in both states.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Ui.S(26), 0, Math.Max(0, Width - Ui.S(26)), Height), Enabled ? Ui.Text : Ui.Faint,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
}
