/*
 * Lets the caller pick a folder through the system folder picker while this form itself is sized
 * to zero and hidden. It works in two levels. An instance built with showBrowserDialog false
 * creates, on Load, a second instance with the flag set to true and shows it modally with itself
 * as owner. That inner instance, on its own Load, opens the FolderBrowserDialog, keeps the chosen
 * path, takes the picker's result as its DialogResult and closes. The outer instance then copies
 * the path and result and closes, and SelectPath and IsDialogResultOk report them.
 */
using commons;
using galvora.sdk.components;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace galvora.sdk.components
{
    public class LocalBrowserDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Stays an empty string unless the picker returns OK, so after a cancel SelectPath gives
        /// "" rather than null.
        /// </summary>
        String selectpath = "";
        /// <summary>
        /// Chooses the Load branch: true opens the folder picker directly, false nests a second
        /// instance that does.
        /// </summary>
        public Boolean showBrowserDialog = false;
        public LocalBrowserDialog()
        {
            InitializeComponent();
            TopMost = true;
            this.BringToFront();
            // The form only serves as the owner window for the picker, so it is given zero size
            // and hidden.
            this.Height = 0;
            this.Width = 0;
            this.Hide();
        }
        public LocalBrowserDialog(bool showBrowserDialog)
        {
            InitializeComponent();
            TopMost = true;
            this.showBrowserDialog = showBrowserDialog;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
        }
        private void LocalBrowserDialog_Load(object sender, EventArgs e)
        {
            if (showBrowserDialog)
            {
                FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();
                // Show the FolderBrowserDialog.
                DialogResult result = folderBrowserDialog1.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    this.selectpath = folderBrowserDialog1.SelectedPath;
                }
                // Copying the picker's result means a Cancel in the picker surfaces as Cancel here
                // and, through the outer instance, to the caller.
                DialogResult = result;
                this.Close();
            }
            else
            {
                // Built with true, so its Load takes the branch above; only its path and
                // DialogResult come back to this instance.
                LocalBrowserDialog galvoraBrowserDialog = new LocalBrowserDialog(true);
                DialogResult result = galvoraBrowserDialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    this.selectpath = galvoraBrowserDialog.SelectPath();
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


        public String SelectPath()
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
            this.Load += new System.EventHandler(this.LocalBrowserDialog_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
