/*
 * Collects a feedback report (kind, description, contact, diagnostics opt-in) and sends it through
 * FeedbackService, optionally showing an error summary carried in the report. The constructor
 * builds the controls and calls LayoutAll, which places them top to bottom and records caption
 * rows and the error-box geometry. OnPaint draws the header, error box and captions from that
 * stored state, so LayoutAll must have run before painting. SendAsync validates with CheckInput,
 * copies field values into the shared report with Fill, then builds and posts the payload.
 * ShowPreview builds the same payload and renders it as indented, labelled text through Dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AlroZo.Core;

namespace AlroZo.UI
{
    /// <summary>
    /// 反馈问题页。两个入口共用同一份内容：手动打开（来源："manual"）和
    /// 启动下一次运行时自动追问上次意外关闭的原因（来源："crash"）。
    ///
    /// 联系方式只支持 QQ 号和邮箱两种由机器校验的格式。
    /// </summary>
    sealed class FeedbackForm : Form
    {
        /// <summary>
        /// NoPrefix keeps '&amp;' literal instead of turning it into a mnemonic underline, and
        /// NoPadding drops the extra side padding so text lines up with control edges.
        /// </summary>
        const TextFormatFlags Plain = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        const TextFormatFlags Centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | Plain;

        /// <summary>
        /// Kind is written live by the segment bar handler; Text, Contact and Diagnostics are
        /// written only by Fill.
        /// </summary>
        readonly FeedbackReport report;
        readonly SegmentBar kind = new SegmentBar();
        readonly InputField text = new InputField(true, "说说遇到了什么问题，或者希望轻卸增加什么功能。\n" +
            "如果是问题，最好写上：在哪个页面、做了什么、出现了什么提示。");
        readonly InputField contact = new InputField(false, "QQ 号或邮箱，例如 12345678 或 name@qq.com");
        readonly CheckToggle diag = new CheckToggle { Text = "附带诊断信息（版本、系统、最近操作和错误信息，不含个人文件）" };
        readonly LinkLabel preview = new LinkLabel { Text = "查看发送内容", AutoSize = true };
        readonly Label textError = new Label { AutoSize = true, ForeColor = Ui.Danger, Visible = false };
        readonly Label contactError = new Label { AutoSize = true, ForeColor = Ui.Danger, Visible = false };
        readonly ModernButton send = Ui.MakeButton("发送", true, "\uE724");
        readonly ModernButton cancel = Ui.MakeButton("取消", false, null);
        /// <summary>
        /// Set by LayoutAll and read by OnPaint; they stay zero when the report has no error, and
        /// the box is then not drawn.
        /// </summary>
        int errorBoxTop, errorBoxHeight;
        /// <summary>
        /// Blocks a second SendAsync while the first is awaiting the network.
        /// </summary>
        bool sending;

        public FeedbackForm(FeedbackReport report = null)
        {
            // A null argument becomes a fresh report, so the rest of the form never checks for
            // null.
            this.report = report ?? new FeedbackReport();
            Text = "反馈问题";
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.PageBg;
            DoubleBuffered = true;
            Ui.StyleTitleBar(this, Ui.PageBg);
            // ExtractAssociatedIcon can throw; on failure the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 把背景色一路铺到每个分段按钮、链接和文字框下面——子控件默认是系统窗口色，
            // 透出来会割出一截深色矩形（曾出现在“遇到问题/功能建议/其他”和“查看发送内容”的下方）。
            kind.BackColor = Ui.PageBg;
            kind.Add("bug", "遇到问题");
            kind.Add("idea", "功能建议");
            kind.Add("other", "其他");
            kind.Select(this.report.Kind);
            // Attached after Select, so this handler only sees selection changes made after
            // construction.
            kind.SelectedChanged += k => this.report.Kind = k;

            // The last saved contact is prefilled; null becomes empty so TextLength is valid
            // below.
            contact.Box.Text = Settings.Current.FeedbackContact ?? "";
            diag.Checked = this.report.Diagnostics;
            diag.BackColor = Ui.PageBg;

            preview.LinkColor = preview.ActiveLinkColor = Ui.Accent;
            preview.LinkBehavior = LinkBehavior.HoverUnderline;
            preview.BackColor = Ui.PageBg;       // 链接默认背景是系统窗口色，在深色主题下像一块矩形按钮
            preview.LinkClicked += (s, e) => ShowPreview();

            foreach (var l in new[] { textError, contactError })
            {
                l.BackColor = Ui.PageBg;
                l.Font = Ui.SmallFont;
            }

            foreach (var b in new[] { send, cancel })
            {
                b.AutoSize = false; b.Height = Ui.S(38); b.CornerRadius = Ui.S(19);
            }
            send.Width = Ui.S(120); cancel.Width = Ui.S(90);
            send.Click += async (s, e) => await SendAsync();
            cancel.Click += (s, e) => Close();
            // Esc triggers the cancel button's Click, which closes the form.
            CancelButton = cancel;
            Controls.AddRange(new Control[] { kind, text, textError, contact, contactError, diag, preview,
                send, cancel });

            // Runs after report is assigned because the layout depends on HasError and
            // ErrorSummary.
            LayoutAll();
            Shown += (s, e) =>
            {
                // With an error attached or a contact already filled in, focus the description;
                // otherwise focus the empty required contact field.
                if (this.report.HasError || contact.Box.TextLength > 0) text.Box.Focus(); else contact.Box.Focus();
            };
        }

        int W { get { return Ui.S(560); } }      // 客户区宽度
        /// <summary>
        /// Caption rows gathered by LayoutAll for OnPaint: strong rows are bold at the left edge,
        /// others small and right-aligned.
        /// </summary>
        readonly List<(string text, int y, bool strong)> labels = new List<(string, int, bool)>();

        // 绘制和布局都按 Ui.S 换算尺寸
        void LayoutAll()
        {
            int pad = Ui.S(28);
            int cw = W - pad * 2;
            // Starts below the header that OnPaint draws (icon from 24 to 68, subtitle from 50 to
            // 72, scaled).
            int y = Ui.S(92);

            // Cleared so a repeated layout pass does not duplicate captions.
            labels.Clear();

            if (report.HasError)
            {
                errorBoxTop = y;
                // Height is 44 of chrome plus the wrapped summary measured at width cw − 56, the
                // same width OnPaint wraps it in; a 40-pixel summary gives an 84-pixel box, and y
                // then moves down 102.
                using (var g = CreateGraphics())
                    errorBoxHeight = Ui.S(44) + TextRenderer.MeasureText(g, report.ErrorSummary, Ui.Font,
                        new Size(cw - Ui.S(56), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                y += errorBoxHeight + Ui.S(18);
            }

            labels.Add(("类型", y, true));
            kind.Location = new Point(pad, y + Ui.S(24));
            y = kind.Bottom + Ui.S(16);

            // With an error attached the description is optional, matching CheckInput's skipped
            // length check.
            labels.Add((report.HasError ? "补充说明（选填）" : "描述", y, true));
            text.Bounds = new Rectangle(pad, y + Ui.S(24), cw, Ui.S(130));
            textError.Location = new Point(pad + Ui.S(2), text.Bottom + Ui.S(4));
            y = text.Bottom + Ui.S(24);

            labels.Add(("联系方式（必填）", y, true));
            // Drawn on the same row as the contact caption, right-aligned by OnPaint.
            labels.Add(("开发者会通过它回复你，只用于这次反馈", y + Ui.S(1), false));
            contact.Bounds = new Rectangle(pad, y + Ui.S(24), cw, Ui.S(38));
            contactError.Location = new Point(pad + Ui.S(2), contact.Bottom + Ui.S(4));
            y = contact.Bottom + Ui.S(28);

            diag.Location = new Point(pad, y);
            preview.Location = new Point(pad + Ui.S(26), diag.Bottom + Ui.S(2));
            y = preview.Bottom + Ui.S(22);

            send.Location = new Point(W - pad - send.Width, y);
            cancel.Location = new Point(send.Left - Ui.S(10) - cancel.Width, y);
            // Form height follows the last button, so it grows when the error box is present.
            ClientSize = new Size(W, send.Bottom + Ui.S(22));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // pad and cw must match LayoutAll so painted captions line up with the controls.
            int pad = Ui.S(28), cw = W - pad * 2, d = Ui.S(44);

            // 标题区：图标 + 标题 + 副标题
            var icon = new Rectangle(pad, Ui.S(24), d, d);
            using (var p = Ui.RoundRect(icon, Ui.S(12)))
            using (var b = new SolidBrush(Ui.AccentSoft)) g.FillPath(b, p);
            using (var f = Ui.IconFont(15f))
                TextRenderer.DrawText(g, "\uED15", f, icon, Ui.Accent, Centered);
            using (var f = new Font(Ui.Font.FontFamily, 14f, FontStyle.Bold))
                TextRenderer.DrawText(g, report.Source == "manual" ? "反馈问题" : "发送错误报告",
                    f, new Point(icon.Right + Ui.S(14), Ui.S(22)), Ui.Text, Plain);
            TextRenderer.DrawText(g,
                "遇到问题或有想法都可以告诉开发者，会通过你留下的 QQ 或邮箱回复你",
                Ui.Font, new Rectangle(icon.Right + Ui.S(14), Ui.S(50), cw - d - Ui.S(14), Ui.S(22)),
                Ui.Muted, Plain | TextFormatFlags.EndEllipsis);

            // 上次意外关闭的错误摘要
            if (report.HasError)
            {
                var box = new Rectangle(pad, errorBoxTop, cw, errorBoxHeight);
                // Inset by half a pixel so the one-pixel border stroke lands inside the box on
                // whole pixels.
                using (var p = Ui.RoundRect(new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1f, box.Height - 1f), Ui.S(10)))
                {
                    using (var b = new SolidBrush(Ui.DangerSoft)) g.FillPath(b, p);
                    using (var pen = new Pen(Ui.DangerBorder)) g.DrawPath(pen, p);
                }
                using (var f = Ui.IconFont(11f))
                    TextRenderer.DrawText(g, "\uE7BA", f,
                        new Rectangle(box.X + Ui.S(14), box.Y + Ui.S(12), Ui.S(20), Ui.S(20)),
                        Ui.Danger, Centered);
                using (var f = new Font(Ui.Font, FontStyle.Bold))
                    TextRenderer.DrawText(g, report.Source == "crash" ? "已附带上次意外关闭时的错误信息" : "已附带错误信息",
                        f, new Point(box.X + Ui.S(42), box.Y + Ui.S(13)), Ui.Danger, Plain);
                TextRenderer.DrawText(g, report.ErrorSummary, Ui.Font,
                    new Rectangle(box.X + Ui.S(42), box.Y + Ui.S(36), box.Width - Ui.S(56), box.Height - Ui.S(40)),
                    Ui.DangerText, Plain | TextFormatFlags.WordBreak);
            }

            foreach (var row in labels)
            {
                if (row.strong)
                {
                    using (var f = new Font(Ui.Font, FontStyle.Bold))
                        TextRenderer.DrawText(g, row.text, f, new Point(pad, row.y), Ui.Text, Plain);
                }
                else
                {
                    // Measured so the hint ends at the right edge: x = pad + cw − width.
                    var sz = TextRenderer.MeasureText(g, row.text, Ui.SmallFont, Size.Empty, Plain);
                    TextRenderer.DrawText(g, row.text, Ui.SmallFont,
                        new Point(pad + cw - sz.Width, row.y), Ui.Faint, Plain);
                }
            }
        }

        // ---- 校验 ----

        bool CheckInput()
        {
            bool ok = true;

            // Trimmed, so whitespace-only input counts as empty.
            string t = text.Box.Text.Trim();
            // Without an error the trimmed text needs at least 5 characters: "" gets the "write
            // something" message, "abc" gets "write a bit more".
            if (!report.HasError && t.Length < 5)
            { ShowError(text, textError, t.Length == 0 ? "写一下遇到的问题或建议" : "再多写几个字，说清楚一点"); ok = false; }
            else HideError(text, textError);

            string c = contact.Box.Text.Trim();
            // ContactType returns null for anything it does not accept; both fields are checked on
            // every call so both messages can show at once.
            if (FeedbackService.ContactType(c) == null)
            {
                ShowError(contact, contactError, c.Length == 0 ? "留一个 QQ 号或邮箱，开发者才能回复你" : "QQ 号是 5–12 位数字，邮箱形如 name@qq.com");
                ok = false;
            }
            else HideError(contact, contactError);

            return ok;
        }

        static void ShowError(InputField f, Label l, string msg)
        {
            f.Error = true; l.Text = msg; l.Visible = true;
        }

        static void HideError(InputField f, Label l)
        {
            f.Error = false; l.Visible = false;
        }

        void Fill()
        {
            report.Text = text.Box.Text;
            // The contact is trimmed before storing; the description is kept as typed.
            report.Contact = contact.Box.Text.Trim();
            report.Diagnostics = diag.Checked;
        }

        // ---- 发送 ----

        async Task SendAsync()
        {
            // On invalid input nothing is disabled and the user can correct and retry.
            if (sending || !CheckInput()) return;
            Fill();
            sending = true;
            // Every control, cancel included, is disabled; they are never re-enabled because the
            // form closes after sending.
            foreach (Control c in Controls) c.Enabled = false;
            send.Text = "正在发送…";

            Diag.Step("发送反馈");
            // Build returns the report id and the JSON body that SendAsync posts.
            var (id, json) = FeedbackService.Build(report);
            bool ok = await FeedbackService.SendAsync(id, json);

            // The contact is saved whatever the send result, so the next form is prefilled.
            Settings.Set("FeedbackContact", s => s.FeedbackContact = report.Contact);
            // For a crash report the stored crash records are cleared after the attempt, success
            // or not.
            if (report.Source == "crash") Diag.ClearCrashes();

            // The confirmation names the contact kind via ContactType and echoes the contact
            // itself.
            if (ok)
                Ui.Info(this, "已收到你的反馈，谢谢！\n\n开发者会通过你留下的" +
                    FeedbackService.ContactType(report.Contact) + "（" + report.Contact + "）联系你。");
            else
                Ui.Info(this, "暂时连不上服务器，反馈已经保存在本机。\n下次打开轻卸时会自动重新发送，不用再填一遍。");
            // OK is returned for both outcomes.
            DialogResult = DialogResult.OK;
            Close();
        }

        // 把 payload 原样摆出来，证明里面确实不含个人文件
        void ShowPreview()
        {
            // Fill runs without validation, so the preview shows whatever is currently entered.
            Fill();
            string json = FeedbackService.Build(report).body;
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays
            // into ArrayList, the two shapes Dump recognises.
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var sb = new StringBuilder();
            Dump(sb, d, "");

            // The font and the dialog are disposed once ShowDialog returns.
            using (var mono = new Font("Consolas", 9.5f))
            using (var win = new Form
            {
                Text = "将要发送的内容", Font = Ui.Font, ClientSize = new Size(Ui.S(620), Ui.S(520)),
                StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false,
                BackColor = Ui.Surface,
            })
            {
                var box = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Ui.Surface,
                    Font = mono, Text = sb.ToString(),
                };
                var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Ui.S(14)), BackColor = Ui.Surface };
                pad.Controls.Add(box);
                win.Controls.Add(pad);
                box.ForeColor = Ui.Text;
                Ui.StyleTitleBar(win, Ui.Surface);
                // Clears the select-all a read-only TextBox gets on first focus.
                win.Shown += (s, e) => box.Select(0, 0);
                win.ShowDialog(this);
            }
        }

        /// <summary>
        /// Payload keys mapped to display captions; keys not listed are shown as they are.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "id", "编号" }, { "time", "时间" }, { "kind", "类型" }, { "source", "来源" },
            { "text", "描述" }, { "contact", "联系方式" }, { "contactType", "联系方式类型" },
            { "version", "轻卸版本" }, { "edition", "版本类型" }, { "summary", "错误摘要" },
            { "sig", "问题标识" }, { "env", "系统环境" }, { "os", "系统" }, { "arch", "位数" }, { "dpi", "屏幕缩放" },
            { "screen", "分辨率" }, { "lang", "语言" }, { "cDrive", "C 盘" }, { "dotnet", ".NET 版本" },
            { "admin", "管理员" }, { "steps", "最近操作" }, { "error", "错误信息" },
            { "type", "类型" }, { "message", "信息" }, { "stack", "调用位置" },
        };

        /// <summary>
        /// Writes one "caption：value" line per entry, indenting each nesting level by four spaces.
        /// </summary>
        static void Dump(StringBuilder sb, object value, string indent)
        {
            var d = value as Dictionary<string, object>;
            if (d != null)
            {
                foreach (var kv in d)
                {
                    string label = Names.TryGetValue(kv.Key, out string n) ? n : kv.Key;
                    // Nested objects and arrays get a header line, then their contents one level
                    // deeper.
                    if (kv.Value is Dictionary<string, object> || kv.Value is ArrayList)
                    {
                        sb.AppendLine(indent + label + "：");
                        Dump(sb, kv.Value, indent + "    ");
                    }
                    else
                    {
                        string s = Convert.ToString(kv.Value) ?? "";
                        // Multi-line values start on the next line with every line re-indented:
                        // "a\r\nb" at indent "" becomes the caption line, then "    a" and "
                        // b".
                        if (s.Contains("\n"))
                            sb.AppendLine(indent + label + "：\r\n" + indent + "    " + s.Replace("\r", "").Replace("\n", "\r\n" + indent + "    "));
                        else sb.AppendLine(indent + label + "：" + s);
                    }
                }
            }
            else if (value is ArrayList list)
            {
                // Array items are written one per line using their string form.
                foreach (var item in list) sb.AppendLine(indent + item);
            }
        }
    }
}
