using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using System;
using System.Drawing;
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
            this.Text = KLanguage.getValue("k.msgremind");
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ClientSize = new Size(420, 160);

            string username = KabalaApis.getUidName(node.lockuser);
            if (username == null || username.Length == 0)
            {
                username = node.lockuser;
            }

            Label lbl_name = newLabel("lbl_name", node.getShowName(), 16);
            Label lbl_lockuser = newLabel("lbl_lockuser", KLanguage.getValue("e.filelocked") + ": " + username, 40);
            Label lbl_locktime = newLabel("lbl_locktime", KLanguage.getValue("k.lock.time") + ": " + formatLockTime(node.locktime), 64);
            Label lbl_question = newLabel("lbl_question", KLanguage.getValue(isFile ? "k.lock.openlocal" : "k.lock.opendownload"), 88);

            Button btn_readonly = new Button();
            btn_readonly.Name = "btn_readonly";
            btn_readonly.Text = KLanguage.getValue("k.ok");
            btn_readonly.Location = new Point(206, 120);
            btn_readonly.Size = new Size(95, 28);
            btn_readonly.DialogResult = DialogResult.Yes;

            Button btn_cancel = new Button();
            btn_cancel.Name = "btn_cancel";
            btn_cancel.Text = KLanguage.getValue("k.cancel");
            btn_cancel.Location = new Point(309, 120);
            btn_cancel.Size = new Size(95, 28);
            btn_cancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(lbl_name);
            this.Controls.Add(lbl_lockuser);
            this.Controls.Add(lbl_locktime);
            this.Controls.Add(lbl_question);
            this.Controls.Add(btn_readonly);
            this.Controls.Add(btn_cancel);
            this.AcceptButton = btn_readonly;
            this.CancelButton = btn_cancel;
        }

        private static Label newLabel(string name, string text, int top)
        {
            Label label = new Label();
            label.Name = name;
            label.Text = text;
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Location = new Point(16, top);
            label.Size = new Size(388, 20);
            return label;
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
