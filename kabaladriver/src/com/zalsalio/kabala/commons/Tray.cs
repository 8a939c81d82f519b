using commons;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// The program's notification-area icon and its balloon messages. initTray prepares the icon at
    /// start; the main window's tray (kabaladriver.Tray) puts its menu on it and shows it, from the
    /// main window's thread, which is then the one that shows and hides it, and shows its balloons:
    /// a balloon made on a thread without a message loop, such as a worker's, can hang under Mono.
    /// Every message is also logged; balloons show once the icon does. Plain messages are dropped
    /// while the previous one is still shown; the IgnoreTime forms always show.
    /// </summary>
    public class Tray
    {
        private const int BalloonMillis = 3000;
        private static NotifyIcon notifyIcon = null;
        private static DateTime lastShown = DateTime.MinValue;
        private static Control owner = null;

        public static void initTray()
        {
            getNotifyIcon().Icon = new Icon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
            notifyIcon.Text = KLanguage.getValue("k.drivername");
        }

        public static NotifyIcon getNotifyIcon()
        {
            if (notifyIcon == null)
            {
                notifyIcon = new NotifyIcon();
            }
            return notifyIcon;
        }

        public static void setOwner(Control control)
        {
            owner = control;
        }

        private static void show(string title, string text, ToolTipIcon icon, bool ignoreTime)
        {
            KLogs.info("[Tray] " + icon, title, text);
            if (notifyIcon == null || !notifyIcon.Visible)
            {
                return;
            }
            if (!ignoreTime && (DateTime.Now - lastShown).TotalMilliseconds < BalloonMillis)
            {
                return;
            }
            lastShown = DateTime.Now;
            if (title == null || title.Length == 0)
            {
                title = KLanguage.getValue("k.drivername");
            }
            string balloonText = text == null || text.Length == 0 ? title : text;
            if (owner != null && owner.IsHandleCreated)
            {
                owner.BeginInvoke((MethodInvoker)(() => notifyIcon.ShowBalloonTip(BalloonMillis, title, balloonText, icon)));
                return;
            }
            notifyIcon.ShowBalloonTip(BalloonMillis, title, balloonText, icon);
        }

        public static void ShowSuccessInfo(string title, string text = null)
        {
            show(title, text, ToolTipIcon.Info, false);
        }

        public static void ShowErrorInfo(string title, string text)
        {
            show(title, text, ToolTipIcon.Error, false);
        }

        public static void ShowWarnInfo(string title, string text)
        {
            show(title, text, ToolTipIcon.Warning, false);
        }

        public static void ShowSuccessInfoIgnoreTime(string title, string text)
        {
            show(title, text, ToolTipIcon.Info, true);
        }

        public static void ShowErrorInfoIgnoreTime(string title, string text)
        {
            show(title, text, ToolTipIcon.Error, true);
        }

        public static void error(string text)
        {
            show("", text, ToolTipIcon.Error, false);
        }
    }
}
