/*
 * Adapts a local cache file to a Stream for the Dokan virtual drive. The constructor only records
 * the process, paths and open modes. The first member that needs data calls GetFileStream, which
 * applies the process access policy, downloads the file into the cache when it is missing and
 * opens a FileStream on it. Streams opened with write access raise a per-process counter that
 * Close lowers, and the time the counter reaches zero is recorded. Init starts two timers: one
 * replays the write log of processes whose write streams have stayed closed, and one closes
 * registered streams that are dead, idle or orphaned.
 */
using DokanNet;
using kabaladriver;
using kabaladriver.dokan;
using commons;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using com.zalsalio.kabala.commons;
using FileAccess = System.IO.FileAccess;

namespace kabaladriver.dokan
{
    class DokanNetStream : Stream
    {
        

        /// <summary>
        /// Cache-file stream, opened lazily by GetFileStream and set back to null by Close; null
        /// also means the last open attempt was refused or failed.
        /// </summary>
        private FileStream fs;
        
        //io状态
        private bool IsDownloadOk = false;

        /// <summary>
        /// Guards the first open in GetFileStream so concurrent callers download and open the cache
        /// file at most once per open cycle.
        /// </summary>
        private object LockObject = new object();
        //进程id
        private int processId;
        /// <summary>
        /// Name captured at construction; DaemonStreamRelease compares it with the name now found
        /// for processId, and MakeWrite uses it to recognise Excel.
        /// </summary>
        private string processName = "";
        // 流状态
        private NtStatus DokanStatus = NtStatus.Success;

        //流适配的dokan路径
        private string dokanpath = "";
        //流适配的sso路径
        private string localpath = "";
        //流适配的本地同步缓存空间
        private string spacepath = "";
        //流产生唯一标识
        private string streamid = KStringTools.randomId().ToUpper();
        //最后访问时间
        private long LastAccessUnixTime = 0L;

        /// <summary>
        /// Bytes returned by Read and, below, the number of Read calls served by an open stream;
        /// both are only reported in Close's log line.
        /// </summary>
        private long readsize = 0;

        private long readcount = 0;
        
        
             
        /// <summary>
        /// Size of the cache file, read just before it is opened.
        /// </summary>
        private long filesize = 0;

        // 文件打开模式
        private System.IO.FileMode fileMode = System.IO.FileMode.Open;
        // 文件访问模式
        private System.IO.FileAccess fileAccess = System.IO.FileAccess.Read;

        /// <summary>
        /// Command text passed to the constructor; used in log lines.
        /// </summary>
        private string dokancmd = "";
        // 文件共享模式
        private System.IO.FileShare fileShare = System.IO.FileShare.ReadWrite;

        // excel文件页写入log
        private Boolean IsExcel = false;

        /// <summary>
        /// Set once this stream's first write has been entered in the write log, so later Write and
        /// SetLength calls add no more entries.
        /// </summary>
        private Boolean triggerWriteLog = false;
        // 每个进程打开文件计数器
        private static ConcurrentDictionary<Int32, Int32> ProcesssOpenFileCounter = new ConcurrentDictionary<int, int>();
        // 进程相关打开的文件都已经关闭
        private static ConcurrentDictionary<Int32, Int64> ProcesssFilesDisposed = new ConcurrentDictionary<int, long>();
        // 特别注意：
        //    一个进程可能同时打开多个文件，因此统计每个进程以写方式打开的文件数量，
        //    当进程的文件全部关闭并延迟5秒后，异步触发该进程的写操作日志回放

        // 流句柄集合
        private static Dictionary<SafeFileHandle, DokanNetStream> StreamHandlers = new Dictionary<SafeFileHandle, DokanNetStream>();


        /// <summary>
        /// 获取进程打开文件数量
        /// </summary>
        /// <param name="processId">进程id</param>
        /// <returns>
        ///   -1：进程已被清理
        ///   0：进程无文件打开
        ///   大于0：进程打开对应数量的文件
        /// </returns>
        static int GetFileOpenCounter(int processId)
        {
            // Taking the same lock as DecreaseFileOpenCounter keeps this read consistent with its
            // decrement-and-record step.
            lock (ProcesssOpenFileCounter)
            {
                int cnt = 0;
                if (ProcesssOpenFileCounter.TryGetValue(processId, out cnt))
                {
                    return cnt;
                }
                else
                {
                    // The replay timer tests openCount <= 0, so an unknown process counts as one
                    // with no open write streams.
                    return -1;
                }
            }
        }

        /// <summary>
        /// 进程的文件打开的数量加一
        /// </summary>
        void IncreaseFileOpenCounter()
        {
            lock (ProcesssOpenFileCounter)
            {
                // The first write-mode open of a process adds it with 1 and each later one adds 1,
                // e.g. two open write streams give 2.
                ProcesssOpenFileCounter.AddOrUpdate(processId, 1, (key, value) => value + 1);
            }
        }

        /// <summary>
        /// 进程一次打开文件关闭
        /// </summary>
        void DecreaseFileOpenCounter()
        {
            lock (ProcesssOpenFileCounter)
            {
                // A missing process is added with 0 and an existing count never drops below 0.
                // Example: 2 becomes 1 after the first close and 0 after the second.
                int count = ProcesssOpenFileCounter.AddOrUpdate(processId, 0, (key, value) =>
                {
                    int decreased = value - 1;
                    if (decreased < 0)
                    {
                        return 0;
                    }
                    else
                    {
                        return decreased;
                    }
                });
                // At zero, including the missing-process case, the current time is stored or
                // overwritten, so each time a process closes its last write stream the replay
                // delay starts again.
                if (count == 0)
                {
                    // 记下进程完结时间
                    Print("计数器完结");
                    ProcesssFilesDisposed.AddOrUpdate(processId, KTimeTools.GetUnixTime(), (key, value) => KTimeTools.GetUnixTime());
                }
            }
        }

        // 监控进程stream对象初始化工作
        public static void Init()
        {
            // 定时释放对象
            var daeimonTimer = new System.Timers.Timer();
            // Timers raise Elapsed on thread-pool threads, so both callbacks run alongside Dokan
            // calls on this class's shared maps.
            daeimonTimer.Elapsed += new System.Timers.ElapsedEventHandler(DaemonStreamRelease);
            daeimonTimer.Interval = (int)TimeSpan.FromMinutes(10).TotalMilliseconds; //每隔10分钟检测一次
            daeimonTimer.Enabled = true;
            var replayTimer = new System.Timers.Timer();
            // Walks processes whose write streams all closed; ConcurrentDictionary allows the
            // TryRemove below during this foreach.
            replayTimer.Elapsed += (source, e) =>
            {
                // 根据已释放的文件对象触发写操作错误日志
                foreach (KeyValuePair<int, long> disposedProcess in ProcesssFilesDisposed)
                {
                    // A process that opened a new write stream after its timestamp has a count
                    // above zero and is skipped until the count drops again.
                    int openCount = GetFileOpenCounter(disposedProcess.Key);
                    long delay = 5000;// 延迟5秒
                    // The delay is measured in the units KTimeTools.GetUnixTime returns, unlike
                    // LastAccessUnixTime, which uses GetUnixTimeSeconds.
                    if (openCount <= 0 && KTimeTools.GetUnixTime() - disposedProcess.Value > delay)
                    {
                        DokanWritelog.GetLogger().kinfo("文件流触发写操作日志回放");
                        try
                        {
                            DokanWritelog.ParseWritelogRedo(disposedProcess.Key.ToString());
                        }
                        catch (Exception ex)
                        {
                            KLogs.error(ex);
                        }
                        // 释放进程对象
                        long disposedTime;
                        // The entry is removed whether or not the replay threw, so this timer does
                        // not retry a failed replay; the process returns only when its count
                        // reaches zero again.
                        ProcesssFilesDisposed.TryRemove(disposedProcess.Key,out disposedTime);
                    }
                }
            };
            replayTimer.Interval = (int)TimeSpan.FromSeconds(5).TotalMilliseconds; //每隔5秒检测一次进程关闭的写日志同步情况
            replayTimer.Enabled = true;
        }

        /// <summary>
        /// Judges each registered stream by the first test that matches, in this order: null
        /// stream, dead handle, idle too long, process name changed. The matching streams are
        /// closed and unregistered.
        /// </summary>
        static void DaemonStreamRelease(object source, System.Timers.ElapsedEventArgs e)
        {
            KLogs.info("虚拟盘文件流释放任务开始");
            try
            {
                //释放时间间隔
                long sleepSecond = 14400L;
                // Handles are collected during the scan and removed afterwards, because removing
                // from a Dictionary while enumerating it throws InvalidOperationException.
                List<SafeFileHandle> rm = new List<SafeFileHandle>();

                // Dokan threads add streams while this runs, so the map is held for the whole pass.
                lock (StreamHandlers)
                {
                    foreach (KeyValuePair<SafeFileHandle, DokanNetStream> entry in StreamHandlers)
                    {
                    
                        SafeFileHandle handle = entry.Key;
                        DokanNetStream stream = entry.Value;
                    
                        if (stream == null)
                        {
                            rm.Add(handle);
                            continue;
                        }
                        // A closed or invalid handle means the underlying FileStream can no longer
                        // be used.
                        if (handle.IsInvalid || handle.IsClosed)
                        {
                            KLogs.info("句柄失效，尝试自动清理文件流对象", stream.localpath, stream.spacepath, stream.processId);
                            rm.Add(handle);
                            continue;
                        }
                        // Example: last access at t, so a pass at t plus 14401 seconds closes the
                        // stream.
                        if (KTimeTools.GetUnixTimeSeconds() - stream.LastAccessUnixTime > sleepSecond)
                        {
                            rm.Add(handle);
                            KLogs.info("空闲时间过长，尝试自动清理文件流对象",
                                stream.localpath,
                                stream.spacepath,
                                stream.processId,
                                KTimeTools.ConvertUnixToDateTime(stream.LastAccessUnixTime)
                                );
                            continue;
                        }
                        //进程编号必然重用问题，依据进程编号找到进程名于创建进程时比对
                        var pid_name = DokanProcess.GetProcessName(stream.processId);
                        // Process ids can be reused, so a name that differs from the one captured
                        // at construction means the original process is gone even if the id now
                        // belongs to another process.
                        if (!KStringTools.eq(pid_name, stream.processName))
                        {
                            rm.Add(handle);
                            KLogs.info("进程已不存在，尝试自动清理", stream.localpath,
                                stream.spacepath,
                                stream.processId,
                                stream.processName,
                                pid_name,
                                KTimeTools.ConvertUnixToDateTime(stream.LastAccessUnixTime)
                                );
                        }
                    
                    }
                    if (rm != null && rm.Count > 0)
                    {
                        foreach (SafeFileHandle handle in rm)
                        {
                            try
                            {
                                // Close lowers the write counter and releases the stream from
                                // RemoteFileSystem before the entry leaves the map; an exception
                                // for one handle is logged and the loop moves on.
                                DokanNetStream stream = StreamHandlers[handle];
                                if (stream != null)
                                {
                                    stream.Close();
                                    stream.Dispose();
                                }
                                stream.Close();
                                stream.Dispose();
                                StreamHandlers.Remove(handle);
                            }
                            catch (Exception ex)
                            {
                                KLogs.error(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.info("虚拟盘文件流释放任务异常");
                KLogs.error(ex);
            }
            finally
            {
                KLogs.info("虚拟盘文件流释放任务结束");
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="dokanpath"></param>
        /// <param name="InMomory"></param>
        /// <param name="fileMode"></param>
        /// <param name="fileAccess"></param>
        /// <param name="fileShare"></param>
        public DokanNetStream(int processId, string dokanpath, string dokancmd, bool InMomory, System.IO.FileMode fileMode, System.IO.FileAccess fileAccess, System.IO.FileShare fileShare)
        {

            //记录进程
            this.processId = processId;
            //获取进程名称
            processName = DokanProcess.GetProcessName(processId);
            //记录适配虚拟盘路径
            this.dokanpath = dokanpath;
            // Both paths derive from dokanpath; localpath is the cache file that GetFileStream
            // later downloads and opens.
            spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            // 创建时设置的打开类型
            this.fileMode = fileMode;
            // 创建时设置的访问类型
            this.fileAccess = fileAccess;
            // Starts the idle clock that DaemonStreamRelease checks once the stream is registered
            // in StreamHandlers.
            LastAccessUnixTime = KTimeTools.GetUnixTimeSeconds();
            this.dokancmd = dokancmd;
            // 创建是设置的共享类型
            this.fileShare = fileShare;
            //如果是excel文件结束写入日志
            var fileExt = KFileTools.getFileExt(localpath);
            // An xls or xlsx extension turns on MakeWrite's exclusion of Excel's own writes.
            IsExcel = KStringTools.eq(fileExt, "xls") || KStringTools.eq(fileExt, "xlsx");
            // No file is touched here; opening is deferred to GetFileStream.
            Print("Create [" + dokancmd + "] " + (InMomory ? "来源于内存" : "来源于上下文"));
        }



        /// <summary>
        /// Lists, for logging, each FileMode member whose bits are all set in fileMode. FileMode is
        /// not a flags enum, so Open (3) yields "CreateNew,Create,Open," because 1 and 2 are bit
        /// subsets of 3.
        /// </summary>
        string toFileModel(System.IO.FileMode fileMode)
        {
            var stb = new System.Text.StringBuilder();
            foreach (var item in Enum.GetValues(typeof(System.IO.FileMode)))
            {
                var mode = (System.IO.FileMode)item;
                if (fileMode.HasFlag(mode))
                {
                    stb.Append(mode.ToString()).Append(",");
                }
            }
            return stb.ToString();
        }

        /// <summary>
        /// Same listing for FileShare; None is 0 and HasFlag(0) is always true, so ReadWrite (3)
        /// yields "None,Read,Write,ReadWrite,".
        /// </summary>
        string toFileShare(System.IO.FileShare fileShare)
        {
            var stb = new System.Text.StringBuilder();
            foreach (var item in Enum.GetValues(typeof(System.IO.FileShare)))
            {
                var share = (System.IO.FileShare)item;
                if (fileShare.HasFlag(share))
                {
                    stb.Append(share.ToString()).Append(",");
                }
            }
            return stb.ToString();
        }

        /// <summary>
        /// 获取流错误代码
        /// </summary>
        /// <returns></returns>
        public NtStatus getNtStatus()
        {
            // Stays Success until an open attempt records a refusal or failure.
            return DokanStatus;
        }

        /// <summary>
        /// 日志打印
        /// </summary>
        /// <param name="info"></param>
        /// <param name="args"></param>
        public void Print(string info, params Object[] args)
        {
            // Info =>  [流唯一标识] [进程Id] [进程名] [命令] [dokan路径] message
            KLogger.getLogger("datalogs").kinfo("[" + streamid + "] [" + processId + "] [" + DokanProcess.GetProcessName(processId) + "] [" + dokancmd + "] [" + dokanpath + "] " + info, args);
        }

        /// <summary>
        /// 获取流对象,只支持读取
        /// </summary>
        /// <returns></returns>
        private FileStream GetFileStream()
        {
            //更新时间
            LastAccessUnixTime = KTimeTools.GetUnixTimeSeconds();

            // Every call refreshes the idle time used by DaemonStreamRelease. Once an attempt has
            // finished, this returns without locking, and it returns null after a failed attempt.
            if (IsDownloadOk)
            {
                return fs;
            }
            // A thread that waited on the lock sees the flag set by the first thread and returns
            // that thread's fs.
            lock (LockObject)
            {
                //二次
                if (!IsDownloadOk)
                {
                    if (fs == null)
                    {
                        // 检查进程访问控制
                        bool visitControlForbid = DokanProcess.IsForbidReadFile(processId);
                        // The first policy refuses any read; the second allows only an existing
                        // local cache copy.
                        bool visitControlFromServer = DokanProcess.IsForbidReadServerFile(processId);
                        //进程是否禁止操作
                        if (visitControlForbid)
                        {
                            Print("不允许访问的进程黑名单");
                            DokanStatus = NtStatus.AccessDenied;
                        }
                        //进程是否强制本地打开
                        if (visitControlFromServer && !KFileTools.isFile(localpath))
                        {
                            Print("进程只允许访问本地缓存,但是本地缓存不存在");
                            DokanStatus = NtStatus.AccessDenied;
                        }
                        //策略检查通过,继续流程
                        if (!visitControlForbid && !visitControlFromServer)
                        {
                            //只清理旧的本地版本，不使用本地旧版本
                            DokanIO.ClearLocalOldVersion(spacepath, localpath);
                            //缓存不存在需要下载新文件缓存
                            if (!KFileTools.isFile(localpath))
                            {
                                try
                                {
                                    Print("文件下载开始");
                                    //下载缓存文件，没有错误
                                    DokanIO.NowDownloadToCache(localpath, spacepath, null, false);
                                    Print("文件下载结束");

                                }
                                catch (Exception e)
                                {
                                    Print("文件下载出错", e.ToString());
                                    //下载缓存出现服务器连接异常
                                    DokanStatus = NtStatus.DeviceBusy;
                                }
                            }
                        }

                        try
                        {
                            // Runs even after a refusal; an exception here is handled like an open
                            // failure.
                            filesize = KFileTools.getFileSize(localpath);

                            //下载文件正常
                            if (DokanStatus == NtStatus.Success)
                            {
                                // With CreateNew 1, Create 2 and Open 3, OR-ing Open into either
                                // mode gives 3, so both become Open and the cache file is opened
                                // rather than created or truncated.
                                if (fileMode.Equals(FileMode.CreateNew) || fileMode.Equals(FileMode.Create))
                                {
                                    //变更为打开文件
                                    fileMode |= FileMode.Open;
                                    Print("将创建流变更为打开流");
                                }
                                // desktop.ini is opened the same way but without the mode log
                                // line.
                                if (KFileTools.getName(localpath).Equals("desktop.ini", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    fs = new FileStream(localpath, fileMode, fileAccess, fileShare);
                                }
                                else
                                {
                                    Print("OpenModel=" + toFileModel(fileMode) + "Share=" + toFileShare(fileShare) + ";Readable=" + fileAccess.HasFlag(FileAccess.Read) + ";Writeable=" + fileAccess.HasFlag(FileAccess.Write));
                                    fs = new FileStream(localpath, fileMode, fileAccess, fileShare);
                                }
                                //加入句柄
                                SafeFileHandle fh = fs.SafeFileHandle;
                                lock (StreamHandlers)
                                {
                                    StreamHandlers.Add(fh, this);
                                }
                                // Only write-access opens are counted, matching the check in
                                // Close, so read-only streams never hold back replay.
                                if (fileAccess.HasFlag(FileAccess.Write))
                                {
                                    IncreaseFileOpenCounter();
                                }
                            }
                           

                        }
                        catch (Exception ex)
                        {
                            // Any exception while sizing or opening is reported as
                            // SharingViolation; the log records whether the cache file exists and
                            // its size.
                            DokanStatus = NtStatus.SharingViolation;
                            Print(ex.ToString(), localpath, KFileTools.isFile(localpath), KFileTools.getFileSize(localpath));
                        }
                        //已下完成(失败、成功)
                        IsDownloadOk = true;
                    }
                }
                return fs;
            }
        }

        /// <summary>
        /// 产生写动作
        /// </summary>
        public void MakeWrite(String name, long setLength)
        {
             //触发
            if (!triggerWriteLog)
            {
                //excel直接处理
                if (IsExcel)
                {
                    //没办法只能排除excel，因为excel会不停写最终写入进程自己会处理提到可见的进程写入是永远死循环
                    if (KStringTools.eq(processName, "excel") || KStringTools.eq(processName, "excel.exe"))
                    {
                        return;
                    }
                }
                try
                {
                    DokanWritelog.AppendWriteLog(processId, DokanWritelog.WriteType.WriteFile, dokanpath, null);
                    triggerWriteLog = true;
                }
                catch (Exception ex)
                {
                    Print(ex.ToString());
                }
                
            }
            
        }

        /// <summary>
        /// 流读取出错丢出错误
        /// </summary>
        public void throwIOError()
        {
            // Does nothing while the status is Success, so callers reaching it with no stream fall
            // through to their own return value.
            if (DokanStatus != NtStatus.Success)
            {
                // A failed stream is not opened again, so it leaves the in-memory cache as well.
                RemoteFileSystem.ReleaseNetStream(dokanpath, this);
                throw new DokanIOException(DokanStatus, "文件流读取失败");
            }
        }





        /// <summary>
        /// This and the other capability properties open the cache file on first use and report
        /// false when the open was refused or failed.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                FileStream fs = GetFileStream();
                return fs != null && fs.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                Print("CanSeek");
                FileStream fs = GetFileStream();
                return fs != null && fs.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                
                Print("CanWrite");
                FileStream fs = GetFileStream();
                return fs != null && fs.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                Print("Length");
                FileStream fs = GetFileStream();
                if (fs != null)
                {
                    return fs.Length;
                }
                else
                {
                    // -1 signals that no file could be opened.
                    return -1;
                }
            }
        }

        public override long Position
        {
            get
            {
                Print("Position Get");
                FileStream fs = GetFileStream();
                if (fs != null)
                {
                    return fs.Position;
                }
                else
                {
                    // 0 when no file could be opened.
                    return 0;
                }
            }

            set
            {
                //单纯获取状态不予触发
                if(value==0&&this.fs==null){ return; }
                Print("Position Set " + value);
                FileStream fs = GetFileStream();
                if (fs != null)
                {
                    fs.Position = value;
                }
            }
        }

        /// <summary>
        /// Resets IsDownloadOk so that the next access reopens the cache file through
        /// GetFileStream. The cache file itself is kept; the stream leaves the in-memory cache.
        /// </summary>
        public override void Close()
        {
            // The counter is lowered only for a write-access stream that was actually opened,
            // matching the increment in GetFileStream.
            Print("Close ReadCount " + readcount + " ReadSize = " + readsize);
            //不释放缓存文件,所有生成的文件都及时同步,GetFileSream方法并未操作文件下载
            if (fs != null)
            {
                //修改操作的文件计数器
                //这里对应创建时计数，便于和进程下所有打开的流统计关联
                //不应该一个进程一个流算一个打开文件，那样写操作日志方式的判定条件会失效
                if (fileAccess.HasFlag(FileAccess.Write))
                {
                    DecreaseFileOpenCounter();
                }
                fs.Close();
                fs = null;
                // The next member access reopens the cache file through GetFileStream.
                IsDownloadOk = false;
            }
            // Called even when no file was open.
            RemoteFileSystem.ReleaseNetStream(dokanpath, this);
        }

        public override void Flush()
        {
            Print("Flush");
            // May open the file first; does nothing if none could be opened.
            var fs = GetFileStream();
            if (fs != null)
            {
                fs.Flush();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var fs = GetFileStream();
            if (fs != null)
            {
                // Only calls served by an open stream are counted.
                readcount += 1;
                int read_num = fs.Read(buffer, offset, count);
                readsize += read_num;
                return read_num;
            }
            // When no stream exists, throwIOError raises DokanIOException with the stored status;
            // 0 is returned only if the status is still Success.
            throwIOError();
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {

            Print("Seek offset = " + offset + "，origin="+origin );
            FileStream fs = GetFileStream();
            if (fs != null)
            {
                return fs.Seek(offset, origin);
            }
            else
            {
                
                throwIOError();
                return 0;
            }
        }

        public override void SetLength(long value)
        {
            Print("SetLength " + value);
            if (GetFileStream() != null)
            {
                // The write log entry is recorded before the length change, so it is attempted
                // even if SetLength then throws.
                MakeWrite("SetLength", value);
                // Uses the field fs, which the GetFileStream call just above has opened.
                fs.SetLength(value);
            }
            else
            {
                
                throwIOError();
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (GetFileStream() != null)
            {
                // Same order as SetLength: the write log entry comes first, then the write goes to
                // the cache file.
                MakeWrite("Write", -1);
                fs.Write(buffer, offset, count);
            }
            else
            {
                throwIOError();
            }
        }


    }
}
