using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// 设置页：每一项改动都经 Settings.Set 立即保存，主窗口从 Settings.Changed 得知并随之调整。
    /// </summary>
    internal sealed class SettingsPage : Panel
    {
        public event Action CheckUpdateRequested;
        public event Action FeedbackRequested;
        public event Action NoticeCenterRequested;

        readonly Label subtitle = new Label();
        readonly SegmentBar rareDays = new SegmentBar();
        readonly CheckToggle autoUpdate = new CheckToggle { Text = "开启" };
        readonly CheckToggle showNotices = new CheckToggle { Text = "开启" };
        readonly CheckToggle recycle = new CheckToggle { Text = "开启" };
        bool loading;

        public SettingsPage()
        {
            BackColor = Ui.PageBg;
            Padding = PageParts.PagePadding;

            // 常用的几档，加上当前值（可能是手动改过的别的天数）
            foreach (int d in new[] { 30, 60, 90, 180, Settings.Current.RareDays }.Distinct().OrderBy(d => d))
                rareDays.Add(d.ToString(), d + " 天");
            rareDays.SelectedChanged += k => Settings.Set(nameof(Settings.RareDays), s => s.RareDays = int.Parse(k));
            autoUpdate.CheckedChanged += (s, e) => { if (!loading) Settings.Set(nameof(Settings.AutoUpdate), x => x.AutoUpdate = autoUpdate.Checked); };
            showNotices.CheckedChanged += (s, e) => { if (!loading) Settings.Set(nameof(Settings.ShowNotices), x => x.ShowNotices = showNotices.Checked); };
            recycle.CheckedChanged += (s, e) => { if (!loading) Settings.Set(nameof(Settings.RecycleByDefault), x => x.RecycleByDefault = recycle.Checked); };

            var check = Ui.MakeButton("检查更新", false, "\uE895");
            check.Click += (s, e) => CheckUpdateRequested?.Invoke();
            var notices = Ui.MakeButton("公告中心", false, "\uE789");
            notices.Click += (s, e) => NoticeCenterRequested?.Invoke();
            var feedback = Ui.MakeButton("反馈问题", false, "\uED15");
            feedback.Click += (s, e) => FeedbackRequested?.Invoke();

            var rows = new[]
            {
                new SettingRow("很少使用的标准", "超过这么多天没有运行过的程序，会归到“很少使用”里", rareDays),
                new SettingRow("自动检查更新", "启动时和之后每隔一段时间检查新版本，有新版本时提示你", check, autoUpdate),
                new SettingRow("显示公告", "在程序列表上方显示开发者发布的公告", notices, showNotices),
                new SettingRow("删除的文件放入回收站", "清理残留时默认勾选；更安全，但文件会暂时占用空间，直到清空回收站", recycle),
                new SettingRow("反馈问题", "遇到问题或有想法，都可以告诉开发者", feedback) { Last = true },
            };
            var card = new CardPanel { Dock = DockStyle.Top, Padding = new Padding(Ui.S(8), Ui.S(6), Ui.S(8), Ui.S(6)) };
            card.Height = rows.Sum(r => r.Height) + card.Padding.Vertical;
            foreach (var r in rows.Reverse()) card.Controls.Add(r);
            Controls.Add(card);
            Controls.Add(PageParts.Header("设置", subtitle));
        }

        public void Reload()
        {
            loading = true;
            var s = Settings.Current;
            rareDays.Select(s.RareDays.ToString());
            autoUpdate.Checked = s.AutoUpdate;
            showNotices.Checked = s.ShowNotices;
            recycle.Checked = s.RecycleByDefault;
            loading = false;
            subtitle.Text = "修改后立即生效  ·  轻卸 v" + Updater.Current + "（" + (Updater.IsInstalled ? "安装版" : "免安装版") + "）";
        }

        /// <summary>一行设置：左边标题和说明，右边是控件（从右往左排）。</summary>
        sealed class SettingRow : Panel
        {
            readonly string title;
            readonly string description;
            readonly Control[] controls;
            public bool Last;

            public SettingRow(string title, string description, params Control[] controls)
            {
                this.title = title; this.description = description; this.controls = controls;
                Dock = DockStyle.Top;
                Height = Ui.S(76);
                BackColor = Ui.Surface;
                DoubleBuffered = true;
                foreach (var c in controls) { c.BackColor = Ui.Surface; Controls.Add(c); }
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                int x = Width - Ui.S(16);
                foreach (var c in controls)
                {
                    x -= c.Width;
                    c.Location = new Point(x, (Height - c.Height) / 2);
                    x -= Ui.S(16);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                int left = Ui.S(16), right = controls.Min(c => c.Left) - Ui.S(16);
                var r = new Rectangle(left, 0, Math.Max(0, right - left), Height);
                RowList.DrawTwoLines(e.Graphics, r, title, description, Ui.Text, Ui.Muted, Ui.Font, true);
                if (!Last) using (var pen = new Pen(Ui.Border)) e.Graphics.DrawLine(pen, left, Height - 1, Width - left, Height - 1);
            }
        }
    }
}
