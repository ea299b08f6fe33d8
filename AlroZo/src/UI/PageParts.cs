/*
 * Static building blocks shared by pages: a two-row header with right-aligned action controls, a
 * card that wraps a list, and a fixed-height spacer. It also has painting helpers for letter
 * avatars, day labels and pill chips. These helpers draw straight onto a Graphics the caller
 * passes in, so they belong inside paint handlers. Chip returns the next x, so the caller can lay
 * chips out in a row.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlroZo.UI
{
    // 各页共用的零件：页头、卡片列表外壳、头像、时间文案、类型胶囊。
    internal static class PageParts
    {
        public static readonly Padding PagePadding = new Padding(Ui.S(12), 0, Ui.S(28), Ui.S(24));

        /// <summary>
        /// Wraps a plain title string in a new Label, then hands off to the Label overload.
        /// </summary>
        public static Panel Header(string title, Label subtitle, params Control[] actions)
        {
            return Header(new Label { Text = title }, subtitle, actions);
        }

        /// <summary>
        /// Column 0 takes all spare width and holds the title above the subtitle. Each action gets
        /// its own auto-sized column and spans both rows, so two actions make three columns, with
        /// the actions side by side at the right. The labels passed in are restyled in place.
        /// </summary>
        public static Panel Header(Label t, Label subtitle, params Control[] actions)
        {
            TableLayoutPanel p = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Ui.S(92),
                ColumnCount = 1 + actions.Length,
                RowCount = 2,
                Padding = new Padding(Ui.S(4), Ui.S(26), 0, Ui.S(14)),
                BackColor = Ui.PageBg,
            };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < actions.Length; i++) p.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.AutoSize = true;
            t.Font = new Font(Ui.Font.FontFamily, 17f, FontStyle.Bold);
            t.ForeColor = Ui.Text;
            t.Margin = new Padding(0);
            subtitle.AutoSize = true;
            subtitle.ForeColor = Ui.Muted;
            subtitle.Margin = new Padding(Ui.S(1), Ui.S(4), 0, 0);
            p.Controls.Add(t, 0, 0);
            p.Controls.Add(subtitle, 0, 1);
            for (int i = 0; i < actions.Length; i++)
            {
                actions[i].Anchor = AnchorStyles.Right;
                actions[i].Margin = new Padding(Ui.S(8), 0, 0, 0);
                p.Controls.Add(actions[i], i + 1, 0);
                p.SetRowSpan(actions[i], 2);
            }
            return p;
        }

        // 列表外套一张卡片，左右留点边白 —— 卡片式设计的统一容器。
        public static Panel Wrap(Control list)
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(Ui.S(6), Ui.S(8), Ui.S(4), Ui.S(8)),
            };
            list.Dock = DockStyle.Fill;
            card.Controls.Add(list);
            return card;
        }

        public static Panel Gap(int height)
        {
            return new Panel { Dock = DockStyle.Top, Height = height, BackColor = Ui.PageBg };
        }

        private static readonly (Color bg, Color fg)[] AvatarColors =
        {
            (Color.FromArgb(238, 237, 254), Color.FromArgb(83, 74, 183)),
            (Color.FromArgb(225, 245, 238), Color.FromArgb(15, 110, 86)),
            (Color.FromArgb(250, 236, 231), Color.FromArgb(153, 60, 29)),
            (Color.FromArgb(251, 234, 240), Color.FromArgb(153, 53, 86)),
            (Color.FromArgb(230, 241, 251), Color.FromArgb(24, 95, 165)),
            (Color.FromArgb(250, 238, 218), Color.FromArgb(133, 79, 11)),
        };

        // 按姓名哈希取色，同一个人颜色固定。
        public static void DrawAvatar(Graphics g, Rectangle r, string name)
        {
            name = (name ?? "?").Trim();
            int h = 0;
            // A rolling hash over the trimmed name. The int arithmetic can wrap on long names and
            // make h negative; Math.Abs on the remainder brings it back into 0..5. For "ab": 97,
            // then 97*31+98 = 3105, and 3105 % 6 = 3.
            foreach (char c in name) h = h * 31 + c;
            var col = AvatarColors[Math.Abs(h % AvatarColors.Length)];
            var soft = Ui.Soft(col.bg, col.fg);
            using (GraphicsPath path = Ui.RoundRect(r, r.Width / 4f))
            using (SolidBrush b = new SolidBrush(soft.bg))
                g.FillPath(b, path);
            // A null, empty or whitespace-only name shows "?". An empty name gives hash 0, which
            // picks the first colour pair.
            string ch = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
            using (Font f = new Font(Ui.Font.FontFamily, 12f, FontStyle.Bold))
                TextRenderer.DrawText(g, ch, f, r, soft.fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        public static string Day(DateTime t)
        {
            // Counts whole calendar days and ignores the time of day. A value of 0 gives today and
            // 1 gives yesterday. Anything else, including a future date with a negative d, falls
            // to the date formats, which show the year only when it differs from the current one.
            int d = (DateTime.Now.Date - t.Date).Days;
            if (d == 0) return "今天";
            if (d == 1) return "昨天";
            if (t.Year != DateTime.Now.Year) return t.ToString("yyyy/M/d");
            return t.Month + "月" + t.Day + "日";
        }

        // 小胶囊——类型标签；返回下一个胶囊的起始 x。
        public static int Chip(Graphics g, string text, int x, int cy, Color bg, Color fg, int maxRight)
        {
            Size sz = TextRenderer.MeasureText(g, text, Ui.SmallFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The width is the text width plus Ui.S(18). The Ui.S(24) height is centred on cy, and
            // the Ui.S(12) radius below rounds the ends fully.
            Rectangle r = new Rectangle(x, cy - Ui.S(12), sz.Width + Ui.S(18), Ui.S(24));
            // A chip that would cross maxRight is not drawn, and x comes back unchanged, so the
            // caller can tell it has run out of room.
            if (r.Right > maxRight) return x;
            using (GraphicsPath path = Ui.RoundRect(r, Ui.S(12)))
            using (SolidBrush b = new SolidBrush(bg))
                g.FillPath(b, path);
            TextRenderer.DrawText(g, text, Ui.SmallFont, r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return r.Right + Ui.S(6);
        }
    }
}
