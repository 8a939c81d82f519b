using com.zalsalio.kabala.commons;
using commons;
using kabaladriver.driversystem.hook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace kabaladriver.dokan
{
    internal class DokanHookSocket
    {
        public static void StartServer()
        {
            // Binding only the loopback address means only processes on this machine can connect;
            // the port comes from KWinSession.generateSessionPort rather than a fixed value.
            IPAddress ipAddr = IPAddress.Loopback;
            int port = KWinSession.generateSessionPort(333, 2, 33313);
            IPEndPoint localEndPoint = new IPEndPoint(ipAddr, port);

            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(localEndPoint);
            listener.Listen(10);
            Thread hooksocket = new Thread(Listen);
            hooksocket.IsBackground = true;
            hooksocket.Start(listener);

            DokanCtrl.GetLogger().kinfo("Socket服务启动 " + localEndPoint);
        }

        /// <summary>
        /// Serves one connection for as long as it lasts, replying to each received message in
        /// turn. Any exception outside the two per-message try blocks is logged and ends this
        /// thread; examples are Accept failing or Send on a closed connection.
        /// </summary>
        private static void Listen(object socket)
        {
            Socket listener = socket as Socket;
            if (listener == null)
            {
                DokanCtrl.GetLogger().kinfo("Socket 无法监听");
                return;
            }

            try
            {
                Socket handler = listener.Accept();

                byte[] bytes = null;

                int bytesRec = 0;
                Dictionary<string, object> ret = null;

                // Started only after Accept returns, so at most one thread waits in Accept at a
                // time; if Accept throws, no further thread is started and no new clients are
                // accepted.
                Thread hooksocket = new Thread(Listen);
                hooksocket.IsBackground = true;
                hooksocket.Start(listener);
                long jtimestart = 0;
                while (true)
                {
                    // A fresh reply for each message: code 0 means success, 1 a receive failure
                    // and 2 a parse or dispatch failure, with errtip holding the localized text.
                    ret = new Dictionary<string, object>();
                    ret["code"] = 0;
                    ret["errtip"] = "";

                    String strmsg = "";

                    try
                    {
                        bytes = new byte[40960];

                        // One Receive call is treated as one message of at most 40960 bytes; the
                        // text is decoded with Encoding.Default, the same encoding used for the
                        // reply.
                        bytesRec = handler.Receive(bytes);
                        strmsg = Encoding.Default.GetString(bytes).Trim().Substring(0, bytesRec).Trim();
                        jtimestart = KTimeTools.getJavaLongTime();

                        // Anything after the first closing brace is dropped unless that brace is
                        // already the last character. For example {"op":"delete"}xyz becomes
                        // {"op":"delete"}, while text without a brace stays as it is.
                        int end = strmsg.IndexOf("}");
                        if (end > 0 && end != strmsg.Length - 1)
                        {
                            strmsg = strmsg.Substring(0, end + 1);
                        }

                        DokanCtrl.GetLogger().kinfo("HOOK回调指令", strmsg);
                    }
                    catch (Exception ex)
                    {
                        DokanCtrl.GetLogger().kerror(ex);
                        ret["code"] = 1;
                        ret["errtip"] = KLanguage.getValue("e.1015");
                    }

                    try
                    {
                        // A receive failure does not skip this block: parsing then runs on the
                        // empty strmsg, and any error here overwrites code 1 with code 2.
                        long jservicestart = KTimeTools.GetUnixTime();

                        Dictionary<string, object> msg = KJsonTools.Json2Map(strmsg);

                        // doop only starts a thread, so data is an empty string whenever it
                        // returns normally, and the measured time covers dispatch, not the
                        // operation itself.
                        ret["data"] = doop(msg);
                        long jserviceend = KTimeTools.GetUnixTime();

                        long jspend = jserviceend - jservicestart;

                        if (jspend > 2 * 1000)
                        {
                            DokanCtrl.GetLogger().kinfo("HOOK处理耗时 " + jspend + " ms");
                        }
                    }
                    catch (Exception ex)
                    {
                        ret["code"] = 2;
                        ret["errtip"] = KLanguage.getValue("e.1016");
                        DokanCtrl.GetLogger().kerror(ex);
                    }

                    string response = KJsonTools.Map2Json(ret);

                    DokanCtrl.GetLogger().kinfo("HOOK响应指令", strmsg);

                    handler.Send(Encoding.Default.GetBytes(response));

                    // jtimestart is taken right after Receive returns, so this measures handling
                    // plus sending, not the time spent waiting for the client.
                    long jsocketspend = KTimeTools.getJavaLongTime() - jtimestart;

                    if (jsocketspend > 2 * 1000)
                    {
                        DokanCtrl.GetLogger().kinfo("Socket响应耗时", jsocketspend);
                    }

                    ret.Clear();
                    ret = null;
                }
            }
            catch (Exception ex) { DokanCtrl.GetLogger().kerror(ex); }
        }

        /// <summary>
        /// Dispatches on msg["op"]: delete, move, copy, openfile and opendde each start their
        /// handler on a new thread with the whole map as argument, and any other op is ignored. It
        /// never waits for the handler and returns an empty string in every normal case. A null or
        /// empty map returns at once. A missing op key makes the indexer throw, and an empty op
        /// throws a localized error; Listen reports both as code 2.
        /// </summary>
        public static String doop(Dictionary<string, object> msg)
        {
            if (msg == null || msg.Count <= 0)
            {
                return "";
            }

            String op = msg["op"].ToString();

            if (op == null || op.Length == 0)
            {
                throw new Exception(KLanguage.getValue("e.unknownop"));
            }

            if (op.Equals("delete"))
            {
                //which path
                Thread threaddele = new Thread(LanuchDeleteOnHookExplorer);
                // The apartment state can only be set before Start; each handler thread below is
                // made STA the same way.
                threaddele.SetApartmentState(System.Threading.ApartmentState.STA);
                threaddele.Start(msg);
            }
            else if (op.Equals("move"))
            {
                //which path

                Thread threadmove = new Thread(LanuchMoveOnHookExplorer);
                threadmove.SetApartmentState(System.Threading.ApartmentState.STA);
                threadmove.Start(msg);
            }
            else if (op.Equals("copy"))
            {
                //which path

                Thread threadcopy = new Thread(LanuchCopyOnHookExplorer);
                threadcopy.SetApartmentState(System.Threading.ApartmentState.STA);
                threadcopy.Start(msg);
            }
            else if (op.Equals("openfile"))
            {
                //which path

                Thread threadopen = new Thread(OpenFileOnCreateProcess);
                threadopen.SetApartmentState(System.Threading.ApartmentState.STA);
                threadopen.Start(msg);
            }
            else if (op.Equals("opendde"))
            {
                //which path

                Thread threadopen = new Thread(OpenFileOnDDE);
                threadopen.SetApartmentState(System.Threading.ApartmentState.STA);
                threadopen.Start(msg);
            }

            return "";
        }

        public static String UnicodeToString(String str)
        {
            String outStr = "";

            if (!String.IsNullOrEmpty(str))
            {
                string[] strlist = str.Replace("\\", "").Split(new char[] { 'u' });

                try
                {
                    for (int i = 1; i < strlist.Length; i++)
                    {
                        //将unicode字符转为10进制整数，然后转为char中文字符
                        outStr += (char)int.Parse(strlist[i], System.Globalization.NumberStyles.HexNumber);
                    }
                }
                catch (FormatException ex)
                {
                    outStr = ex.Message;
                }
            }
            return outStr;
        }

        /// <summary>
        /// Decodes each element with UnicodeToString into a new array of the same length; null
        /// input gives null.
        /// </summary>
        public static String[] UnicodeToStrings(String[] arrays)
        {
            if (arrays == null)
            {
                return null;
            }

            String[] ret = new String[arrays.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = UnicodeToString(arrays[i]);
            }

            return ret;
        }

        private static String[] ParseSpaceFromVirtualPaths(String[] hookpaths)
        {
            if (hookpaths == null || hookpaths.Length == 0)
            {
                return null;
            }

            String[] spacepaths = new String[hookpaths.Length];
            for (int i = 0; i < spacepaths.Length; i++)
            {
                spacepaths[i] = DokanPath.ParseSpaceFromVirtual(hookpaths[i]);
            }

            return spacepaths;
        }

        private static Boolean AllInDokanDirver(String[] hookpaths)
        {
            if (hookpaths == null || hookpaths.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < hookpaths.Length; i++)
            {
                if (DokanPath.InDokanVirtual(hookpaths[i]) == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Paths of one hook request after decoding: drivers holds those inside the virtual drive
        /// and locals all others, each in input order.
        /// </summary>
        public class HookPath
        {
            public List<String> drivers { get; set; }

            public List<String> locals { get; set; }
        }

        /// <summary>
        /// Decodes every escaped path and files it by DokanPath.InDokanVirtual. Null or empty input
        /// gives null, which callers take as nothing to do; otherwise both lists exist and at least
        /// one of them is non-empty.
        /// </summary>
        private static HookPath ParseHookPaths(String[] hookpaths_unicode)
        {
            if (hookpaths_unicode == null || hookpaths_unicode.Length == 0)
            {
                return null;
            }

            HookPath hookPath = new HookPath();
            hookPath.drivers = new List<string>();
            hookPath.locals = new List<string>();

            for (int i = 0; i < hookpaths_unicode.Length; i++)
            {
                String path = UnicodeToString(hookpaths_unicode[i]);
                if (DokanPath.InDokanVirtual(path))
                {
                    hookPath.drivers.Add(path);
                }
                else
                {
                    hookPath.locals.Add(path);
                }
            }

            return hookPath;
        }

        /// <summary>
        /// True when any path is a space root per DokanFile.IsSpaceRoot; null or empty input gives
        /// false, so a selection with no drive paths passes this check.
        /// </summary>
        private static Boolean HasSpaceRoot(String[] spacepaths)
        {
            if (spacepaths == null || spacepaths.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < spacepaths.Length; i++)
            {
                if (DokanFile.IsSpaceRoot(spacepaths[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps only the drive paths, in order, to space paths; a null HookPath, or one with no
        /// drive paths, gives null.
        /// </summary>
        private static String[] ParseSpaceFromHookPath(HookPath hpath)
        {
            if (hpath == null)
            {
                return null;
            }
            if (hpath.drivers == null || hpath.drivers.Count == 0)
            {
                return null;
            }

            List<String> spacepaths = new List<String>();

            for (int i = 0; i < hpath.drivers.Count; i++)
            {
                String space = DokanPath.ParseSpaceFromVirtual(hpath.drivers[i]);
                spacepaths.Add(space);
            }

            return spacepaths.ToArray();
        }

        /// <summary>
        /// Handles delete, where reserve1 is JSON text of an array of escaped paths. The whole
        /// request is refused with a tray error if any path lies outside the drive or maps to a
        /// space root, before anything is passed on. Errors are only logged, since no reply goes
        /// back to the hook client.
        /// </summary>
        public static void LanuchDeleteOnHookExplorer(object message)
        {
            Dictionary<string, object> msg = message as Dictionary<string, object>;

            DokanCtrl.GetLogger().kinfo("LanuchDeleteOnHookExplorer", KJsonTools.ObjectToJson(msg));
            try
            {
                HookPath hookPath = ParseHookPaths(KJsonTools.Json2Array(msg["reserve1"].ToString()));
                if (hookPath == null)
                {
                    return;
                }

                DokanCtrl.GetLogger().kinfo("LanuchDeleteOnHookExplorer ", hookPath.drivers, hookPath.locals);

                if (hookPath.locals.Count > 0)
                {
                    //待删除的文件 存在不在驱动器的文件 弹框告警
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(null, KLanguage.getValue("k.1029"));
                    return;
                }

                //获取云端删除路径
                String[] spacepaths = ParseSpaceFromHookPath(hookPath);

                //删除指令不能删除驱动器根目录
                if (HasSpaceRoot(spacepaths))
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(null, KLanguage.getValue("e.forbiddenop"));
                    return;
                }

                // spacepaths cannot be null here: a non-null HookPath holds at least one path, and
                // none of them is local.
                KabalaSystemUI.DoDeletes(spacepaths.ToArray());
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
        }

        public static void LanuchCopyOnHookExplorer(object message)
        {
            LanuchCopyOrMoveOnHookExplorer(message, false);
        }

        public static void LanuchMoveOnHookExplorer(object message)
        {
            LanuchCopyOrMoveOnHookExplorer(message, true);
        }

        /// <summary>
        /// Shared by copy and move: reserve1 holds JSON text of the escaped source paths, and
        /// reserve4 the escaped destination folder, which must be an existing directory. Sources
        /// must be all on the drive or all local, and none may map to a space root. Drive to drive
        /// calls DoMoves or DoCopys depending on the move flag. Local to drive always uploads and
        /// drive to local always downloads, so move is ignored in those two cases.
        /// </summary>
        public static void LanuchCopyOrMoveOnHookExplorer(object message, Boolean move)
        {
            Dictionary<string, object> msg = message as Dictionary<string, object>;
            DokanCtrl.GetLogger().kinfo("LanuchCopyOrMoveOnHookExplorer", KJsonTools.ObjectToJson(msg), move);

            try
            {
                HookPath hookPath = ParseHookPaths(KJsonTools.Json2Array(msg["reserve1"].ToString()));
                String desthookpath = UnicodeToString(msg["reserve4"].ToString());

                // Nothing to copy, or an empty destination, ends the request without a message.
                if (hookPath == null || desthookpath == null || desthookpath.Length == 0)
                {
                    return;
                }

                DokanCtrl.GetLogger().kinfo("LanuchCopyOrMoveOnHookExplorer [" + move + "]", hookPath.drivers, hookPath.locals);

                if (KFileTools.isDir(desthookpath) == false)
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(null, KLanguage.getValue("e.dirnotexit"));
                    return;
                }

                // Mixed sources are refused with the same message the delete handler shows for
                // local paths.
                if (hookPath.drivers.Count > 0 && hookPath.locals.Count > 0)
                {
                    //复制文件或者文件夹  源文件不能即有驱动器内文件 也有非驱动器文件
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(null, KLanguage.getValue("k.1029"));
                    return;
                }

                //获取云端路径
                String[] spacepaths = ParseSpaceFromHookPath(hookPath);

                //不能操作驱动器根目录
                if (HasSpaceRoot(spacepaths))
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(null, KLanguage.getValue("e.forbiddenop"));
                    return;
                }

                //黏贴到驱动器内部
                if (DokanPath.InDokanVirtual(desthookpath))
                {
                    if (hookPath.drivers.Count > 0)
                    {
                        //从云端复制 到云端
                        DokanCtrl.GetLogger().kinfo("LanuchCopyOrMoveOnHookExplorer [" + move + "] 云端复制到云端模式");

                        if (move)
                        {
                            KabalaSystemUI.DoMoves(spacepaths, DokanPath.ParseSpaceFromVirtual(desthookpath));
                        }
                        else
                        {
                            KabalaSystemUI.DoCopys(spacepaths, DokanPath.ParseSpaceFromVirtual(desthookpath));
                        }
                    }
                    else if (hookPath.locals.Count > 0)
                    {
                        DokanCtrl.GetLogger().kinfo("LanuchCopyOrMoveOnHookExplorer [" + move + "] 本地复制到云端模式");
                        KabalaSystemUI.DoUploads(hookPath.locals.ToArray(), DokanPath.ParseSpaceFromVirtual(desthookpath));
                    }

                    return;
                }

                DokanCtrl.GetLogger().kinfo("LanuchCopyOrMoveOnHookExplorer [" + move + "] 云端复制到本地模式");
                //驱动器内的文件复制到本地
                KabalaSystemUI.DoDownloads(spacepaths, desthookpath);
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
        }

        /// <summary>
        /// Opens a drive file in the program the hook reported: reserve1 holds the escaped
        /// applicationName, cmdLine and currentDir, and reserve4 the escaped drive path of the
        /// file. DoReadyFile prepares the file and reports whether it may be written and whether it
        /// should be locked. The file's read-only flag is set to match before the program starts,
        /// with a warning when it is read-only. After a successful CreateProcess it tries to bring
        /// the new process forward, then, if lockable, locks the space file and ties the lock to
        /// the new process id in DokanWritelog.
        /// </summary>
        public static void OpenFileOnCreateProcess(object message)
        {
            Dictionary<string, object> msg = message as Dictionary<string, object>;

            try
            {
                String[] opendata = UnicodeToStrings(KJsonTools.Json2Array(msg["reserve1"].ToString()));
                String hookpath = UnicodeToString(msg["reserve4"].ToString());

                DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess " + hookpath);

                if (opendata == null || opendata.Length == 0 || hookpath == null || hookpath.Length == 0)
                {
                    return;
                }

                String applicationName = opendata[0];
                String cmdLine = opendata[1];
                String currentDir = opendata[2];

                DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess applicationName=" + applicationName);
                DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess cmdLine=" + cmdLine);
                DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess currentDir=" + currentDir);

                // If no working folder is reported, the program starts in the folder that holds
                // the file.
                if (currentDir == null || currentDir.Length == 0)
                {
                    currentDir = KFileTools.getParentPath(hookpath);
                }

                String spacepath = DokanPath.ParseSpaceFromVirtual(hookpath);
                DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess spacepath=" + spacepath);
                bool writeable = false;
                bool lockable = false;
                if (KabalaSystemUI.DoReadyFile(spacepath, out writeable, out lockable))
                {
                    DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess writeable=" + writeable + "；lockable=" + lockable);

                    KFileTools.setFileOnlyRead(hookpath, !writeable);

                    if (!writeable)
                    {
                        com.zalsalio.kabala.commons.Tray.ShowWarnInfo(null, String.Format(KLanguage.getValue("k.1033"), KFileTools.getName(spacepath)));
                    }
                    ProcessUtil.STARTUPINFO lpStartupInfo = new ProcessUtil.STARTUPINFO();
                    ProcessUtil.PROCESS_INFORMATION lpProcessInformation = new ProcessUtil.PROCESS_INFORMATION();

                    // The command line sent is not run as it is: the program named apart, else the
                    // one it begins with, is started with the drive file readied above as its one
                    // argument.
                    String program = applicationName.Length > 0 ? applicationName : cmdLine.Trim().StartsWith("\"") ? cmdLine.Trim().Split('"')[1] : cmdLine.Trim().Split(' ')[0];
                    // For example, an empty applicationName with cmdLine "C:\App\a.exe" /x (quotes
                    // included) yields program C:\App\a.exe, and an unquoted cmdLine such as
                    // notepad.exe old.txt yields notepad.exe. The command line passed is then the
                    // quoted program followed by the quoted hookpath.
                    if (ProcessUtil.CreateProcess(new StringBuilder(program), new StringBuilder("\"" + program + "\" \"" + hookpath + "\""), null, null, false, 0, null, new StringBuilder(currentDir), ref lpStartupInfo, ref lpProcessInformation))
                    {
                        DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess CreateProcess Successsfull");

                        try
                        {
                            Process process = null;
                            // Makes up to ten attempts to get a Process for the new id; an attempt
                            // that throws, as GetProcessById does while no process has that id, is
                            // ignored and the next one follows.
                            for (int i = 0; i < 10; i++)
                            {
                                try
                                {
                                    process = Process.GetProcessById(lpProcessInformation.dwProcessId);
                                    if (process != null)
                                    {
                                        break;
                                    }

                                    Thread.Sleep(200);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            if (process != null)
                            {
                                //尝试通过句柄激活进程
                                ProcessUtil.SetForegroundWindow(lpProcessInformation.hProcess);

                                //尝试通过主窗口激活进程
                                ProcessUtil.SetForegroundWindow(process.MainWindowHandle);
                            }
                        }
                        catch (Exception ex)
                        {
                            DokanCtrl.GetLogger().kerror(ex);
                        }

                        try
                        {
                            // Locking runs in its own try, so a failure is logged without
                            // affecting the program already started.
                            if (lockable)
                            {
                                DokanFile.LockFile(spacepath);
                                DokanWritelog.SetWriteLogLocked(lpProcessInformation.dwProcessId, spacepath);
                            }
                        }
                        catch (Exception ex)
                        {
                            DokanCtrl.GetLogger().kerror(ex);
                        }
                    }
                    else
                    {
                        DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess CreateProcess Unsuccesful");
                    }
                }
                else
                {
                    DokanCtrl.GetLogger().kinfo("OpenFileOnCreateProcess DoReadyFile Unsuccesful");
                }
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
        }

        /// <summary>
        /// Variant for files opened through DDE: the program is already running, so the file is
        /// opened with KCommonTools.openfile, and any lock is tied to the process id given as the
        /// fourth element of reserve1. The read-only flag and warning follow DoReadyFile as in
        /// OpenFileOnCreateProcess. When DoReadyFile fails, nothing is opened or logged.
        /// </summary>
        public static void OpenFileOnDDE(object message)
        {
            Dictionary<string, object> msg = message as Dictionary<string, object>;

            try
            {
                String[] opendata = UnicodeToStrings(KJsonTools.Json2Array(msg["reserve1"].ToString()));
                String hookpath = UnicodeToString(msg["reserve4"].ToString());

                DokanCtrl.GetLogger().kinfo("OpenFileOnDDE hookpath=" + hookpath);

                int processid = KStringTools.toInt(opendata[3]);

                String spacepath = DokanPath.ParseSpaceFromVirtual(hookpath);
                bool writeable = false;
                bool lockable = false;
                if (KabalaSystemUI.DoReadyFile(spacepath, out writeable, out lockable))
                {
                    DokanCtrl.GetLogger().kinfo("OpenFileOnDDE writeable=" + writeable + "；lockable=" + lockable);

                    //可写的通过
                    if (writeable)
                    {
                        KFileTools.setFileOnlyRead(hookpath, false);
                    }
                    else
                    {
                        KFileTools.setFileOnlyRead(hookpath, true);
                        com.zalsalio.kabala.commons.Tray.ShowWarnInfo(null, String.Format(KLanguage.getValue("k.1033"), KFileTools.getName(spacepath)));
                    }

                    // The file is opened only after its read-only flag is set, and locked only
                    // after it is opened.
                    KCommonTools.openfile(hookpath);

                    if (lockable)
                    {
                        DokanFile.LockFile(spacepath);
                        DokanWritelog.SetWriteLogLocked(processid, spacepath);
                    }
                }
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
        }
    }
}
