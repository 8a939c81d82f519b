using com.zalsalio.kabala.commons;
using commons;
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
