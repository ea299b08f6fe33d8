/*
 * Fetches the current announcement from the update site and remembers, per announcement Id, which
 * ones the user dismissed and which were already shown as a popup. FetchAsync treats 404, 204, an
 * empty body or a literal null as no notice, and returns a Notice only when it has both an id and
 * text. Both records are plain text files in the data directory, one Id per line, with each Id
 * appended once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlroZo.Core
{
    /// <summary>更新站点发布的一条公告</summary>
    internal sealed class Notice
    {
        public string Id;
        public string Title;
        public string Text;
        /// <summary>“查看详情”打开的网址，可为空</summary>
        public string Url;
        public string Time;
        /// <summary>除了横幅，还要弹窗提示一次</summary>
        public bool Popup;
    }

    /// <summary>
    /// 公告：从更新站点读取当前公告（notice.json）；用户关掉的、已经弹过的，记在数据目录里。
    /// </summary>
    internal static class NoticeService
    {
        /// <summary>
        /// The address comes from Updater.ServerUrl, which is given notice.json under Updater.Site
        /// as its default.
        /// </summary>
        static string Address => Updater.ServerUrl("notice.json", Updater.Site + "notice.json");

        /// <summary>当前公告；没有公告时为 null。连不上服务器时抛出异常。</summary>
        public static async Task<Notice> FetchAsync(CancellationToken token)
        {
            string json;
            using (var resp = await Updater.Http.GetAsync(Address, token).ConfigureAwait(false))
            {
                // 404 and 204 mean no announcement is published. Any other failing status throws
                // through EnsureSuccessStatusCode.
                if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.NoContent) return null;
                resp.EnsureSuccessStatusCode();
                // The body is decoded as UTF-8 and a leading byte-order mark is stripped, so the
                // JSON parser doesn't see it.
                json = Encoding.UTF8.GetString(await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false)).Trim().TrimStart('\uFEFF');
            }
            if (json.Length == 0 || json == "null") return null;
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // S returns null for absent keys and for JSON nulls. Other values are converted to
            // strings, so a numeric id like 42 becomes "42".
            string S(string key) => d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : null;
            // Popup is true only when popup is a JSON boolean true; a string "true" is ignored.
            var n = new Notice
            {
                Id = S("id"), Title = S("title"), Text = S("text"), Url = S("url"), Time = S("time"),
                Popup = d.TryGetValue("popup", out var p) && p is bool b && b,
            };
            return string.IsNullOrEmpty(n.Id) || string.IsNullOrEmpty(n.Text) ? null : n;
        }

        public static bool IsDismissed(Notice n) => Has("notices-dismissed.txt", n);
        public static void Dismiss(Notice n) => Add("notices-dismissed.txt", n);
        public static bool WasPopped(Notice n) => Has("notices-popped.txt", n);
        public static void MarkPopped(Notice n) => Add("notices-popped.txt", n);

        // 每个文件一行一个公告 Id
        static bool Has(string file, Notice n)
        {
            string path = Path.Combine(Settings.DataDir, file);
            // Lines are compared exactly, so Ids that differ in case or surrounding spaces count
            // as different.
            return File.Exists(path) && File.ReadAllLines(path).Contains(n.Id);
        }

        static void Add(string file, Notice n)
        {
            // A null notice is ignored, and an Id already in the file is not appended again.
            if (n != null && !Has(file, n)) File.AppendAllText(Path.Combine(Settings.DataDir, file), n.Id + Environment.NewLine);
        }
    }
}
