using commons;
using kabala.ui;
using System.Drawing;
using System.Windows.Forms;
using Message = commons.Message;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Shown after a job that ended with per-item errors: says how many items failed and answers
    /// OK to retry them, Yes to see the error details, Cancel to close.
    /// </summary>
    public class ProcessConflictForm : Form
    {
        private Button btn_detail;

        public ProcessConflictForm(JobInterface job)
        {
            JobStat stat = job.stat();

            this.Text = stat.title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ClientSize = new Size(420, 120);

            Label lbl_message = new Label();
            lbl_message.Name = "lbl_message";
            lbl_message.Text = KLanguage.getValue("k.job.errorcount", stat.errorDatas.Count.ToString());
            lbl_message.AutoSize = false;
            lbl_message.Location = new Point(16, 16);
            lbl_message.Size = new Size(388, 20);

            Label lbl_number = new Label();
            lbl_number.Name = "lbl_number";
            lbl_number.Text = stat.totalnumber;
            lbl_number.AutoSize = false;
            lbl_number.AutoEllipsis = true;
            lbl_number.Location = new Point(16, 42);
            lbl_number.Size = new Size(388, 20);

            Button btn_retry = newButton("btn_retry", KLanguage.getValue("k.retry"), 88, DialogResult.OK);
            btn_detail = newButton("btn_detail", KLanguage.getValue(Message.k_errorinfo), 196, DialogResult.Yes);
            btn_detail.Visible = false;
            Button btn_close = newButton("btn_close", KLanguage.getValue("k.cancel"), 304, DialogResult.Cancel);

            this.Controls.Add(lbl_message);
            this.Controls.Add(lbl_number);
            this.Controls.Add(btn_retry);
            this.Controls.Add(btn_detail);
            this.Controls.Add(btn_close);
            this.AcceptButton = btn_retry;
            this.CancelButton = btn_close;
        }

        /// <summary>
        /// With true the error details are offered, and shown by the caller (the parent window)
        /// when this form answers Yes; with false, as by default, they are not offered.
        /// </summary>
        public void ShowErrorInParentWindow(bool b)
        {
            btn_detail.Visible = b;
        }

        private Button newButton(string name, string text, int left, DialogResult result)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Location = new Point(left, 78);
            button.Size = new Size(100, 28);
            button.DialogResult = result;
            return button;
        }
    }
}
