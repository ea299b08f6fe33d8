using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// 各页共用的自绘列表：固定行高、无表头，行背景（悬停、选中）由这里画，
    /// 每个单元格的内容交给 PaintCell。没有行时在中间显示一句提示。
    /// </summary>
    internal sealed class RowList : ListView
    {
        /// <summary>画一个单元格：(g, 行, 列号, 单元格矩形)。</summary>
        public Action<Graphics, ListViewItem, int, Rectangle> PaintCell;

        private readonly Label empty = new Label();
        private string emptyText;
        private int hot = -1;

        public RowList(int rowHeight)
        {
            View = View.Details;
            OwnerDraw = true;
            FullRowSelect = true;
            HideSelection = false;
            MultiSelect = false;
            HeaderStyle = ColumnHeaderStyle.None;
            BorderStyle = BorderStyle.None;
            ShowItemToolTips = true;
            DoubleBuffered = true;
            BackColor = Ui.Surface;
            ForeColor = Ui.Text;
            Font = Ui.Font;
            // 行高由小图标列表的高度决定，宽 1px 不占位置。
            SmallImageList = new ImageList { ImageSize = new Size(1, Math.Min(256, rowHeight)) };

            empty.AutoSize = false;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            empty.ForeColor = Ui.Faint;
            empty.BackColor = Ui.Surface;
            empty.Font = Ui.Font;
            empty.Visible = false;
        }

        /// <summary>新建一行：text 与 tag，并补齐每列的子项，让每一列都会被绘制。</summary>
        public ListViewItem NewItem(string text, object tag)
        {
            ListViewItem item = new ListViewItem(text ?? "") { Tag = tag };
            while (item.SubItems.Count < Math.Max(1, Columns.Count)) item.SubItems.Add("");
            return item;
        }

        /// <summary>行被重建后，旧的悬停行号已经无效。</summary>
        public void ResetHot() => hot = -1;

        /// <summary>列表为空时显示的提示；null 表示不显示。</summary>
        public void SetEmptyText(string text)
        {
            emptyText = text;
            UpdateEmpty();
        }

        /// <summary>第一列占满其余列剩下的宽度。</summary>
        public void FitColumns()
        {
            if (Columns.Count == 0) return;
            int others = 0;
            for (int i = 1; i < Columns.Count; i++) others += Columns[i].Width;
            int w = ClientSize.Width - others;
            // 客户区没有扣掉竖向滚动条时（行已超出可见高度）自己扣掉，免得出现横向滚动条。
            if (ClientSize.Width == Width && Items.Count > 0 && Items.Count * SmallImageList.ImageSize.Height > ClientSize.Height)
                w -= SystemInformation.VerticalScrollBarWidth;
            w = Math.Max(Ui.S(120), w - 1);
            if (Columns[0].Width != w) Columns[0].Width = w;
        }

        /// <summary>
        /// 上下两行文字，整体垂直居中：标题（titleFont，默认 ItemFont，bold 时加粗）和较小的说明行；
        /// 说明为空时只画标题。都是单行，放不下以省略号结尾。
        /// </summary>
        public static void DrawTwoLines(Graphics g, Rectangle r, string title, string sub, Color titleColor, Color subColor,
            Font titleFont = null, bool bold = true)
        {
            if (r.Width <= 0) return;
            const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            Font baseFont = titleFont ?? Ui.ItemFont;
            using (Font boldFont = bold ? new Font(baseFont, FontStyle.Bold) : null)
            {
                Font f = boldFont ?? baseFont;
                int th = TextRenderer.MeasureText(g, "国", f, Size.Empty, flags).Height;
                if (string.IsNullOrEmpty(sub))
                {
                    TextRenderer.DrawText(g, title ?? "", f, new Rectangle(r.X, r.Y + (r.Height - th) / 2, r.Width, th), titleColor, flags);
                    return;
                }
                int sh = TextRenderer.MeasureText(g, "国", Ui.SmallFont, Size.Empty, flags).Height;
                int gap = Ui.S(3);
                int y = r.Y + (r.Height - th - gap - sh) / 2;
                TextRenderer.DrawText(g, title ?? "", f, new Rectangle(r.X, y, r.Width, th), titleColor, flags);
                TextRenderer.DrawText(g, sub, Ui.SmallFont, new Rectangle(r.X, y + th + gap, r.Width, sh), subColor, flags);
            }
        }

        /// <summary>单元格里靠右的大小，右边留 rightPad；0 表示未知，画成灰色的“—”。</summary>
        public static void DrawSize(Graphics g, long bytes, Font font, Rectangle cell, int rightPad)
        {
            TextRenderer.DrawText(g, bytes > 0 ? PathUtil.FormatSize(bytes) : "—", font,
                new Rectangle(cell.X, cell.Y, cell.Width - rightPad, cell.Height), bytes > 0 ? Ui.Text : Ui.Faint,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        // 提示是叠在列表上方的兄弟控件：列表自己的子控件会被行区域盖住。
        private void UpdateEmpty()
        {
            empty.Text = emptyText ?? "";
            bool show = Parent != null && Items.Count == 0 && !string.IsNullOrEmpty(emptyText);
            if (show)
            {
                empty.Bounds = new Rectangle(Left, Top, Width, Math.Min(Height, Ui.S(160)));
                empty.BringToFront();
            }
            empty.Visible = show;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            empty.Parent = Parent;
            UpdateEmpty();
        }

        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); UpdateEmpty(); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FitColumns();
            UpdateEmpty();
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            // 行背景：整行先铺白，选中或悬停时在内缩的圆角矩形里上色；内容由 OnDrawSubItem 画。
            Graphics g = e.Graphics;
            Rectangle row = e.Bounds;
            using (SolidBrush b = new SolidBrush(Ui.Surface)) g.FillRectangle(b, row);
            bool selected = e.Item.Selected;
            if (selected || e.ItemIndex == hot)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                RectangleF r = new RectangleF(row.X + Ui.S(4), row.Y + Ui.S(2), row.Width - Ui.S(8), row.Height - Ui.S(4));
                using (GraphicsPath path = Ui.RoundRect(r, Ui.S(10)))
                using (SolidBrush b = new SolidBrush(selected ? Ui.AccentSoft : Ui.SurfaceAlt))
                    g.FillPath(b, path);
            }
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            // 第 0 列的 Bounds 在 Windows 上是整行，这里按列宽截出单元格。
            Rectangle cell = e.Bounds;
            if (e.ColumnIndex == 0) cell.Width = Columns[0].Width;
            if (PaintCell == null) return;
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SetClip(cell, CombineMode.Intersect);
            PaintCell(e.Graphics, e.Item, e.ColumnIndex, cell);
            e.Graphics.Restore(state);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ListViewItem item = GetItemAt(e.X, e.Y);
            int i = item?.Index ?? -1;
            if (i != hot) { InvalidateRow(hot); hot = i; InvalidateRow(hot); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            InvalidateRow(hot);
            hot = -1;
            base.OnMouseLeave(e);
        }

        private void InvalidateRow(int index)
        {
            if (index >= 0 && index < Items.Count) Invalidate(Items[index].Bounds);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { SmallImageList?.Dispose(); empty.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
