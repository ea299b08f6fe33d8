/*
 * Installs crash handlers, allows one running instance through a named mutex, and starts the
 * program scan in the background while a splash screen shows. It then runs the main window with
 * options taken from the command line, and closes the splash when the window reports that its
 * programs are loaded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlroZo.Core;
using AlroZo.UI;

namespace AlroZo
{
    static class Program
    {
        /// <summary>
        /// 命令行：/updated &lt;版本&gt; —— 安装程序完成在线更新后启动轻卸时传入，启动后提示已更新；
        /// /offline —— 不联网检查更新和公告。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 没接住的异常：界面线程的交给错误报告对话框，其它线程的先存下崩溃记录，下次启动时询问
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { if (e.ExceptionObject is Exception ex) Diag.SaveCrash(ex); };
            // Exceptions on the UI thread go to ErrorReporter, not to the unhandled-exception
            // handler above.
            Application.ThreadException += (s, e) => ErrorReporter.OnUiException(e.Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Called before the mutex check, so it runs both in the first instance and in any
            // later one.
            SplashForm.RegisterShowMessage();
            // The mutex stays owned until Application.Run returns and the using block disposes it.
            using (var mutex = new Mutex(true, "AlroZo.SingleInstance", out bool first))
            {
                // 已经在运行：通知它到前台，本进程退出
                if (!first) { SplashForm.ShowRunningInstance(); return; }

                // 启动画面显示期间就开始扫描，主窗口首次加载直接用它的结果
                MainForm.Prefetch = Task.Run(() => AppScanner.Scan());
                var splash = new SplashForm();
                splash.Show();
                // Paints the splash right away, before the main form is built.
                splash.Update();

                // The value after "/updated" is used: {"/updated","2.1"} gives "2.1". If
                // "/updated" is the last argument, UpdatedTo stays null.
                int i = Array.FindIndex(args, a => a.Equals("/updated", StringComparison.OrdinalIgnoreCase));
                var form = new MainForm
                {
                    UpdatedTo = i >= 0 && i + 1 < args.Length ? args[i + 1] : null,
                    CheckUpdates = !args.Any(a => a.Equals("/offline", StringComparison.OrdinalIgnoreCase)),
                };
                form.AppsLoaded += (s, e) =>
                {
                    // Skips closing if the splash has already been disposed.
                    if (splash.IsDisposed) return;
                    splash.Close();
                    form.Activate();
                };
                Application.Run(form);
            }
        }
    }
}
