/*
 * Entry point of the setup exe. It builds one SetupForm, in uninstall mode when /uninstall is
 * present, and for /update prepares an unattended install before the message loop starts. Switches
 * match case-insensitively anywhere in args. Update only wires up events; the actual work begins
 * when the form is first shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlroZo.Setup
{
    static class Program
    {
        /// <summary>
        /// 默认安装；/uninstall（卸载项 UninstallString 带的开关）卸载；
        /// /update（Updater.LaunchInstaller 传入）不再询问，覆盖已安装的副本后以 /updated 版本号 启动新版。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool Has(string sw) => Array.Exists(args, a => string.Equals(a, sw, StringComparison.OrdinalIgnoreCase));

            var form = new SetupForm(Has("/uninstall"));
            // /uninstall takes priority over /update.
            if (Has("/update") && !Has("/uninstall")) Update(form);
            Application.Run(form);
        }

        static void Update(SetupForm form)
        {
            string dir = Installer.DefaultDir;   // 已安装时即原安装位置
            bool busy = true;
            form.ShowPage(1);                    // 进度页：固定的进度和文字，由这里做实际工作
            // Closing is refused while the install runs, so the form cannot vanish mid-copy.
            form.FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            form.Shown += async (s, e) =>
            {
                try
                {
                    // Install runs on a pool thread to keep the window responsive; its progress
                    // callback is ignored.
                    await Task.Run(() => Installer.Install(dir, false, (p, t) => { }));
                    // busy is cleared before form.Close, otherwise the FormClosing handler would
                    // cancel that close.
                    busy = false;
                    // A failure to start the new version is ignored because the install itself
                    // succeeded.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(dir, "AlroZo.exe"), "/updated " + Installer.Version) { WorkingDirectory = dir }); }
                    catch (Exception) { }
                    form.Close();
                }
                catch (Exception ex)
                {
                    // 失败时回到选项页，用户可以再点“立即更新”
                    busy = false;
                    MessageBox.Show(form, "更新失败：" + ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    form.ShowPage(0);
                }
            };
        }
    }
}
