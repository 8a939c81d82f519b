using kabaladriver.dokan;
using kabaladriver.filesync;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The main window's start-up after a login as alice, once per process, on databases of its
    /// own: the sync engine (FileSync, FileJob), then DokanCtrl.DokanInit, whose failure is logged
    /// and passed over (under Mono it stops at DokanWritelog.Init's WMI watcher, elsewhere at the
    /// mount for want of the driver). The minute timer's full compare is held off, as it would run
    /// in the middle of a test; the tests start compares themselves.
    /// </summary>
    static class TestProgram
    {
        public static string Database { get; private set; }
        private static MainWindow window;
        private static StringWriter output;
        private static TextWriter writer;

        public static void Start()
        {
            TestServer.Login("alice");
            if (Database != null)
            {
                return;
            }
            Database = TestServer.NewDir();
            Environment.SetEnvironmentVariable("sqlite.data.home", Database);
            Environment.SetEnvironmentVariable("leveldb.data.home", Database + "/leveldb");
            FileSync.Startup();
            FileSync.syncTaskRunning = true;
            FileJob.Startup();
            try
            {
                DokanCtrl.DokanInit();
            }
            catch (Exception)
            {
            }
        }
    
        /// <summary>
        /// The main window, as KGlobal.mainWindow, with its tray, on a thread of its own. It is not
        /// shown, so its load does not start the engine a second time.
        /// </summary>
        public static MainWindow Window()
        {
            Start();
            if (window == null)
            {
                output = new StringWriter();
                writer = TextWriter.Synchronized(output);
                Console.SetOut(writer);
                ManualResetEvent ready = new ManualResetEvent(false);
                Exception failed = null;
                Thread ui = new Thread(() =>
                {
                    try
                    {
                        window = new MainWindow();
                        IntPtr handle = window.Handle;
                    }
                    catch (Exception e)
                    {
                        failed = e;
                    }
                    ready.Set();
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                ready.WaitOne();
                if (failed != null)
                {
                    throw new Exception("the main window failed", failed);
                }
            }
            return window;
        }

        /// <summary>
        /// Plays one call of the page, as the stand-in browser's console does with a line of its
        /// input; what it prints (the result, and the scripts run in the page) goes to Scripts.
        /// </summary>
        public static void Page(string line)
        {
            Type console = typeof(CefSharp.WinForms.ChromiumWebBrowser).Assembly.GetType("CefSharp.JsConsole");
            console.GetMethod("HandleLine", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { line });
        }

        /// <summary>
        /// Waits for a script run in a page that starts with the text given, and returns it; the
        /// output up to it is dropped, so a later wait sees only later scripts.
        /// </summary>
        public static string Script(string start)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (writer)
                {
                    StringBuilder text = output.GetStringBuilder();
                    int at = text.ToString().IndexOf("js: " + start);
                    if (at >= 0)
                    {
                        int end = text.ToString().IndexOf('\n', at);
                        string script = text.ToString(at + 4, end - at - 4).Trim();
                        text.Remove(0, end + 1);
                        return script;
                    }
                }
                Thread.Sleep(100);
            }
            throw new Exception("no script " + start);
        }
    }
}
