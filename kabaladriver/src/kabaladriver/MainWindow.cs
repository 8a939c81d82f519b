using com.zalsalio.kabala.commons;
using commons;
using kabaladriver.dokan;
using kabaladriver.filesync;
using System;
using System.Threading;
using System.Windows.Forms;

namespace kabaladriver
{
    /// <summary>
    /// The main window after login: a browser window on page/main.html, where the page reaches
    /// UIControl as "uiclient" and ConfigManager as "configclient". It carries the tray icon and,
    /// once loaded, starts the sync engine, the transfer queue, the virtual drive and the memory
    /// monitor. Closing it only hides it.
    /// </summary>
    public class MainWindow : CommonForm
    {
        public MainWindow() : base(KCommonTools.getExeParentPath() + "/page/main.html", KLanguage.getValue("k.drivername"))
        {
            this.Width = 1000;
            this.Height = 700;
            KGlobal.mainWindow = this;
            RegisterJsObject("uiclient", new UIControl());
            RegisterJsObject("configclient", new ConfigManager());
            new Tray(this).init();
            this.Load += new EventHandler(MainWindow_Load);
        }

        /// <summary>
        /// Runs off the UI thread, because mounting the drive waits for it to appear. A part that
        /// fails is logged and the others still start.
        /// </summary>
        private void MainWindow_Load(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                startup("FileSync", FileSync.Startup);
                startup("FileJob", FileJob.Startup);
                startup("DokanCtrl", DokanCtrl.DokanInit);
                startup("CacheManage", CacheManage.init);
            }).Start();
        }

        private static void startup(string name, Action action)
        {
            try
            {
                action();
                KLogs.info("启动完成", name);
            }
            catch (Exception ex)
            {
                KLogs.error(ex, "启动失败 " + name);
            }
        }

        public void activeTopLevel()
        {
            if (IsHandleCreated && InvokeRequired)
            {
                Invoke((MethodInvoker)activeTopLevel);
                return;
            }
            WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }
    }
}
