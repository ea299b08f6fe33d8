using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>左侧导航里的一项。</summary>
    internal sealed class NavItem
    {
        public string Key, Text, Glyph;
        /// <summary>计数大于 0 时用红色标出（如“卸载程序丢失”）。</summary>
        public bool Danger;
        /// <summary>非 null 时在这一项之前画分组标题。</summary>
        public string GroupBefore;
        /// <summary>null 表示不显示计数（还没统计完）。</summary>
        public int? Count;
    }

    /// <summary>
    /// 左侧导航：标志、分组菜单（带计数）、磁盘剩余空间与清理记录小卡片、检查更新 / 反馈 / 关于。
    /// </summary>
    internal sealed class NavPanel : Control
    {
        readonly Bitmap logo;
        readonly List<NavItem> items = new List<NavItem>();
        // Hit rectangles from the last paint, one per item.
        readonly List<Rectangle> rects = new List<Rectangle>();
        readonly List<(string name, long free, long total)> drives = new List<(string, long, long)>();
        string selected, historySummary = "", updateText = "检查更新";
        bool updateHighlight, updateBusy;
        Rectangle updateRect, feedbackRect, aboutRect;
        int hot = -1;
        string hotLink;
        readonly ToolTip tip = new ToolTip();

        public event Action<string> SelectedChanged;
        public event Action AboutClicked, FeedbackClicked, UpdateClicked;

        public NavPanel(Bitmap logo)
        {
            this.logo = logo;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface;
            Font = Ui.Font;
            Width = Ui.S(236);
        }

        public void Add(NavItem item)
        {
            items.Add(item);
            // The first item starts out selected, matching the page the form opens with.
            if (selected == null) selected = item.Key;
            Invalidate();
        }

        /// <summary>选中一项并切换页面；已经选中或没有这一项时什么都不做。</summary>
        public void Select(string key)
        {
            if (key == selected || items.FindIndex(i => i.Key == key) < 0) return;
            selected = key;
            Invalidate();
            SelectedChanged?.Invoke(key);
        }

        public void SetCount(string key, int? count)
        {
            var item = items.Find(i => i.Key == key);
            if (item == null || item.Count == count) return;
            item.Count = count;
            Invalidate();
        }

        public void SetUpdateButton(string text, bool highlight, bool busy)
        {
            updateText = text; updateHighlight = highlight; updateBusy = busy;
            Invalidate();
        }

        public void SetHistorySummary(string text)
        {
            historySummary = text ?? "";
            Invalidate();
        }

        /// <summary>重新读取本地固定磁盘的剩余空间（最多三个）。</summary>
        public void RefreshDrives()
        {
            drives.Clear();
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                    drives.Add((d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize));
                    if (drives.Count == 3) break;
                }
            }
            catch { }   // 读不到就不显示
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = rects.FindIndex(r => r.Contains(e.Location));
            string link = updateRect.Contains(e.Location) && !updateBusy ? "update"
                : feedbackRect.Contains(e.Location) ? "feedback" : aboutRect.Contains(e.Location) ? "about" : null;
            Cursor = i >= 0 || link != null ? Cursors.Hand : Cursors.Default;
            if (i != hot || link != hotLink)
            {
                hot = i; hotLink = link; Invalidate();
                tip.SetToolTip(this, link == "feedback" ? "意见反馈" : link == "about" ? "关于轻卸" : null);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hot = -1; hotLink = null;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = rects.FindIndex(r => r.Contains(e.Location));
            if (i >= 0) Select(items[i].Key);
            else if (updateRect.Contains(e.Location) && !updateBusy) UpdateClicked?.Invoke();
            else if (feedbackRect.Contains(e.Location)) FeedbackClicked?.Invoke();
            else if (aboutRect.Contains(e.Location)) AboutClicked?.Invoke();
            base.OnMouseClick(e);
        }

        const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (Pen border = new Pen(Ui.Border)) g.DrawLine(border, Width - 1, 0, Width - 1, Height);

            // 顶部：标志 + 名称
            int pad = Ui.S(20), tile = Ui.S(40);
            if (logo != null) g.DrawImage(logo, pad, Ui.S(24), tile, tile);
            else
            {
                using (GraphicsPath p = Ui.RoundRect(new RectangleF(pad, Ui.S(24), tile, tile), Ui.S(11)))
                using (SolidBrush b = new SolidBrush(Ui.Accent)) g.FillPath(b, p);
                using (Font f = new Font(Ui.Font.FontFamily, 14f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "轻", f, new Rectangle(pad, Ui.S(24), tile, tile), Color.White, Line | TextFormatFlags.HorizontalCenter);
            }
            using (Font f = new Font(Ui.Font.FontFamily, 15f, FontStyle.Bold))
                TextRenderer.DrawText(g, "轻卸", f, new Rectangle(pad + tile + Ui.S(12), Ui.S(22), Width - pad * 2 - tile, Ui.S(26)), Ui.Text, Line);
            TextRenderer.DrawText(g, "卸载干净，不留残余", Ui.SmallFont, new Rectangle(pad + tile + Ui.S(12), Ui.S(48), Width - pad * 2 - tile, Ui.S(18)), Ui.Faint, Line);

            // 菜单
            rects.Clear();
            int y = Ui.S(80), x = Ui.S(12), w = Width - Ui.S(24);
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.GroupBefore != null)
                {
                    y += Ui.S(6);
                    TextRenderer.DrawText(g, it.GroupBefore, Ui.SmallFont, new Rectangle(x + Ui.S(12), y, w, Ui.S(20)), Ui.Faint, Line);
                    y += Ui.S(22);
                }
                var r = new Rectangle(x, y, w, Ui.S(36));
                rects.Add(r);
                y += Ui.S(38);
                bool on = it.Key == selected;
                if (on || i == hot)
                    using (GraphicsPath p = Ui.RoundRect(r, Ui.S(10)))
                    using (SolidBrush b = new SolidBrush(on ? Ui.AccentSoft : Ui.SegmentHot))
                        g.FillPath(b, p);
                Color fg = on ? Ui.Accent : Ui.Text;
                using (Font f = Ui.IconFont(11f))
                    TextRenderer.DrawText(g, it.Glyph ?? "", f, new Rectangle(r.X + Ui.S(12), r.Y, Ui.S(22), r.Height), on ? Ui.Accent : Ui.Muted, Line | TextFormatFlags.HorizontalCenter);
                using (Font bold = on ? new Font(Font, FontStyle.Bold) : null)
                    TextRenderer.DrawText(g, it.Text, bold ?? Font, new Rectangle(r.X + Ui.S(44), r.Y, r.Width - Ui.S(96), r.Height), fg, Line);
                if (it.Count != null)
                {
                    string c = it.Count.ToString();
                    bool alarm = it.Danger && it.Count > 0;
                    Size sz = TextRenderer.MeasureText(g, c, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    var chip = new Rectangle(r.Right - Ui.S(12) - sz.Width - Ui.S(14), r.Y + (r.Height - Ui.S(22)) / 2, sz.Width + Ui.S(14), Ui.S(22));
                    if (alarm)
                        using (GraphicsPath p = Ui.RoundRect(chip, chip.Height / 2f))
                        using (SolidBrush b = new SolidBrush(Ui.DangerSoft)) g.FillPath(b, p);
                    TextRenderer.DrawText(g, c, Ui.SmallFont, chip, alarm ? Ui.DangerText : on ? Ui.Accent : Ui.Faint, Line | TextFormatFlags.HorizontalCenter);
                }
            }

            // 底部一行：检查更新按钮 + 反馈、关于两个图标按钮
            int by = Height - Ui.S(52), btn = Ui.S(36);
            aboutRect = new Rectangle(Width - Ui.S(16) - btn, by, btn, btn);
            feedbackRect = new Rectangle(aboutRect.X - Ui.S(6) - btn, by, btn, btn);
            updateRect = new Rectangle(Ui.S(16), by, feedbackRect.X - Ui.S(8) - Ui.S(16), btn);
            using (GraphicsPath p = Ui.RoundRect(updateRect, updateRect.Height / 2f))
            using (SolidBrush b = new SolidBrush(updateHighlight ? (hotLink == "update" ? Ui.AccentHover : Ui.Accent)
                : hotLink == "update" ? Ui.SegmentHot : Ui.TileBg))
                g.FillPath(b, p);
            Color uc = updateHighlight ? Color.White : updateBusy ? Ui.Faint : Ui.Text;
            Size us = TextRenderer.MeasureText(g, updateText, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int ux = updateRect.X + Math.Max(Ui.S(10), (updateRect.Width - us.Width - Ui.S(22)) / 2);
            using (Font f = Ui.IconFont(10f))
                TextRenderer.DrawText(g, updateHighlight ? "\uE896" : "\uE895", f, new Rectangle(ux, by, Ui.S(16), btn), uc, Line | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, updateText, Font, new Rectangle(ux + Ui.S(22), by, updateRect.Right - ux - Ui.S(30), btn), uc, Line);
            foreach (var (rect, glyph, key) in new[] { (feedbackRect, "\uED15", "feedback"), (aboutRect, "\uE946", "about") })
            {
                if (hotLink == key)
                    using (SolidBrush b = new SolidBrush(Ui.SegmentHot)) g.FillEllipse(b, rect);
                using (Font f = Ui.IconFont(10f))
                    TextRenderer.DrawText(g, glyph, f, rect, hotLink == key ? Ui.Accent : Ui.Muted, Line | TextFormatFlags.HorizontalCenter);
            }

            // 存储小卡片：各磁盘剩余空间 + 清理记录；窗口矮时少列几个磁盘，放不下就不画
            int rowH = Ui.S(44), room = by - Ui.S(12) - (y + Ui.S(12)) - Ui.S(46);
            if (room < 0) return;
            int n = Math.Min(drives.Count, room / rowH);
            var card = new Rectangle(Ui.S(16), by - Ui.S(12) - Ui.S(46) - n * rowH, Width - Ui.S(32), Ui.S(46) + n * rowH);
            using (GraphicsPath p = Ui.RoundRect(card, Ui.S(12)))
            using (SolidBrush b = new SolidBrush(Ui.PageBg)) g.FillPath(b, p);
            int cy = card.Y + Ui.S(12), cx = card.X + Ui.S(12), cw = card.Width - Ui.S(24);
            foreach (var d in drives.Take(n))
            {
                TextRenderer.DrawText(g, d.name, Ui.SmallFont, new Rectangle(cx, cy, cw, Ui.S(18)), Ui.Text, Line);
                TextRenderer.DrawText(g, "可用 " + PathUtil.FormatSize(d.free) + " / " + PathUtil.FormatSize(d.total), Ui.SmallFont,
                    new Rectangle(cx, cy, cw, Ui.S(18)), Ui.Muted, Line | TextFormatFlags.Right);
                var track = new RectangleF(cx, cy + Ui.S(24), cw, Ui.S(6));
                // Less than a tenth free turns the bar amber.
                float used = (float)(d.total - d.free) / d.total;
                using (GraphicsPath p = Ui.RoundRect(track, Ui.S(3)))
                using (SolidBrush b = new SolidBrush(Ui.TrackBg)) g.FillPath(b, p);
                using (GraphicsPath p = Ui.RoundRect(new RectangleF(track.X, track.Y, Math.Max(Ui.S(6), cw * used), track.Height), Ui.S(3)))
                using (SolidBrush b = new SolidBrush(d.free * 10 < d.total ? Ui.Amber : Ui.BarAccent)) g.FillPath(b, p);
                cy += rowH;
            }
            using (Font f = Ui.IconFont(9f))
                TextRenderer.DrawText(g, "\uE81C", f, new Rectangle(cx, cy, Ui.S(16), Ui.S(22)), Ui.Muted, Line);
            TextRenderer.DrawText(g, historySummary, Ui.SmallFont, new Rectangle(cx + Ui.S(22), cy, cw - Ui.S(22), Ui.S(22)), Ui.Muted, Line);
        }

        // The logo handed to the constructor belongs to the panel.
        protected override void Dispose(bool disposing)
        {
            if (disposing) { logo?.Dispose(); tip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
