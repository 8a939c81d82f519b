/*
 * Starts the client, and only one instance per session should end up serving it. Main sets up
 * logging, parameters, language and a log line naming the process owner. It then lets
 * CheckStartupCommand forward a command to a running instance, or asks an existing instance over
 * IPC to open its window and stops. Only when that call fails does it register its own IPC server
 * channel and take a named mutex. It then configures CefSharp, sets up the tray, shows the login
 * window and runs the message loop. Unhandled exceptions are logged and lead to restart, which,
 * like the tray's exit items, releases the channel through shutdownIPC.
 */
using commons;
using com.zalsalio.kabala.commons;
using kabaladriver;
using log4net;
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using DokanNet;

namespace kabaladriver
{
    static class Program
    {
        /// <summary>
        /// Stays null until the registration loop in Main assigns it, and shutdownIPC skips
        /// unregistering while it is null.
        /// </summary>
        static IpcChannel serverchannel = null;
        /// <summary>
        /// Frees the channel name so a newly started kabaladriver.exe can register it; restart and
        /// the tray's exit and destroy items call this before ending the process.
        /// </summary>
        public static void shutdownIPC()
        {
            if (null != serverchannel)
            {
                ChannelServices.UnregisterChannel(serverchannel);
            }
        }

        /// <summary>
        /// Returns true when Main should stop after this call. "openWindow" and "doExit" call the
        /// running instance and exit with code 1 if it cannot be reached. "bootstart" returns true
        /// when the config disables boot start; otherwise it sets KGlobal.startupOnBoot and returns
        /// false so startup continues. Any other value returns false.
        /// </summary>
        private static bool CheckStartupCommand(string[] args)
        {
            // With no arguments the empty string matches none of the commands, so the method
            // returns false.
            string paramString = (args != null && args.Length > 0) ? args[0] : "";
            if (paramString.Equals("openWindow", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    // Getting the proxy does not contact the server; if no instance is listening,
                    // the exception comes from the method call on the next line.
                    IPCDefaultService service = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), KWinSession.ParseSessionIpcUrl("ipc://kabaladriver/defaultService"));
                    service.activeWindow();
                    KLogs.info("激活主界面");
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                    KDialogTools.message("云盘程序未启动, 请启动云盘.");
                    // Because Exit ends the process here, the return true below is only reached
                    // after a successful call.
                    Environment.Exit(1);
                }
                return true;
            }
            if (paramString.Equals("doExit", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    IPCDefaultService service = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), KWinSession.ParseSessionIpcUrl("ipc://kabaladriver/defaultService"));
                    service.doExit();
                    KLogs.info("退出主程序");
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                    Environment.Exit(1);
                }
                return true;
            }
            if (paramString.Equals("bootstart", StringComparison.CurrentCultureIgnoreCase))
            {
                ConfigManager cm = new ConfigManager();
                if (!cm.isBootstart())
                {
                    // A boot-time launch with boot start disabled counts as handled, so Main
                    // returns without starting anything.
                    return true;
                }
                KGlobal.startupOnBoot = true;
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string paramString = (args != null && args.Length > 0) ? args[0] : "";
            // Set before the first log call; Tray's log export reads this variable back to find
            // the folder it zips.
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
            KLogs.info("程序启动", paramString);
            // This must run before any window is created; it sends UI-thread exceptions to
            // Application_ThreadException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Any failure in this block shows a message and returns before IPC or UI setup.
            try
            {
                KParam.initParam();
                ConfigManager.initParam();
                commons.KLanguage.initLanguage(KParam.DefaultLanguage);
                Process currentProcess = Process.GetCurrentProcess();
                string userName = "";
                try
                {
                    // The query is filtered by this process's ID; the loop reads the "User" value
                    // from the first GetOwner result and stops. Any WMI failure logs the name as
                    // "SYSTEM".
                    string Query = "select * from Win32_Process where processID=" + currentProcess.Id; //为了得到进程的用户名
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(new SelectQuery(Query
                        ));
                    foreach (ManagementObject sysinfo in Searcher.Get())
                    {
                        ManagementBaseObject outParameters = null;
                        outParameters = sysinfo.GetMethodParameters("GetOwner");
                        userName = sysinfo.InvokeMethod("GetOwner", outParameters, null)["User"].ToString();
                        break;
                    }
                }
                catch
                {
                    userName = "SYSTEM";
                }
                KLogs.info("本次启动用户账号:" + userName + ";桌面会话ID:" + currentProcess.SessionId + ";进程ID:" + currentProcess.Id);
            }
            catch (Exception ex)
            {
                KLogs.error(ex, "程序初始化失败");
                KDialogTools.message("程序启动失败:" + ex.Message);
                return;
            }

            // Command-line commands are handled before the running-instance probe and the server
            // registration.
            if (CheckStartupCommand(args))
            {
                return;
            }
            // Probe for a running instance: if its service answers, it opens its own window and
            // this process ends. An exception means no server is listening, so this process goes
            // on to become the server.
            try
            {
                string ipc = KWinSession.ParseSessionIpcUrl("ipc://kabaladriver/defaultService");
                KLogs.info("云盘管道检测开始", ipc);
                IPCDefaultService service = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), ipc);
                service.doOpenYunpan();
                KLogs.info("云盘管道已打开激活云盘窗口, 本次启动结束");
                return;
            }
            catch (Exception ex)
            {
                //这里catch到异常说明没有云盘管道需要创建管道
            }

            // Up to 3 attempts, 500 ms apart. After a failed attempt the channel is unregistered
            // so the next attempt can register again.
            int regTimes = 3;
            bool regSuccess = false;
            for (int i = 0; i < regTimes; i++)
            {
                try
                {
                    // The port comes from the same "kabaladriver" name and the service name
                    // "defaultService" registered below, which the client URLs passed to
                    // ParseSessionIpcUrl also use; they must stay in step.
                    string ipc = KWinSession.ParseSessionIpcPort("kabaladriver");
                    KLogs.info("尝试注册云盘管道服务(" + i.ToString() + ")", ipc);
                    serverchannel = new IpcChannel(ipc);
                    ChannelServices.RegisterChannel(serverchannel, false);
                    // In SingleCall mode each remote call gets a new IPCDefaultService instance,
                    // so the service keeps no state between calls.
                    RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCDefaultService), "defaultService", WellKnownObjectMode.SingleCall);
                    regSuccess = true;
                    KLogs.info("云盘管道服务注册成功(" + i.ToString() + ")");
                    break;
                }
                catch (Exception ex)
                {
                    KLogs.error(ex, i, "云盘管道服务注册失败(" + i.ToString() + ")");
                    Thread.Sleep(500);
                    try
                    {
                        ChannelServices.UnregisterChannel(serverchannel);
                    }
                    catch (Exception e1)
                    {
                        KLogs.error(e1);
                    }
                }
            }
            if (!regSuccess)
            {
                KLogs.info("云盘管道注册失败,程序无法被启动");
                KDialogTools.message("程序启动失败");
                KCommonTools.exit();
                System.Environment.Exit(0);
                return;
            }

            bool isCreated;
            // A second single-instance guard keyed on the assembly's full name. If another process
            // already created the mutex, this one releases the channel it just registered and
            // exits.
            Mutex mutex = new Mutex(true, System.Reflection.Assembly.GetExecutingAssembly().FullName, out isCreated);
            if (!isCreated)
            {
                KLogs.info("检查到其他进程已启动,退出程序");
                ChannelServices.UnregisterChannel(serverchannel);
                KCommonTools.exit();
                System.Environment.Exit(0);
                return;
            }

            KLogs.info("浏览器内核初始化设置");
            // These settings only take effect if they are set before Cef.Initialize, which a
            // process can call only once.
            CefSharp.WinForms.CefSettings settings = new CefSharp.WinForms.CefSettings();
            settings.CefCommandLineArgs.Add("disable-gpu", "1");
            settings.CefCommandLineArgs.Add("enable-media-stream", "1");
            settings.CefCommandLineArgs.Add("no-proxy-server", "1");
            settings.Locale = "zh-CN";
            settings.UserAgent = KParam.USERAGENT_CLIENT;
            settings.UserDataPath = "/userData";
            settings.CachePath = KCommonTools.getExeParentPath() + "/browserCache";
            // Errors while clearing the cache are ignored, so a locked cache folder does not stop
            // startup.
            try
            {
                //每次启动清空
                if (KFileTools.isDir(settings.CachePath))
                {
                    KFileTools.deleteDirs(settings.CachePath);
                }
            }
            catch (Exception ex)
            {
            }
            settings.AcceptLanguageList = "zh-CN,zh;q=0.8";
            settings.PersistSessionCookies = true;
            // Like the settings above, this must be set before Cef.Initialize.
            CefSharp.CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            CefSharp.Cef.Initialize(settings);

            // Cef.Shutdown is hooked to application exit only when CefSharp's ShutdownOnExit is
            // true.
            if (CefSharp.CefSharpSettings.ShutdownOnExit)
            {
                Application.ApplicationExit += Application_ApplicationExit;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);
            com.zalsalio.kabala.commons.Tray.initTray();
            KLogs.info("程序启动成功");
            LoginWindow login = new LoginWindow();
            login.Show();
            // Run is given no form, so closing the login window does not end the loop; the process
            // ends through the exit paths instead.
            Application.Run();
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            CefSharp.Cef.Shutdown();
        }

        /// <summary>
        /// Logs the formatted exception and then restarts the program.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            String erroMsg = GetExceptionMsg(e.Exception, e.ToString());
            KLogs.error(e.Exception, "系统错误-ThreadException", erroMsg);
            restart();
        }

        /// <summary>
        /// ExceptionObject need not be an Exception; in that case the cast yields null and
        /// GetExceptionMsg uses the event text instead.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            String erroMsg = GetExceptionMsg(e.ExceptionObject as Exception, e.ToString());
            KLogs.error(e.ExceptionObject as Exception, "系统错误-UnhandledException", erroMsg);
            restart();
        }

        /// <summary>
        /// Kills kabalaexplorer, releases the IPC channel so the new process can register it, and
        /// starts kabaladriver.exe from the exe folder. It then calls KCommonTools.exit. Any
        /// failure is only logged.
        /// </summary>
        private static void restart()
        {
            KLogs.info("系统错误 重新启动程序");
            //restart
            try
            {
                KCommonTools.killUserProcess("kabalaexplorer");
                shutdownIPC();
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                process.StartInfo.FileName = "kabaladriver.exe";
                // Arriving as args[0] "my", this matches no command in CheckStartupCommand, so the
                // new process runs the normal startup.
                process.StartInfo.Arguments = " my ";
                process.Start();

                KCommonTools.exit();
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        /// <summary>
        /// Builds a block framed by star lines, with a timestamp and the exception's type, message,
        /// stack and target method. When ex is null, backStr is used instead.
        /// </summary>
        private static string GetExceptionMsg(Exception ex, string backStr)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("****************************异常文本****************************");
            sb.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                sb.AppendLine("【异常类型】：" + ex.GetType().Name);
                sb.AppendLine("【异常信息】：" + ex.Message);
                sb.AppendLine("【堆栈调用】：" + ex.StackTrace);
                sb.AppendLine("【异常方法】：" + ex.TargetSite);
            }
            else
            {
                sb.AppendLine("【未处理异常】：" + backStr);
            }
            sb.AppendLine("***************************************************************");
            return sb.ToString();
        }
    }
}
