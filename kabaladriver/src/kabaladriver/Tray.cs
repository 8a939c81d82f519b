/*
 * Builds the context menu for the shared tray icon and handles its items. The NotifyIcon, the menu
 * and lastPoint are static, so all instances share one icon and one menu; each call to init adds
 * another full set of items. The items open the drive and explorer, open the web page, restore the
 * main window, open the cache, export the logs to the desktop, destroy the session and relaunch,
 * or exit. Both exit paths hide the icon, release IPC through Program.shutdownIPC, kill helper
 * processes and end the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using com.zalsalio.kabala.commons;
using commons;

namespace kabaladriver
{
    class Tray
    {
        /// <summary>
        /// The window whose Resize is hooked in init and which the config item restores.
        /// </summary>
        private Form mainWindow = null;

        /// <summary>
        /// Taken from the commons Tray when this type is initialised, so this class and the commons
        /// code work on the same icon.
        /// </summary>
        private static NotifyIcon tray = com.zalsalio.kabala.commons.Tray.getNotifyIcon();
        private static ContextMenuStrip trayMenu = new ContextMenuStrip();
        /// <summary>
        /// Used by showTrayMenu as the top-left corner of the menu's rectangle.
        /// </summary>
        public static Point lastPoint = new Point();

        public Tray(Form mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        public void init()
        {
            this.mainWindow.Resize += new EventHandler(MainWindow_Resize);
            // Loads logo.ico from the exe folder; the Icon constructor throws if the file is
            // missing.
            tray.Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            tray.Visible = true;
            com.zalsalio.kabala.commons.Tray.setOwner(mainWindow);
            tray.Text = commons.KLanguage.getValue("k.drivername");

            ToolStripMenuItem trayOpenDriver = new ToolStripMenuItem();
            trayOpenDriver.Text = commons.KLanguage.getValue("k.tray.opendriver");
            trayOpenDriver.Click += new EventHandler(TrayMenu_DriverOpen_Click);
            trayMenu.Items.Add(trayOpenDriver);

            ToolStripMenuItem trayOpenExplorer = new ToolStripMenuItem();
            trayOpenExplorer.Text = commons.KLanguage.getValue("k.tray.openexplorer");
            trayOpenExplorer.Click += new EventHandler(TrayMenu_Open_Explorer);
            trayMenu.Items.Add(trayOpenExplorer);

            ToolStripSeparator separator1 = new ToolStripSeparator();
            // Created here but added after the log export item, so the two separators split the
            // menu into three groups.
            ToolStripSeparator separator2 = new ToolStripSeparator();
            trayMenu.Items.Add(separator1);

            ToolStripMenuItem trayConfig = new ToolStripMenuItem();
            trayConfig.Text = commons.KLanguage.getValue("k.tray.config");
            trayConfig.Click += new EventHandler(TrayMenu_Main_Click);
            trayMenu.Items.Add(trayConfig);

            ToolStripMenuItem trayOpenCache = new ToolStripMenuItem();
            trayOpenCache.Text = commons.KLanguage.getValue("k.tray.cache");
            trayOpenCache.Click += new EventHandler(TrayMenu_Open_Cache);
            trayMenu.Items.Add(trayOpenCache);

            ToolStripMenuItem trayExportLog = new ToolStripMenuItem();
            trayExportLog.Text = commons.KLanguage.getValue("k.exportlog");
            trayExportLog.Click += new EventHandler(TrayMenu_Export_Log);
            trayMenu.Items.Add(trayExportLog);

            trayMenu.Items.Add(separator2);

            ToolStripMenuItem main_destroy = new ToolStripMenuItem();
            main_destroy.Text = commons.KLanguage.getValue("k.tray.destroy");
            main_destroy.Click += TrayMenu_Main_Destory;
            trayMenu.Items.Add(main_destroy);

            ToolStripMenuItem trayExit = new ToolStripMenuItem();
            trayExit.Text = commons.KLanguage.getValue("k.tray.exit");
            trayExit.Click += TrayMenu_Exit_Click;
            trayMenu.Items.Add(trayExit);

            tray.ContextMenuStrip = trayMenu;
        }

        private void MainWindow_Resize(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clears the saved login, kills both helper processes and releases IPC before starting a
        /// fresh kabaladriver.exe. Releasing the channel first keeps the new process's startup
        /// probe from reaching this one. The process then exits with code 0.
        /// </summary>
        private void TrayMenu_Main_Destory(object sender, EventArgs e)
        {
            KLogs.info("销毁会话,退出程序");
            tray.Visible = false;
            ConfigManager.destoryLogin();
            KCommonTools.killUserProcess("kabalaexplorer");
            KCommonTools.killUserProcess("kabalabrowser");
            Program.shutdownIPC();
            //启动一个新的KabalaDriver
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
            process.StartInfo.FileName = "kabaladriver.exe";
            process.StartInfo.Arguments = " my ";
            process.Start();

            KCommonTools.exit();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Opens the drive first, then starts the explorer process.
        /// </summary>
        private void TrayMenu_DriverOpen_Click(object sender, EventArgs e)
        {
            Util.openDriver();
            Util.startKabalaExplorer();
        }

        private void TrayMenu_Main_Click(object sender, EventArgs e)
        {
            // Setting Normal restores a minimized window before it is brought forward and shown.
            this.mainWindow.WindowState = FormWindowState.Normal;
            this.mainWindow.BringToFront();
            this.mainWindow.Show();
        }

        private void TrayMenu_Open_Explorer(object sender, EventArgs e)
        {
            Util.openWeb();
        }

        private void TrayMenu_Open_Cache(object sender, EventArgs e)
        {
            // Runs on a separate thread so the menu click returns at once.
            Thread thread = new Thread(() =>
            {
                Util.OpenCache();
            });
            thread.Start();
        }

        /// <summary>
        /// Recursively collects file paths. Each row from getDirList holds a name at [0] and "true"
        /// at [1] for a directory; a null result gives an empty list. Example: "a" with file
        /// "d.txt" and folder "b" holding "c.txt" gives "a/d.txt" and "a/b/c.txt", in the order
        /// getDirList returns them.
        /// </summary>
        private List<String> getFileList(String dir)
        {
            List<String> list = new List<string>();
            String[][] childList = KFileTools.getDirList(dir, true, true);
            if (childList != null)
            {
                for (int i = 0; i < childList.Length; i++)
                {
                    if (childList[i][1].Equals("true"))
                    {
                        list.AddRange(getFileList(KFileTools.parsePath(dir + "/" + childList[i][0])));
                    }
                    else
                    {
                        list.Add(KFileTools.parsePath(dir + "/" + childList[i][0]));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Zips the log folder named by the variable Program.Main set into KLog.zip on the desktop
        /// and reports the file name. The outer catch logs any other error, because an unhandled
        /// exception on this thread would reach the app-domain handler and restart the program.
        /// </summary>
        private void TrayMenu_Export_Log(object sender, EventArgs e)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    String logDir = Environment.GetEnvironmentVariable("log4net.homedir");
                    String zipName = KFileTools.parsePath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/KLog.zip");
                    try
                    {
                        KZipTools.doZip(logDir, zipName);
                        KDialogTools.Info(commons.KLanguage.getValue("k.1025", KFileTools.getName(zipName)), commons.KLanguage.getValue("k.exportlog"));
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                        KDialogTools.message(commons.KLanguage.getValue("e.1033"));
                    }
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Hides the menu when (x, y) falls outside the rectangle at lastPoint with the menu's
        /// size. Example: lastPoint (100,200) and size 150x120 keep the menu open for (120,250) but
        /// hide it for (300,250).
        /// </summary>
        public static void showTrayMenu(int x, int y)
        {
            Point point = Control.MousePosition;
            Point point1 = KGlobal.mainWindow.PointToClient(Control.MousePosition);
            Point point2 = trayMenu.PointToClient(Control.MousePosition);
            Rectangle menurct = new Rectangle(lastPoint, trayMenu.Size);
            if (!menurct.Contains(x, y))
            {
                trayMenu.Hide();
            }
        }

        private void Tray_Click(object sender, EventArgs e)
        {
            // Opens only the drive, without starting the explorer the menu item also launches.
            Util.openDriver();
        }

        /// <summary>
        /// Hides the icon, releases IPC and kills kabalaexplorer, then exits with code 0; unlike
        /// destroy, it leaves the login and kabalabrowser alone.
        /// </summary>
        public static void TrayMenu_Exit_Click(object sender, EventArgs e)
        {
            KLogs.info("退出程序");
            tray.Visible = false;
            Program.shutdownIPC();
            KCommonTools.killUserProcess("kabalaexplorer");
            KCommonTools.exit();
            System.Environment.Exit(0);
        }
    }
}
