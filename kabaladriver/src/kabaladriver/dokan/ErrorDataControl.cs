#region

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using kabala.ui;

#endregion
namespace kabaladriver.dokan
{
    /// <summary>
    /// Bound as "dataclient" to the error-detail page (page/errordata.html). The methods are called
    /// from the page; the list goes back by calling a JavaScript function on the form.
    /// </summary>
    class ErrorDataControl
    {
        CommonForm form { get; set; }
        JobInterface job { get; set; }
        public ErrorDataControl(CommonForm form, JobInterface job)
        {
            this.form = form;
            this.job = job;
        }

        /// <summary>
        /// Sends the job's errors to CSharpCallback_ListErrorDatas as an array of
        /// {src, message, dest}. The jobs fill each error as [source, message, destination, ...]:
        /// the delete job gives no destination (dest is then empty) and the download job adds
        /// size and hash, which are left out.
        /// </summary>
        public void listErrorDatas()
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (string[] error in job.stat().errorDatas.ToArray())
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row.Add("src", error.Length > 0 ? error[0] : "");
                row.Add("message", error.Length > 1 ? error[1] : "");
                row.Add("dest", error.Length > 2 ? error[2] : "");
                list.Add(row);
            }
            form.invokeJS("CSharpCallback_ListErrorDatas(" + KJsonTools.ObjectToJson(list) + ")", false);
        }

        /// <summary>
        /// Closes the window on its own thread; the page calls this from the browser's thread.
        /// </summary>
        public void closeWindow()
        {
            form.BeginInvoke((MethodInvoker)delegate
            {
                form.Hide();
                form.Close();
                form.Dispose();
            });
        }
    }
}
