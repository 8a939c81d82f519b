using commons;
using com.zalsalio.kabala.commons;
using System;
using System.Windows.Forms;

namespace kabala.sdk.components
{
    public partial class TopForm : Form
    {
        private Form shellForm;

        /// <summary>
        /// Zero-sized, hidden, topmost host. Its Load handler shows shellForm modally as an owned
        /// dialog.
        /// </summary>
        public TopForm(Form shellForm)
        {
            InitializeComponent();
            this.shellForm = shellForm;
            this.TopMost = true;
            this.Height = 0;
            this.Width = 0;

            this.Hide();
        }

        private void TopForm_Load(object sender, EventArgs e)
        {
            shellForm.Visible = false;
            shellForm.Owner = this;
            // Blocks until shellForm closes. A modal form is not disposed on close, so it is
            // disposed below, then this host closes too.
            shellForm.ShowDialog(this);
            try
            {
                if (!shellForm.IsDisposed)
                {
                    KLogs.info("检测到form 没有 Disposed");
                    shellForm.Hide();
                    shellForm.Close();
                    shellForm.Dispose();
                }
            }
            catch (Exception ex) {
                KLogs.error(ex);
            }
            this.Close();
        }
    }
}
