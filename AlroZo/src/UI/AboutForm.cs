/*
 * About dialog. The logo tile, name, version with edition, and tagline are painted in OnPaint,
 * while the site link and OK button are real controls placed below them. Every coordinate goes
 * through Ui.S, and the vertical positions chain downward, so ClientSize ends just below the
 * button. OpenSite is internal and can open any URL for another owner window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>关于轻卸：名称、版本、安装版还是免安装版、更新站点。</summary>
    internal sealed class AboutForm : DialogForm
    {
        /// <summary>
        /// May be null; OnPaint then draws a font glyph in its place.
        /// </summary>
        readonly Bitmap logo = IconLoader.FromFile(Application.ExecutablePath, 0, Ui.S(64));
        readonly LinkLabel site = new LinkLabel { Text = Updater.Site, AutoSize = true };
        readonly ModernButton ok = Ui.MakeButton("确定", true, null);

        /// <summary>
        /// Fixed scaled width. Everything is centred as (W - width) / 2.
        /// </summary>
        int W => Ui.S(400);

        public AboutForm() : base("关于轻卸")
        {

            site.LinkColor = site.ActiveLinkColor = Ui.Accent;
            site.LinkBehavior = LinkBehavior.HoverUnderline;
            site.BackColor = Ui.PageBg;
            site.LinkClicked += (s, e) => OpenSite(this);
            // y 212 sits just below the painted tagline band, which runs from 176 to 198.
            site.Location = new Point((W - site.PreferredWidth) / 2, Ui.S(212));

            ok.AutoSize = false;
            ok.Size = new Size(Ui.S(110), Ui.S(38));
            ok.CornerRadius = Ui.S(19);
            // Centred, 24 scaled units below the link.
            ok.Location = new Point((W - ok.Width) / 2, site.Bottom + Ui.S(24));
            ok.DialogResult = DialogResult.OK;
            // One button serves as both accept and cancel, so Enter and Esc both close the dialog
            // with OK.
            AcceptButton = CancelButton = ok;
            Controls.Add(site);
            Controls.Add(ok);
            ClientSize = new Size(W, ok.Bottom + Ui.S(24));
            Shown += (s, e) => ok.Focus();
        }

        /// <summary>用默认浏览器打开网址，默认是更新站点。</summary>
        internal static void OpenSite(IWin32Window owner, string url = null)
        {
            // A null url opens the update site. Any failure is shown to the user with the
            // exception message.
            try { Process.Start(url ?? Updater.Site); }
            catch (Exception ex) { Ui.Error(owner, "无法打开网页：" + ex.Message); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int d = Ui.S(72);
            // A 72-unit tile centred horizontally at y 28. The 64-unit logo is centred inside it.
            var tile = new Rectangle((W - d) / 2, Ui.S(28), d, d);
            using (var p = Ui.RoundRect(tile, Ui.S(18)))
            using (var b = new SolidBrush(Ui.AccentSoft)) g.FillPath(b, p);
            if (logo != null) g.DrawImage(logo, tile.X + (d - logo.Width) / 2, tile.Y + (d - logo.Height) / 2, logo.Width, logo.Height);
            else using (var f = Ui.IconFont(22f)) TextRenderer.DrawText(g, "\uE74D", f, tile, Ui.Accent, Ui.Center);

            // The title, version line and tagline occupy fixed bands starting at 112, 148 and 176.
            using (var f = new Font(Ui.Font.FontFamily, 16f, FontStyle.Bold))
                TextRenderer.DrawText(g, "轻卸", f, new Rectangle(0, Ui.S(112), W, Ui.S(32)), Ui.Text, Ui.Center);
            TextRenderer.DrawText(g, "版本 v" + Updater.Current + "  ·  " + (Updater.IsInstalled ? "安装版" : "免安装版"),
                Ui.Font, new Rectangle(0, Ui.S(148), W, Ui.S(22)), Ui.Muted, Ui.Center);
            TextRenderer.DrawText(g, "卸载程序并清理残留，整理 C 盘，查看默认打开方式", Ui.SmallFont,
                new Rectangle(0, Ui.S(176), W, Ui.S(22)), Ui.Faint, Ui.Center);
        }

        protected override void Dispose(bool disposing)
        {
            // The form owns the logo bitmap, so it is disposed here.
            if (disposing) logo?.Dispose();
            base.Dispose(disposing);
        }
    }
}
