/*
 * Runs a periodic comparison between local folders and cloud-space folders and turns the
 * differences into transfer jobs. A one-minute timer calls startCompare, which uses the shared
 * FileSync.syncTaskRunning flag and the CompareTime stamp to skip a tick while a pass is running
 * or before KParam.SyncInterval minutes have passed. Each registered FileSyncObject then goes
 * through compareNodesWithFull to an upload-only, download-only or two-way routine. Each routine
 * clears the folder's cached status, gets a FileSyncCompareStat diff, and queues FileSyncDocument
 * batches with FileJob.addJob, then clears the diff in a finally block.
 */
using System;
using System.Timers;
using System.Threading;
using System.Collections.Generic;

using kabaladriver.filesync;

using com.zalsalio.kabala.commons;
using commons;

using kabala.sdk;
using kabala.sdk.bean;

namespace kabaladriver
{
    /// <summary>
    /// Stateless apart from the static CompareTime stamp; every member is static and works against
    /// the shared FileSync state.
    /// </summary>
    class FileSyncCompareTask
    {
        /// <summary>
        /// Time of the end of the last finished pass; it starts at zero, so the interval check lets
        /// the first tick through.
        /// </summary>
        static long CompareTime;
        //自动任务
        public static void startTask()
        {
            // The timer is enabled with a one-minute interval; each Elapsed event runs
            // startCompare, which decides on its own whether that tick does any work.
            System.Timers.Timer t = new System.Timers.Timer();
            t.Elapsed += new System.Timers.ElapsedEventHandler(startCompare);
            t.Enabled = true;
            t.Interval = 60 * 1000;
        }
        /// <summary>
        /// Timer callback for one full pass over all sync folders; the gates below keep passes from
        /// overlapping and space them by the configured interval.
        /// </summary>
        public static void startCompare(object source, System.Timers.ElapsedEventArgs e)
        {
            if (FileSync.syncTaskRunning)//任务正在运行中
            {
                KGlobal.getSyncLogger().kinfo("同步任务正在运行中...");
                return;
            }
            // KParam.SyncInterval is in minutes and is turned into milliseconds; with SyncInterval
            // = 5 the threshold is 300000, so ticks inside that window after CompareTime only log
            // the expected next run.
            if ((KTimeTools.getJavaLongTime() - CompareTime) < KParam.SyncInterval * 60 * 1000)//同步
            {
                KGlobal.getSyncLogger().kinfo("同步任务预计下次执行时间: "+KTimeTools.ConvertUnixToDateTime(CompareTime + KParam.SyncInterval * 60 * 1000));
                return;
            }
            // Set before any work so a tick that fires while this pass runs returns at the busy
            // check above.
            FileSync.syncTaskRunning = true;
            try
            { 
                // The loop walks a copy of the shared driver list, so entries added to or removed
                // from FileSync.fileSyncDrivers during a long pass do not change the set being
                // enumerated here.
                List<FileSyncObject> drivers = new System.Collections.Generic.List<FileSyncObject>();
                FileSync.fileSyncDrivers.ForEach(i => {
                    drivers.Add(i);
                });
                foreach (FileSyncObject driverobject in drivers)
                {
                    KGlobal.getSyncLogger().kinfo("开始同步文件夹", driverobject.local, driverobject.space, driverobject.syncType);
                    // Each folder has its own try block: a missing local directory, a missing
                    // cloud node or a compare failure is logged with the folder's JSON, and the
                    // loop moves on to the next folder.
                    try
                    {
                        // Both ends must exist before comparing; otherwise the diff would report
                        // the whole other side as new.
                        if (!KFileTools.isDir(driverobject.local))
                            throw new Exception("本地文件夹不存在");
                        if (KabalaSpace.getnode(driverobject.space) == null)
                            throw new Exception("云端文件夹不存在");
                        compareNodesWithFull(driverobject);
                    }
                    catch (Exception ex)
                    {
                        KGlobal.getSyncLogger().kerror(ex,KJsonTools.ObjectToJson(driverobject));
                    }
                    KGlobal.getSyncLogger().kinfo("同步文件夹结束", driverobject.local, driverobject.space, driverobject.syncType);
                }
                
            }
            catch (Exception ex)
            {
                KGlobal.getSyncLogger().kerror(ex);
            }
            // Reached after both the inner and outer catch blocks, so the busy flag is released
            // and CompareTime updated even when a folder failed.
            FileSync.syncTaskRunning = false;
            CompareTime = KTimeTools.GetUnixTime();
        }
        /// <summary>
        /// A path is ignored when Util.IsIgnorePath matches it or when its extension is found in
        /// the folder's comma-separated ignoreType list. A path with no extension is only ignored
        /// by the first test.
        /// </summary>
        static bool isIgnorePath(FileSyncObject driverobject,string path)
        {
            if (Util.IsIgnorePath(path))
                return true;
            string ext = KFileTools.getFileExt(path);
            if (ext == null || ext.Length==0)
                return false;
            // ignoreType is split on commas, so a value such as "tmp,log" gives two entries to
            // match against the extension.
            if (KStringTools.stringExit(driverobject.ignoreType.Split(','), ext))
                return true;
            return false;
        }
        /// <summary>
        /// Convenience overload that syncs the folder's own configured local and space roots.
        /// </summary>
        public static void compareLocalOnlyUpload(FileSyncObject driverobject)
        {
            compareLocalOnlyUpload(driverobject, driverobject.local, driverobject.space);
        }
        /// <summary>
        /// One-way upload: new local directories and files are queued for creation on the cloud
        /// side, and files present on both sides are queued for upload only when the compare says
        /// so. Nothing on the cloud side is downloaded or created locally here.
        /// </summary>
        public static void compareLocalOnlyUpload(FileSyncObject driverobject, string local,string space)
        {
            KGlobal.getSyncLogger().kinfo("[上传同步]-开始", local, space);
            FileSyncCompareStat rs = null;
            try
            {

                KGlobal.getSyncLogger().kinfo("[上传同步]-清理状态");
                // Cached status for everything under the local root is dropped before comparing,
                // so this pass starts without status left over from earlier passes.
                FileSyncStatus.RemoveAllDirStatus(local);
                KGlobal.getSyncLogger().kinfo("[上传同步]-开始对比");
                rs = FileSyncCompare.DiffSubNodeOnlyUpload(local, space);

                List<string> onlyLocalFiles = rs.OnlyLocalFiles;
                List<string> onlyLocalDirs = rs.OnlyLocalDirs;
                List<string> bothFiles = rs.BothFiles;
                KGlobal.getSyncLogger().kinfo("[上传同步]-对比结束", "本地新增目录个数:" + onlyLocalDirs.Count 
                    + ";本地新增个数:" + onlyLocalFiles.Count 
                    + ";双边存在个数:" + bothFiles.Count, local, space);
                // jobs is reused for each group below and cleared after each addJob, so every
                // batch starts empty.
                List<FileSyncDocument> jobs = new System.Collections.Generic.List<FileSyncDocument>();
                List<FileSyncDocument> skipJobs = new System.Collections.Generic.List<FileSyncDocument>();
                if (onlyLocalDirs != null && onlyLocalDirs.Count > 0)
                {
                    int i = 0;
                    foreach (string path in onlyLocalDirs)
                    {
                        i++;
                        // The cloud path keeps the part of the local path after the local root;
                        // with local "D:/a", path "D:/a/b" and space "/s", the string "/s//b" is
                        // passed to KFileTools.parsePath.
                        string spacePath = KFileTools.parsePath(space + "/" + path.Substring(local.Length));
                        
                        FileSyncDocument job = new FileSyncDocument(path, spacePath, ConsumerType.CreateDir);
                        jobs.Add(job);
                        KGlobal.getSyncLogger().kinfo("[上传同步]-添加新增目录索引[" + i + "]", path, spacePath);
                    }

                    // Directory jobs are added before any file job in this method, so they reach
                    // the queue ahead of the files beneath them.
                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[上传同步]-新增目录任务加入传输队列,个数=" + jobs.Count);
                    jobs.Clear();
                }
                if (onlyLocalFiles != null && onlyLocalFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string path in onlyLocalFiles)
                    {
                        i++;
                        // The ignore filter applies to files only; new directories above were
                        // queued without it.
                        if (isIgnorePath(driverobject, path))
                        {
                            KGlobal.getSyncLogger().kinfo("[上传同步]-忽略新增文件[" + i + "]",path);
                            continue;
                        }
                        string spacePath = KFileTools.parsePath(space + "/" + path.Substring(local.Length));
                        
                        FileSyncDocument job = new FileSyncDocument(path, spacePath, ConsumerType.OnlyUploadFile);
                        jobs.Add(job);
                        KGlobal.getSyncLogger().kinfo("[上传同步]-添加新增文件索引[" + i + "]", path, spacePath);
                    }

                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[上传同步]-新增文件任务加入传输队列,个数=" + jobs.Count);
                    jobs.Clear();
                }
                if (bothFiles != null && bothFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string path in bothFiles)
                    {
                        i++;
                        if (isIgnorePath(driverobject, path))
                        {
                            KGlobal.getSyncLogger().kinfo("[上传同步]-忽略双边文件[" + i + "]",path);
                            continue;
                        }
                        string spacePath = KFileTools.parsePath(space + "/" + path.Substring(local.Length));
                        // The cached cloud node for this path, which may be null, is passed to the
                        // compare together with both paths.
                        Spacenode spacenode = rs.GetSpaceNodeInLeveldb(spacePath);

                        ConsumerType compare = FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyUpload, path, spacePath, spacenode);
                        // Only an UploadFile result is queued as a transfer; any other result
                        // becomes a Continue job.
                        if (compare == ConsumerType.UploadFile)
                        {
                            FileSyncDocument job = new FileSyncDocument(path, spacePath, ConsumerType.OnlyUploadFile);
                            jobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[上传同步]-添加双边文件上传索引[" + i + "]", path, spacePath);
                        }
                        else
                        {
                            FileSyncDocument job = new FileSyncDocument(path, spacePath,ConsumerType.Continue);
                            skipJobs.Add(job);
                        }
                    }

                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[上传同步]-双边文件任务加入传输队列,个数=" + jobs.Count);
                    jobs.Clear();
                    // Skipped files are still handed to FileJob as Continue jobs, after the real
                    // uploads for this group.
                    FileJob.addJob(skipJobs);
                    KGlobal.getSyncLogger().kinfo("[上传同步]-双边文件跳过传输队列,个数=" + skipJobs.Count);
                    skipJobs.Clear();
                
                }
            }
            catch (Exception ex)
            {
                KGlobal.getSyncLogger().kerror(ex, local, space);
            }
            finally
            {
               // The diff result is cleared whether the compare finished or threw, as long as it
               // was created.
               if(rs!=null)
                   rs.Clear();
            }
            KGlobal.getSyncLogger().kinfo("[上传同步]-结束", local, space);
        }
        /// <summary>
        /// Convenience overload that syncs the folder's own configured local and space roots.
        /// </summary>
        public static void compareServerOnlyDownload(FileSyncObject driverobject)
        {
            compareServerOnlyDownload(driverobject, driverobject.local, driverobject.space);
        }
        /// <summary>
        /// One-way download: directories that exist only in the cloud are created locally at once,
        /// cloud-only files are queued for download, and files on both sides are downloaded only
        /// when the compare says so. Local-only entries are not acted on, and no ignore filter is
        /// applied here.
        /// </summary>
        public static void compareServerOnlyDownload(FileSyncObject driverobject, string local, string space)
        {
            FileSyncCompareStat rs = null;
            KGlobal.getSyncLogger().kinfo("[下载同步]-开始",driverobject.ToString(), local, space);
            try
            {
                //清理文件状态
                KGlobal.getSyncLogger().kinfo("[下载同步]-清理状态",local,space);
                FileSyncStatus.RemoveAllDirStatus(local);
                List<FileSyncDocument> jobs = new System.Collections.Generic.List<FileSyncDocument>();
                List<FileSyncDocument> skipJobs = new System.Collections.Generic.List<FileSyncDocument>();
                KGlobal.getSyncLogger().kinfo("[下载同步]-开始对比", local, space);
                // Unlike the upload-only path, this uses the full directory compare, which fills
                // both the server-side and local-side lists.
                rs = FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, space);

                List<string> onlyServerFiles = rs.OnlyServerFiles;
                List<string> onlyServerDirs = rs.OnlyServerDirs;
                List<string> bothFiles = rs.BothFiles;

                List<string> onlyLocalFiles = rs.OnlyLocalFiles;
                List<string> onlyLocalDirs = rs.OnlyLocalDirs;
                KGlobal.getSyncLogger().kinfo("[下载同步]-对比结束", "云端新增目录个数:" + onlyServerDirs.Count 
                    + ";云端新增文件个数:" + onlyServerFiles.Count 
                    + ";双边存在个数:" + bothFiles.Count, local, space);
                if (onlyServerDirs != null && onlyServerDirs.Count > 0)
                {
                    int i = 0;
                    foreach (string server in onlyServerDirs)
                    {
                        i++;
                        // The reverse of the upload mapping: the part of the cloud path after the
                        // space root is appended to the local root.
                        string driverpath = KFileTools.parsePath(local + "/" + server.Substring(space.Length));
                        // Local directories are created directly, not queued, so they exist before
                        // any download job below is added.
                        KFileTools.createDirs(driverpath);
                        KGlobal.getSyncLogger().kinfo("[下载同步]-创建文件夹[" + i + "]", driverpath, server);
                    }
                }
                if (onlyServerFiles != null && onlyServerFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string server in onlyServerFiles)
                    {
                        i++;
                        string driverpath = KFileTools.parsePath(local + "/" + server.Substring(space.Length));
                        // A cloud-only file is not queued if a file already exists at the local
                        // path, and it is not queued if the diff has no cached cloud node for it.
                        if (!KFileTools.isFile(driverpath))
                        {
                            if (rs.GetSpaceNodeInLeveldb(server) == null)
                                continue;
                            //加入传输队列
                            FileSyncDocument job = new FileSyncDocument(driverpath, server,ConsumerType.OnlyDownloadFile);
                            jobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[下载同步]-添加下载文件索引[" + i + "]", driverpath, server);
                        }
                    }
                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[下载同步]-添加云端新增下载文件任务",jobs.Count);
                    jobs.Clear();
                }
                if (bothFiles != null && bothFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string driver in bothFiles)
                    {
                        i++;

                        string spacepath = KFileTools.parsePath(space + "/" + driver.Substring(local.Length));
                        Spacenode spacenode = rs.GetSpaceNodeInLeveldb(spacepath);

                        // The cached node of the server path is passed, so the compare checks the
                        // local file against its hash.
                        ConsumerType compare = FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyDownload, driver, spacepath, spacenode);
                        // Only a DownloadFile result is queued for transfer; every other result
                        // goes to the Continue batch.
                        if (compare == ConsumerType.DownloadFile)
                        { 
                            FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.OnlyDownloadFile);
                            jobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[下载同步]-添加双边文件下载索引[" + i + "]", driver, spacepath);
                        }
                        else
                        {
                            FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.Continue);
                            skipJobs.Add(job);
                        }
                    }

                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[下载同步]-双边下载文件任务", jobs.Count);
                    jobs.Clear();
                    // Skip jobs are queued after the download batch, matching the order used in
                    // the other modes.
                    FileJob.addJob(skipJobs);
                    KGlobal.getSyncLogger().kinfo("[下载同步]-双边跳过文件任务", skipJobs.Count);
                    skipJobs.Clear();
                }
            }
            catch (Exception ex)
            {
                KGlobal.getSyncLogger().kerror(ex);
            }
            finally
            {
                // The diff is cleared whether or not the compare threw.
                if (rs != null)
                    rs.Clear();
            }
            
        }
        /// <summary>
        /// Chooses the compare routine from the folder's syncType: OnlyUpload and OnlyDownload get
        /// their one-way routines, while Cache and any other value both use the two-way compare.
        /// </summary>
        public static void compareNodesWithFull(FileSyncObject driverobject)
        {
            if (driverobject.syncType == FileSyncType.OnlyUpload)
            {
                FileSyncCompareTask.compareLocalOnlyUpload(driverobject);
            }
            else if (driverobject.syncType == FileSyncType.Cache)
            {
                FileSyncCompareTask.compareLocalVsSpace(driverobject);
            }
            else if (driverobject.syncType == FileSyncType.OnlyDownload)
            {
                FileSyncCompareTask.compareServerOnlyDownload(driverobject);
            }
            else
            {
                FileSyncCompareTask.compareLocalVsSpace(driverobject);
            }
        }





        /// <summary>
        /// Two-way sync over the folder's configured roots. Cloud-only directories are created
        /// locally, cloud-only files are downloaded, local-only directories and files are created
        /// or uploaded in the cloud, and files on both sides go whichever way
        /// GetFileCompareConsumer decides.
        /// </summary>
        public static void compareLocalVsSpace(FileSyncObject driverobject)
        {
            string local = driverobject.local;
            string space = driverobject.space;
            KGlobal.getSyncLogger().kinfo("[双向同步]-开始",driverobject.ToString());
            FileSyncCompareStat rs = null;
            try
            {
                KGlobal.getSyncLogger().kinfo("[双向同步]-清理状态", local, space);
                FileSyncStatus.RemoveAllDirStatus(local);
                KGlobal.getSyncLogger().kinfo("[双向同步]-开始对比", local, space);
                rs = FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, space);

                List<string> onlyServerFiles = rs.OnlyServerFiles;
                List<string> onlyServerDirs = rs.OnlyServerDirs;
                List<string> bothFiles = rs.BothFiles;
                List<string> onlyLocalFiles = rs.OnlyLocalFiles;
                List<string> onlyLocalDirs = rs.OnlyLocalDirs;
                KGlobal.getSyncLogger().kinfo("[双向同步] 对比结果",
                    "云端新增文件个数=" + onlyServerFiles.Count,
                    "本地新增文件个数="+onlyLocalFiles.Count,
                    "双边文件个数=" + bothFiles.Count,
                    "云端新增目录个数=" + onlyServerDirs.Count,
                    "本地新增目录个数=" + onlyLocalDirs.Count);
                // Uploads and downloads are kept in separate lists, so the files found on both
                // sides can be queued as one upload batch and one download batch.
                List<FileSyncDocument> jobs = new System.Collections.Generic.List<FileSyncDocument>();
                List<FileSyncDocument> downloadJobs = new System.Collections.Generic.List<FileSyncDocument>();
                List<FileSyncDocument> skipJobs = new System.Collections.Generic.List<FileSyncDocument>();
                
                if (onlyServerDirs != null && onlyServerDirs.Count > 0)
                {
                    
                    int i = 0;
                    foreach (string server in onlyServerDirs)
                    {
                        i++;
                        // Cloud directories are created locally right away, before any download is
                        // queued, so downloads into them have a target folder.
                        string driverpath = KFileTools.parsePath(local + "/" + server.Substring(space.Length));
                        KFileTools.createDirs(driverpath);
                        KGlobal.getSyncLogger().kinfo("[双向同步]-创建本地文件夹[" + i + "]", local, space);
                    }
                    
                }
                if (onlyServerFiles != null && onlyServerFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string server in onlyServerFiles)
                    {
                        i++;
                        string driverpath = KFileTools.parsePath(local + "/" + server.Substring(space.Length));

                        // A cloud-only file with no cached cloud node in the diff is skipped
                        // rather than queued.
                        if (rs.GetSpaceNodeInLeveldb(server) == null)
                            continue;

                        //加入传输队列
                        FileSyncDocument job = new FileSyncDocument(driverpath, server, ConsumerType.DownloadFile);
                        downloadJobs.Add(job);
                        KGlobal.getSyncLogger().kinfo("[双向同步]-添加新增文件下载索引[" + i + "]", driverpath, server);
                    }
                    FileJob.addJob(downloadJobs);
                    KGlobal.getSyncLogger().kinfo("[文件同步]-新增文件任务队列添加 ", downloadJobs.Count);
                    // downloadJobs is emptied here because it is filled again by the files found
                    // on both sides further down.
                    downloadJobs.Clear();
                }
                if (onlyLocalDirs != null && onlyLocalDirs.Count > 0)
                {
                    int i = 0;
                    foreach (string driver in onlyLocalDirs)
                    {
                        i++;
                        string spacepath = KFileTools.parsePath(space + "/" + driver.Substring(local.Length));
                        // New local directories become cloud CreateDir jobs queued before the
                        // local file uploads that follow.
                        FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.CreateDir);
                        jobs.Add(job);
                        KGlobal.getSyncLogger().kinfo("[双向同步]-添加云端新建目录索引[" + i + "]", driver, spacepath);
                    }
                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[双向同步]-新增云端新建目录任务队列", jobs.Count);
                    jobs.Clear();
                }
                if (onlyLocalFiles != null && onlyLocalFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string driver in onlyLocalFiles)
                    {
                        i++;
                        // Local-only and both-sides files pass through the ignore filter;
                        // cloud-only files and all directories do not.
                        if (isIgnorePath(driverobject, driver))
                        {
                            KGlobal.getSyncLogger().kinfo("[文件同步]-忽略的上传路径", driver);
                            continue;
                        }
                        string spacepath = KFileTools.parsePath(space + "/" + driver.Substring(local.Length));
                        
                        FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.UploadFile);
                        jobs.Add(job);
                        KGlobal.getSyncLogger().kinfo("[双向同步]-添加本地新增文件索引[" + i + "]", driver, spacepath);
                    }
                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[双向同步]-新增本地新文件上传队列,队列数=" + jobs.Count);
                    jobs.Clear();
                }
                if (bothFiles != null && bothFiles.Count > 0)
                {
                    int i = 0;
                    foreach (string driver in bothFiles)
                    {
                        i++;
                        if (isIgnorePath(driverobject, driver))
                        {
                            KGlobal.getSyncLogger().kinfo("[双向同步]-忽略的上传路径", driver);
                            continue;
                        }
                        string spacepath = KFileTools.parsePath(space + "/" + driver.Substring(local.Length));
                        Spacenode spacenode = rs.GetSpaceNodeInLeveldb(spacepath);
                        // Unlike the one-way routines, which call DoFileCompareWithFileSyncType
                        // with a fixed direction, this compare may return either direction;
                        // DownloadFile and UploadFile are queued, and any other result becomes
                        // Continue.
                        ConsumerType compare = FileSyncCompare.GetFileCompareConsumer(driver,spacepath,spacenode);

                        if (compare == ConsumerType.DownloadFile)
                        {
                            FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.DownloadFile);
                            downloadJobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[双向同步]-添加双边文件下载索引[" + i + "]", driver, spacepath);
                        }
                        else if (compare == ConsumerType.UploadFile)
                        {
                            FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.UploadFile);
                            jobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[双向同步]-添加双边文件上传索引[" + i + "]", driver, spacepath);
                        }
                        else
                        {
                            FileSyncDocument job = new FileSyncDocument(driver, spacepath, ConsumerType.Continue);
                            skipJobs.Add(job);
                            KGlobal.getSyncLogger().kinfo("[双向同步]-添加双边文件忽略索引[" + i + "]", driver, spacepath);
                        }
                    }
                    // Both-sides batches are queued in a fixed order: uploads, then downloads,
                    // then the Continue skips.
                    FileJob.addJob(jobs);
                    KGlobal.getSyncLogger().kinfo("[双向同步]-双边文件上传队列", jobs.Count);
                    jobs.Clear();

                    FileJob.addJob(downloadJobs);
                    KGlobal.getSyncLogger().kinfo("[双向同步]-双边文件下载队列", downloadJobs.Count);
                    downloadJobs.Clear();

                    FileJob.addJob(skipJobs);
                    KGlobal.getSyncLogger().kinfo("[双向同步]-双边文件跳过队列", skipJobs.Count);
                    skipJobs.Clear();
                }
                
            }
            catch (Exception ex)
            {
                KGlobal.getSyncLogger().kerror(ex);
            }
            finally
            {
                // The diff is cleared whether the two-way compare finished or threw.
                if (rs != null)
                    rs.Clear();
            }
        }
    }
}
