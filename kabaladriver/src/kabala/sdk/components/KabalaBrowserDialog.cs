/*
 * Shows a fixed-size, centred, top-most selection window hosting a MyTreeControl that fills the
 * client area, with OK and Cancel buttons added along the bottom when the form loads. The
 * constructor arguments includeFile, singleModel and an optional space string go straight to
 * MyTreeControl, with true as its third argument. Pressing OK copies one result and a set of
 * checked entries from the tree control into fields, sets DialogResult to OK, then closes and
 * disposes the form. SelectPath and SelectPaths read those fields afterwards, and Cancel leaves
 * both at their defaults.
 */
using commons;
using galvora.sdk.components;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace kabala.sdk.components
{
    public class KabalaBrowserDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Filled only by the OK button; stays null after Cancel.
        /// </summary>
        string[] selectpaths;
        private MyTreeControl mtc = null;
        /// <summary>
        /// Empty string unless OK is pressed.
        /// </summary>
        String selectpath = "";
        public KabalaBrowserDialog(bool includeFile, bool singleModel)
        {
            InitializeComponent();
            this.Text = KLanguage.getValue("k.select");
            this.Width = 800;
            this.Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            this.Padding = new Padding(10, 10, 10, 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            mtc = new MyTreeControl(includeFile, singleModel, true, "");
            mtc.Dock = DockStyle.Fill;
            this.Controls.Add(mtc);
            TopMost = true;
            this.BringToFront();
        }
        /// <summary>
        /// Same as the two-argument constructor except that space is passed to MyTreeControl
        /// instead of an empty string.
        /// </summary>
        public KabalaBrowserDialog(bool includeFile, bool singleModel, string space)
        {
            InitializeComponent();
            this.Text = KLanguage.getValue("k.select");
            this.Width = 800;
            this.Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            this.Padding = new Padding(10, 10, 10, 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            mtc = new MyTreeControl(includeFile, singleModel, true, space);
            mtc.Dock = DockStyle.Fill;
            this.Controls.Add(mtc);
            TopMost = true;
            this.BringToFront();
        }
        private void KabalaBrowserDialog_Load(object sender, EventArgs e)
        {
            // The panel is added after the tree control. WinForms docks later-added controls
            // first, so this bottom strip takes its 35 pixels before the Fill-docked tree takes
            // the rest, and the buttons are not covered.
            FlowLayoutPanel flp = new FlowLayoutPanel();
            flp.FlowDirection = FlowDirection.RightToLeft;
            flp.Height = 35;
            flp.Dock = DockStyle.Bottom;
            this.Controls.Add(flp);

            Button btn_cancel = new Button();
            // Both buttons share this height: the default button height plus 8 pixels.
            int btnh = btn_cancel.Height + 8;
            btn_cancel.Height = btnh;
            btn_cancel.Text = KLanguage.getValue("k.cancel");
            btn_cancel.FlatStyle = FlatStyle.Flat;
            btn_cancel.FlatAppearance.BorderColor = Color.DarkGray;
            btn_cancel.Click += new EventHandler(btn_cancel_Click);
            // With RightToLeft flow the first button added sits at the right edge, so Cancel ends
            // up rightmost and OK to its left.
            flp.Controls.Add(btn_cancel);
            Button btn_select = new Button();
            btn_select.Height = btnh;
            btn_select.Text = KLanguage.getValue("k.ok");
            btn_select.FlatStyle = FlatStyle.Flat;
            btn_select.FlatAppearance.BorderColor = Color.DarkGray;
            btn_select.Click += new EventHandler(btn_select_Click);
            flp.Controls.Add(btn_select);
        }
        private void btn_cancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
            this.Dispose();
        }
        private void btn_select_Click(object sender, EventArgs e)
        {
            // Both values are read before Dispose, because the tree control is a child of this
            // form and is disposed along with it.
            this.selectpath = this.mtc.getDialogResult();
            this.selectpaths = this.mtc.getDialogCheckboxs();
            DialogResult = DialogResult.OK;
            this.Close();
            this.Dispose();
        }
        /// <summary>
        /// Returns the stored field, so it still works after the form has been closed and disposed
        /// by the button handlers.
        /// </summary>
        public String SelectPath()
        {
            return selectpath;
        }

        public string[] SelectPaths()
        {
            return selectpaths;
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
            // KabalaBrowserDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "KabalaBrowserDialog";
            this.Text = "KabalaBrowserDialog";
            this.Load += new System.EventHandler(this.KabalaBrowserDialog_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
