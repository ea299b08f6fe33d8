using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>公告弹窗：弹窗公告第一次出现时显示一次。</summary>
    internal class NoticeForm : DialogForm
    {
        protected readonly Notice notice;
        readonly string heading;

        int W => Ui.S(460);
        int Pad => Ui.S(28);

        public static void ShowFor(IWin32Window owner, Notice notice)
        {
            using (var f = new NoticeForm(notice, "公告")) f.ShowDialog(owner);
        }

        protected NoticeForm(Notice notice, string heading) : base(heading)
        {
            this.notice = notice;
            this.heading = heading;

            var card = DialogParts.TextCard(notice?.Text ?? "暂无公告", notice == null ? Ui.Muted : Ui.Text, W, Ui.S(48), Ui.S(280));
            var more = new LinkLabel { Text = "查看详情", AutoSize = true };
            more.LinkColor = more.ActiveLinkColor = Ui.Accent;
            more.LinkBehavior = LinkBehavior.HoverUnderline;
            more.BackColor = Ui.PageBg;
            bool hasUrl = more.Visible = !string.IsNullOrEmpty(notice?.Url);
            more.Location = new Point(Pad + Ui.S(2), card.Bottom + Ui.S(10));
            more.LinkClicked += (s, e) => AboutForm.OpenSite(this, notice.Url);
            Controls.Add(card);
            Controls.Add(more);

            var ok = Ui.MakeButton(notice == null ? "关闭" : "知道了", true, null);
            ok.AutoSize = false;
            ok.Size = new Size(Math.Max(Ui.S(100), ok.GetPreferredSize(Size.Empty).Width), Ui.S(38));
            ok.CornerRadius = Ui.S(19);
            ok.Click += (s, e) => Close();
            ok.Location = new Point(W - Pad - ok.Width, (hasUrl ? more.Bottom : card.Bottom) + Ui.S(20));
            Controls.Add(ok);
            ClientSize = new Size(W, ok.Bottom + Ui.S(22));
            CancelButton = ok;
            Shown += (s, e) => ok.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DialogParts.PaintHeader(e.Graphics, W, Ui.AmberSoft, "\uE789", Ui.AmberText,
                string.IsNullOrEmpty(notice?.Title) ? heading : notice.Title,
                notice == null ? "开发者发布的公告会显示在这里" : "来自轻卸开发者" + (string.IsNullOrEmpty(notice.Time) ? "" : "  ·  " + notice.Time));
        }
    }

    /// <summary>各对话框共用的部分：宽 width，左右各留 Ui.S(28)。</summary>
    internal static class DialogParts
    {
        const TextFormatFlags Plain = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        /// <summary>标题区：圆角图标块 + 粗体标题 + 灰色副标题，下方内容从 Ui.S(92) 开始。</summary>
        public static void PaintHeader(Graphics g, int width, Color tile, string glyph, Color glyphColor, string title, string subtitle)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Ui.S(28), d = Ui.S(44);
            var icon = new Rectangle(pad, Ui.S(24), d, d);
            using (var p = Ui.RoundRect(icon, Ui.S(12)))
            using (var b = new SolidBrush(tile)) g.FillPath(b, p);
            using (var f = Ui.IconFont(15f))
                TextRenderer.DrawText(g, glyph, f, icon, glyphColor, Ui.Center);
            int tx = icon.Right + Ui.S(14), tw = width - tx - pad;
            using (var f = new Font(Ui.Font.FontFamily, 14f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, f, new Rectangle(tx, Ui.S(22), tw, Ui.S(28)), Ui.Text, Plain | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, subtitle, Ui.Font, new Rectangle(tx, Ui.S(50), tw, Ui.S(22)), Ui.Muted, Plain | TextFormatFlags.EndEllipsis);
        }

        /// <summary>标题区下方一段只读文字的卡片：文字不长时卡片跟着变矮，高过 maxHeight 才出滚动条。</summary>
        public static CardPanel TextCard(string text, Color fore, int width, int minHeight, int maxHeight)
        {
            int pad = Ui.S(28), cw = width - pad * 2;
            var card = new CardPanel { Padding = new Padding(Ui.S(14), Ui.S(12), Ui.S(6), Ui.S(12)) };
            int h = TextRenderer.MeasureText(text, Ui.Font, new Size(cw - Ui.S(40), 0), TextFormatFlags.WordBreak | Plain).Height;
            card.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
                BackColor = Ui.Surface, ForeColor = fore, TabStop = false,
                ScrollBars = h > maxHeight ? ScrollBars.Vertical : ScrollBars.None,
                Text = text.Replace("\r", "").Replace("\n", "\r\n"),
            });
            card.Bounds = new Rectangle(pad, Ui.S(92), cw, Math.Max(minHeight, Math.Min(maxHeight, h)) + card.Padding.Vertical + Ui.S(4));
            return card;
        }
    }

    /// <summary>公告中心：当前公告，没有时显示“暂无公告”。</summary>
    internal sealed class NoticeCenterForm : NoticeForm
    {
        public NoticeCenterForm(Notice notice) : base(notice, "公告中心") { }
    }
}
