using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabaladriver.dokan;
using System;
using System.Threading;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Shown when a file is opened for writing while both its cached copy and the server's copy
    /// have changed. Each way out that leaves a file to open answers OK: download the server's
    /// version over the local copy, upload the local copy as a new version, or open the local copy
    /// as it is. Cancel (or closing the window) opens nothing; a download or upload that fails
    /// answers Abort, which opens nothing either.
    /// </summary>
    public class OpenConflictDialog : Form
    {
        public delegate void MyDownload(string filepath, string spacepath, KabalaUploader.ProgressEventReportDelegate report);
        public delegate Spacenode MyUpload(string filepath, string spacepath, KabalaUploader.ProgressEventReportDelegate report);

        private string localpath;
        private Spacenode node;
        private MyDownload download;
        private MyUpload upload;
        private bool busy = false;
        private ProgressBar progressBar;
        private Button btn_download;
        private Button btn_upload;
        private Button btn_openlocal;
        private Button btn_cancel;

        /// <summary>
        /// showversion is the server version the local copy was made from, empty when unknown.
        /// </summary>
        public OpenConflictDialog(string localpath, Spacenode node, string showversion, MyDownload download, MyUpload upload)
        {
            this.localpath = localpath;
            this.node = node;
            this.download = download;
            this.upload = upload;

            DialogParts.Setup(this, KLanguage.getValue("k.conflict.title"), 520, 160);

            string version = KLanguage.getValue("k.conflict.serverversion", serverVersion(node));
            if (showversion != null && showversion.Length > 0)
            {
                version += ", " + KLanguage.getValue("k.conflict.localversion", showversion);
            }
            Label lbl_name = DialogParts.NewLabel("lbl_name", node.getShowName(), 16, 16, 488);
            Label lbl_message = DialogParts.NewLabel("lbl_message", KLanguage.getValue("k.conflict.both"), 16, 40, 488);
            Label lbl_version = DialogParts.NewLabel("lbl_version", version, 16, 64, 488);

            progressBar = DialogParts.NewProgressBar(16, 90, 488, 18);
            progressBar.Visible = false;

            btn_download = DialogParts.NewButton("btn_download", KLanguage.getValue("k.conflict.download"), 16, 120, 116);
            btn_download.Click += (sender, e) => transfer(true);
            btn_upload = DialogParts.NewButton("btn_upload", KLanguage.getValue("k.conflict.upload"), 140, 120, 116);
            btn_upload.Click += (sender, e) => transfer(false);
            btn_openlocal = DialogParts.NewButton("btn_openlocal", KLanguage.getValue("k.conflict.openlocal"), 264, 120, 116, DialogResult.OK);
            btn_cancel = DialogParts.NewButton("btn_cancel", KLanguage.getValue("k.cancel"), 388, 120, 116, DialogResult.Cancel);

            this.Controls.Add(lbl_name);
            this.Controls.Add(lbl_message);
            this.Controls.Add(lbl_version);
            this.Controls.Add(progressBar);
            this.Controls.Add(btn_download);
            this.Controls.Add(btn_upload);
            this.Controls.Add(btn_openlocal);
            this.Controls.Add(btn_cancel);
            this.CancelButton = btn_cancel;

            this.FormClosing += OpenConflictDialog_FormClosing;
        }

        private static string serverVersion(Spacenode node)
        {
            if (node.versions == null || node.versions.Count == 0)
            {
                return "";
            }
            return node.versions[0].getShowVersion();
        }

        /// <summary>
        /// A transfer that has begun cannot be stopped, so the window stays until it ends.
        /// </summary>
        private void OpenConflictDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (busy)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs the download or upload delegate on a worker thread with the progress bar. Success
        /// is judged by the content, since the delegates report no result: after a download the
        /// local file must have the server's hash, after an upload the node read back must have the
        /// local file's hash. On success the node is recorded as the local copy's origin, so that
        /// the next open does not see a conflict.
        /// </summary>
        private void transfer(bool isDownload)
        {
            busy = true;
            btn_download.Enabled = false;
            btn_upload.Enabled = false;
            btn_openlocal.Enabled = false;
            btn_cancel.Enabled = false;
            progressBar.Value = 0;
            progressBar.Visible = true;

            KabalaUploader.ProgressEventReportDelegate report = (sender, args) =>
            {
                if (args.datasize <= 0)
                {
                    return;
                }
                int percent = args.getPercent();
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        progressBar.Value = percent;
                    });
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            };

            Thread t = new Thread(() =>
            {
                bool ok = false;
                try
                {
                    if (isDownload)
                    {
                        download(localpath, node.path, report);
                        ok = KFileTools.getMD5(localpath).Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase);
                        if (ok)
                        {
                            DokanIO.SetLocalSwapInfo(localpath, node);
                        }
                    }
                    else
                    {
                        Spacenode newnode = upload(localpath, node.path, report);
                        ok = newnode != null && KFileTools.getMD5(localpath).Equals(newnode.datahash, StringComparison.CurrentCultureIgnoreCase);
                        if (ok)
                        {
                            DokanIO.SetLocalSwapInfo(localpath, newnode);
                        }
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, localpath, node.path);
                }
                if (!ok)
                {
                    KLogs.info("OpenConflictDialog " + (isDownload ? "下载" : "上传") + "失败", localpath, node.path);
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(node.getShowName(), KLanguage.getValue(isDownload ? "e.downloaderr" : "k.uploadfailed"));
                }
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        busy = false;
                        progressBar.Value = ok ? 100 : progressBar.Value;
                        this.DialogResult = ok ? DialogResult.OK : DialogResult.Abort;
                        this.Close();
                    });
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
