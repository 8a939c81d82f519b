/*
 * A borderless login form that hosts Chromium on page/login.html and exposes LoginControl and
 * ConfigManager to that page's script. The constructor stores the instance in the static window
 * field, which the static helpers used by LoginControl act on. A global mouse hook moves the form:
 * a left press in its top 100 pixels starts a drag, moves reposition it, and a release or
 * deactivation ends the drag. invokeJS runs script in the page. Closing stops the hook and
 * disposes the browser.
 */
using com.zalsalio.kabala.commons;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace kabaladriver
{
    public class LoginWindow : Form
    {
        /// <summary>
        /// This is null until the constructor runs, and every static helper below dereferences it
        /// without a check.
        /// </summary>
        public static LoginWindow window = null;

        /// <summary>
        /// Static and shared: a second LoginWindow would replace the browser that invokeJS and the
        /// close handler use.
        /// </summary>
        private static ChromiumWebBrowser chromeBrowser = null;

        IContainer components;

        /// <summary>
        /// The hook is static, so each constructed form adds another set of handlers to the same
        /// hook.
        /// </summary>
        private static MyMouseHook mousehook = new MyMouseHook();
        private static bool draging = false;                    //是否拖动
        private static int dragPageX = 0;                          //拖动开始时鼠标与当前x轴距离
        private static int dragPageY = 0;                          //拖动开始时鼠标与当前y轴距离

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowLong(HandleRef hWnd, int nIndex);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SetWindowLong(HandleRef hWnd, int nIndex, int dwNewLong);


        /// <summary>
        /// This adds the minimize-box bit to the style the window is created with, even though
        /// FormBorderStyle is None.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style |= 0x00020000; //WS_MINIMIZEBOX
                return cp;
            }
        }

        public void SetForm()
        {
            int WS_SYSMENU = 0x00080000;
            int WS_MINIMIZEBOX = 0x00020000;
            // -16 is the GWL_STYLE index. The current style is read and the bits are ORed in, so
            // the existing style bits are kept.
            int OLDSTYLE = GetWindowLong(new HandleRef(this, this.Handle), (-16));
            SetWindowLong(new HandleRef(this, this.Handle), (-16), OLDSTYLE | WS_SYSMENU | WS_MINIMIZEBOX);
        }

        public LoginWindow()
        {
            InitializeComponent();
            // logo.ico is expected beside the executable; ExtractAssociatedIcon throws if the file
            // is not there.
            Icon = Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            TopLevel = true;//指示是否将窗体显示为应用程序的顶级窗口。 
            // These sizes come after InitializeComponent, so they replace its 800 by 450 client
            // size.
            this.Width = 375;
            this.Height = 510;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen; 
            this.Text = commons.KLanguage.getValue("k.driverlogin");
            Load += LoginWindow_Load;
            FormClosed += LoginWindow_Disposed;
            chromeBrowser = new ChromiumWebBrowser(KCommonTools.getExeParentPath() + "/page/login.html");
            chromeBrowser.Dock = DockStyle.Fill;
            chromeBrowser.BackColor = Color.Black;
            chromeBrowser.Padding = new Padding(0, 0, 0, 0);
            chromeBrowser.Margin = new Padding(0, 0, 0, 0);
            chromeBrowser.KeyboardHandler = new CEFKeyBoardHander();
            this.Controls.Add(chromeBrowser);
            Control.CheckForIllegalCrossThreadCalls = false;
            window = this;


            KLogs.info("设置登陆页面可以拖动相关事件");

            Deactivate += this.Window_Deactivate;
            mousehook.OnMouseMoveActivity += mouse_OnMouseMoveActivity;
            mousehook.OnMouseLeftDownActivity += mouse_OnMouseLeftDownActivity;
            mousehook.OnMouseLeftUpActivity += mouse_OnMouseLeftUpActivity;
            mousehook.Start();

            KGlobal.loginWindow = this;

            // 注册对象
            chromeBrowser.RegisterJsObject("driverclient", new LoginControl());
            chromeBrowser.RegisterJsObject("configclient", new ConfigManager());
        }

        private void LoginWindow_Load(object sender, EventArgs e)
        {
            // SetForm needs a window handle, and that exists once Load fires.
            SetForm();
        }

        /// <summary>
        /// The first block tolerates a browser that never finished starting. The separate second
        /// block lets Dispose run even if closing failed.
        /// </summary>
        private static void LoginWindow_Disposed(object sender, EventArgs e)
        {
            try
            {
                mousehook.Stop();
                chromeBrowser.CloseDevTools();
                chromeBrowser.GetBrowser().CloseBrowser(true);
                
            }
            catch { }
            try
            {
                if (null != chromeBrowser)
                {                    
                    chromeBrowser.Dispose();                    
                }
            }
            catch { }
        }

        private void Window_Deactivate(object sender, EventArgs e)
        {
            draging = false;
        }
        
        /// <summary>
        /// Showing or hiding is done on the window's own thread, as the page's calls and the IPC
        /// service arrive on other threads.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has applied the change.
                Invoke((MethodInvoker)delegate { base.SetVisibleCore(value); });
                return;
            }
            base.SetVisibleCore(value);
        }

        public void activeTopLevel()
        {
            WindowState = FormWindowState.Normal;
            this.BringToFront();
            TopMost = true;
            Show();
        }
        public static void showNormal()
        {
            KLogs.info("showNormal 显示界面");
            // This centres the form on the primary screen's working area; for example, a width of
            // 1920 with the 375-pixel form gives Left 772.
            window.Left = (Screen.PrimaryScreen.WorkingArea.Width - window.Width) / 2;
            window.Top = (Screen.PrimaryScreen.WorkingArea.Height - window.Height) / 2; 
            window.Show();
            window.TopLevel = true;
            window.TopMost = true;
            window.ShowInTaskbar = true;
        }        

        public static void closeWindow()
        {
            // The form is hidden, not closed, so shutting down is left to shutdownIPC and
            // KCommonTools.exit.
            window.Hide();
            Program.shutdownIPC();
            KCommonTools.exit();
        }

        public static void minWindow()
        {
            window.WindowState = FormWindowState.Minimized;
        }

        private void mouse_OnMouseLeftDownActivity(object sender, MouseEventArgs e)
        {
            // Hook coordinates are screen positions compared with the form's Left and Top. A press
            // counts only while this form is active and lies within its width and its top 100
            // pixels. For example, with Top 200, a press at Y 250 stores dragPageY 50.
            if(Form.ActiveForm == LoginWindow.window && e.X >= LoginWindow.window.Left && e.X <= LoginWindow.window.Left + LoginWindow.window.Width)
            {
                dragPageX = e.X - LoginWindow.window.Left;
            }
            else
            {
                draging = false;
                return;
            }
            if (e.Y >= LoginWindow.window.Top && e.Y <= LoginWindow.window.Top + 100)
            {
                dragPageY = e.Y - LoginWindow.window.Top;
            }
            else
            {
                draging = false;
                return;
            }

            draging = true;
        }

        private void mouse_OnMouseLeftUpActivity(object sender, MouseEventArgs e)
        {
            draging = false;
        }

        private void mouse_OnMouseMoveActivity(object sender, MouseEventArgs e)
        {
            if(!draging)
            {
                return;
            }

            // The stored offset is kept: with dragPageY 50, moving to Y 300 puts Top at 250.
            LoginWindow.window.Top = e.Y - dragPageY;
            LoginWindow.window.Left = e.X - dragPageX;
        }

        /// <summary>
        /// With wait false this returns null at once. With wait true it blocks until the script
        /// finishes and returns the result's text, or "" when the script gave no value. Any
        /// exception is logged and yields null.
        /// </summary>
        public static string invokeJS(string js, bool wait)
        {
            try
            {
                if(!wait)
                {
                    chromeBrowser.EvaluateScriptAsync(js);
                    return null;
                }

                var task = chromeBrowser.EvaluateScriptAsync(js);
                task.Wait();
                if(null != task.Result.Result)
                {
                    return task.Result.Result.ToString();
                }
                return "";
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
            return null;
        }

        private void LoginWindow_Load_1(object sender, EventArgs e)
        {
            KLogs.info("LoginWindow 加载完毕");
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
            this.SuspendLayout();
            // 
            // LoginWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "LoginWindow";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.LoginWindow_Load_1);
            this.ResumeLayout(false);
        }
    }
}
