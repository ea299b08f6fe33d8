/*
 * Gathers a user's feedback, optional error or crash details and an environment snapshot,
 * serializes them to JSON and PUTs them to a feedback endpoint. FeedbackReport only holds the
 * fields; AttachError or AttachCrash fill its error part before FeedbackService.Build turns it
 * into an id and JSON body. SendAsync sends that body and, if sending fails, writes it to an
 * outbox folder under the id, which RetryOutboxAsync later resends in file-name order. The id
 * shape made by NewId is the one RetryOutboxAsync checks, so the two must change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using AlroZo;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>反馈这一件事里准备发的全部东西。收集、拼装、投递都在 FeedbackService，这里只装数据。</summary>
    internal sealed class FeedbackReport
    {
        public string Kind = "bug";
        public string Text = "";              // 描述/建议/想要的软件
        public string Contact = "";           // QQ 或邮箱，没有就留空
        /// <summary>
        /// When false, Build omits env, steps and the error detail object.
        /// </summary>
        public bool Diagnostics = true;       // 附环境 +（有）错误信息

        // 出错时才有
        public string ErrorSummary;
        public string ErrorSig;               // 错误签名
        public string ErrorType, ErrorMessage, ErrorStack;
        public string[] ErrorSteps;           // 出事前做过什么
        public string Source = "manual";      // manual | error | crash

        /// <summary>
        /// Keyed on the summary alone, so summary and sig are sent even when Diagnostics is off.
        /// </summary>
        public bool HasError { get { return ErrorSummary != null; } }

        /// <summary>
        /// Fills every error field from Diag helpers, passing the unwrapped message through
        /// Diag.Mask before it is stored, and marks Source as "error".
        /// </summary>
        public void AttachError(Exception ex)
        {
            ErrorSummary = Diag.Summarize(ex);
            ErrorSig = Diag.Signature(ex);
            ErrorType = Diag.Unwrap(ex).GetType().FullName;
            ErrorMessage = Diag.Mask(Diag.Unwrap(ex).Message);
            ErrorStack = Diag.Technical(ex);
            ErrorSteps = Diag.RecentSteps;
            Source = "error";
        }

        public void AttachCrash(Dictionary<string, object> crash)
        {
            // Missing keys give null; present values go through Convert.ToString.
            string S(string k) { object v; return crash.TryGetValue(k, out v) ? Convert.ToString(v) : null; }
            ErrorSummary = S("summary") ?? "轻卸意外关闭";
            ErrorSig = S("sig");
            ErrorType = S("type");
            ErrorMessage = S("message");
            ErrorStack = S("stack");
            object steps;
            // Steps are taken only when stored as an ArrayList; any other shape leaves null, and
            // Build then falls back to Diag.RecentSteps.
            ErrorSteps = crash.TryGetValue("steps", out steps) && steps is System.Collections.ArrayList a
                ? a.Cast<object>().Select(Convert.ToString).ToArray() : null;
            Source = "crash";
        }
    }

    /// <summary>
    /// 提交反馈。走 Updater 的同一个 HttpClient，直接 PUT 到反馈接口。
    /// 一次提交带走一份 JSON。
    /// </summary>
    internal static class FeedbackService
    {
        static string Endpoint => Updater.ServerUrl("api/feedback/", "https://feedback.example/api/feedback/");
        /// <summary>
        /// Lives under Settings.DataDir; SendAsync writes here and RetryOutboxAsync reads here.
        /// </summary>
        static string OutboxDir { get { return Path.Combine(Settings.DataDir, "feedback-outbox"); } }

        // 联系方式：QQ 号或邮箱
        static readonly Regex QQ = new Regex(@"^[1-9][0-9]{4,11}$");
        /// <summary>
        /// QQ accepts 5 to 12 digits with no leading zero; Email needs one "@", no whitespace, and
        /// a dot before at least two letters at the end.
        /// </summary>
        static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$");

        /// <summary>
        /// Trims first and treats null as empty; returns the label of the first pattern that
        /// matches, else null.
        /// </summary>
        public static string ContactType(string contact)
        {
            contact = (contact ?? "").Trim();
            if (QQ.IsMatch(contact)) return "QQ";
            if (Email.IsMatch(contact)) return "邮箱";
            return null;
        }

        /// <summary>
        /// Local time to the second plus 16 hex chars from 8 random bytes, giving "fb-" + 14 digits
        /// + "-" + 16 hex; the random part keeps two ids from the same second apart.
        /// </summary>
        static string NewId()
        {
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Format("fb-{0:yyyyMMddHHmmss}-{1}", DateTime.Now,
                string.Concat(b.Select(x => x.ToString("x2"))));
        }

        /// <summary>
        /// A 4001-char string becomes its first 4000 chars plus "…"; null passes through.
        /// </summary>
        static string Cut(string s, int max) { return s != null && s.Length > max ? s.Substring(0, max) + "…" : s; }

        /// <summary>返回反馈 ID 和要发送的 JSON（含自动收集的信息）</summary>
        public static (string id, string body) Build(FeedbackReport r)
        {
            // The same id goes into the JSON, the upload URL and the outbox file name.
            string id = NewId();
            // Contact is trimmed without a null check, so it must be non-null (its default is "");
            // a null Text becomes "".
            var info = new Dictionary<string, object>
            {
                ["id"] = id,
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["kind"] = r.Kind,
                ["source"] = r.Source,
                ["text"] = Cut(r.Text?.Trim() ?? "", 4000),
                ["contact"] = r.Contact.Trim(),
                ["contactType"] = ContactType(r.Contact),
                ["version"] = Updater.Current.ToString(),
                ["edition"] = Updater.IsInstalled ? "安装版" : "免安装版",
            };
            if (r.HasError) { info["summary"] = r.ErrorSummary; info["sig"] = r.ErrorSig; }
            if (r.Diagnostics)
            {
                info["env"] = Environment();
                // Without recorded error steps, the current Diag.RecentSteps are sent instead.
                info["steps"] = r.ErrorSteps ?? Diag.RecentSteps;
                if (r.HasError)
                    info["error"] = new Dictionary<string, object>
                    {
                        ["type"] = r.ErrorType,
                        ["message"] = Cut(r.ErrorMessage, 1000),
                        ["stack"] = Cut(r.ErrorStack, 8000),
                    };
            }
            // JavaScriptSerializer turns the dictionaries into JSON objects and steps into an
            // array.
            return (id, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(info));
        }

        /// <summary>
        /// Each probe has its own try, so one failure drops only that entry; a failed OS read falls
        /// back to OSVersion.
        /// </summary>
        static Dictionary<string, object> Environment()
        {
            var o = new Dictionary<string, object>();
            try
            {
                // The 64-bit view lets a 32-bit process read the real key.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    int build; int.TryParse(k?.GetValue("CurrentBuild") as string, out build);
                    var name = k?.GetValue("ProductName") as string ?? "Windows";
                    // ProductName is relabeled for builds 22000 and up.
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    var display = k?.GetValue("DisplayVersion") as string ?? k?.GetValue("ReleaseId") as string;
                    o["os"] = string.Format("{0} {1} ({2}.{3})", name, display, build, k?.GetValue("UBR"));
                }
            }
            catch { o["os"] = System.Environment.OSVersion.VersionString; }
            o["arch"] = System.Environment.Is64BitOperatingSystem ? "64 位" : "32 位";
            try
            {
                // A DpiX of 144 gives 144 / 96 × 100 = 150, sent as "150%".
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) o["dpi"] = Math.Round(g.DpiX / 96f * 100).ToString() + "%";
                var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                o["screen"] = string.Format("{0}×{1}", b.Width, b.Height);
            }
            catch { }
            o["lang"] = CultureInfo.CurrentUICulture.Name;
            try
            {
                var d = new DriveInfo(Path.GetPathRoot(System.Environment.SystemDirectory));
                // With 200 GB total and 50 GB free this reads 75% used.
                o["cDrive"] = string.Format("已用 {0}%，可用 {1}", Math.Round(100 - d.AvailableFreeSpace * 100.0 / d.TotalSize), PathUtil.FormatSize(d.AvailableFreeSpace));
            }
            catch { }
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    o["dotnet"] = Convert.ToString(k?.GetValue("Version"));
            }
            catch { }
            o["admin"] = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? "是" : "否";
            return o;
        }

        /// <summary>发出去返回 true；发不出去就存进待发目录，返回 false</summary>
        public static async Task<bool> SendAsync(string id, string json)
        {
            // Sends first; the outbox is only touched after a failed PUT.
            if (await PutAsync(id, json).ConfigureAwait(false)) return true;
            try
            {
                Directory.CreateDirectory(OutboxDir);
                // The file name id.json matches RetryOutboxAsync's "fb-*.json" glob; a failed
                // write is swallowed and the report is lost.
                File.WriteAllText(Path.Combine(OutboxDir, id + ".json"), json, new UTF8Encoding(false));
            }
            catch { }
            return false;
        }

        static async Task<bool> PutAsync(string id, string json)
        {
            try
            {
                // Any non-2xx status or thrown exception counts as a failure.
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var resp = await Updater.Http.PutAsync(Endpoint + id + ".json", content).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>启动时在后台补发待发目录里的反馈；名字不对或超过 30 天的直接删掉。</summary>
        public static async Task RetryOutboxAsync()
        {
            try
            {
                if (!Directory.Exists(OutboxDir)) return;
                // Ordering by name is timestamp order, so the oldest reports go first.
                foreach (var f in Directory.GetFiles(OutboxDir, "fb-*.json").OrderBy(x => x))
                {
                    string id = Path.GetFileNameWithoutExtension(f);
                    // Names not in the NewId shape, or files last written over 30 days ago, are
                    // deleted unsent.
                    if (!Regex.IsMatch(id, @"^fb-[0-9]{14}-[0-9a-f]{16}$") ||
                        File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) { File.Delete(f); continue; }
                    // A file is deleted only after the PUT succeeds.
                    if (await PutAsync(id, File.ReadAllText(f, Encoding.UTF8)).ConfigureAwait(false)) File.Delete(f);
                    else return;    // 网络还不行，下次启动再说
                }
            }
            catch { }
        }
    }
}
