/*
 * Box is a borderless child TextBox laid out inside a padded rounded border that the field paints
 * itself; the border's color and width are chosen from Box.Focused and the Error flag at paint
 * time, so the focus events and the Error setter only need to invalidate. Any text change clears
 * Error, so an error set by the caller lasts until the next edit. Multiline fields lay a Label
 * over the Box as the hint, while single-line fields pass the hint to Ui.SetCueBanner.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // Rounded field showing a Box: a thin control border that turns accent
    // while the Box has keyboard focus and red for validation errors.
    // Input/selection happen inside the Box; a click anywhere on the field
    // focuses the Box, and a multiline field shows its hint until typed in.
    internal sealed class InputField : Control
    {
        /// <summary>
        /// Exposed so callers read and set the text through it directly.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        /// <summary>
        /// Only added for multiline fields; hidden whenever Box has text.
        /// </summary>
        private readonly Label placeholder = new Label();
        private bool error;

        public InputField(bool multiline, string hint)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Cursor = Cursors.IBeam;

            Box.BorderStyle = BorderStyle.None;
            Box.Font = new Font(Ui.Font.FontFamily, 10f);
            Box.ForeColor = Ui.Text;
            Box.BackColor = Ui.Surface;
            Box.Multiline = multiline;
            if (multiline)
            {
                Box.ScrollBars = ScrollBars.Vertical;
                Box.AcceptsReturn = true;
                placeholder.Text = hint;
                placeholder.Font = Box.Font;
                placeholder.ForeColor = Ui.Faint;
                placeholder.BackColor = Ui.Surface;
                placeholder.AutoSize = false;
                placeholder.Cursor = Cursors.IBeam;
                // Without this, clicks landing on the label would not focus the Box.
                placeholder.Click += (s, e) => Box.Focus();
                Controls.Add(placeholder);
                // Tied to TextLength on every change, so setting Box.Text from code also hides or
                // shows the hint.
                Box.TextChanged += (s, e) => placeholder.Visible = Box.TextLength == 0;
            }
            else
            {
                Ui.SetCueBanner(Box, hint);
            }
            Box.GotFocus += (s, e) => Invalidate();
            Box.LostFocus += (s, e) => Invalidate();
            Box.TextChanged += (s, e) => Error = false;
            Controls.Add(Box);
            Height = multiline ? Ui.S(130) : Ui.S(38);
        }

        public bool Error
        {
            get { return error; }
            // Repaints only when the value actually changes.
            set { if (error != value) { error = value; Invalidate(); } }
        }

        protected override void OnClick(System.EventArgs e) { Box.Focus(); base.OnClick(e); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int pad = Ui.S(12);
            if (Box.Multiline)
            {
                // Box fills the field with Ui.S(12) on the left, Ui.S(6) on the right and Ui.S(10)
                // top and bottom; the minimum of 10 keeps sizes positive when the control is very
                // small.
                Box.Bounds = new Rectangle(pad, Ui.S(10), System.Math.Max(10, Width - pad - Ui.S(6)), System.Math.Max(10, Height - Ui.S(20)));
                placeholder.Bounds = new Rectangle(pad + Ui.S(2), Ui.S(10), System.Math.Max(10, Width - pad * 2), System.Math.Max(10, Height - Ui.S(20)));
                // Keeps the label above Box in z-order, otherwise Box would cover the hint.
                placeholder.BringToFront();
            }
            else
            {
                // A single-line TextBox keeps its own font-based height, so it is centered
                // vertically instead of stretched.
                Box.Location = new Point(pad, (Height - Box.Height) / 2);
                Box.Width = System.Math.Max(10, Width - pad * 2);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Painting the parent's color first makes the corners outside the rounded path blend
            // into the surroundings.
            g.Clear(Parent != null ? Parent.BackColor : Ui.Surface);
            bool focus = Box.Focused;
            using (var gp = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (var fill = new SolidBrush(Ui.Surface)) g.FillPath(fill, gp);
                // Error wins over focus for color; either one gives a thicker Ui.S(2) / 1.5
                // stroke, otherwise the pen is 1 wide.
                using (var pen = new Pen(error ? Ui.Danger : (focus ? Ui.Accent : Ui.ControlBorder), focus || error ? Ui.S(2) / 1.5f : 1f))
                    g.DrawPath(pen, gp);
            }
        }
    }
}
