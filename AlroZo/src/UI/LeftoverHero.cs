/*
 * Draws a fixed-height summary banner for one application's leftovers: a gradient card holding the
 * app icon, a headline, the app name and up to four stat cells. The constructor reduces the item
 * list to counts and a byte total once, so later changes to that list do not show here. Painting
 * reads only those stored values plus the done flags. Calling SetDone swaps the leftover-count
 * headline for a finished message and repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.Models;

namespace AlroZo.UI
{
    sealed class LeftoverHero : Control
    {
        private readonly InstalledApp app;
        private readonly Bitmap icon;
        /// <summary>
        /// system holds every item that is neither file-system nor registry, derived as what
        /// remains of the total after the other two counts.
        /// </summary>
        private readonly int files, registry, system;
        private readonly long size;
        private bool done, doneOk;

        public LeftoverHero(InstalledApp app, List<LeftoverItem> items, Bitmap icon)
        {
            this.app = app;
            this.icon = icon;
            files = items.Count(i => i.IsFileSystem);
            registry = items.Count(i => i.IsRegistry);
            system = items.Count - files - registry;
            // Only positive sizes are summed, so items with an unknown or negative size do not
            // pull the total down; sizes 100, -1 and 50 give 150. A total of 0 later shows a dash
            // instead of a size.
            size = items.Where(i => i.Size > 0).Sum(i => i.Size);

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.PageBg;
            Height = Ui.S(118);
        }

        /// <summary>
        /// Only the headline reads these flags; the stat cells keep showing the counts taken at
        /// construction.
        /// </summary>
        public void SetDone(bool ok)
        {
            done = true;
            doneOk = ok;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            RectangleF bounds = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Ui.RoundRect(bounds, Ui.S(14)))
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, Color.FromArgb(108, 96, 226), Color.FromArgb(72, 60, 176), 25f))
                g.FillPath(brush, path);

            int iconSize = Ui.S(64), pad = Ui.S(26);
            int iconTop = (Height - iconSize) / 2;
            using (GraphicsPath iconPath = Ui.RoundRect(new RectangleF(pad, iconTop, iconSize, iconSize), Ui.S(16)))
            using (SolidBrush fill = new SolidBrush(Color.White))
                g.FillPath(fill, iconPath);
            // Centers the S(40) icon inside the S(64) white tile by offsetting it by half the size
            // difference on each axis.
            g.DrawImage(icon, pad + (iconSize - Ui.S(40)) / 2, iconTop + (iconSize - Ui.S(40)) / 2, Ui.S(40), Ui.S(40));

            int textLeft = pad + iconSize + Ui.S(20);
            string headline = done ? (doneOk ? "清理完成" : "清理已结束") : "发现 " + (files + registry + system) + " 项残留";
            using (Font bold = new Font(Ui.Font.FontFamily, 17f, FontStyle.Bold))
                TextRenderer.DrawText(g, headline, bold, new Point(textLeft, iconTop + Ui.S(4)), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The name is clipped at half the control's width with an ellipsis, so it stays clear
            // of the stat cells on the right.
            TextRenderer.DrawText(g, app.Name, Ui.ItemFont, new Rectangle(textLeft, iconTop + Ui.S(38), Width / 2 - textLeft, Ui.S(22)), Color.FromArgb(226, 223, 252),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            (string value, string label)[] stats =
            {
                (files.ToString(), "文件和文件夹"),
                (registry.ToString(), "注册表"),
                (system.ToString(), "服务与任务"),
                (size > 0 ? PathUtil.FormatSize(size) : "—", "可释放空间")
            };
            int statWidth = Ui.S(108), right = Width - Ui.S(26);
            for (int i = 0; i < stats.Length; i++)
            {
                // Cells are laid out from the right edge: with four stats, cell 0 starts four
                // widths left of right, and the last cell ends exactly at right.
                int cellLeft = right - (stats.Length - i) * statWidth;
                // On a narrow control, cells whose left edge would come within S(220) of the text
                // column are skipped. Earlier cells sit further left, so they disappear first.
                if (cellLeft < textLeft + Ui.S(220)) continue;
                // A faint vertical divider marks the left edge of every cell after the first.
                if (i > 0)
                    using (Pen divider = new Pen(Color.FromArgb(50, 255, 255, 255)))
                        g.DrawLine(divider, cellLeft, iconTop + Ui.S(10), cellLeft, iconTop + iconSize - Ui.S(10));
                using (Font bold = new Font(Ui.Font.FontFamily, 15f, FontStyle.Bold))
                    TextRenderer.DrawText(g, stats[i].value, bold, new Rectangle(cellLeft, iconTop + Ui.S(6), statWidth, Ui.S(30)), Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, stats[i].label, Ui.SmallFont, new Rectangle(cellLeft, iconTop + Ui.S(40), statWidth, Ui.S(20)), Color.FromArgb(215, 212, 245),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
