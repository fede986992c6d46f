/*
 * Holds sync UI helpers: one warns when the last sync time is later than the current clock, and
 * the others turn RTF into plain text through a single shared RichTextBox. The control is created,
 * used and disposed only inside delegates run through the main form's Invoke, so it lives on the
 * UI thread. The lock makes concurrent callers take turns on it.
 */
using System;

using System.Windows.Forms;
using FTM.Shared;

namespace FTM.Sync.Shared
{
    public static class SyncHelper
    {
        /// <summary>
        /// Locks for whole app.
        /// </summary>
        readonly private static object _richTextBoxLock = new object();

        private static RichTextBox _richTextBox;

        /// <summary>
        /// Checks whether local time is wrong.
        /// </summary>
        public static bool CheckLocalTimeWrong(FtmSyncState state)
        {
            // LastSync is compared with UTC time; a last sync at 12:00 UTC while the clock reads
            // 11:00 UTC means the clock is behind, so the message is shown and true is returned.
            if (state != null && state.LastSync > DateTime.UtcNow)
            {
                MessageBox.Show(GlobalStrings.TimeProblemText, GlobalStrings.TimeProblemTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts Rtf into text.
        /// </summary>
        public static string ConvertRtfIntoText(string rtfDocument)
        {
            if (string.IsNullOrWhiteSpace(rtfDocument))
            {
                return string.Empty;
            }

            string result = rtfDocument;
            lock (_richTextBoxLock)
            {
                // The control is created on the UI thread so that later Invoke calls touch it from
                // the thread that owns it.
                if (_richTextBox == null)
                {
                    // to avid thread's racing
                    FTMApplicationContext.Instance.MainForm.Invoke(new Action(() =>
                    {
                        _richTextBox = new RichTextBox();
                    }));
                }

                // Invoke blocks until the delegate finishes, so result is set before the lock is
                // released. If the conversion throws, such as on text that isn't valid RTF, the
                // original input is returned unchanged.
                try
                {
                    var task = new Action(() =>
                    {
                        _richTextBox.Rtf = rtfDocument;
                        result = _richTextBox.Text;
                    });

                    FTMApplicationContext.Instance.MainForm.Invoke(task);
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Disposes _richTextBox.
        /// </summary>
        public static void ClearRtfControl()
        {
            // The field is reset to null after disposal, so a later conversion creates a new
            // control.
            if (_richTextBox == null)
            {
                return;
            }

            var task = new Action(() =>
            {
                // Checked again inside the UI-thread delegate, since the field may have changed
                // between the outer check and the Invoke.
                if (_richTextBox == null || _richTextBox.IsDisposed)
                {
                    return;
                }

                _richTextBox.Dispose();
                _richTextBox = null;
            });

            FTMApplicationContext.Instance.MainForm.Invoke(task);
        }
    }

}
