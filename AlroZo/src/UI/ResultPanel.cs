/*
 * Shows the outcome of a clean run: a coloured badge, a title and subtitle, three count cards, an
 * optional backup line, and as many error lines as fit above the buttons. Nothing is drawn until
 * Show stores a result. Show also toggles the backup button, forces a layout so the buttons move,
 * and then repaints. The paint code reads done.Top to decide how many errors fit, so it depends on
 * layout having placed the buttons first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    sealed class ResultPanel : CardPanel
    {
        /// <summary>
        /// done is exposed through DoneButton, and its click only raises Done.
        /// </summary>
        private readonly ModernButton done = Ui.MakeButton("完成", true);
        private readonly ModernButton openBackup = Ui.MakeButton("打开备份文件夹", false, "\uE838");
        private CleanResult result;
        /// <summary>
        /// freed only chooses the subtitle text; the result's counts drive everything else.
        /// </summary>
        private long freed;

        public event Action Done;
        public ModernButton DoneButton => done;

        public ResultPanel()
        {
            // Both buttons share height and corner radius; their widths differ and are set below.
            foreach (ModernButton b in new[] { done, openBackup })
            {
                b.AutoSize = false;
                b.Height = Ui.S(42);
                b.CornerRadius = Ui.S(21);
                Controls.Add(b);
            }
            done.Width = Ui.S(160);
            done.Font = new Font(Ui.Font, FontStyle.Bold);
            openBackup.Width = Ui.S(180);
            done.Click += (s, e) => Done?.Invoke();
            openBackup.Click += (s, e) =>
            {
                // The backup directory is created first so it exists before either open call, even
                // when no backup file has been written.
                Directory.CreateDirectory(LeftoverCleaner.BackupDir);
                // The backup file itself is opened only when the result names one and it still
                // exists on disk; otherwise the backup directory is opened.
                if (result?.BackupFile != null && File.Exists(result.BackupFile)) Ui.OpenFolder(result.BackupFile, true);
                else Ui.OpenFolder(LeftoverCleaner.BackupDir, false);
            };
        }

        public void Show(InstalledApp app, CleanResult r, long freedBytes)
        {
            result = r;
            freed = freedBytes;
            // The backup button is visible only for results that carry a backup file, and OnLayout
            // branches on this flag.
            openBackup.Visible = r.BackupFile != null;
            // PerformLayout must come before the repaint, because painting uses the done button's
            // position to limit the error list.
            PerformLayout(); Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Buttons sit with their bottom edge S(40) above the panel's bottom.
            int buttonTop = Height - Ui.S(42) - Ui.S(40);
            if (openBackup.Visible)
            {
                // With both buttons shown, the pair and its S(12) gap are centred as one group,
                // backup on the left and done to its right; otherwise done alone is centred.
                int total = done.Width + Ui.S(12) + openBackup.Width;
                openBackup.Location = new Point((Width - total) / 2, buttonTop);
                done.Location = new Point(openBackup.Right + Ui.S(12), buttonTop);
            }
            else done.Location = new Point((Width - done.Width) / 2, buttonTop);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (result == null) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = Width;
            // Any failed item switches the whole view to the amber warning variant, while
            // pending-reboot items still count as success.
            bool ok = result.Failed == 0;
            int badge = Ui.S(72), bx = (w - badge) / 2, by = Ui.S(44);
            Color tone = ok ? Ui.Ok : Ui.Amber;
            using (SolidBrush glow = new SolidBrush(ok ? Ui.OkSoft : Ui.AmberSoft))
                g.FillEllipse(glow, bx - Ui.S(12), by - Ui.S(12), badge + Ui.S(24), badge + Ui.S(24));
            using (SolidBrush fill = new SolidBrush(tone))
                g.FillEllipse(fill, bx, by, badge, badge);
            using (Pen mark = new Pen(Color.White, Ui.S(5)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            {
                // The success mark is a three-point check. The warning mark is a long vertical
                // stroke plus a near-zero-length stroke that the round caps turn into a dot.
                if (ok) g.DrawLines(mark, new[] { new PointF(bx + badge * .28f, by + badge * .52f), new PointF(bx + badge * .44f, by + badge * .68f), new PointF(bx + badge * .74f, by + badge * .36f) });
                else { g.DrawLine(mark, bx + badge / 2f, by + badge * .26f, bx + badge / 2f, by + badge * .56f); g.DrawLine(mark, bx + badge / 2f, by + badge * .74f, bx + badge / 2f, by + badge * .75f); }
            }

            int titleTop = by + badge + Ui.S(26);
            using (Font big = new Font(Ui.Font.FontFamily, 16f, FontStyle.Bold))
                TextRenderer.DrawText(g, ok ? (result.PendingReboot > 0 ? "清理完成，部分文件将在重启后删除" : "清理完成，干干净净") : "清理结束，有部分项目未能删除",
                    big, new Rectangle(0, titleTop, w, Ui.S(32)), Ui.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            titleTop += Ui.S(36);
            TextRenderer.DrawText(g, freed > 0 ? "共释放约 " + PathUtil.FormatSize(freed) + " 磁盘空间" : "残留的注册表与系统项已移除", Ui.Font, new Rectangle(0, titleTop, w, Ui.S(22)), Ui.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            titleTop += Ui.S(42);
            (string value, string label, Color tint)[] stats =
            {
                (result.Deleted.ToString(), "已删除", Ui.OkText),
                (result.PendingReboot.ToString(), "重启后删除", Ui.AmberText),
                (result.Failed.ToString(), "删除失败", result.Failed > 0 ? Ui.Danger : Ui.Faint)
            };
            // The failed card is tinted as danger only when at least one item failed; otherwise it
            // is faint.
            int statWidth = Ui.S(128), statGap = Ui.S(14);
            // Centers the three cards and their two gaps as one block: the left margin is half the
            // width that remains.
            int statLeft = (w - statWidth * 3 - statGap * 2) / 2;
            for (int i = 0; i < 3; i++)
            {
                Rectangle card = new Rectangle(statLeft + i * (statWidth + statGap), titleTop, statWidth, Ui.S(76));
                using (GraphicsPath p = Ui.RoundRect(card, Ui.S(12)))
                using (SolidBrush fill = new SolidBrush(Ui.SurfaceAlt))
                using (Pen border = new Pen(Ui.Border))
                { g.FillPath(fill, p); g.DrawPath(border, p); }
                using (Font f = new Font(Ui.Font.FontFamily, 18f, FontStyle.Bold))
                    TextRenderer.DrawText(g, stats[i].value, f, new Rectangle(card.X, card.Y + Ui.S(10), card.Width, Ui.S(32)), stats[i].tint,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, stats[i].label, Ui.SmallFont, new Rectangle(card.X, card.Y + Ui.S(46), card.Width, Ui.S(20)), Ui.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // Details start S(96) below the top of the card row, clearing the S(76) cards.
            int detailTop = titleTop + Ui.S(96);
            if (result.BackupFile != null)
            {
                TextRenderer.DrawText(g, "注册表已备份：" + Path.GetFileName(result.BackupFile), Ui.SmallFont, new Rectangle(Ui.S(40), detailTop, w - Ui.S(80), Ui.S(20)), Ui.Faint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                detailTop += Ui.S(24);
            }
            // Caps the error list at the S(20) rows that fit between detailTop and S(16) above the
            // done button, using integer division; a 65-pixel gap with 20-pixel rows fits 3
            // errors. Math.Max keeps the count at zero when the buttons already sit above
            // detailTop.
            foreach (string error in result.Errors.Take(Math.Max(0, (done.Top - detailTop - Ui.S(16)) / Ui.S(20))))
            {
                TextRenderer.DrawText(g, error, Ui.SmallFont, new Rectangle(Ui.S(40), detailTop, w - Ui.S(80), Ui.S(20)), Ui.Danger,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                detailTop += Ui.S(20);
            }
        }
    }
}
