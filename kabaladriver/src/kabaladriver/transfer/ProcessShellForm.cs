using com.zalsalio.kabala.commons;
using commons;
using kabala.ui;
using System;
using System.Threading;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Runs a transfer job on a worker thread and shows its progress until it is over, then closes
    /// itself: OK when the job came to its end, Cancel when the user cancelled it, Abort when it
    /// threw (the job's status is then set to Error, which ShowUI reads as "failed outright").
    /// In error mode it runs handleError(), the retry of the failed items, instead of start().
    /// </summary>
    public class ProcessShellForm : Form
    {
        private JobInterface job;
        private bool errorMode;
        private bool isover = false;
        private bool cancelled = false;
        private System.Windows.Forms.Timer timer;
        private Label lbl_src;
        private Label lbl_dest;
        private Label lbl_number;
        private Label lbl_progress;
        private ProgressBar progressBar;
        private Button btn_cancel;

        public ProcessShellForm(JobInterface job) : this(job, false)
        {
        }

        public ProcessShellForm(JobInterface job, bool errorMode)
        {
            this.job = job;
            this.errorMode = errorMode;

            DialogParts.Setup(this, job.stat().title, 480, 176);

            lbl_src = DialogParts.NewLabel("lbl_src", "", 12, 12, 456);
            lbl_dest = DialogParts.NewLabel("lbl_dest", "", 12, 36, 456);
            lbl_number = DialogParts.NewLabel("lbl_number", "", 12, 60, 456);
            lbl_progress = DialogParts.NewLabel("lbl_progress", "", 12, 84, 456);

            progressBar = DialogParts.NewProgressBar(12, 108, 456, 20);

            btn_cancel = DialogParts.NewButton("btn_cancel", KLanguage.getValue("k.cancel"), 378, 138, 90);
            btn_cancel.Click += (sender, e) => cancelJob();

            this.Controls.Add(lbl_src);
            this.Controls.Add(lbl_dest);
            this.Controls.Add(lbl_number);
            this.Controls.Add(lbl_progress);
            this.Controls.Add(progressBar);
            this.Controls.Add(btn_cancel);

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += (sender, e) => showStat();

            this.Shown += ProcessShellForm_Shown;
            this.FormClosing += ProcessShellForm_FormClosing;
        }

        /// <summary>
        /// The job starts only once the window is shown, so that its end can always be reported
        /// back to the window's thread.
        /// </summary>
        private void ProcessShellForm_Shown(object sender, EventArgs e)
        {
            showStat();
            timer.Start();
            // STA, because the job may show its own conflict prompt (ProcessMsgForm) from this thread.
            Thread t = new Thread(runJob);
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private void runJob()
        {
            DialogResult result = DialogResult.OK;
            try
            {
                if (errorMode)
                {
                    job.handleError();
                }
                else
                {
                    job.start();
                }
                if (cancelled)
                {
                    result = DialogResult.Cancel;
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, job.stat().title);
                job.stat().status = JobStatus.Error;
                com.zalsalio.kabala.commons.Tray.ShowErrorInfo(job.stat().title, e.Message);
                result = DialogResult.Abort;
            }
            try
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    finish(result);
                });
            }
            catch (Exception e)
            {
                // The window is already gone.
                KLogs.error(e);
            }
        }

        private void finish(DialogResult result)
        {
            isover = true;
            timer.Stop();
            showStat();
            this.DialogResult = result;
            this.Close();
        }

        private void cancelJob()
        {
            if (cancelled || isover)
            {
                return;
            }
            cancelled = true;
            btn_cancel.Enabled = false;
            job.cancel();
        }

        /// <summary>
        /// The window stays until the job has stopped: closing it while the job runs asks the job
        /// to cancel, and the window then closes itself when the job returns.
        /// </summary>
        private void ProcessShellForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isover)
            {
                e.Cancel = true;
                cancelJob();
            }
        }

        private void showStat()
        {
            JobStat stat = job.stat();
            lbl_src.Text = stat.srcpath;
            lbl_dest.Text = stat.destpath;
            lbl_number.Text = stat.totalnumber;
            lbl_progress.Text = stat.totalprogress + "  " + stat.currentprogress;
            progressBar.Value = Math.Max(0, Math.Min(100, stat.precent));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && timer != null)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
