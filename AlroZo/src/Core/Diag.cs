/*
 * Tracks the current page and action in a short bounded log, turns exceptions into user-facing
 * sentences, short signatures and masked technical dumps, and writes crash reports as JSON for the
 * next start. Page, Action and the step log are shared state guarded by Gate. SaveCrash combines
 * Summarize, Signature, Technical and RecentSteps into one file. PendingCrash reads the newest
 * file back, and ClearCrashes removes them all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlroZo.Core
{
    /// <summary>
    /// 出了异常怎么说得像个人话。
    /// <para>"NullReferenceException: 未将对象引用设置到对象的实例" 对普通人毫无用处。</para>
    /// </summary>
    internal static class Diag
    {
        // 当前停在哪个页面和做着什么。异常捕获时反射已经取不到调用现场了，得自己记着
        public static string Page { get; private set; } = "主界面";
        /// <summary>
        /// Null right after a page change; Summarize uses this to choose between the "on page" and
        /// "while doing" wording.
        /// </summary>
        public static string Action { get; private set; }

        private const int MaxSteps = 20;
        /// <summary>
        /// Guards Page, Action and steps together, so a page change and its log line stay
        /// consistent.
        /// </summary>
        private static readonly object Gate = new object();
        // （时间 + 停在哪 + 动作）——连同栈一起导出，“回到了残留列表又崩”和“刚一打开就崩”是两回事
        private static readonly LinkedList<string> steps = new LinkedList<string>();

        /// <summary>切换页面时调用。</summary>
        public static void OpenPage(string page)
        {
            lock (Gate)
            {
                // Reopening the same page with no action pending logs nothing. If an action was
                // recorded, reopening clears it and logs the page again.
                if (Page == page && Action == null) return;
                Page = page; Action = null;
                Add("打开“" + page + "”");
            }
        }

        public static void Step(string action)
        {
            lock (Gate) { Action = action; Add(action); }
        }

        private static void Add(string text)
        {
            // Called only while Gate is held. Once more than MaxSteps entries exist, the oldest
            // are dropped.
            steps.AddLast($"{DateTime.Now:HH:mm:ss} {text}");
            while (steps.Count > MaxSteps) steps.RemoveFirst();
        }

        public static string[] RecentSteps
        {
            // Returns a copy taken under the lock, so callers can read it while new steps are
            // being added.
            get { lock (Gate) return steps.ToArray(); }
        }

        /// <summary>剥掉反射和任务的包装：真正出事的往往藏在 InnerException 里。</summary>
        public static Exception Unwrap(Exception ex)
        {
            while (true)
            {
                // An AggregateException holding several inner exceptions is returned as is. The
                // loop peels nested wrappers, e.g. TargetInvocationException around a single-item
                // AggregateException around an IOException yields the IOException.
                if (ex is AggregateException agg && agg.InnerExceptions.Count == 1) { ex = agg.InnerExceptions[0]; continue; }
                if (ex is TargetInvocationException tie && tie.InnerException != null) { ex = tie.InnerException; continue; }
                return ex;
            }
        }

        /// <summary>一句人话的原因。</summary>
        public static string Reason(Exception raw)
        {
            var ex = Unwrap(raw);
            // The low 16 bits of HResult carry the Win32 error code for I/O failures; for example
            // 0x80070020 gives 32.
            int hr = ex.HResult & 0xFFFF;
            switch (ex)
            {
                // FileNotFound, DirectoryNotFound and PathTooLong derive from IOException, so
                // their cases must come before the IOException case or they would never match.
                case UnauthorizedAccessException _: return "没有权限访问某个文件或注册表项";
                case FileNotFoundException _:
                case DirectoryNotFoundException _: return "要访问的文件或文件夹不存在";
                case PathTooLongException _: return "文件路径太长";
                case IOException _:
                    // 32 = 文件正被占用，33 = 已锁定，112 = 磁盘已满
                    return (hr == 32 || hr == 33) ? "有文件正在被其他程序使用" : (hr == 112 ? "磁盘空间不足" : "读写文件失败");
                case SecurityException _: return "没有权限执行这个操作";
                case Win32Exception w: return $"调用系统功能失败（错误码 {w.NativeErrorCode}）";
                case HttpRequestException _:
                case WebException _:
                case TaskCanceledException _: return "网络连接失败或超时";
                case OutOfMemoryException _: return "内存不足";
                case NullReferenceException _:
                case InvalidOperationException _:
                case ArgumentException _:
                case IndexOutOfRangeException _:
                case KeyNotFoundException _:
                case InvalidCastException _:
                case FormatException _:
                case NotSupportedException _:
                    // Exceptions that usually come from a programming error share one message,
                    // rather than one per type.
                    return "轻卸程序内部错误（需要开发者修复）";
                default:
                    return "未知错误（" + ex.GetType().Name + "）";
            }
        }

        /// <summary>InvalidDataException 带着写给用户的原因（更新、备份文件），其余异常换成 Reason 的一句人话。</summary>
        public static string Why(Exception ex) => ex is InvalidDataException ? ex.Message : Reason(ex);

        /// <summary>给用户看的那一段话；详细信息不带上完整异常类型名，免得吓人。</summary>
        public static string Summarize(Exception ex)
        {
            // Example: with an action recorded, the text reads "on page P, while doing A, error:"
            // followed by Reason; without one, it is just "on page P".
            string where = Action != null ? $"在“{Page}”页{Action}时" : $"在“{Page}”页";
            return where + "出错：" + Reason(ex);
        }

        /// <summary>同一处、同一种错误得到同一个简短签名。</summary>
        public static string Signature(Exception raw)
        {
            var ex = Unwrap(raw);
            // Built from the exception's own trace, without file info.
            var frames = new StackTrace(ex, false).GetFrames();
            // 栈顶可能落在系统代码里；取第一个来自本程序的那帧，签名才能区分不同的坏法
            var top = frames?.Select(f => f.GetMethod()).FirstOrDefault(m => m != null && m.DeclaringType?.Namespace?.StartsWith("AlroZo") == true);
            // Type and method only, with no offset, so different throws in one method share a
            // signature. With no AlroZo frame, the part after "|" is empty.
            string basis = ex.GetType().FullName + "|" + (top == null ? "" : top.DeclaringType.FullName + "." + top.Name);
            // The type plus method string is hashed with SHA-1. The first 4 bytes become 8
            // lowercase hex characters, so the same basis always yields the same signature across
            // runs.
            using (var sha = SHA1.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                return string.Concat(b.Take(4).Select(x => x.ToString("x2")));
            }
        }

        /// <summary>技术细节：整条异常链和调用栈，已脱敏。</summary>
        public static string Technical(Exception ex)
        {
            var sb = new StringBuilder();
            // Follows InnerException only, so an AggregateException contributes just its first
            // inner exception here.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (!ReferenceEquals(e, ex)) sb.AppendLine("---- 内部异常 ----");
                sb.AppendLine($"{e.GetType().FullName}: {e.Message} (0x{e.HResult:X8})");
                var frames = new StackTrace(e, false).GetFrames();
                if (frames != null)
                    foreach (var f in frames.Take(30))
                    {
                        var m = f.GetMethod();
                        if (m == null) continue;
                        // Lists at most 30 frames per exception and skips frames with no method.
                        // An unknown IL offset (negative) is shown as 0.
                        sb.AppendLine($"  at {m.DeclaringType?.FullName}.{m.Name} +IL_{Math.Max(0, f.GetILOffset()):X4}");
                    }
            }
            // Masking runs on the whole assembled text, so messages and type names are covered
            // too.
            return Mask(sb.ToString().TrimEnd());
        }

        /// <summary>路径脱敏：去掉本机用户名和计算机名，免得让别人认出是谁。</summary>
        public static string Mask(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Replaces the folder name after \Users\, except Public and Default, e.g.
            // C:\Users\xyz\AppData becomes C:\Users\***\AppData.
            s = UserPath.Replace(s, "$1***");
            // Also removes the account and machine names anywhere in the text, ignoring case.
            // Names under 3 characters are skipped, so short fragments inside other words stay
            // untouched.
            foreach (var name in new[] { Environment.UserName, Environment.MachineName })
                if (!string.IsNullOrEmpty(name) && name.Length >= 3)
                    s = Regex.Replace(s, Regex.Escape(name), "***", RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// Group 1 keeps "\Users\". The name part stops at a backslash, a quote, a line break,
        /// &lt;, &gt; or |.
        /// </summary>
        private static readonly Regex UserPath = new Regex(
            @"(?i)(\\Users\\)(?!Public\\|Default\\)[^\\""'\r\n<>|]+", RegexOptions.Compiled);

        // ---------------- 崩溃现场落盘 ----------------

        private static string CrashDir => Path.Combine(Settings.DataDir, "crash");

        /// <summary>
        /// 把这次崩溃写成一个 JSON，下回启动时由 PendingCrash 取出。
        /// 写坏了也不能再抛异常。
        /// </summary>
        public static void SaveCrash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(CrashDir);
                // Every value goes through Unwrap or Mask where it could carry a wrapper or a
                // local path; steps are stored as a snapshot array.
                var rep = new Dictionary<string, object>
                {
                    ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["summary"] = Summarize(ex),
                    ["sig"] = Signature(ex),
                    ["type"] = Unwrap(ex).GetType().FullName,
                    ["message"] = Mask(Unwrap(ex).Message),
                    ["stack"] = Technical(ex),
                    ["steps"] = RecentSteps,
                    ["version"] = Updater.Current.ToString(),
                };
                // The sortable timestamp lets name order serve as time order, both for keeping the
                // newest 10 and for PendingCrash. Two crashes in the same second share a file
                // name.
                var path = Path.Combine(CrashDir, string.Format("crash-{0:yyyyMMdd-HHmmss}.json", DateTime.Now));
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(rep), new UTF8Encoding(false));
                // 只留最近 10 份
                foreach (var old in new DirectoryInfo(CrashDir).GetFiles("crash-*.json").OrderByDescending(f => f.Name).Skip(10))
                    old.Delete();
            }
            catch { /* 写不出来就算了，绝不能因为记录现场而再崩一次 */ }
        }

        /// <summary>取出最近一次的崩溃——null 表示没有。</summary>
        public static (string path, Dictionary<string, object> report)? PendingCrash()
        {
            // Any read or parse failure is reported as "no crash" (null).
            try
            {
                if (!Directory.Exists(CrashDir)) return null;
                // The descending name order picks the newest file thanks to the yyyyMMdd-HHmmss
                // naming.
                var f = new DirectoryInfo(CrashDir).GetFiles("crash-*.json").OrderByDescending(x => x.Name).FirstOrDefault();
                if (f == null) return null;
                var r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f.FullName, Encoding.UTF8));
                return (f.FullName, r);
            }
            catch { return null; }
        }

        /// <summary>清掉所有崩溃现场。</summary>
        public static void ClearCrashes()
        {
            try
            {
                if (!Directory.Exists(CrashDir)) return;
                // Removes every matching report, not just the one PendingCrash returned.
                foreach (var f in Directory.GetFiles(CrashDir, "crash-*.json")) File.Delete(f);
            }
            catch { /* 删不掉下回再说，不能为了清理反而又崩一次 */ }
        }
    }
}
