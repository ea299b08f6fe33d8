/*
 * Shows a modal notice about a newer release and then either downloads the installer or opens the
 * website, depending on Updater.IsInstalled, which is read once when the form is created. ShowFor
 * creates and disposes the form. CheckManuallyAsync only runs a check and reports its outcome, so
 * the caller decides whether to show the form. The update button's click handler drives
 * DownloadAsync. That method reports through SetStatus, which stores text, percent and an error
 * flag in fields and repaints only the status strip; OnPaint then draws the header, status line
 * and progress bar from those fields. Closing the form cancels the shared CancellationTokenSource,
 * and the download watches that token.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// 新版本提示：版本、日期和更新说明；“立即更新”下载并校验安装程序，启动它后退出轻卸，
    /// 让安装程序替换正在运行的文件。只有安装版能这样升级（见 Updater.IsInstalled），免安装版改为打开官网。
    /// </summary>
    internal sealed class UpdateForm : DialogForm
    {
        /// <summary>
        /// NoPrefix keeps an ampersand in notes or error text from being drawn as a mnemonic
        /// underline.
        /// </summary>
        const TextFormatFlags Plain = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        readonly UpdateInfo info;
        /// <summary>
        /// Read once, so the button label, icon, status text and click behaviour all agree for the
        /// life of the dialog.
        /// </summary>
        readonly bool installed = Updater.IsInstalled;
        readonly ModernButton update;
        readonly ModernButton later = Ui.MakeButton("以后再说", false, null);
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        string status;
        /// <summary>
        /// A negative value means no progress bar; OnPaint stops after the status text.
        /// </summary>
        int percent = -1;
        /// <summary>
        /// busy blocks a second DownloadAsync and makes the progress callback drop reports once a
        /// failure resets it; failed selects the danger colour for the status text.
        /// </summary>
        bool busy, failed;
        /// <summary>
        /// Bottom edge of the notes card, kept so StatusRect sits just below it.
        /// </summary>
        int notesBottom;

        int W => Ui.S(520);
        int Pad => Ui.S(28);

        public static void ShowFor(IWin32Window owner, UpdateInfo info)
        {
            using (var f = new UpdateForm(info)) f.ShowDialog(owner);
        }

        /// <summary>手动检查一次：已是最新或检查失败时告诉用户并返回 null，否则返回新版本。</summary>
        public static async Task<UpdateInfo> CheckManuallyAsync(IWin32Window owner)
        {
            Diag.Step("检查更新");
            UpdateInfo info = null;
            string error = null;
            // This check cannot be cancelled, so the owner may have closed by the time it returns,
            // which is why the next line tests for that.
            try { info = await Updater.CheckAsync(CancellationToken.None); }
            catch (Exception ex) { error = Diag.Why(ex); }
            // 检查期间主窗口可能已经关闭
            if ((owner as Control)?.IsDisposed == true) return null;
            // On error info stays null, so the caller gets null both for "already latest" and for
            // a failed check, and each case has already been reported.
            if (error != null) Ui.Error(owner, "检查更新失败：" + error);
            else if (info == null) Ui.Info(owner, "已是最新版本（v" + Updater.Current + "）。");
            return info;
        }

        UpdateForm(UpdateInfo info) : base("发现新版本")
        {
            this.info = info;

            status = installed ? "下载完成后会自动安装，轻卸将关闭并在安装后重新打开"
                : "当前是免安装版，不能自动更新，请到官网下载新版本";
            update = Ui.MakeButton(installed ? "立即更新" : "前往官网", true, installed ? "\uE896" : "\uE774");

            // Empty or whitespace notes are replaced by a placeholder, so the card is never blank.
            var card = DialogParts.TextCard(string.IsNullOrWhiteSpace(info.Notes) ? "（没有更新说明）" : info.Notes, Ui.Text, W, Ui.S(60), Ui.S(220));
            notesBottom = card.Bottom;

            foreach (var b in new[] { update, later })
            {
                b.AutoSize = false; b.Height = Ui.S(38); b.CornerRadius = Ui.S(19);
            }
            update.Width = Ui.S(130); later.Width = Ui.S(100);
            // The Ui.S(64) gap leaves room for StatusRect, which starts Ui.S(14) below the card
            // and is Ui.S(38) tall.
            int y = card.Bottom + Ui.S(64);
            // Buttons are right-aligned: update touches the right padding and later sits Ui.S(10)
            // to its left.
            update.Location = new Point(W - Pad - update.Width, y);
            later.Location = new Point(update.Left - Ui.S(10) - later.Width, y);
            update.Click += async (s, e) =>
            {
                if (installed) await DownloadAsync();
                else { AboutForm.OpenSite(this); Close(); }
            };
            later.Click += (s, e) => Close();
            // During a download later is relabelled "取消", so Escape or that button closes the
            // form, and FormClosing cancels the download.
            CancelButton = later;
            Controls.AddRange(new Control[] { card, update, later });
            ClientSize = new Size(W, update.Bottom + Ui.S(22));
            // After cancellation DownloadAsync sees IsCancellationRequested and returns without
            // touching controls.
            FormClosing += (s, e) => cts.Cancel();
            Shown += (s, e) => update.Focus();
        }

        /// <summary>
        /// The status text occupies the top Ui.S(20) and the progress track starts Ui.S(26) down;
        /// SetStatus invalidates only this rectangle.
        /// </summary>
        Rectangle StatusRect => new Rectangle(Pad, notesBottom + Ui.S(14), W - Pad * 2, Ui.S(38));

        async Task DownloadAsync()
        {
            if (busy) return;
            busy = true;
            update.Enabled = false;
            later.Text = "取消";
            SetStatus("正在下载…", 0);
            Diag.Step("下载更新 v" + info.Version);
            // Progress<int> posts reports to the UI thread that created it; the guard ignores
            // reports that arrive after disposal or after a failure cleared busy.
            var progress = new Progress<int>(p => { if (!IsDisposed && busy) SetStatus("正在下载… " + p + "%", p); });
            try
            {
                string file = await Updater.DownloadAsync(info, progress, cts.Token);
                // If the form was closed while the file finished downloading, the installer is not
                // launched.
                if (IsDisposed || cts.IsCancellationRequested) return;
                SetStatus("正在启动安装程序…", 100);
                Updater.LaunchInstaller(file);
                // 安装程序要替换正在运行的轻卸，所以轻卸自己退出
                Application.Exit();
            }
            catch (Exception ex)
            {
                // Cancellation and disposal surface here as exceptions too; the form is closing,
                // so nothing is reset.
                if (IsDisposed || cts.IsCancellationRequested) return;
                busy = false;
                update.Enabled = true;
                // The same click handler runs again, so "重试" simply calls DownloadAsync once more.
                update.Text = "重试";
                later.Text = "以后再说";
                SetStatus("更新失败：" + Diag.Why(ex), -1, true);
            }
        }

        void SetStatus(string text, int pct, bool error = false)
        {
            status = text;
            failed = error;
            percent = pct;
            // Only the status area is repainted, not the header or the notes card.
            Invalidate(StatusRect);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The subtitle adds the date and size only when they are present; for example, a Size
            // of 0 leaves the size part out.
            DialogParts.PaintHeader(e.Graphics, W, Ui.AccentSoft, "\uE895", Ui.Accent, "发现新版本 v" + info.Version,
                "当前版本 v" + Updater.Current + (string.IsNullOrEmpty(info.Date) ? "" : "  ·  发布于 " + info.Date)
                + (info.Size > 0 ? "  ·  " + PathUtil.FormatSize(info.Size) : ""));

            var g = e.Graphics;
            var sr = StatusRect;
            TextRenderer.DrawText(g, status, Ui.SmallFont, new Rectangle(sr.X, sr.Y, sr.Width, Ui.S(20)),
                failed ? Ui.Danger : Ui.Muted, Plain | TextFormatFlags.EndEllipsis);
            // A negative percent shows text only; this covers the initial hint and error messages.
            if (percent < 0) return;
            var track = new RectangleF(sr.X, sr.Y + Ui.S(26), sr.Width, Ui.S(8));
            using (var p = Ui.RoundRect(track, track.Height / 2f))
            using (var b = new SolidBrush(Ui.TrackBg)) g.FillPath(b, p);
            // The percent is capped at 100 and the width never drops below the track height, so
            // the fill stays a rounded pill: for a track 464 wide and 8 high, 0% gives 8, 50%
            // gives 232 and 150% gives 464.
            var fill = new RectangleF(track.X, track.Y, Math.Max(track.Height, track.Width * Math.Min(100, percent) / 100f), track.Height);
            using (var p = Ui.RoundRect(fill, fill.Height / 2f))
            using (var b = new SolidBrush(Ui.Accent)) g.FillPath(b, p);
        }
    }
}
