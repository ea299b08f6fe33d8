/*
 * A fixed-width confirmation dialog that lists the apps about to be uninstalled, offers a
 * silent-uninstall toggle, and closes through OK or Cancel with the matching DialogResult. The
 * quiet set is computed once in the constructor. It drives the toggle's default and enabled state,
 * the hint text, and each row's caption. Controls are placed top to bottom, each from the previous
 * control's bottom edge, and the window height comes from the last button. The caller reads Silent
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>批量卸载前的确认：要卸载的程序、是否静默卸载。</summary>
    internal sealed class BatchConfirmForm : DialogForm
    {
        readonly List<InstalledApp> apps;
        readonly Func<InstalledApp, Bitmap> iconOf;
        readonly HashSet<InstalledApp> quiet;
        readonly RowList list = new RowList(Ui.S(56));
        readonly CheckToggle silent = new CheckToggle { Text = "静默卸载（支持的程序不弹出卸载向导）" };

        /// <summary>用户选了静默卸载；只对支持的程序生效。</summary>
        public bool Silent => silent.Checked;

        int W => Ui.S(560);
        int Pad => Ui.S(28);

        public BatchConfirmForm(List<InstalledApp> apps, Func<InstalledApp, Bitmap> iconOf) : base("批量卸载")
        {
            this.apps = apps;
            this.iconOf = iconOf;
            // Apps with a missing uninstaller are left out even when CanUninstallSilently is true.
            // Their rows say that leftovers will be scanned directly instead.
            quiet = new HashSet<InstalledApp>(apps.Where(a => !a.UninstallerMissing && a.CanUninstallSilently));

            list.Columns.Add("程序", Ui.S(380));
            list.Columns.Add("大小", Ui.S(100));
            list.PaintCell = PaintCell;
            foreach (var a in apps) list.Items.Add(list.NewItem(a.Name, a));
            var card = PageParts.Wrap(list);
            card.Dock = DockStyle.None;
            // The card height grows with the app count up to six 56-pixel rows. Ten apps get the
            // same height as six: 6*56 plus vertical padding plus 2.
            card.Bounds = new Rectangle(Pad, Ui.S(92), W - Pad * 2, Math.Min(apps.Count, 6) * Ui.S(56) + card.Padding.Vertical + Ui.S(2));

            silent.BackColor = Ui.PageBg;
            // When no app is in quiet, the toggle is both unchecked and disabled, so Silent is
            // false.
            silent.Checked = quiet.Count > 0;
            silent.Enabled = quiet.Count > 0;
            silent.Location = new Point(Pad, card.Bottom + Ui.S(18));
            var hint = new Label
            {
                AutoSize = true, ForeColor = Ui.Muted, BackColor = Ui.PageBg, Font = Ui.SmallFont,
                Location = new Point(Pad + Ui.S(26), silent.Bottom + Ui.S(4)),
                Text = quiet.Count == 0 ? "这些程序都不支持静默卸载，会依次弹出各自的卸载向导"
                    : quiet.Count == apps.Count ? "这些程序都支持静默卸载"
                    : $"{quiet.Count} 个程序支持静默卸载，其余的仍会弹出各自的卸载向导",
            };

            var ok = Ui.MakeButton("开始卸载", true, "\uE74D");
            var cancel = Ui.MakeButton("取消", false, null);
            foreach (var b in new[] { ok, cancel })
            {
                b.AutoSize = false; b.Height = Ui.S(38); b.CornerRadius = Ui.S(19);
            }
            ok.Width = Ui.S(130); cancel.Width = Ui.S(90);
            ok.DialogResult = DialogResult.OK;
            cancel.DialogResult = DialogResult.Cancel;
            ok.Location = new Point(W - Pad - ok.Width, hint.Bottom + Ui.S(22));
            cancel.Location = new Point(ok.Left - Ui.S(10) - cancel.Width, ok.Top);
            CancelButton = cancel;
            Controls.AddRange(new Control[] { card, silent, hint, ok, cancel });
            ClientSize = new Size(W, ok.Bottom + Ui.S(22));
            // Columns are fitted once the form is shown, when the list has its final size. Focus
            // goes to the OK button.
            Shown += (s, e) => { list.FitColumns(); ok.Focus(); };
        }

        void PaintCell(Graphics g, ListViewItem item, int col, Rectangle cell)
        {
            var app = (InstalledApp)item.Tag;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (col == 1)
            {
                RowList.DrawSize(g, app.SizeBytes, Ui.Font, cell, Ui.S(12));
                return;
            }
            int tile = Ui.S(40), px = Ui.S(32);
            var tr = new Rectangle(cell.X + Ui.S(10), cell.Y + (cell.Height - tile) / 2, tile, tile);
            using (var p = Ui.RoundRect(tr, Ui.S(10)))
            using (var b = new SolidBrush(item.Selected ? Ui.SelectedTile : Ui.TileBg)) g.FillPath(b, p);
            var icon = iconOf(app);
            if (icon != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(icon, tr.X + (tile - px) / 2, tr.Y + (tile - px) / 2, px, px);
            }
            // Empty publisher or version parts are filtered out before joining, so the caption
            // never shows stray separators.
            string sub = app.UninstallerMissing ? "卸载程序已丢失，将直接扫描残留"
                : string.Join("  ·  ", new[] { app.Publisher, app.Version, quiet.Contains(app) ? "支持静默卸载" : null }.Where(s => !string.IsNullOrEmpty(s)));
            int tx = tr.Right + Ui.S(12);
            RowList.DrawTwoLines(g, new Rectangle(tx, cell.Y, Math.Max(0, cell.Right - tx - Ui.S(8)), cell.Height),
                app.Name, sub, Ui.Text, app.UninstallerMissing ? Ui.Danger : Ui.Muted, Ui.Font, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DialogParts.PaintHeader(e.Graphics, W, Ui.DangerSoft, "\uE74D", Ui.Danger,
                "批量卸载 " + apps.Count + " 个程序", "依次运行每个程序的卸载程序，全部结束后统一扫描残留");
        }
    }
}
