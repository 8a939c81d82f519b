/*
 * Downloads a selection of server files and folders into a local folder, using a named thread
 * pool. start() first expands the selection into a size-sorted file list, a folder list and a node
 * map keyed by lowercased path, adding every file size into totalsize. It then feeds one
 * MyDownloadJob per file to the pool, creates the local folders and polls until the pool is empty.
 * Each pool thread runs start(node), which skips identical files, asks about conflicts and
 * downloads the rest. Progress is tracked in currentsize, downloadsize and jobStat, and stat()
 * reads them.
 */
using commons;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.sdk.upload;
using System;
using System.Threading;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// 实现下载
    /// </summary>
    public class DownloadJobImpl : JobInterface
    {
        /// <summary>
        /// When true, Util.createInfoFile runs for a destination after it is skipped as identical
        /// or after it is downloaded; a file skipped after a conflict or failed gets none.
        /// </summary>
        private bool createInfoFile = false;

        /// <summary>
        /// 服务器路径 空间名称开始
        /// </summary>
        private string serverFolder = "";
        /// <summary>
        /// 本地路径
        /// </summary>
        private string localFolder = "";
        /// <summary>
        /// 道闸所搜文件及目录信息，显示的本地所保存信息
        /// </summary>
        private string[] serverpathArray;
        /// <summary>
        /// 文件 svvername
        /// </summary>
        private List<string[]> serverpaths = new List<string[]>();
        /// <summary>
        /// 目录
        /// </summary>
        private List<string> serverfolders = new List<string>();
        /// <summary>
        /// 对话框操作结果，使用yes和remind mekey，统一执行操作
        /// </summary>
        private bool isSkip = true;
        /// <summary>
        /// 记录处理的任务成功、错误、跳过信息
        /// </summary>
        private JobStat jobStat;
        /// <summary>
        /// 用户选择了remindme，所有冲突执行相同的操作
        /// </summary>
        private bool isContinue;
        /// <summary>
        /// 本次job复复制文件的key=服务器路径值=桶名对应的定点信息
        /// </summary>
        private Dictionary<string, Spacenode> ServerNodes = new Dictionary<string, Spacenode>();
        /// <summary>
        /// The pool is created under this name in start() and queried under it by getWaitSize and
        /// isJobOver, so all three must use the same string.
        /// </summary>
        private string PoolName = "pool_DownloadJob";
        /// <summary>
        /// Besides the pool size, this sets the queue bound in start(): new jobs wait while more
        /// than twice this many are queued.
        /// </summary>
        private int ThreadCount = KParam.JobThreadCount;//缺省的线程个数
        /// <summary>
        /// 已经完成的下载文件大小
        /// </summary>
        long currentsize;
        /// <summary>
        /// 正在下载的文件的下载量
        /// </summary>
        long downloadsize;
        /// <summary>
        /// 本次任务总的下载大小
        /// </summary>
        long totalsize;

        /// <param name="localFolder">本地路径</param>
        /// <param name="serverpathArray">搜索路径</param>
        public DownloadJobImpl(string localFolder, string[] serverpathArray)
            : this(localFolder, serverpathArray, false)
        {
        }

        /// <summary>
        /// Every local path is made by cutting serverFolder.Length characters off a server path and
        /// appending the rest to localFolder, so the mapping fits selections that share the first
        /// path's parent.
        /// </summary>
        public DownloadJobImpl(string localFolder, string[] serverpathArray, bool createInfoFile)
        {
            this.localFolder = localFolder;
            this.serverpathArray = serverpathArray;
            this.createInfoFile = createInfoFile;
            if (serverpathArray != null && serverpathArray.Length > 0)
            {
                // For example, with a parent of "sp/docs", the file "sp/docs/x/y.txt" keeps
                // "/x/y.txt" and lands at localFolder + "/x/y.txt".
                serverFolder = KFileTools.getParentPath(serverpathArray[0]);
            }

            // The three result lists are created here; the workers and stat() add to them and
            // count them without null checks.
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.download");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();

        }

        public void countFile()
        {
            if (serverpathArray != null && serverpathArray.Length > 0)
            {
                Spacenode snode = null;
                for (int i = 0; i < serverpathArray.Length; i++)
                {
                    // A path that resolves is recorded in the node map whether it is a file or a
                    // folder.
                    snode = KabalaSpace.getnode(serverpathArray[i]);
                    if (snode != null)
                    {
                        addNode(ServerNodes, snode);

                        if (snode.isfile)
                        {
                            serverpaths.Add(new string[] { snode.path, snode.datasize.ToString() });
                            totalsize += snode.datasize;
                        }
                        else
                        {
                            // The folder's contents are collected before the folder itself is
                            // added, so serverfolders lists deeper folders ahead of their parents.
                            getAllFiles(snode.path);
                            serverfolders.Add(snode.path);
                        }
                    }
                    else
                    {
                        // As a fallback the path is tried again in Util.getServerPath form, and
                        // only a file is taken; a folder or null result there is dropped with no
                        // record.
                        snode = KabalaSpace.getnode(Util.getServerPath(serverpathArray[i]));
                        if (snode != null && snode.isfile)
                        {
                            addNode(ServerNodes, snode);
                            serverpaths.Add(new string[] { snode.path, snode.datasize.ToString() });
                            totalsize += snode.datasize;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 连接池中个任务数
        /// </summary>
        public int getWaitSize()
        {
            // A null map or a missing key reads as zero waiting jobs.
            Dictionary<string, int> map = KThreadPool.stat(PoolName);
            if (map != null && map.ContainsKey("todoCount"))
            {
                return map["todoCount"];
            }
            return 0;
        }
        /**
        * 监视任务是否结束
        */
        public bool isJobOver()
        {
            int waiting = 0;
            int doing = 0;
            Dictionary<string, int> map = KThreadPool.stat(PoolName);
            if (map != null && map.ContainsKey("doingCount"))
            {
                doing = map["doingCount"];
            }
            if (map != null && map.ContainsKey("todoCount"))
            {
                waiting = map["todoCount"];
            }

            // The job counts as over only when nothing is queued and nothing is running; a missing
            // count reads as 0.
            return (doing + waiting) == 0;
        }

        /// <summary>
        /// 获得选择目录或者文件下的所有子文件
        /// </summary>
        public void getAllFiles(string dirpath)
        {
            // Subfolders are walked by recursion into this same method, which adds to the same
            // three collections as countFile.
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true, true, true);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode node in nodes)
                {
                    addNode(ServerNodes, node);
                    if (node.isfile)
                    {
                        serverpaths.Add(new string[] { node.path, node.datasize.ToString() });
                        totalsize += node.datasize;
                    }
                    else
                    {
                        getAllFiles(node.path);
                        serverfolders.Add(node.path);
                    }
                }
            }
        }

        /// <summary>
        /// 把node存放到绵密信息中
        /// </summary>
        /// <param name="node"></param>
        private void addNode(Dictionary<string, Spacenode> ServerNodes, Spacenode node)
        {
            // Keys are lowercased, and start() looks nodes up the same way, so paths differing
            // only in case share one entry; a later node replaces an earlier one.
            string key = node.path.ToLower();
            if (ServerNodes.ContainsKey(key))
            {
                ServerNodes.Remove(key);
            }
            ServerNodes.Add(key, node);
        }

        /// <summary>
        /// 首先统计任务并计算文件大小，对文件和目录，目录按照层级从大到小顺序创建
        /// 最后统计上传结果（成功、失败、跳过）
        /// </summary>
        public void start()
        {
            //1统计数量
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            // The pool is created only after counting, so totalsize and the file list are complete
            // before any job reads them.
            KThreadPool.create(PoolName, ThreadCount);



            //1 开始文件下载
            serverpaths.Sort(delegate (string[] data, string[] data1)
            {
                // Sizes are kept as strings in the list and parsed back, so the files are queued
                // smallest first.
                return KStringTools.toLong(data[1]).CompareTo(KStringTools.toLong(data1[1]));
            });

            for (int i = 0; i < serverpaths.Count; i++)
            {
                try
                {
                    // Pause is polled once a second between files; it does not stop a download
                    // already running in the pool.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    // On cancel the loop returns at once with EXIT: no folders are created, and
                    // jobs already in the pool are not waited for.
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    // Back-pressure: with ThreadCount 4 the loop waits while more than 8 jobs are
                    // queued, so at most 9 wait at any time.
                    while (getWaitSize() > (2 * ThreadCount))
                    {
                        Thread.Sleep(200);
                    }
                    // The node is looked up by the lowercased path, matching the keys addNode
                    // wrote.
                    KThreadPool.newJob(PoolName, new MyDownloadJob(this, ServerNodes[serverpaths[i][0].ToLower()]));
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }

            }
            //步骤2创建目录
            string destpath = "";
            // Folders are created after all files are queued and while they download, so selected
            // folders holding no files still appear locally.
            for (int j = 0; j < serverfolders.Count; j++)
            {
                try
                {
                    // Folders not under serverFolder have no local mapping and are skipped.
                    if (serverfolders[j].StartsWith(serverFolder))
                    {
                        destpath = this.localFolder + serverfolders[j].Substring(this.serverFolder.Length);
                        if (!KFileTools.isDir(destpath))
                        {
                            KFileTools.createDirs(destpath);
                        }
                    }

                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            //文件处理完成
            while (!isJobOver())
            {
                Thread.Sleep(500);
            }

            // Reached only once the polling above finds the pool empty, so every file is already
            // in one of the result lists.
            jobStat.status = JobStatus.OVER;

            // Any recorded error, including ones left over from an earlier run, selects the error
            // notice instead of the success notice.
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1006"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.downloadready"));
            }
        }


        /// <summary>
        /// Runs on pool threads, so the result lists, the finished size and the conflict prompt
        /// are taken under a lock on jobStat; the progress of the file in flight is written by
        /// several downloads at once.
        /// </summary>
        public void start(Spacenode node)
        {
            string destpath = "";
            if (node == null)
            {
                return;
            }
            //开始处理
            this.downloadsize = 0;
            // The path is read before the try block so the catch below can still record it.
            string serverpath = node.path;
            try
            {
                // The Substring assumes the server path starts with serverFolder; a shorter path
                // throws here, and the catch records it as an error.
                destpath = KFileTools.parsePath(this.localFolder + serverpath.Substring(this.serverFolder.Length));
                this.jobStat.srcpath = serverpath;
                this.jobStat.destpath = destpath;

                string fileName = KFileTools.getName(serverpath);
                string parentPath = KFileTools.getParentPath(destpath);

                // Resets the single-file display and downloadsize before any check, so a skipped
                // file briefly shows zero progress.
                this.setCurrentProgress(0, node.datasize, "0M/s");

                // An existing local file is compared by MD5 with the server hash, ignoring case; a
                // matching hash means nothing is transferred.
                if (KFileTools.isFile(destpath))
                {
                    if (KFileTools.getMD5(destpath).Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        lock (this.jobStat)
                        {
                            this.jobStat.skipDatas.Add(new string[] { serverpath, destpath });
                            //跳过，不传输数据
                            this.currentsize += node.datasize;
                        }
                        // currentsize now holds this file's bytes, so downloadsize is zeroed so
                        // they are not counted twice in the totals.
                        this.downloadsize = 0;

                        if (createInfoFile)
                        {
                            Util.createInfoFile(destpath, node);
                        }

                        return;
                    }
                    else //提示
                    {
                        // One conflict is asked about at a time, and its answer is used before
                        // another file's can replace it.
                        lock (this.jobStat)
                        {
                            // After "remember me" no dialog appears again, and each later conflict
                            // reuses the last isSkip answer, which starts as true.
                            if (!this.isContinue)
                            {
                                ProcessMsgForm msgFrom = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"), KLanguage.getValue("e.fileexit"), "/icon/retry.png",
                                    KLanguage.getValue("k.buton.skip"), "/icon/copyfornewversion.png", KLanguage.getValue("k.buton.overwrite"));
                                TopForm top = new TopForm(msgFrom);
                                top.ShowDialog();
                                if (msgFrom.isRemenberMe())
                                {
                                    this.isContinue = true;
                                }
                                // OK means skip; any other result leaves isSkip false, and the
                                // code falls through to download over the local file.
                                this.isSkip = msgFrom.DialogResult == DialogResult.OK;
                                top.Dispose();
                            }


                            // A skipped file still adds its size to currentsize, so the percentage
                            // can reach 100 when some files are skipped.
                            if (this.isSkip)
                            {
                                this.jobStat.skipDatas.Add(new string[] { serverpath, destpath });
                                this.currentsize += node.datasize;
                                this.downloadsize = 0;
                                return;
                            }
                        }

                    }
                }
                // Each progress report replaces downloadsize with the bytes read so far, which
                // getTotalProgress and getPercent add to currentsize.
                KabalaUploader.ProgressEventReportDelegate kabalaEventDelegate = delegate (object sender, ProgressEventArgs args)
                {
                    this.setCurrentProgress(args.dataread, args.datasize, args.speed);
                };

                // The server supplies the download URL for this path and hash, and KabalaDownload
                // writes the file to destpath and reports through the delegate.
                Download download = KabalaSpace.askdownload(serverpath, node.datahash, "", "", "", null);
                new KabalaDownload().download(destpath, download.url, node.datasize, kabalaEventDelegate, 3, true, Util.getLocalRecycled());

                if (createInfoFile)
                {
                    Util.createInfoFile(destpath, node);
                }
                // Success is recorded only after the download call returns; if it throws, the
                // catch records an error and currentsize stays unchanged.
                lock (this.jobStat)
                {
                    this.jobStat.successDatas.Add(new string[] { serverpath, destpath });
                    this.currentsize += node.datasize;
                }
                this.downloadsize = 0;
            }
            catch (Exception e)
            {
                KLogs.error(e);
                lock (this.jobStat)
                {
                    // Error records hold server path, message, local path, size and hash;
                    // handleError reads only the server path at index 0.
                    this.jobStat.errorDatas.Add(new string[] { serverpath, e.Message, destpath, node.datasize.ToString(), node.datahash });
                }
            }
        }

        private String getTotalProgress()
        {
            // For example, 300 bytes finished plus 50 in flight out of 1000 shows as the formatted
            // sizes "350/1000".
            return KStringTools.formatSize(currentsize + downloadsize) + "/" + KStringTools.formatSize(totalsize);
        }

        private String getTotalNumber()
        {
            // Remaining is files minus success, error and skip: 10 files with 3 done, 1 failed and
            // 2 skipped shows 4 remaining.
            return KLanguage.getValue("k.success") + " " + this.jobStat.successDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.failed") + " " + this.jobStat.errorDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.skip") + " " + this.jobStat.skipDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.remain") + " " + (this.serverpaths.Count - this.jobStat.successDatas.Count - this.jobStat.errorDatas.Count - this.jobStat.skipDatas.Count).ToString();
        }

        /// <summary>
        /// 已经传输量/总的下载量 
        /// </summary>
        private int getPercent()
        {
            if (totalsize == 0)
            {
                return 0;
            }

            // The same example gives (300 + 50) * 100 / 1000 = 35; the cap keeps the result at 100
            // or below.
            int percent = (int)(((currentsize + downloadsize) * 100) / totalsize);
            if (percent > 100)
            {
                percent = 100;
            }
            return percent;
        }

        /// <summary>
        /// 计算单个文件下载进度，定时获取，不需要先计算文件大小
        /// </summary>
        private void setCurrentProgress(long dataread, long datasize, String speed)
        {
            this.downloadsize = dataread;

            // Only the text for the file in flight is built here; the totals are rebuilt when
            // stat() is called.
            this.jobStat.currentprogress = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize) + " " + speed;
        }

        /// <summary>
        /// 计算当前job状态，返回任务信息
        /// </summary>
        public JobStat stat()
        {
            // The derived text and percentage are recomputed on every call, so callers poll stat()
            // to see progress.
            this.jobStat.totalprogress = getTotalProgress();
            this.jobStat.totalnumber = getTotalNumber();
            this.jobStat.precent = getPercent();

            return this.jobStat;
        }

        public void pause()
        {
            // Only sets the status; the loops in start() and handleError poll it between files.
            this.jobStat.status = JobStatus.PAUSE;
        }

        public void cancel()
        {
            this.jobStat.status = JobStatus.CANCEL;
        }

        public void running()
        {
            this.jobStat.status = JobStatus.RUN;
        }

        /// <summary>
        /// True only after the file loop in start() has seen a cancel; a cancel during handleError
        /// ends in OVER instead.
        /// </summary>
        public bool isExit()
        {
            return this.jobStat.status == JobStatus.EXIT;
        }

        /// <summary>
        /// 处理一次运行中处理失败的任务，处理完成后jobstat中仍然会存储错误信息，报出一个job
        /// </summary>
        public void handleError()
        {
            // Old errors are copied and cleared first, so each retried file lands in a result list
            // once more during this pass.
            this.jobStat.status = JobStatus.RUN;
            string[][] erroDatas = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();


            List<string> errorpaths = new List<string>();
            if (erroDatas != null && erroDatas.Length > 0)
            {
                for (int i = 0; i < erroDatas.Length; i++)
                {
                    errorpaths.Add(erroDatas[i][0]);
                }
            }
            // Failed paths are looked up again on the server, and only the nodes returned are
            // retried.
            List<Spacenode> snodes = KabalaUtils.getspacenodes(errorpaths, 1000, true);
            if (snodes != null)
            {
                for (int i = 0; i < snodes.Count; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        break;
                    }
                    // Retries run one by one on the calling thread, not through the pool, and use
                    // the same conflict handling as the first run.
                    this.start(snodes[i]);
                }
            }

            // The pool is still polled so that any jobs left from the first run finish before the
            // status becomes OVER.
            while (!isJobOver())
            {
                Thread.Sleep(500);
            }

            this.jobStat.status = JobStatus.OVER;
        }
    }

    /// <summary>
    /// 连接池任务
    /// </summary>
    class MyDownloadJob : KJob
    {

        /// <summary>
        /// Each pool job holds its owning download job and one file node, and does nothing more
        /// than hand the node back to start(node) on a pool thread.
        /// </summary>
        DownloadJobImpl job;
        Spacenode node;
        public MyDownloadJob(DownloadJobImpl job, Spacenode node)
        {
            this.job = job;
            this.node = node;
        }

        public void execute()
        {
            this.job.start(this.node);
        }
    }

}
