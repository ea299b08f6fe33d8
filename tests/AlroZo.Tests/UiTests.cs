/*
 * Opens the real progress window and checks that ProgressForm.Run runs its work on another thread,
 * hands the work's result back to the caller, and rethrows an exception from the work with its own
 * type and message.
 */
using System;
using System.Threading;
using AlroZo.UI;
using Xunit;

namespace AlroZo.Tests
{
    // 打开真实的进度窗口：需要图形界面（这里在 Xvfb 下运行）。
    public class UiTests
    {
        [Fact]
        public void ProgressForm_ReturnsWorkResultFromAnotherThread()
        {
            int caller = Thread.CurrentThread.ManagedThreadId;
            int worker = ProgressForm.Run(null, "正在扫描残留", "正在准备扫描…", (p, ct) =>
            {
                p.Report("正在扫描…");
                return Thread.CurrentThread.ManagedThreadId;
            });
            Assert.NotEqual(caller, worker);
        }

        [Fact]
        public void ProgressForm_PassesOnWorkException()
        {
            var ex = Assert.Throws<InvalidOperationException>(() =>
                ProgressForm.Run<int>(null, "正在清理", "正在清理残留…", (p, ct) => throw new InvalidOperationException("磁盘已满")));
            Assert.Equal("磁盘已满", ex.Message);
        }
    }
}
