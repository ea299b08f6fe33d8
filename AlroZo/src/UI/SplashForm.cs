using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlroZo.UI
{
    /// <summary>
    /// 启动画面：无边框小窗，在首次扫描已安装程序期间显示，扫描完成后关闭。
    /// 也负责单实例的转发消息：再次启动时通知已在运行的轻卸到前台。
    /// </summary>
    sealed class SplashForm : Form
    {
        /// <summary>“到前台来”的窗口消息（RegisterWindowMessage），0 表示尚未注册。</summary>
        public static int ShowMessage;

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll", EntryPoint = "PostMessageW", ExactSpelling = true)]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;

        public static void RegisterShowMessage() => ShowMessage = RegisterWindowMessage("AlroZo.Show");

        /// <summary>广播给所有顶层窗口，已在运行的主窗口收到后把自己带到前台。</summary>
        public static void ShowRunningInstance() => PostMessage(HWND_BROADCAST, ShowMessage, IntPtr.Zero, IntPtr.Zero);

        readonly Timer timer = new Timer { Interval = 40 };
        readonly Bitmap logo;
        float phase;

        public SplashForm()
        {
            Text = "轻卸";
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(Ui.S(420), Ui.S(240));
            DoubleBuffered = true;
            BackColor = Color.FromArgb(72, 60, 176);
            logo = IconLoader.FromFile(Application.ExecutablePath, 0, Ui.S(48));
            // 进度条动画：一段亮块来回移动
            timer.Tick += (s, e) => { phase = (phase + 0.02f) % 1f; Invalidate(); };
            Shown += (s, e) => timer.Start();
            FormClosed += (s, e) => { timer.Dispose(); logo?.Dispose(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var rect = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            using (LinearGradientBrush bg = new LinearGradientBrush(rect, Color.FromArgb(108, 96, 226), Color.FromArgb(72, 60, 176), 25f))
                g.FillRectangle(bg, rect);

            int tile = Ui.S(72), x = Ui.S(36), y = Ui.S(48);
            using (GraphicsPath p = Ui.RoundRect(new RectangleF(x, y, tile, tile), Ui.S(18)))
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, p);
            if (logo != null) g.DrawImage(logo, x + (tile - Ui.S(48)) / 2, y + (tile - Ui.S(48)) / 2, Ui.S(48), Ui.S(48));

            const TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            int tx = x + tile + Ui.S(20);
            using (Font big = new Font(Ui.Font.FontFamily, 22f, FontStyle.Bold))
                TextRenderer.DrawText(g, "轻卸", big, new Rectangle(tx, y + Ui.S(2), ClientSize.Width - tx - Ui.S(20), Ui.S(40)), Color.White, f);
            TextRenderer.DrawText(g, "卸载干净，不留残余", Ui.Font, new Rectangle(tx, y + Ui.S(46), ClientSize.Width - tx - Ui.S(20), Ui.S(22)),
                Color.FromArgb(215, 212, 245), f);

            int by = ClientSize.Height - Ui.S(64);
            TextRenderer.DrawText(g, "正在扫描已安装的程序…", Ui.SmallFont, new Rectangle(x, by, ClientSize.Width - x * 2, Ui.S(20)),
                Color.FromArgb(215, 212, 245), f);
            ProgressForm.DrawSlider(g, new RectangleF(x, by + Ui.S(28), ClientSize.Width - x * 2, Ui.S(6)), phase,
                Color.FromArgb(60, 255, 255, 255), Color.White);
        }
    }
}
