/*
 * Holds user preferences and reads and writes small JSON files in the per-user data folder.
 * Current loads settings.json lazily under a lock. Set changes that same instance under the lock,
 * writes it back, and raises Changed after releasing the lock. ReadJson and WriteJson are also
 * used for other files in the data folder, and Load falls back to defaults whenever reading yields
 * null.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AlroZo.Core
{
    /// <summary>
    /// 用户设置：保存在数据目录的 settings.json 中。文件不存在或损坏时用默认值。
    /// 改设置一律走 Set，保存后通过 Changed 通知各处。
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>多少天没用算“久未使用”。</summary>
        public int RareDays { get; set; } = 90;
        /// <summary>自动检查更新。</summary>
        public bool AutoUpdate { get; set; } = true;
        /// <summary>显示公告。</summary>
        public bool ShowNotices { get; set; } = true;
        /// <summary>清理残留时默认删到回收站。</summary>
        public bool RecycleByDefault { get; set; } = true;
        /// <summary>上次反馈时填写的联系方式。</summary>
        public string FeedbackContact { get; set; }

        static readonly object sync = new object();
        /// <summary>
        /// Null until Current is first read.
        /// </summary>
        static Settings current;

        public static Settings Current
        {
            // Loaded once. Every later read returns the same instance, so a property change made
            // outside Set is only written by the next Set.
            get { lock (sync) return current ?? (current = Load()); }
        }

        /// <summary>某项设置改变后触发，参数是设置名（与属性名相同）。</summary>
        public static event Action<string> Changed;

        /// <summary>数据目录 %LOCALAPPDATA%\AlroZo：历史、备份、公告、崩溃记录、反馈发件箱都放在这里。</summary>
        public static string DataDir
        {
            get
            {
                // The folder is created on every access, so callers can write into it without
                // checking.
                string dir = Path.Combine(PathUtil.Env("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData) ?? "", "AlroZo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>修改设置：应用 change、保存，再通知 Changed(name)。</summary>
        public static void Set(string name, Action<Settings> change)
        {
            lock (sync)
            {
                // Current takes the same lock again, which is allowed because Monitor locks are
                // re-entrant.
                change(Current);
                try { WriteJson("settings.json", current); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* 保存失败时本次运行仍按新值 */ }
            }
            // Raised on the calling thread after the lock has been released.
            Changed?.Invoke(name);
        }

        static Settings Load() => ReadJson<Settings>("settings.json") ?? new Settings();

        /// <summary>读数据目录里的 JSON 文件；不存在或损坏时为 null。</summary>
        internal static T ReadJson<T>(string file) where T : class
        {
            string path = Path.Combine(DataDir, file);
            // Any failure, including malformed JSON, yields null, so a corrupt settings.json
            // results in default settings.
            try { return File.Exists(path) ? Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>写数据目录里的 JSON 文件（UTF-8，无 BOM）。</summary>
        internal static void WriteJson(string file, object value)
            => File.WriteAllText(Path.Combine(DataDir, file), Json.Serialize(value), new UTF8Encoding(false));

        /// <summary>
        /// A new serializer is made on each use. MaxJsonLength is raised so large files are not
        /// rejected by the default limit.
        /// </summary>
        static JavaScriptSerializer Json => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }
}
