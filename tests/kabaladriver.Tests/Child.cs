using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabaladriver.filesync;
using System;
using System.Windows.Forms;

namespace kabaladriver.Tests
{
    /// <summary>
    /// A child process for the tray items that end the process (log out, exit): it starts as the
    /// program does up to the main window's tray, then clicks the item named by its language key.
    /// </summary>
    static class Child
    {
        [STAThread]
        static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
            KParam.initParam();
            ConfigManager.initParam();
            KLanguage.initLanguage(KParam.DefaultLanguage);
            if (args[0] == "FileSync.Startup")
            {
                // The sync engine's start after a login as alice (endpoint args[1]) on the database
                // in args[2]: prints the ids of the pairs it loaded.
                KabalaSession.session(args[1], TestServer.Session(args[1], "alice"));
                Environment.SetEnvironmentVariable("sqlite.data.home", args[2]);
                FileSync.Startup();
                Console.WriteLine(string.Join(",", FileSync.fileSyncDrivers.ConvertAll(d => d.id)));
                Environment.Exit(0);
            }
            if (args[0] == "LoginControl.asyncLogin")
            {
                // A login on the address args[1] that meets a forced upgrade, answered Yes: the
                // client starts the installer and ends; exit code 2 tells that it did not.
                new LoginControl().asyncLogin("http://", args[1], "alice", TestServer.Password);
                TestUi.Click("Form", "btn_ok");
                System.Threading.Thread.Sleep(20000);
                Environment.Exit(2);
            }
            new Tray(new Form()).init();
            foreach (ToolStripItem item in com.zalsalio.kabala.commons.Tray.getNotifyIcon().ContextMenuStrip.Items)
            {
                if (item.Text == KLanguage.getValue(args[0]))
                {
                    item.PerformClick();
                }
            }
        }
    }
}
