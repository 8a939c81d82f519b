/*
 * Provides a small, non-maximizable window kept out of the taskbar, centered on screen and hidden
 * after construction, whose whole client area is a ChromiumWebBrowser exposed through the public
 * webview field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;
using com.zalsalio.kabala.commons;

namespace kabaladriver {
    public class Webview : Form {
        public  ChromiumWebBrowser webview;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent runs first with a designer size of 800 by 450, which the Width and
        /// Height set below replace.
        /// </summary>
        public Webview(string title) {
            InitializeComponent();
            string iconpath = KCommonTools.getExeParentPath() + "/logo.ico";
            if (KFileTools.isFile(iconpath)) {
                Icon = Icon.ExtractAssociatedIcon(iconpath);
            }
            ShowInTaskbar = false;
            WindowState = FormWindowState.Normal;
            MaximizeBox = false;
            Width = 375;
            Height = 510;
            StartPosition = FormStartPosition.CenterScreen;
            Text = title;
            
            CheckForIllegalCrossThreadCalls = false;
            webview = new ChromiumWebBrowser("http://www.baidu.com", null);
            webview.Dock = DockStyle.Fill;
            webview.BackColor = Color.Black;
            webview.Padding = new Padding(0, 0, 0, 0);
            webview.Margin = new Padding(0, 0, 0, 0);
            Controls.Add(webview);
            Hide();
        }

        private void Webview_Load(object sender, EventArgs e) {

        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Disposes the designer container only when disposing; the base call handles the form
            // and its controls.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
                this.SuspendLayout();
                // 
                // Webview
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(800, 450);
                this.Name = "Webview";
                this.Text = "Webview";
                this.Load += new System.EventHandler(this.Webview_Load);
                this.ResumeLayout(false);

        }
    }
}
