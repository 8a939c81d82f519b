// PLACEHOLDER: declarations only, so that the tree compiles; replaced by the real classes.
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.ui;
using System;
using System.Text;
using System.Windows.Forms;

namespace kabaladriver.dokan
{
    public class ErrorDataControl
    {
        public ErrorDataControl(CommonForm form, JobInterface job) { throw new NotImplementedException(); }
    }
}

