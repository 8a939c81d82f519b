/*
 * Hosts a CefSharp browser in a fixed-size WinForms window opened at a given URL, with extra
 * window style bits, a keyboard handler and a way to run script in the page. The constructor
 * builds the browser and docks it to fill the form, and Load then adds system-menu and minimize
 * bits to the window style. A user's close becomes a hide, visibility changes are marshalled to
 * the form's thread, and invokeJS either blocks for a script's result or returns at once.
 */
using CefSharp;
using CefSharp.Enums;
using CefSharp.WinForms;
using com.zalsalio.kabala.commons;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static CefSharp.WebBrowserExtensions;

namespace kabaladriver
{
    public class CommonForm : Form
    {
        /// <summary>
        /// Refers to the form itself; the constructor sets it to this.
        /// </summary>
        public CommonForm window;
        public ChromiumWebBrowser chromeBrowser;
        private IContainer components;


        # region 阴影
        protected override CreateParams CreateParams
        {
            get
            {
                const int CS_DropSHADOW = 0x20000;   

                CreateParams parems = base.CreateParams;

                // The constant is ORed into the style bits the base class would use, and every
                // other bit is kept.
                parems.Style |= CS_DropSHADOW;
                return parems;
            }
        }
        public void SetForm()
        {
            const int conWS_SYSMENU = 0x00080000;        
            const int conWS_MINIMIZEBOX = 0x00020000;    

            // Index -16 is GWL_STYLE. The current style is read first, so the OR below adds the
            // two bits without dropping any that are already set.
            int windowlong = GetWindowLong(new HandleRef(this, this.Handle), -16);

            SetWindowLong(new HandleRef(this, this.Handle), -16, windowlong | conWS_SYSMENU | conWS_MINIMIZEBOX);
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public extern static int GetWindowLong(HandleRef hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public extern static IntPtr SetWindowLong(HandleRef hWnd, int nIndex, int dwNewLong);

        #endregion
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="url"></param>
        public CommonForm(string url,String text)
        {
            InitializeComponent();
            // The icon file beside the executable replaces the resource icon only when that file
            // exists.
            string iconfile = KCommonTools.getExeParentPath() + "/logo.ico";

            if (KFileTools.isFile(iconfile))
            {
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(iconfile);
            }

            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Normal;
            this.MaximizeBox = false;
             
            // These override the 800x450 client size set in InitializeComponent, so the window
            // opens 375 by 510 pixels overall.
            this.Width = 375;
            this.Height = 510;

            //Normal中间显示，CenterScreen窗口显示在屏幕正中间，
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = text;
            // InitializeComponent also subscribes CommonForm_Load, so SetForm runs twice on load.
            // ORing the same bits a second time changes nothing.
            this.Load += new EventHandler(CommonForm_Load);
            this.FormClosed += new FormClosedEventHandler(CommonForm_Disposed);
            // Turns off the WinForms cross-thread access check, so a call from another thread is
            // not stopped with an exception.
            CheckForIllegalCrossThreadCalls = false;
            this.window = this;
            chromeBrowser = new ChromiumWebBrowser(url);
            //打开后自动填充窗体
            chromeBrowser.Dock = DockStyle.Fill;
            chromeBrowser.BackColor = System.Drawing.Color.Black;
            chromeBrowser.Padding = new Padding(0,0,0,0);
            chromeBrowser.Margin = new Padding(0,0,0,0);
            chromeBrowser.KeyboardHandler = new CEFKeyBoardHander();

            //将CefSharp添加到窗体中
            this.Controls.Add(chromeBrowser);
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps the form alive, so the user's close only hides it.
            e.Cancel = true;
            this.Hide();
            new Thread(new ThreadStart(delegate
            {
                try 
                { 
                    chromeBrowser.GetBrowser().CloseBrowser(true); 
                }
                catch { }
                try
                {
                    if (chromeBrowser != null)
                    {
                        chromeBrowser.Dispose();
                    }
                    this.Close();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Showing or hiding is done on the window's own thread, as the page's calls and the IPC
        /// service arrive on other threads.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { base.SetVisibleCore(value); });
                return;
            }
            base.SetVisibleCore(value);
        }

        private void CommonForm_Load(object sender, EventArgs e)
        {
            SetForm();
        }
  

        public void RegisterJsObject(string name, Object objectToBind)
        {
            // Registration is skipped when the browser field is null.
            if (chromeBrowser != null)
            {
                chromeBrowser.RegisterJsObject(name, objectToBind);
            }
        }


        /// <summary>
        /// 窗体关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommonForm_Disposed(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// With wait true, blocks the calling thread until the script finishes and returns its
        /// result as text, or an empty string when the result is null. With wait false, starts the
        /// script and returns null at once. Any exception is logged and yields null.
        /// </summary>
        public string invokeJS(string js,bool wait)
        {
            try
            {
                if (wait)
                {
                    Task<JavascriptResponse> task = chromeBrowser.EvaluateScriptAsync(js);
                    task.Wait();
                    if(task.Result.Result != null)
                    {
                        return task.Result.Result.ToString();
                    }
                    return "";
                }
                else
                {
                    chromeBrowser.EvaluateScriptAsync(js);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                return null;
            }
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommonForm));
            this.SuspendLayout();
            // 
            // CommonForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CommonForm";
            this.Text = "CommonForm";
            this.Load += new System.EventHandler(this.CommonForm_Load);
            this.ResumeLayout(false);
        }
    }
}
