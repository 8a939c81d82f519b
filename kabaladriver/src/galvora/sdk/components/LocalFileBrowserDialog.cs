/*
 * Lets the caller pick one or more files through the system open-file dialog while this form is
 * sized to zero and hidden. It works in two levels. An instance built with showBrowserDialog false
 * shows, on Load, a nested instance with the flag true, passing on the multiselect setting. The
 * nested instance opens the OpenFileDialog, keeps the chosen names and closes with the dialog's
 * result. The outer instance copies those names and that result, then closes, after which
 * SelectFileNames and IsDialogResultOk report them.
 */
using commons;
using galvora.sdk.components;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace galvora.sdk.components
{
    public class LocalFileBrowserDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Null until the file dialog returns OK, so SelectFileNames gives null, not an empty
        /// array, after a cancel.
        /// </summary>
        string[] selectpath = null;
        public Boolean showBrowserDialog = false;
        /// <summary>
        /// Passed to the nested instance and from there to OpenFileDialog.Multiselect; when false
        /// the returned array holds at most one name.
        /// </summary>
        public Boolean ismultiselect = false;
        public LocalFileBrowserDialog(bool ismultiselect)
        {
            InitializeComponent();
            this.ismultiselect = ismultiselect;
            TopMost = true;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
        }
        public LocalFileBrowserDialog(bool showBrowserDialog, bool ismultiselect)
        {
            InitializeComponent();
            TopMost = true;
            this.showBrowserDialog = showBrowserDialog;
            this.ismultiselect = ismultiselect;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
        }
        private void LocalFileBrowserDialog_Load(object sender, EventArgs e)
        {
            if (showBrowserDialog)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = ismultiselect;
                DialogResult result = openFileDialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    // FileNames is used even for a single selection, so a pick of one file yields
                    // a one-element array.
                    selectpath = openFileDialog.FileNames;
                }
                // The dialog's result becomes this form's result, so Cancel in the picker reaches
                // the outer instance as Cancel.
                DialogResult = result;
                this.Close();
            }
            else
            {
                // Carries ismultiselect into the nested instance so its OpenFileDialog gets the
                // same setting as requested here.
                LocalFileBrowserDialog galvoraBrowserDialog = new LocalFileBrowserDialog(true, ismultiselect);
                DialogResult result = galvoraBrowserDialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    selectpath = galvoraBrowserDialog.SelectFileNames();
                }
                DialogResult = result;
                this.Close();
            }
        }



        private void btn_cancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        

        public String[] SelectFileNames()
        {
            return this.selectpath;
        }

        public bool IsDialogResultOk()
        {
            return DialogResult == DialogResult.OK;
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码


        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // GalvoraBrowserDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "GalvoraBrowserDialog";
            this.Text = "GalvoraBrowserDialog";
            this.Load += new System.EventHandler(this.LocalFileBrowserDialog_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
