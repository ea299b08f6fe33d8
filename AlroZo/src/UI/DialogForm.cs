/*
 * Base for the app's small modal dialogs. It sets a fixed, non-resizable frame with no minimize or
 * maximize box and no taskbar entry, centers on the parent, and uses the page background and the
 * executable's own icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlroZo.UI
{
    /// <summary>轻卸的小对话框：固定边框、页面底色、程序图标，居中于父窗口（与 FeedbackForm 的外观一致）。</summary>
    internal class DialogForm : Form
    {
        protected DialogForm(string text)
        {
            Text = text;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.PageBg;
            DoubleBuffered = true;
            Ui.StyleTitleBar(this, Ui.PageBg);
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }
    }
}
