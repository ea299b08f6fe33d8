using System;
using AlroZo.Core;

namespace AlroZo.UI
{
    // Central crash handler: an unhandled UI exception gets reported, then the
    // user is asked whether to send it. Guarded so a crash while already
    // showing this dialog can't re-enter.
    internal static class ErrorReporter
    {
        private static bool showing;

        public static void OnUiException(Exception ex)
        {
            if (showing) return;
            showing = true;
            try
            {
                // May be null when no form is active. Both dialogs then open without an owner.
                var owner = System.Windows.Forms.Form.ActiveForm;
                // Unwrap first so the dialog shows the inner exception's message.
                string msg = Diag.Unwrap(ex).Message;
                // The summary is built from the original exception, while the message shown comes
                // from the unwrapped one.
                var choice = System.Windows.Forms.MessageBox.Show(owner,
                    "轻卸遇到了一个问题：\n" + Diag.Summarize(ex) + "\n\n" + msg +
                    "\n\n要把错误信息发给开发者，帮助修复这个问题吗？",
                    "轻卸",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                // Declining still passes through finally, which clears the guard so later crashes
                // are reported.
                if (choice != System.Windows.Forms.DialogResult.Yes) return;
                var fb = new FeedbackReport();
                // The whole exception is attached, not the unwrapped one.
                fb.AttachError(ex);
                using (var dlg = new FeedbackForm(fb)) dlg.ShowDialog(owner);
            }
            catch { /* never let the crash reporter crash */ }
            finally { showing = false; }
        }
    }
}
