using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>公告弹窗：弹窗公告第一次出现时显示一次。</summary>
    internal class NoticeForm : Form
    {
        const TextFormatFlags Plain = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        protected readonly Notice notice;
        readonly string heading;
        readonly List<ModernButton> buttons = new List<ModernButton>();
        readonly CardPanel card = new CardPanel { Padding = new Padding(Ui.S(14), Ui.S(12), Ui.S(6), Ui.S(12)) };
        readonly LinkLabel more = new LinkLabel { Text = "查看详情", AutoSize = true };
        readonly bool hasUrl;

        int W => Ui.S(460);
        int Pad => Ui.S(28);

        public static void ShowFor(IWin32Window owner, Notice notice)
        {
            using (var f = new NoticeForm(notice, "公告")) f.ShowDialog(owner);
        }

        protected NoticeForm(Notice notice, string heading)
        {
            this.notice = notice;
            this.heading = heading;
            Text = heading;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.PageBg;
            DoubleBuffered = true;
            Ui.StyleTitleBar(this, Ui.PageBg);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            string text = notice?.Text ?? "暂无公告";
            int cw = W - Pad * 2;
            int h = TextRenderer.MeasureText(text, Ui.Font, new Size(cw - Ui.S(40), 0), TextFormatFlags.WordBreak | Plain).Height;
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
                BackColor = Ui.Surface, ForeColor = notice == null ? Ui.Muted : Ui.Text, TabStop = false,
                ScrollBars = h > Ui.S(280) ? ScrollBars.Vertical : ScrollBars.None,
                Text = text.Replace("\r", "").Replace("\n", "\r\n"),
            };
            card.Controls.Add(box);
            card.Bounds = new Rectangle(Pad, Ui.S(92), cw, Math.Max(Ui.S(48), Math.Min(Ui.S(280), h)) + card.Padding.Vertical + Ui.S(4));

            more.LinkColor = more.ActiveLinkColor = Ui.Accent;
            more.LinkBehavior = LinkBehavior.HoverUnderline;
            more.BackColor = Ui.PageBg;
            more.Visible = hasUrl = !string.IsNullOrEmpty(notice?.Url);
            more.Location = new Point(Pad + Ui.S(2), card.Bottom + Ui.S(10));
            more.LinkClicked += (s, e) => AboutForm.OpenSite(this, notice.Url);
            Controls.Add(card);
            Controls.Add(more);

            AddButton(notice == null ? "关闭" : "知道了", true, (s, e) => Close());
            CancelButton = buttons[0];
            Shown += (s, e) => buttons[0].Focus();
        }

        /// <summary>按钮从右往左排，第一个在最右边。</summary>
        protected void AddButton(string text, bool accent, EventHandler click)
        {
            var b = Ui.MakeButton(text, accent, null);
            b.AutoSize = false;
            b.Size = new Size(Math.Max(Ui.S(100), b.GetPreferredSize(Size.Empty).Width), Ui.S(38));
            b.CornerRadius = Ui.S(19);
            b.Click += click;
            int y = (hasUrl ? more.Bottom : card.Bottom) + Ui.S(20);
            int right = buttons.Count == 0 ? W - Pad : buttons[buttons.Count - 1].Left - Ui.S(10);
            b.Location = new Point(right - b.Width, y);
            buttons.Add(b);
            Controls.Add(b);
            ClientSize = new Size(W, b.Bottom + Ui.S(22));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int d = Ui.S(44);
            var icon = new Rectangle(Pad, Ui.S(24), d, d);
            using (var p = Ui.RoundRect(icon, Ui.S(12)))
            using (var b = new SolidBrush(Ui.AmberSoft)) g.FillPath(b, p);
            using (var f = Ui.IconFont(15f))
                TextRenderer.DrawText(g, "\uE789", f, icon, Ui.AmberText, Ui.Center);
            int tx = icon.Right + Ui.S(14), tw = W - tx - Pad;
            using (var f = new Font(Ui.Font.FontFamily, 14f, FontStyle.Bold))
                TextRenderer.DrawText(g, string.IsNullOrEmpty(notice?.Title) ? heading : notice.Title, f,
                    new Rectangle(tx, Ui.S(22), tw, Ui.S(28)), Ui.Text, Plain | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, notice == null ? "开发者发布的公告会显示在这里" : "来自轻卸开发者" + (string.IsNullOrEmpty(notice.Time) ? "" : "  ·  " + notice.Time),
                Ui.Font, new Rectangle(tx, Ui.S(52), tw, Ui.S(22)), Ui.Muted, Plain | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>公告中心：当前公告（没有时显示“暂无公告”），可以不再显示这条公告。</summary>
    internal sealed class NoticeCenterForm : NoticeForm
    {
        public NoticeCenterForm(Notice notice) : base(notice, "公告中心")
        {
            if (notice == null) return;
            AddButton("不再显示", false, (s, e) =>
            {
                NoticeService.Dismiss(notice);
                DialogResult = DialogResult.OK;
                Close();
            });
        }
    }
}
