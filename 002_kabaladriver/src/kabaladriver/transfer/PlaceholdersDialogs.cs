// PLACEHOLDER: declarations only, so that the tree compiles; replaced by the real classes.
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.ui;
using System;
using System.Text;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    public class OpenConflictDialog : Form
    {
        public delegate void MyDownload(string filepath, string spacepath, KabalaUploader.ProgressEventReportDelegate report);
        public delegate Spacenode MyUpload(string filepath, string spacepath, KabalaUploader.ProgressEventReportDelegate report);
        public OpenConflictDialog(string localpath, Spacenode node, string showversion, MyDownload download, MyUpload upload) { throw new NotImplementedException(); }
    }
}

namespace kabaladriver.dokan
{
    public class ErrorDataControl
    {
        public ErrorDataControl(CommonForm form, JobInterface job) { throw new NotImplementedException(); }
    }
}

