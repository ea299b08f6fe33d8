/*
 * Checks a manifest for a newer release, downloads the installer it names and starts it.
 * CheckAsync fetches the JSON through the shared Http client, Parse checks it into an UpdateInfo,
 * and a result comes back only when its version beats Current. The caller passes that UpdateInfo
 * to DownloadAsync, which streams and hashes the file into a fresh temp folder, and then hands the
 * returned path to LaunchInstaller. IsInstalled reports whether the running executable sits in the
 * folder recorded by the uninstall registry entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlroZo.Core
{
    /// <summary>
    /// 程序更新：读取自建服务器上的 update.json，校验 SHA-256 后下载安装程序并启动。
    /// </summary>
    internal static class Updater
    {
        /// <summary>更新服务器站点地址。</summary>
        public const string Site = "https://updates.example/";
        private const string ManifestUrl = "https://updates.example/update.json";
        private const string InstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlroZo";

        /// <summary>
        /// 复用 HttpClient（HttpClient 设计为长生命周期且线程安全），避免反复新建导致的端口耗尽。
        /// TLS 完全沿用系统（SChannel）校验证书，未做任何放宽。
        /// </summary>
        internal static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Every request gets a 30-second timeout, a user agent carrying the three-part Current
        /// version, and a no-cache header.
        /// </summary>
        private static HttpClient CreateClient()
        {
            HttpClient c = new HttpClient();
            c.Timeout = TimeSpan.FromSeconds(30);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AlroZo/" + Current);
            c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return c;
        }

        /// <summary>当前版本，取自程序集版本号（与构建版本同一来源）。</summary>
        public static Version Current
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(v.Major, v.Minor, v.Build);
            }
        }

        private static string ManifestSource => ServerUrl("update.json", ManifestUrl);

        /// <summary>设置了环境变量 ALROZO_SERVER（服务器基地址）时用它代替内置地址，没设置时用内置地址。</summary>
        internal static string ServerUrl(string path, string builtIn)
        {
            string server = Environment.GetEnvironmentVariable("ALROZO_SERVER");
            // Trailing slashes on the override are removed before the path is appended, so "srv/"
            // and "srv//" both give "srv/update.json"; an empty variable counts as unset.
            return string.IsNullOrEmpty(server) ? builtIn : server.TrimEnd('/') + "/" + path;
        }

        /// <summary>只有本程序通过安装程序安装后才允许升级；便携版和更新后的临时副本都不是。</summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                    // same key; a missing key yields null through key?., and any exception makes
                    // the property false.
                    using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hk.OpenSubKey(InstallKey))
                    {
                        // Trailing backslashes are trimmed on both sides, so "C:\Apps\AlroZo\"
                        // matches the executable folder "C:\Apps\AlroZo". A missing or empty
                        // value means not installed.
                        string loc = (key?.GetValue("InstallLocation") as string)?.TrimEnd('\\');
                        return !string.IsNullOrEmpty(loc) &&
                               string.Equals(Path.GetDirectoryName(Application.ExecutablePath)?.TrimEnd('\\'), loc,
                                             StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>检查更新；已是最新则返回 null。</summary>
        public static async Task<UpdateInfo> CheckAsync(CancellationToken token)
        {
            string json;
            using (HttpResponseMessage resp = await Http.GetAsync(ManifestSource, token).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // The body is decoded as UTF-8 from raw bytes; a leading byte order mark survives
                // this and is stripped in Parse.
                json = Encoding.UTF8.GetString(await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            }
            UpdateInfo info = Parse(json);
            // Version comparison decides: manifest 1.5.0 against current 1.4.2 returns the info,
            // while an equal version returns null.
            return info.Version > Current ? info : null;
        }

        private static UpdateInfo Parse(string json)
        {
            var dict = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json.TrimStart('\uFEFF'));
            // Convert.ToString turns JSON numbers into text, so size may be 1048576 or "1048576";
            // an absent key gives null.
            string Str(string key)
            {
                object v;
                return dict.TryGetValue(key, out v) ? Convert.ToString(v) : null;
            }
            // A missing or malformed version makes Version.Parse throw; a missing or non-numeric
            // size becomes 0.
            UpdateInfo info = new UpdateInfo
            {
                Version = Version.Parse(Str("version")),
                Url = Str("url"),
                Sha256 = Str("sha256")?.Trim().ToLowerInvariant(),
                Size = long.TryParse(Str("size"), out long s) ? s : 0,
                Date = Str("date"),
                Notes = Str("notes")
            };
            // 只接受 HTTPS 地址；校验值必须是 64 位十六进制 SHA-256，防止被畸形信息搞出异常。
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri u) || u.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("更新信息中的下载地址无效。");
            if (info.Sha256 == null || info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("更新信息缺少有效的校验值。");
            return info;
        }

        /// <summary>
        /// 下载安装程序到临时目录并校验 SHA-256。进度仅报告百分比；校验失败则删除文件并抛异常。
        /// </summary>
        public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken token)
        {
            string dir = Path.Combine(Path.GetTempPath(), "AlroZo-Update");
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "AlroZoSetup-v" + info.Version + ".exe");

            using (HttpResponseMessage resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // Content-Length is preferred and the manifest size is the fallback; when both are
                // missing the total is 0 and progress stays at 0.
                long total = resp.Content.Headers.ContentLength ?? info.Size;
                using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream dst = File.Create(file))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int last = -1;
                    int read;
                    while ((read = await src.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Each chunk is hashed as it is written, so the file is never read back;
                        // TransformFinalBlock with zero bytes completes the hash.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        // With total 1,000,000 and done 81,920 this gives 8; Math.Min caps at 100
                        // if more bytes arrive than expected, and comparing with last reports each
                        // percentage once.
                        int pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                        if (pct != last)
                        {
                            last = pct;
                            progress?.Report(pct);
                        }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    string hex = string.Concat(sha.Hash.Select(b => b.ToString("x2")));
                    if (hex != info.Sha256)
                    {
                        // The FileStream still holds the file open, so it is closed before
                        // File.Delete.
                        dst.Close();
                        File.Delete(file);
                        throw new InvalidDataException("下载的文件校验失败（可能被篡改或下载不完整），已删除。");
                    }
                }
            }
            return file;
        }

        /// <summary>启动下载好的安装程序。</summary>
        public static void LaunchInstaller(string setupFile)
        {
            // The installer starts through the shell with the /update argument and its own folder
            // as working directory; nothing waits for it to finish.
            Process.Start(new ProcessStartInfo(setupFile, "/update")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(setupFile)
            });
        }
    }
}
