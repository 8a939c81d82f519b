/*
 * Uploads a set of local files and folders into a server folder as one tracked job. start()
 * expands the inputs, totals their sizes and creates the target folders in bulk. It then fetches
 * existing server nodes and feeds files smallest-first into a named thread pool, whose workers
 * each run start(localpath, node) through MyUploadJob. Workers record outcomes in the shared
 * JobStat lists under a lock on it. pause(), cancel() and running() only change its status, which
 * the submitting loops poll. stat() derives progress text from those lists and byte counters, and
 * handleError() re-runs failed files on the calling thread.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.sdk.upload;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace kabala.ui
{
    using commons;

    public class UploadJobImpl : JobInterface
    {
        private String serverFolder = "";
        private String localFolder = "";
        /// <summary>
        /// Raw paths as passed in; countFile classifies and expands them.
        /// </summary>
        private String[] localpathArray;
        /// <summary>
        /// One [path, size as decimal string] pair per file to upload. start() sorts it by size and
        /// getTotalNumber uses its count.
        /// </summary>
        private List<string[]> localpaths = new List<string[]>();
        /// <summary>
        /// Folders found, each listed after its subfolders. Their server counterparts are created
        /// before any upload is queued.
        /// </summary>
        private List<String> localfolders = new List<String>();
        private JobStat jobStat;
        /// <summary>
        /// Answer from the conflict dialog, true meaning skip. It is reused for later conflicts
        /// once isContinue is set.
        /// </summary>
        private bool isSkip = true;
        /// <summary>
        /// Set when the user ticks the remember option, so no further conflict dialog appears for
        /// this job.
        /// </summary>
        private bool isContinue;
        private bool createInfoFile;
        /// <summary>
        /// Existing server nodes keyed by target path, used to detect files already present.
        /// </summary>
        private Dictionary<String, Spacenode> spacenodes = new Dictionary<String, Spacenode>();
        /// <summary>
        /// Bytes finished so far, counting both uploaded and skipped files; updated under the
        /// jobStat lock.
        /// </summary>
        private long currentsize;
        /// <summary>
        /// Bytes read of a file in progress. It is one field shared by all workers, so it holds
        /// whichever worker reported last.
        /// </summary>
        private long uploadsize;
        private String PoolName = "pool_UploadJob";
        /// <summary>
        /// Read once per job instance; start() also uses it for the queue limit.
        /// </summary>
        private int ThreadCount = KParam.JobThreadCount;
        private long totalsize;

        public UploadJobImpl(String serverFolder, String localFolder, String[] localpathArray)
        : this(serverFolder, localFolder, localpathArray, false)
        {


        }

        /// <summary>
        /// Starts in RUN with empty result lists, which stat() counts even before start() runs.
        /// </summary>
        public UploadJobImpl(String serverFolder, String localFolder, String[] localpathArray, bool createInfoFile)
        {
            this.serverFolder = serverFolder;
            this.localFolder = localFolder;
            this.localpathArray = localpathArray;
            this.createInfoFile = createInfoFile;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.upload");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<string[]>();
            jobStat.errorDatas = new List<string[]>();
            jobStat.skipDatas = new List<string[]>();
        }

        /// <summary>
        /// Resolves each entry into zero or more files. A file is added with its size, and a folder
        /// is expanded recursively and then recorded. A path containing '?' goes through
        /// Util.getLocalPath and is kept only if it is then a file. Any other path has its first
        /// character dropped and is kept only if the rest is a file. Sizes add into totalsize,
        /// which getPercent divides by.
        /// </summary>
        public void countFile()
        {
            if (localpathArray != null && localpathArray.Length > 0)
            {
                for (int i = 0; i < localpathArray.Length; i++)
                {
                    String localpath = KFileTools.parsePath(localpathArray[i]);
                    if (KFileTools.isFile(localpath))
                    {
                        long size = KFileTools.getFileSize(localpath);
                        localpaths.Add(new string[]{ localpath, size.ToString() });
                        totalsize = totalsize + size;
                    }
                    else if (KFileTools.isDir(localpath))
                    { //文件夹

                        getAllFiles(localpath);

                        localfolders.Add(localpath);
                    }
                    else if(localpath.Contains("?"))
                    {
                        //ftp MappingDrive path
                        localpath = Util.getLocalPath(localpath);
                        if (KFileTools.isFile(localpath))
                        {
                            long size = KFileTools.getFileSize(localpath);
                            localpaths.Add(new string[] { localpath, size.ToString() });
                            totalsize = totalsize + size;
                        }
                    }
                    else
                    {
                        KLogs.info("可能是在云盘里面复制黏贴的", localpath);
                        localpath = localpath.Substring(1);
                        localpath=KFileTools.parsePath(localpath);
                        if (KFileTools.isFile(localpath))
                        {
                            long size = KFileTools.getFileSize(localpath);
                            localpaths.Add(new string[] { localpath, size.ToString() });
                            totalsize = totalsize + size;
                        }
                    }
                }
            }

        }


        private int getWaitSize()
        {
            Dictionary<string, int> res = KThreadPool.stat(PoolName);
            if (res != null && res.ContainsKey("todoCount"))
            {
                return res["todoCount"];
            }
            return 0;
        }

        /// <summary>
        /// True once the pool has nothing queued and nothing running. Missing keys count as zero,
        /// so absent stats also count as over.
        /// </summary>
        private bool isJobOver()
        {
            int todoCount = 0;
            int doingCount = 0;

            Dictionary<string, int> res = KThreadPool.stat(PoolName);
            if (res != null && res.ContainsKey("doingCount"))
            {
                doingCount = res["doingCount"];
            }
            if (res != null && res.ContainsKey("todoCount"))
            {
                todoCount = res["todoCount"];
            }
            return doingCount + todoCount == 0;
        }

        public void getAllFiles(String dirpath)
        {
            String path = "";
            // Each entry is [name, "true" for a folder]. Subfolders are recursed into before being
            // added, so deeper folders precede their parents in localfolders.
            String[][] dirlist = KFileTools.getDirList(dirpath, true, true);

            if (dirlist != null && dirlist.Length > 0)
            {
                foreach (String[] entry in dirlist)
                {
                    path = KFileTools.parsePath(dirpath + "/" + entry[0]);

                    if (entry[1].Equals("true"))
                    {
                        //文件夹
                        getAllFiles(path);

                        localfolders.Add(path);
                    }
                    else
                    {
                        long size = KFileTools.getFileSize(path);
                        localpaths.Add(new string[] { path, size.ToString() });                       
                        totalsize = totalsize + size;
                    }
                }
            }
        }

        /**
         * 本地文件路径
         * 
         * @param localpath
         * @return
         */
        private String local2space(String localpath)
        {
            // Swaps the localFolder prefix for serverFolder. For example, serverFolder "/docs",
            // localFolder "C:/in" and localpath "C:/in/a/b.txt" give "/docs/a/b.txt" before
            // ParsePath. A path shorter than localFolder makes Substring throw.
            return KStringTools.ParsePath(serverFolder + localpath.Substring(localFolder.Length));
        }



        /// <summary>
        /// Blocks the calling thread until every queued upload has finished.
        /// </summary>
        public void start()
        {
            KLogs.info("任务 开始");

            //检查文件
            jobStat.srcpath = KLanguage.getValue("k.job.count");

            // While countFile runs, srcpath holds the counting message, so stat() shows that
            // during the scan.
            countFile();

            KLogs.info("countFile 结束");

            //创建线程池
            KThreadPool.create(PoolName, ThreadCount);

            List<string> spacepaths = new List<string>();

            // All target folders are created in one bulk call before any file is queued.
            if (localfolders != null && localfolders.Count > 0)
            {
                for (int n = 0; n < localfolders.Count; n++)
                {
                    spacepaths.Add(local2space(localfolders[n]));
                }
                if(spacepaths!=null && spacepaths.Count>0)
                {
                    KabalaUtils.blukMkdirs(spacepaths);
                }
                
            }

            KLogs.info("blukMkdirs 结束");

            spacepaths = new List<string>();

            if (localpaths != null && localpaths.Count > 0)
            {
                for (int k = 0; k < localpaths.Count; k++)
                {
                    spacepaths.Add(local2space(localpaths[k][0]));
                }

            }

            // One lookup covers every target file path. Files with no entry later get a null node
            // and are uploaded as new.
            spacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(spacepaths, 1000, true));

            KLogs.info("snodesToMap 结束");

            //从小到大
            localpaths.Sort(delegate(string[] data, string[] data1) {
                // Returns only the sign of the long difference, since casting it to int could
                // overflow for sizes more than 2 GB apart. For example, sizes 10 and 3 give r = 7
                // and return 1.
                long r = KStringTools.toLong(data[1]) - KStringTools.toLong(data1[1]);
                if (r > 0)
                {
                    return 1;
                }
                if (r < 0)
                {
                    return -1;
                }
                return 0;
            });

            for (int jj = 0; jj < localpaths.Count; jj++)
            {
                try
                {
                    // Checked before each submission. It sets EXIT and returns without waiting for
                    // jobs already queued, so OVER and the tray message are never reached.
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }

                    // Nothing is submitted while paused. A cancel during the pause still lets this
                    // file through and stops at the next one.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    String sp = local2space(localpaths[jj][0]).ToLower();

                    Spacenode node = null;

                    if (spacenodes.ContainsKey(sp))
                    {
                        node = spacenodes[sp];
                    }

                    // Back-pressure: with ThreadCount 4, submission waits while more than 8 jobs
                    // are queued.
                    while (getWaitSize() > (2 * ThreadCount))
                    {
                        System.Threading.Thread.Sleep(200);
                    }

                    KThreadPool.newJob(PoolName, new MyUploadJob(this, localpaths[jj][0], node));

                }
                catch (Exception ex)
                {
                    // A failure to submit one file is logged, and the loop goes on to the next.
                    KLogs.error(ex);
                }
            }

            //检查任务是否结束
            while (!isJobOver())
            {
                // Polls every 500 ms until the pool is idle, so the status and notification
                // reflect every worker's result.
                System.Threading.Thread.Sleep(500);
            }

            jobStat.status = JobStatus.OVER;

            // Even a single error entry makes the tray show the error message instead of success.
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1008"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.uploadready"));
            }

        }

        /// <summary>
        /// Handles one file on a pool thread, or on the caller's thread from handleError. A missing
        /// file, a matching hash, a conflict answered with skip, an upload or an exception each add
        /// an entry to one of the jobStat lists.
        /// </summary>
        public void start(String localpath, Spacenode node)
        {
            long size = 0;
            String md5 = "";
            String spath = "";
            // Resets the shared in-progress byte count for the new file.
            uploadsize = 0;
            try
            {
                if (!KFileTools.isFile(localpath))
                {
                    throw new Exception(KLanguage.getValue("e.1034") + "," + localpath); //系统找不到指定的文件。
                }

                // Same mapping as local2space. If it throws, the catch below records spath as an
                // empty string, as it does for a missing file.
                spath = KStringTools.ParsePath(serverFolder + localpath.Substring(localFolder.Length));

                jobStat.srcpath = localpath;

                jobStat.destpath = spath;


                md5 = KFileTools.getMD5(localpath);

                if (node != null)
                { 

                    // Equal hashes, compared ignoring case, mean the server copy matches. The file
                    // is skipped, and the server's size counts toward currentsize.
                    if (md5.Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //skip
                        lock (jobStat)
                        {
                            jobStat.skipDatas.Add(new String[] { localpath, spath });
                            currentsize += node.datasize;
                        }
                        uploadsize = 0;

                        if (createInfoFile)
                        {
                            Util.createInfoFile(localpath, node);
                        }

                        return;
                    }

                    // Pool threads ask about one conflict at a time, and each uses its own answer.
                    lock (jobStat)
                    {
                        // The dialog appears for each conflict until remember is ticked; after
                        // that the stored isSkip decides.
                        if (!isContinue)
                        {
                            ProcessMsgForm form = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"), KLanguage.getValue("e.fileexit"), @"/icon/retry.png", KLanguage.getValue("k.buton.skip"), @"/icon/copyfornewversion.png", KLanguage.getValue("k.buton.newversion"));
                            TopForm topForm = new TopForm(form);
                            topForm.ShowDialog();
                            if (form.isRemenberMe())
                            {
                                isContinue = true;
                            }
                            // OK means skip. Any other result falls through to uploading with the
                            // existing node passed to the uploader.
                            isSkip = form.DialogResult == DialogResult.OK;
                            topForm.Dispose();
                        }

                        if (isSkip)
                        {
                            jobStat.skipDatas.Add(new String[] { localpath, spath });

                            currentsize += node.datasize;

                            uploadsize = 0;

                            return;
                        }
                    }
                }




                 size = KFileTools.getFileSize(localpath);

                 // Shows 0 of the file's size before the first progress callback.
                 setCurrentProgress(0, size, "");

                KLogs.info(localpath, spath, size.ToString());


                KabalaUploader uploader = new KabalaUploader();

                // Called as the uploader reads data; feeds the shared uploadsize and the
                // current-file text.
                KabalaUploader.ProgressEventReportDelegate myprogress = delegate(Object sender, ProgressEventArgs args){

                    setCurrentProgress(args.dataread, args.datasize, args.speed);

                };

                uploader.upload(localpath, md5, spath, true, node, 3, myprogress);

                lock (jobStat)
                {
                    jobStat.successDatas.Add(new String[] { localpath, spath });

                    // Adds the full size once uploaded. uploadsize is cleared next so the file is
                    // not counted twice.
                    currentsize = currentsize + size;
                }

                uploadsize = 0;

                if (createInfoFile)
                {
                    Util.createInfoFile(localpath, node);
                }

            }
            catch (Exception ex)
            {
                KLogs.error(ex);

                lock (jobStat)
                {
                    // Entries are [localpath, message, spath]; handleError reads indexes 0 and 2.
                    jobStat.errorDatas.Add(new String[] { localpath, ex.Message, spath });
                }

            }
        }

        private String getTotalProgress()
        {
            // For example, 300 bytes done, 50 in progress and 1000 total gives the formatted sizes
            // of 350 and 1000.
            return KStringTools.formatSize(currentsize + uploadsize) + "/" + KStringTools.formatSize(totalsize);
        }

        private String getTotalNumber()
        {
            // Remaining is the file count minus every outcome. For example, 10 files with 4
            // successes, 1 failure and 2 skips leave 3.
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count + ", " + KLanguage.getValue("k.failed") + jobStat.errorDatas.Count + ", " + KLanguage.getValue("k.skip") + " " + jobStat.skipDatas.Count + ", " + KLanguage.getValue("k.remain") + " " + (localpaths.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count);
        }

        private int getPercent()
        {
            if (totalsize == 0)
            {
                return 0;
            }
            // For example, 150 done plus 50 in progress of 400 gives 200*100/400 = 50. The cap
            // applies because skipped files add the server's size, which can differ from the local
            // size counted in totalsize.
            int per = (int)((currentsize + uploadsize) * 100 / totalsize);
            if (per > 100)
            {
                per = 100;
            }
            return per;
        }

        private void setCurrentProgress(long dataread, long datasize, string speed)
        {
            uploadsize = dataread;
            jobStat.currentprogress = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize) + " " + speed;
        }

        public JobStat stat()
        {

            // Refreshes the derived fields and returns the shared jobStat object, whose lists
            // workers may still be adding to.
            jobStat.totalprogress = getTotalProgress();
            jobStat.precent = getPercent();
            jobStat.totalnumber = getTotalNumber();
            return jobStat;
        }

        public void pause()
        {
            // These only set status, which start() and handleError() poll. isExit() becomes true
            // only after start() meets CANCEL.
            jobStat.status = JobStatus.PAUSE;
        }

        public void cancel()
        {
            jobStat.status = JobStatus.CANCEL;
        }

        public void running()
        {
            jobStat.status = JobStatus.RUN;
        }

        public bool isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }

        public void handleError()
        {
            // Retries failed files one at a time on the calling thread rather than through the
            // pool.
            jobStat.status = JobStatus.RUN;

            // Snapshot then clear, so a file that fails again appears once, with its new message.
            String[][] errors = jobStat.errorDatas.ToArray();

            jobStat.errorDatas.Clear();

            KLogs.info("handleError=" + errors.Length);

            List<string> spacepaths = new List<string>();

            if (errors != null && errors.Length > 0)
            {
                for (int n = 0; n < errors.Length; n++)
                {
                    spacepaths.Add(errors[n][2]);
                }

            }

            // Replaces the node map with nodes for just the failed targets.
            spacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(spacepaths, 1000, true));



            if (errors != null && errors.Length > 0)
            {
                for (int jj = 0; jj < errors.Length; jj++)
                {

                    // Here pause is waited out before the cancel check, so a cancel during a pause
                    // stops before the next file.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        // Leaves the loop but, unlike start(), still waits for the pool and ends
                        // in OVER.
                        break;
                    }

                    String sp = errors[jj][2].ToLower();

                    Spacenode node = null;

                    if (spacenodes.ContainsKey(sp))
                    {
                        node = spacenodes[sp];
                    }

                    start(errors[jj][0], node);
                }
            }

            //检查任务是否结束
            while (!isJobOver())
            {
                System.Threading.Thread.Sleep(500);
            }


            // No tray notification is shown after a retry.
            jobStat.status = JobStatus.OVER;


        }
    }


    /// <summary>
    /// Adapts one file to the pool's KJob, binding it to its owning job and its server node.
    /// </summary>
    class MyUploadJob : KJob
    {
        private UploadJobImpl job;

        private Spacenode node;

        private String localpath;

        public MyUploadJob(UploadJobImpl job, String localpath, Spacenode node)
        {
            this.job = job;
            this.localpath = localpath;
            this.node = node;
        }


        public void execute()
        {
            job.start(localpath, node);
        }
    }

}
