using System;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    public class KFrom
    {
        /// <summary>
        /// Shows the dialog modally on top, owned by the main window and on the main window's
        /// thread, from whatever thread calls, and returns its result. Without a usable main window
        /// (none yet, disposed, or no handle) the dialog is shown on the calling thread with no
        /// owner.
        /// </summary>
        public static DialogResult ShowDialongOnMain(Form owner, Form dialog)
        {
            if (owner == null || owner.IsDisposed || !owner.IsHandleCreated)
            {
                dialog.TopMost = true;
                return dialog.ShowDialog();
            }
            if (owner.InvokeRequired)
            {
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => ShowDialongOnMain(owner, dialog)));
            }
            // A dialog that ended and closed itself before its turn came (a download done while
            // the main window was busy) already holds its result.
            if (dialog.IsDisposed)
            {
                return dialog.DialogResult;
            }
            dialog.TopMost = true;
            dialog.BringToFront();
            // A hidden or minimized owner would hide the dialog with it (the main window may sit
            // in the tray), so the dialog is then shown on the owner's thread without an owner.
            if (!owner.Visible || owner.WindowState == FormWindowState.Minimized)
            {
                return dialog.ShowDialog();
            }
            return dialog.ShowDialog(owner);
        }
    }
}
