using commons;
using kabala.ui;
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

            DialogParts.Setup(this, stat.title, 420, 120);

            Label lbl_message = DialogParts.NewLabel("lbl_message", KLanguage.getValue("k.job.errorcount", stat.errorDatas.Count.ToString()), 16, 16, 388);
            Label lbl_number = DialogParts.NewLabel("lbl_number", stat.totalnumber, 16, 42, 388);

            Button btn_retry = DialogParts.NewButton("btn_retry", KLanguage.getValue("k.retry"), 88, 78, 100, DialogResult.OK);
            btn_detail = DialogParts.NewButton("btn_detail", KLanguage.getValue(Message.k_errorinfo), 196, 78, 100, DialogResult.Yes);
            btn_detail.Visible = false;
            Button btn_close = DialogParts.NewButton("btn_close", KLanguage.getValue("k.cancel"), 304, 78, 100, DialogResult.Cancel);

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
        public void ShowErrorInParentWindow(bool show)
        {
            btn_detail.Visible = show;
        }
    }
}
