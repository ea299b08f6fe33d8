/*
 * Runs the updater and feedback code against a local HTTPS stub started by bash scripts under
 * stubs/server. FindRoot walks up from the test binaries to the folder holding those scripts.
 * StartServer picks a free port, runs the start script with the data folder, setup file and
 * offered version as environment variables, and points ALROZO_SERVER at the URL it prints.
 * LOCALAPPDATA goes to a per-test temp folder, and Dispose stops any started server before
 * restoring both variables and removing that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AlroZo.Core;
using Xunit;

namespace AlroZo.Tests
{
    // ALROZO_SERVER and LOCALAPPDATA are process-wide: these tests run alone.
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection { }

    /// <summary>更新和反馈对着 stubs/server 的 HTTPS 服务（证书由 stubs/server/setup.sh 信任）。</summary>
    [Collection("server")]
    public sealed class ServerTests : IDisposable
    {
        /// <summary>
        /// Static, so the search runs once for all tests in the class.
        /// </summary>
        static readonly string Root = FindRoot();
        readonly string tmp = Path.Combine(Path.GetTempPath(), "alrozo-srv-" + Guid.NewGuid().ToString("N"));
        readonly string oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        readonly string oldServer = Environment.GetEnvironmentVariable("ALROZO_SERVER");
        /// <summary>
        /// Set only by StartServer; Dispose uses it to tell whether there is a server to stop.
        /// </summary>
        string data;

        public ServerTests()
        {
            Directory.CreateDirectory(tmp);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(tmp, "local"));
        }

        public void Dispose()
        {
            if (data != null) Script("stop", data, null, null);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocal);
            Environment.SetEnvironmentVariable("ALROZO_SERVER", oldServer);
            // Deletion is best effort: an IOException leaves the folder behind rather than failing
            // the test.
            try { Directory.Delete(tmp, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            // Moves up one parent at a time; TrimEnd('/') drops a trailing slash, so
            // GetDirectoryName goes up a level instead of only removing the slash.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "server", "start"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free loopback port, which is read back and
        /// released for the stub to use.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Runs one stub script by name through bash with both streams captured; data folder and
        /// port are always passed, setup file and offered version only when given, and stop gets
        /// port 0.
        /// </summary>
        static string Script(string name, string data, string setup, string offer, int port = 0)
        {
            var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "server", name) + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["ALROZO_SERVER_DATA"] = data;
            psi.EnvironmentVariables["ALROZO_SERVER_PORT"] = port.ToString();
            if (setup != null) psi.EnvironmentVariables["ALROZO_SETUP_FILE"] = setup;
            if (offer != null) psi.EnvironmentVariables["ALROZO_OFFER_VERSION"] = offer;
            using (var p = Process.Start(psi))
            {
                // The output is trimmed so a trailing newline does not end up in the URL; the
                // error text becomes the assertion message if the script exits non-zero.
                string output = p.StandardOutput.ReadToEnd().Trim(), error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, error);
                return output;
            }
        }

        /// <summary>起一个服务，ALROZO_SERVER 指向它。</summary>
        void StartServer(string setup = null, string offer = null)
        {
            // The server's data folder is inside tmp, so Dispose's recursive delete also removes
            // stored feedback.
            data = Path.Combine(tmp, "server");
            // The start script prints the server URL on stdout, and that text becomes
            // ALROZO_SERVER.
            string url = Script("start", data, setup, offer, FreePort());
            Environment.SetEnvironmentVariable("ALROZO_SERVER", url);
        }

        /// <summary>
        /// 200,000 random bytes make the byte-for-byte comparison after download pass only if the
        /// whole file came through intact.
        /// </summary>
        string RandomSetup()
        {
            string f = Path.Combine(tmp, "AlroZoSetup.exe");
            var b = new byte[200000];
            new Random().NextBytes(b);
            File.WriteAllBytes(f, b);
            return f;
        }

        [Fact]
        public async Task CheckAsync_OffersNewerVersion_AndDownloadKeepsVerifiedFile()
        {
            string setup = RandomSetup();
            StartServer(setup, "9.9.9");
            UpdateInfo info = await Updater.CheckAsync(CancellationToken.None);
            Assert.Equal(new Version(9, 9, 9), info.Version);
            string file = await Updater.DownloadAsync(info, null, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(file));
        }

        [Fact]
        public async Task CheckAsync_SameVersion_ReturnsNull()
        {
            // 服务器报的是这个程序集自己的文件版本，与 Updater.Current 相同
            StartServer(typeof(Updater).Assembly.Location);
            Assert.Null(await Updater.CheckAsync(CancellationToken.None));
        }

        [Fact]
        public async Task DownloadAsync_DeletesFileWhoseHashDiffers()
        {
            StartServer(RandomSetup(), "9.9.9");
            UpdateInfo info = await Updater.CheckAsync(CancellationToken.None);
            info.Sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, null, CancellationToken.None));
            // The AlroZo-Update folder under the real temp path must exist and be empty: the file
            // whose hash did not match is deleted, not kept.
            Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "AlroZo-Update")));
        }

        /// <summary>
        /// Ids are "fb-", a local timestamp down to the second, "-", and the first 16 hex digits of
        /// a GUID.
        /// </summary>
        static string NewId() => "fb-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 16);

        [Fact]
        public async Task SendAsync_StoresReportOnServer()
        {
            StartServer();
            string id = NewId(), json = "{\"id\":\"" + id + "\",\"text\":\"反馈\"}";
            Assert.True(await FeedbackService.SendAsync(id, json));
            // The server stores each report unchanged as <id>.json in the feedback folder under
            // its data folder.
            Assert.Equal(json, File.ReadAllText(Path.Combine(data, "feedback", id + ".json")));
        }

        [Fact]
        public async Task SendAsync_ServerDown_QueuesReportThatRetrySends()
        {
            // The port was just released and nothing listens on it, so the send fails with no
            // server running.
            Environment.SetEnvironmentVariable("ALROZO_SERVER", "https://127.0.0.1:" + FreePort() + "/");
            string id = NewId(), json = "{\"id\":\"" + id + "\"}";
            Assert.False(await FeedbackService.SendAsync(id, json));
            // A failed send leaves the report, named by its id, in the feedback-outbox folder
            // under Settings.DataDir.
            string queued = Path.Combine(Settings.DataDir, "feedback-outbox", id + ".json");
            Assert.True(File.Exists(queued));

            StartServer();
            await FeedbackService.RetryOutboxAsync();
            Assert.Equal(json, File.ReadAllText(Path.Combine(data, "feedback", id + ".json")));
            // A successful retry removes the queued copy, so it is not sent twice.
            Assert.False(File.Exists(queued));
        }
    }
}
