/*
 * Records the file operations each process makes on the virtual drive and replays them once that
 * process ends. AppendWriteLog appends one JSON line per operation to writelogs/<pid>/wlog under
 * the account work home. Next to that file it keeps a pid file with the process name and start
 * time, and a lock file with the locked space paths. Replay can start in three ways: the WMI stop
 * watcher, a 30-second timer that finds dead pids, or the startup scan. Each replay renames the
 * folder to <pid>.<unix time>, uploads files or creates folders named in the log, unlocks the
 * recorded paths and deletes the folder. Init must be called once to start all three.
 */
using kabala.sdk;
using kabala.sdk.bean;
using kabaladriver.driversystem.hook;
using log4net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Timers;
using com.zalsalio.kabala.commons;
using System.Diagnostics;
using static kabaladriver.driversystem.hook.WMIUtil;
using System.Text.RegularExpressions;

namespace kabaladriver.dokan
{
    class DokanWritelog
    {

        /// <summary>
        /// All three dictionaries are keyed by process id. They are reached from the driver's
        /// threads, the WMI exit callback, the timer thread and the startup thread, so they are
        /// read and changed only under a lock on WriteLogStreams.
        /// </summary>
        private static Dictionary<int, FileStream> WriteLogStreams = new Dictionary<int, FileStream>();

        /// <summary>
        /// A key means the process has started logging; the code checks only whether the key is
        /// present, never the bool value.
        /// </summary>
        private static Dictionary<int, bool> WriteLogEnabled = new Dictionary<int, bool>();
        /// <summary>
        /// Last record written for each process, used to drop an immediately repeated identical
        /// record.
        /// </summary>
        private static Dictionary<int, string> WriteLogBuffer = new Dictionary<int, string>();

        /// <summary>
        /// 存储正在重做中的 disksid 或者 processid + "." + timestamp
        /// </summary>
        private static Dictionary<string, object> WriteLogRedoing = new Dictionary<string, object>();

        public enum WriteType
        {
            CreateDirectory, CreateFile, WriteFile, Rename, Move, DeleteFile, DeleteDirectory
        }

        public static commons.KLogger GetLogger()
        {
            return commons.KLogger.getLogger("writelog");
        }

        /// <summary>
        /// 写操作日志统一目录
        /// </summary>
        /// <returns></returns>
        private static string GetWriteLogWorkHome()
        {
            // Every process log folder sits directly under this directory; the startup scan and
            // the timer list its subfolders by name.
            return commons.KUserProfile.GetAccountWorkHome() + "/" + ("writelogs");
        }

        /// <summary>
        /// 进程写操作日志目录 processid 或者 processid + timestamp
        /// </summary>
        /// <param name="processid"></param>
        /// <returns></returns>
        private static string GetProcessWriteLogDirectory(string ProcessIdOrRedoName, bool NotExistCreate)
        {
            // Each folder holds up to three files: pid (name and start time), lock (JSON array of
            // locked space paths) and wlog (operation records).
            string directory = KFileTools.parsePath(GetWriteLogWorkHome() + "/" + ProcessIdOrRedoName);
            if (NotExistCreate && !KFileTools.isDir(directory))
            {
                KFileTools.createDirs(directory);
            }
            return directory;
        }

        /// <summary>
        /// Deletes the whole log folder after replay; failures are logged and not thrown, so the
        /// caller still finishes.
        /// </summary>
        private static void ReleaseProcessWriteLog(string ProcessIdOrRedoName)
        {
            try
            {
                string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
                if (KFileTools.isDir(wdir))
                {
                    KFileTools.deleteDirs(wdir);
                }
                GetLogger().kinfo("[清理回放数据库] [" + ProcessIdOrRedoName + "] " + wdir);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// 进程写操作日志文件 processid 或者 processid + timestamp
        /// </summary>
        /// <param name="processid"></param>
        /// <returns></returns>
        private static string GetProcessWriteLogFile(string ProcessIdOrRedoName, bool NotExistCreate)
        {
            return GetProcessWriteLogDirectory(ProcessIdOrRedoName, NotExistCreate) + "/wlog";
        }


        /// <summary>
        /// 记录写进程相关信息
        /// </summary>
        /// <param name="Processid"></param>
        private static void SetWriteLogProcessName(int Processid)
        {

            string wdir = GetProcessWriteLogDirectory(Processid + "", true);
            if (!KFileTools.isDir(wdir))
            {
                KFileTools.createDirs(wdir);
            }
            // GetProcessById throws if the process has already exited.
            Process process = Process.GetProcessById(Processid);

            Dictionary<string, object> info = new Dictionary<string, object>();
            info.Add("name", process.ProcessName);
            // The start time is stored as Unix time so RedoByOnStartup can tell a reused pid from
            // the same process still running.
            info.Add("time", KTimeTools.ConvertDateTimeToUnix(process.StartTime));
            KFileTools.writeContentUTF8(wdir + "/pid", KJsonTools.Map2Json(info));
        }

        /// <summary>
        /// 获取进程名称
        /// </summary>
        /// <returns></returns>
        private static string GetWriteLogProcessName(string ProcessIdOrRedoName)
        {
            string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);

            if (KFileTools.isFile(wdir + "/pid"))
            {
                Dictionary<string, object> kmap = KJsonTools.Json2Map(KFileTools.readContentUTF8(wdir + "/pid"));
                // Returns an empty string when the folder has no pid file.
                return kmap["name"].ToString();
            }
            return "";
        }

        /// <summary>
        /// 获取进程开始时间
        /// </summary>
        /// <returns></returns>
        private static long GetWriteLogProcessStartTime(string ProcessIdOrRedoName)
        {
            string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);

            if (KFileTools.isFile(wdir + "/pid"))
            {
                Dictionary<string, object> kmap = KJsonTools.Json2Map(KFileTools.readContentUTF8(wdir + "/pid"));
                // Returns -1 when the folder has no pid file.
                return KStringTools.toLong(kmap["time"].ToString());
            }
            return -1;
        }

        /// <summary>
        /// 记录当前进程开启过写操作，加锁操作
        /// </summary>
        /// <param name="Processid"></param>
        public static void SetWriteLogLocked(int Processid)
        {
            // The one-argument form records an empty string as the locked path.
            SetWriteLogLocked(Processid, "");
        }
        public static void SetWriteLogLocked(int Processid, string spacepath)
        {
            string wdir = GetProcessWriteLogDirectory(Processid + "", true);
            if (!KFileTools.isFile(wdir + "/lock"))
            {
                KFileTools.createEmptyFile(wdir + "/lock");
            }

            // Earlier calls may already have listed paths; spacepath is added only if absent. For
            // example, ["/a"] plus "/b" gives ["/a","/b"], while adding "/a" again leaves the file
            // unchanged.
            string[] saves = GetWriteLogLockFiles(Processid + "");
            if (saves == null || saves.Length == 0)
            {
                saves = new string[] { spacepath };
            }
            else
            {
                List<string> list = saves.ToList();
                if (!list.Contains(spacepath))
                {
                    list.Add(spacepath);
                }
                saves = list.ToArray();
            }
            KFileTools.writeContentUTF8(wdir + "/lock", KJsonTools.Array2Json(saves));
        }

        /// <summary>
        /// 当前进程是否开启过写操作，加锁
        /// </summary>
        /// <returns></returns>
        private static bool IsWriteLogLocked(string ProcessIdOrRedoName)
        {
            string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, true);
            return KFileTools.isFile(wdir + "/lock");
        }

        /// <summary>
        /// 进程文件锁列表
        /// </summary>
        /// <param name="ProcessIdOrRedoName"></param>
        /// <returns></returns>
        private static string[] GetWriteLogLockFiles(string ProcessIdOrRedoName)
        {
            string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
            if (KFileTools.isFile(wdir + "/lock"))
            {
                string json = KFileTools.readContentUTF8(wdir + "/lock").Trim();
                return KJsonTools.Json2Array(json);
            }
            return null;
        }

        /// <summary>
        /// 该进程是否开启过写操作，做过加锁
        /// </summary>
        /// <param name="Processid"></param>
        /// <returns></returns>
        private static bool WriteLogIsLocked(string ProcessIdOrRedoName)
        {
            string wdir = GetProcessWriteLogDirectory(ProcessIdOrRedoName, false);
            return KFileTools.isFile(wdir + "/lock");
        }

        private static bool IsRedoWriteLog(string ProcessIdOrRedoName) {

            // Digit-only names such as "4312" are live process folders; a name with a dot, such as
            // "4312.<unix time>", does not match and is treated as a replay folder.
            return !Regex.IsMatch(ProcessIdOrRedoName, "^[+-]?\\d*$");
        }


        /// <summary>
        /// 进程写参数 PROCESSID.XXXXXX 或者 PROCESSID
        /// </summary>
        /// <param name="path"></param>
        private static void BeginWritelogRedo(string ProcessIdOrRedoName) {

            // Only one replay per name at a time: a second caller for a name already being
            // replayed returns at once without waiting for the first.
            lock (WriteLogRedoing)
            {
                if (WriteLogRedoing.ContainsKey(ProcessIdOrRedoName))
                {
                    return;
                }
                WriteLogRedoing.Add(ProcessIdOrRedoName, true);
            }
            //重做
            ParseWritelogRedo(ProcessIdOrRedoName);
            //解除重写标志
            lock (WriteLogRedoing)
            {
                // Reached even when replay fails, because ParseWritelogRedoCore wraps its body in
                // a catch-all; the name is therefore always released.
                WriteLogRedoing.Remove(ProcessIdOrRedoName);
            }
        }

        /// <summary>
        /// Serializes all replays across every name, so logs from different processes are replayed
        /// one after another.
        /// </summary>
        static Object redoLock = new object();

        /// <summary>
        /// 回放进程中所有写操作
        /// </summary>
        /// <param name="processid"></param>
        public static void ParseWritelogRedo(string processid)
        {
            lock (redoLock)
            {
                ParseWritelogRedoCore(processid);
            }
        }

        private static void ParseWritelogRedoCore(string processid)
        {
            try
            {
                // Nothing to do when the folder is gone, e.g. already replayed and deleted by an
                // earlier trigger.
                if (!KFileTools.isDir(GetProcessWriteLogDirectory(processid, false)))
                {
                    return;
                }
                string processname = GetWriteLogProcessName(processid);

                string WriteLogName = processid;

                bool IsRedo = IsRedoWriteLog(processid);
                //非重跑的，需要变更：关闭写日志
                GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 开始 " + (IsRedo ? "回放模式" : "监听模式"));
                // Live mode: the pid folder may still be open for appending, so its stream is
                // closed and its entries dropped under the shared lock before the folder is
                // renamed.
                if (!IsRedo)
                {

                    int pid = KStringTools.toInt(processid);
                    lock (WriteLogStreams)
                    {
                        //1、关闭并释放日志操作
                        if (WriteLogStreams.ContainsKey(pid))
                        {
                            try
                            {
                                FileStream fs = WriteLogStreams[pid];
                                if (fs != null)
                                {
                                    fs.Flush();
                                    fs.Close();
                                }
                                GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 关闭写操作 ");
                            }
                            catch (Exception e) {
                                GetLogger().kerror(e);
                                GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 关闭写操作异常 ");
                            }
                        }
                        else
                        {
                            GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 写操作信息不存在 ");
                        }
                        // Entries are removed even if closing failed, so a later process that
                        // reuses the pid starts a fresh log.
                        WriteLogStreams.Remove(pid);
                        WriteLogEnabled.Remove(pid);
                        WriteLogBuffer.Remove(pid);
                    }
                    //release log
                    string wdir = GetProcessWriteLogDirectory(pid + "", false);

                    // Renaming to <pid>.<unix time> frees the pid folder for a reused pid. It also
                    // marks the folder as a replay, so a replay cut off by shutdown is picked up
                    // again by the startup scan.
                    WriteLogName = processid + "." + KTimeTools.GetUnixTime(); 
                    //3、重命名原始参数数据库 PROCESSID => PROCESSID.XXXXXX
                    if (!KFileTools.renameDir(wdir, WriteLogName))
                    {
                        GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 重命名回放失败 " + WriteLogName);
                        // On a failed rename the folder keeps the pid name and nothing is uploaded
                        // or unlocked; a later scan that finds the pid dead can retry.
                        return;
                    }
                    GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "] 写操作变更为回放 " + WriteLogName);
                }
                //2、读取进程的写操作参数，并上传
                string context = KFileTools.readContentUTF8(GetProcessWriteLogFile(WriteLogName,false));

                // An empty log skips straight to unlocking and cleanup.
                if (context != null && context.Length > 0)
                {
                    // Each line holds one JSON record; readContentUTF8 ends each with
                    // Environment.NewLine. The final line is empty and is skipped below.
                    List<string> lines = context.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).ToList();

                    Dictionary<string, string> redouploaded = new Dictionary<string, string>();
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i] == null || lines[i].Length == 0) {
                            continue;
                        }

                        GetLogger().kinfo("[写操作回放] [" + processname + "] [" + processid + "]  " + lines[i]);
                        Dictionary<string, object> kmap = KJsonTools.Json2Map(lines[i]);
                        string dokanpath = kmap["path"].ToString();
                        // For Rename and Move records the destination path is the one handled; the
                        // old path is not touched.
                        if (kmap.ContainsKey("newpath"))
                        {
                            dokanpath = kmap["newpath"].ToString();
                        }
                        // Each resulting path is handled once per replay, so ten WriteFile records
                        // for one file give one upload.
                        if (redouploaded.ContainsKey(dokanpath))
                        {
                            continue;
                        }
                        string local = DokanPath.ParseLocalFromDokan(dokanpath);
                        if (KFileTools.isHidden(local))
                        {
                            GetLogger().kinfo("[写操作回放][" + processid + "] 隐藏文件跳过上传 " + dokanpath);
                            continue;
                        }
                        // Paths that no longer exist locally, such as deleted files, are neither
                        // uploaded nor marked handled.
                        if (KFileTools.isFile(local))
                        {
                            GetLogger().kinfo("[写操作回放][" + processid + "] 尝试上传 " + dokanpath);
                            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
                            DokanIO.AsyncUploadFromCache(local, spacepath, true, null);
                            redouploaded.Add(dokanpath, "");
                        }
                        else if (KFileTools.isDir(local))
                        {
                            // Processes in the delayed-upload set skip folder creation here, but
                            // the folder is still marked handled.
                            if (!DokanProcess.IsDelayUploadProcessByName(processname))
                            {
                                try
                                {
                                    KabalaSpace.mkdir(DokanPath.ParseSpaceFromDokan(dokanpath), null);
                                    GetLogger().kinfo("[写操作回放][" + processid + "] 延迟创建文件夹 " + dokanpath);
                                }
                                catch (Exception e)
                                {
                                    GetLogger().kerror(e);
                                }
                            }
                            redouploaded.Add(dokanpath, "");
                        }
                    }
                    lines.Clear();
                    lines = null;
                    redouploaded.Clear();
                    redouploaded = null;
                }
                //3、读取参数记录文件锁并解锁
                string[] lockfiles = GetWriteLogLockFiles(WriteLogName);
                GetLogger().kinfo("[写操作回放][" + processid + "] 待解锁文件 " + KJsonTools.Array2Json(lockfiles));
                if (lockfiles != null && lockfiles.Length > 0)
                {
                    for (int i = 0; i < lockfiles.Length; i++)
                    {
                        try
                        {
                            DokanFile.UnLockFile(lockfiles[i]);
                        }
                        catch (Exception e)
                        {
                            GetLogger().kerror(e);
                            GetLogger().kinfo("[写操作回放][" + WriteLogName + "] 释放锁异常 " + e.Message);
                        }
                    }
                }

                // Reached only if nothing above threw; otherwise the folder stays on disk for a
                // later scan.
                ReleaseProcessWriteLog(WriteLogName);
                GetLogger().kinfo("[写操作回放][" + WriteLogName + "] 结束 ");
            }
            catch (Exception e) {
                GetLogger().kerror(e, processid);
            }
        }

        /// <summary>
        /// 附加写操作日志
        /// </summary>
        /// <param name="processid"></param>
        /// <param name="wtype"></param>
        /// <param name="dokanpath"></param>
        /// <param name="dokannewpath"></param>
        public static void AppendWriteLog(int processid, WriteType wtype, string dokanpath, string dokannewpath)
        {

            // Files ending in .kdownload or .kabala are never recorded.
            if (dokanpath.EndsWith(".kdownload") || dokanpath.EndsWith(".kabala"))
            {
                return;
            }

            // The name is looked up before taking the lock and is used only in log messages.
            string processname = DokanProcess.GetProcessName(processid);
            lock (WriteLogStreams)
            {
                //判断是否写过文件
                if (!WriteLogEnabled.ContainsKey(processid))
                {
                    // A process starts being logged only by WriteFile, CreateFile or
                    // CreateDirectory. A rename, move or delete before that is dropped, so a
                    // process that only deletes leaves no log folder.
                    if (wtype.Equals(WriteType.WriteFile) || wtype.Equals(WriteType.CreateDirectory) || wtype.Equals(WriteType.CreateFile))
                    {
                        GetLogger().kinfo("[写操作日志] [" + processname + "] [" + processid + "] 标记写开始 " + dokanpath);
                        WriteLogEnabled.Add(processid, true);
                        // Writes the pid file while holding the lock, so RedoByOnStartup can later
                        // match this process by name and start time.
                        SetWriteLogProcessName(processid);

                        if (wtype.Equals(WriteType.WriteFile))
                        {
                            try
                            {
                                string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
                                Spacenode cspace = null;
                                // Only the operation that enables logging can lock a file here,
                                // and only when the lock status is None. The path is saved in the
                                // lock file so replay can unlock it.
                                if ((DokanFile.GetLockStatus(spacepath, out cspace)).Equals(DokanFile.LockStatus.None))
                                {
                                    DokanFile.LockFile(spacepath);
                                    SetWriteLogLocked(processid, spacepath);
                                    GetLogger().kinfo("[写操作日志] [" + processname + "] [" + processid + "] 锁定文件 " + dokanpath);
                                }
                            }
                            catch (Exception e)
                            {
                                // A failed lock is logged, and the record is still written below.
                                GetLogger().kerror(e, dokanpath, processid);

                            }
                        }
                    }
                    else
                    {
                        //不是，直接退出
                        return;
                    }
                }

                // The stream is opened on first use in Append mode, so records from the same
                // process keep adding to one wlog.
                if (!WriteLogStreams.ContainsKey(processid))
                {
                    string WriteLogFile = GetProcessWriteLogFile(processid + "", true);
                    GetLogger().kinfo("[写操作日志] [" + processname + "] [" + processid + "] 写日志数据库创建 ");

                    WriteLogStreams.Add(processid, new FileStream(WriteLogFile, FileMode.Append));
                }

                FileStream logStream = WriteLogStreams[processid];

                Dictionary<string, object> logjson = new Dictionary<string, object>();
                logjson.Add("op", wtype.ToString());
                logjson.Add("path", dokanpath);
                if (dokannewpath != null && dokannewpath.Length > 0)
                {
                    logjson.Add("newpath", dokannewpath);
                }
                string content = KJsonTools.ObjectToJson(logjson);

                // Only a record identical to the one right before it is skipped. For example,
                // WriteFile a, WriteFile a, WriteFile b, WriteFile a writes three lines.
                if (WriteLogBuffer.ContainsKey(processid)){
                    string lasterContent = WriteLogBuffer[processid];
                    if (content.Equals(lasterContent))
                    {
                        //相同的写操作，跳过
                        return;
                    }
                }

                GetLogger().kinfo("[写操作日志] [" + processname + "] [" + processid + "] " + content);
                // CRLF matches Environment.NewLine on Windows, which replay splits on. The flush
                // after each record keeps wlog current on disk for a replay started by the crash
                // scan.
                byte[] data = Encoding.UTF8.GetBytes(content + "\r\n");
                logStream.Write(data, 0, data.Length);
                logStream.Flush();

                // Stored only after the write, so a write that throws is not treated as a
                // duplicate next time.
                WriteLogBuffer[processid] = content;
            }
        }

        /// <summary>
        /// WMI process-stop callback. Only processes that enabled logging are replayed, and on a
        /// new thread, so the lock is held just for the check.
        /// </summary>
        private static void RedoOnProcessDestory(ProcessInfomation process, int sleepMillisecond)
        {
            lock (WriteLogStreams)
            {
                if (WriteLogEnabled.ContainsKey(process.ProcessId))
                {
                    GetLogger().kinfo("[写进程退出] [" + process.Name + "] [" + process.ProcessId + "]");
                    //做重做+清理资源
                    //异步处理
                    new Thread(()=> { 
                        //清理日志自动回放，上传数据
                        BeginWritelogRedo(process.ProcessId + "");
                    }).Start();
                }
            }
        }
        /// <summary>
        /// Runs every 30 seconds on a timer thread and replays pid folders whose process no longer
        /// exists, which covers exits the watcher did not report. It checks only that some process
        /// has that id, not its name or start time, and replays on the timer thread itself.
        /// </summary>
        private static void RegistWriteProcessDestoryListenerByCrash(object source, ElapsedEventArgs e)
        {
            //目录最近变更检测
            string[][] dirlist = KFileTools.getDirList(GetWriteLogWorkHome(),true,false);
            if (dirlist == null || dirlist.Length == 0)
            {
                return;
            }

            for (int i = 0; i < dirlist.Length; i++)
            {
                string PROCESSID = dirlist[i][0];
                // Replay folders are left to the startup scan.
                if (IsRedoWriteLog(PROCESSID))
                {
                    continue;
                }
                int PID = KStringTools.toInt(PROCESSID);
                Process process = null;
                // GetProcessById throws when no process has that id; that case leaves process null
                // and triggers replay.
                try { process = Process.GetProcessById(PID); } catch (Exception) { }
                if (process == null)
                {
                    //考虑非正常退出的进程
                    GetLogger().kinfo("[写操作恢复] 恢复异常结束进开始 " + PROCESSID);
                    BeginWritelogRedo(PROCESSID);
                    GetLogger().kinfo("[写操作恢复] 恢复异常结束进程结束 " + PROCESSID);
                }
            }
        }

        /// <summary>
        /// 恢复日志信息
        /// </summary>
        private static void RedoByOnStartup()
        {
            //目录最近变更检测
            string[][] dirlist = KFileTools.getDirList(GetWriteLogWorkHome(),true,false);
            if (dirlist == null || dirlist.Length == 0)
            {
                return;
            }

            for (int i = 0; i < dirlist.Length; i++)
            {
                string PROCESSIDorWRITELOGNAME = dirlist[i][0];
                try
                {
                    if (!IsRedoWriteLog(PROCESSIDorWRITELOGNAME))
                    {
                        int PROCESSID = KStringTools.toInt(PROCESSIDorWRITELOGNAME);
                        //1、判断是否存在进程
                        Process process = null;
                        try { 
                            process=Process.GetProcessById(PROCESSID); 
                        } catch (Exception e) 
                        {
                            if (e != null)
                            {
                                GetLogger().kinfo("[写操作恢复] 进程不存在 " + PROCESSID);
                            }
                        }
                        if (process != null)
                        {
                            //2、判断进程是否是当前的，则跳过
                            long wStartTime = GetWriteLogProcessStartTime(PROCESSIDorWRITELOGNAME);
                            // Same pid, name and recorded start time mean the process has run
                            // across a driver restart, so its log is reopened and appending
                            // resumes instead of replaying. A pid now owned by another program
                            // fails this test, and its old log is replayed.
                            if (KStringTools.eq(GetWriteLogProcessName(PROCESSIDorWRITELOGNAME), process.ProcessName) && KTimeTools.ConvertDateTimeToUnix(process.StartTime) == wStartTime)
                            {
                                lock (WriteLogStreams)
                                {
                                    if (!WriteLogEnabled.ContainsKey(PROCESSID))
                                    {
                                        WriteLogEnabled.Add(PROCESSID, true);
                                    }
                                    if (!WriteLogStreams.ContainsKey(PROCESSID))
                                    {
                                        // WriteLogBuffer is not restored, so the first record
                                        // after a restart is never skipped as a duplicate.
                                        WriteLogStreams.Add(PROCESSID, new FileStream(GetProcessWriteLogFile(PROCESSIDorWRITELOGNAME,true), FileMode.Append));
                                    }
                                }
                                //跳过该进程，直接追加写日志
                                GetLogger().kinfo("[写操作恢复] 进程存活 继续加入队列 " + PROCESSIDorWRITELOGNAME);
                                continue;
                            }
                        }
                        GetLogger().kinfo("[写操作恢复] 原始处理开始 " + PROCESSIDorWRITELOGNAME);
                        BeginWritelogRedo(PROCESSIDorWRITELOGNAME);
                        GetLogger().kinfo("[写操作恢复] 原始处理结束 " + PROCESSIDorWRITELOGNAME);
                    }
                    else
                    {
                        // A <pid>.<time> folder is a replay the previous run did not finish; it is
                        // replayed again from the start.
                        GetLogger().kinfo("[写操作恢复] 回放重启开始 " + PROCESSIDorWRITELOGNAME);
                        BeginWritelogRedo(PROCESSIDorWRITELOGNAME);
                        GetLogger().kinfo("[写操作恢复] 回放重启结束 " + PROCESSIDorWRITELOGNAME);
                    }

                    
                }
                catch (Exception e) {
                    // A failure on one folder is logged and the scan moves on to the next.
                    GetLogger().kerror(e, PROCESSIDorWRITELOGNAME);
                }
            }
        }

        public static void Init()
        {
            // The startup scan runs on its own thread so Init returns at once.
            Thread t = new Thread(()=> { RedoByOnStartup(); });
            t.Start();

            WMIUtil.WatcherStopedProcess("", RedoOnProcessDestory, 0);


            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(RegistWriteProcessDestoryListenerByCrash);
            // 30 seconds. Elapsed can overlap the next tick if a pass runs long; the name guard in
            // BeginWritelogRedo keeps one folder from being replayed twice at the same time.
            timer.Interval = 30 * 1000;
            timer.Enabled = true;
        }

    }
}
