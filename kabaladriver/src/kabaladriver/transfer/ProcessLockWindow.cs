using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using System;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Tells that another user holds the file's lock, who and since when, and asks whether to open
    /// it read-only: Yes opens it read-only, Cancel (or closing the window) does not open it.
    /// isFile tells whether a local copy exists (opened as it is) or must first be downloaded.
    /// </summary>
    public class ProcessLockWindow : Form
    {
        public ProcessLockWindow(Spacenode node, bool isFile)
        {
            DialogParts.Setup(this, KLanguage.getValue("k.msgremind"), 420, 160);

            string username = KabalaApis.getUidName(node.lockuser);
            if (username == null || username.Length == 0)
            {
                username = node.lockuser;
            }

            Label lbl_name = DialogParts.NewLabel("lbl_name", node.getShowName(), 16, 16, 388);
            Label lbl_lockuser = DialogParts.NewLabel("lbl_lockuser", KLanguage.getValue("e.filelocked") + ": " + username, 16, 40, 388);
            Label lbl_locktime = DialogParts.NewLabel("lbl_locktime", KLanguage.getValue("k.lock.time") + ": " + formatLockTime(node.locktime), 16, 64, 388);
            Label lbl_question = DialogParts.NewLabel("lbl_question", KLanguage.getValue(isFile ? "k.lock.openlocal" : "k.lock.opendownload"), 16, 88, 388);
            Button btn_readonly = DialogParts.NewButton("btn_readonly", KLanguage.getValue("k.ok"), 206, 120, 95, DialogResult.Yes);
            Button btn_cancel = DialogParts.NewButton("btn_cancel", KLanguage.getValue("k.cancel"), 309, 120, 95, DialogResult.Cancel);

            this.Controls.Add(lbl_name);
            this.Controls.Add(lbl_lockuser);
            this.Controls.Add(lbl_locktime);
            this.Controls.Add(lbl_question);
            this.Controls.Add(btn_readonly);
            this.Controls.Add(btn_cancel);
            this.AcceptButton = btn_readonly;
            this.CancelButton = btn_cancel;
        }

        /// <summary>
        /// The server gives the lock time as UTC "yyyyMMddHHmmss"; it is shown in local time. Any
        /// other form is shown as it is.
        /// </summary>
        private static string formatLockTime(string locktime)
        {
            if (locktime == null || locktime.Length == 0)
            {
                return "";
            }
            try
            {
                DateTime utc = KTimeTools.GetDateTimeFromTimeNumber(locktime, 0);
                return KTimeTools.formatDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());
            }
            catch (Exception)
            {
                return locktime;
            }
        }
    }
}
