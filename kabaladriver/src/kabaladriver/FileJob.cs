/*
 * Schedules sync documents onto a fixed worker pool and tracks their progress in a cache. addJob
 * lets an optional per-document event handler veto documents before they enter FileSyncTask.
 * Startup creates the pool and both caches, then starts a thread that loops in LaunchJob: it pulls
 * pending documents, skips those already running or vetoed, seeds a Progress entry and queues a
 * MyJob for each. Each MyJob runs FileExecute.execute on a pool thread, then clears the document
 * from the task list and the in-job cache and files failures with FileErrorTask. Transfer reports
 * are merged into the cache by refershDocumentProgress and read back by refreshProgress.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.upload;
using kabaladriver.dokan;
using kabaladriver.filesync;
using kabaladriver.transfer;
using System;
using System.Collections.Generic;
using static kabala.sdk.upload.KabalaUploader;

namespace kabaladriver {
    public class FileJob {
        static string PoolName = "kfilejob_threadpool";
        /// <summary>
        /// Number of pool threads, so at most five documents execute at once.
        /// </summary>
        static int ThreadCount = 5;
        static int MaxWaitSize = 30;
        /// <summary>
        /// Cache of Progress objects keyed by document id. Startup registers it with 1800, against
        /// 30 for DocumentInJob.
        /// </summary>
        static string DocumentInJobProgress = "kfilejob.progress";
        /// <summary>
        /// Marks ids already handed to the pool, so LaunchJob does not queue the same id again
        /// while its job is pending or running.
        /// </summary>
        public static string DocumentInJob = "kfilejob";
        static HashSet<string> progressSets = new HashSet<string>();

        /// <summary>
        /// Chooses the event handler from the local path. A path in the Dokan work directory gets
        /// DokanFileJobCallback, a path mapped to a sync object gets FileSyncFileJobCallback, and
        /// any other path gets null, meaning no hooks.
        /// </summary>
        public static FileJobExecuteEvent GetJobCallback(FileSyncDocument fsdoc) {

            if (DokanPath.InDokanWorkDirectory(fsdoc.local)) {
                return new DokanFileJobCallback();
            }
            string filesyncid = FileSync.GetSyncObjectIdFromLocalPath(fsdoc.local);
            if (filesyncid==null || filesyncid.Length==0) { return null; }
            return new FileSyncFileJobCallback();
        }

        public static void addJob(FileSyncDocument document) {
            FileJobExecuteEvent evt = GetJobCallback(document);
            // A null handler accepts the document; otherwise OnNewJobBefore decides whether it is
            // added.
            if (evt==null || evt.OnNewJobBefore(document)) {
                FileSyncTask.AddSyncTask(document);
            }
        }

        public static void addJob(List<FileSyncDocument> documents) {
            
            // Walks backwards so that RemoveAt does not shift indices still to be visited. The
            // caller's list is changed in place.
            for (int i =documents.Count-1;i>=0;i--) {
                FileSyncDocument fsdoc = documents[i];
                FileJobExecuteEvent evt = GetJobCallback(fsdoc);
                if (evt != null && !evt.OnNewJobBefore(fsdoc)) {
                    documents.RemoveAt(i);
                }
            }
            FileSyncTask.AddSyncTask(documents);
        }

        public static void Startup() {

            // The pool and both caches must exist before the LaunchJob thread begins scheduling.
            KThreadPool.create(FileJob.PoolName, FileJob.ThreadCount);
            KCacheTools.registerCache(FileJob.DocumentInJobProgress, 1800);
            KCacheTools.registerCache(FileJob.DocumentInJob, 30);

            System.Threading.Thread thread = new System.Threading.Thread(
                       new System.Threading.ThreadStart(
                           delegate () {
                               FileJob.LaunchJob();
                           }));
            thread.Start();


        }

        public static int getWaitSize() {
            Dictionary<string, int> stat = KThreadPool.stat(FileJob.PoolName);
            if (stat!=null && stat.ContainsKey("todoCount")) {
                return stat["todoCount"];
            }
            return 0;
        }

        /// <summary>
        /// Polls once a second and never returns; an exception is logged and the loop continues.
        /// </summary>
        public static void LaunchJob() {

            List<FileSyncDocument> documents = null;
            while (true) {
                try {
                    int waitSize = getWaitSize();
                    // The limit is checked once per cycle, not per document. With 29 waiting and
                    // 10 documents returned, all 10 are queued and the backlog reaches 39.
                    if (waitSize >= FileJob.MaxWaitSize) {
                        KLogs.info("FileJob 工作队列已满(" + waitSize + "/" + FileJob.MaxWaitSize + "),等待任务调度...");
                    } else {

                        documents = FileSyncTask.getSyncTask();
                        if (documents != null && documents.Count > 0) {
                            foreach (FileSyncDocument document in documents) {
                                // Ids still marked as in job are skipped but stay in FileSyncTask,
                                // so a later cycle sees them again.
                                if (KCacheTools.containsMyCache(DocumentInJob,document.id)) {
                                    continue;
                                }
                                FileJobExecuteEvent evt = GetJobCallback(document);
                                if (evt!=null) {
                                    if (!evt.OnDoJobBefore(document)) {
                                        //自己移动或是复制的文件，不需要进行同步
                                        FileSyncTask.RemoveSyncTask(document.id);
                                        continue;
                                    }
                                }
                                // Seeds a waiting progress entry with the local file size before
                                // queuing, so the list shows the document at once.
                                initDocumentProgress(document);
                                                               
                                ProgressEventReportDelegate onReport = new ProgressEventReportDelegate(delegate (object sender, ProgressEventArgs args) { refershDocumentProgress(document.id, document.local,document.space, args); });
                                KThreadPool.newJob(PoolName, new MyJob(document, onReport));
                                // The mark is set after newJob returns, and MyJob removes it when
                                // it finishes.
                                KCacheTools.setMyCache(DocumentInJob, document.id, "");
                                KLogs.info("FileJob 加入队列 [" + document.type + "] " + document.local);
                                FileSyncTask.RemoveSyncTask(document.id);
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                } catch (Exception e) {
                    KLogs.error(e);
                }
            }
        }


        /// <summary>
        /// Builds the same delegate LaunchJob creates inline, for callers outside the scheduler.
        /// </summary>
        public static ProgressEventReportDelegate GetProgressEventReportDelegate(FileSyncDocument document) {
            return new ProgressEventReportDelegate(delegate (object sender, ProgressEventArgs args) { refershDocumentProgress(document.id, document.local,document.space, args); });
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        /// <param name="list"></param>
        public static List<Dictionary<string, object>> refreshProgress(List<Dictionary<string, object>> list) {
            // Copies cached status, speed and percent onto each row whose id is cached, and adds
            // read/total text when the total is known. The list is then sorted in place by
            // percent, descending, with ties ordered by status, descending. Rows at 40 and 80
            // percent sort as 80 first.
            if (list != null && list.Count > 0) {
                for (int i = 0; i < list.Count; i++) {
                    string id = KJsonTools.getValue(list[i], "id");
                    if (KCacheTools.containsMyCache(DocumentInJobProgress, id)) {
                        Progress p = KCacheTools.getMyCache(DocumentInJobProgress, id) as Progress;
                        list[i]["status"] = p.status;
                        list[i]["speed"] = p.speed;
                        list[i]["percent"] = p.percent;
                        if (p.totalsize > 0) {
                            list[i]["showpercent"] = KStringTools.formatSize(p.readsize) + "/" + KStringTools.formatSize(p.totalsize);
                        }
                    }
                }
                //排序
                list.Sort(new Comparison<Dictionary<string, object>>(delegate (Dictionary<string, object> map, Dictionary<string, object> map1) {
                    int percent = KStringTools.toInt(KJsonTools.getValue(map, "percent"));
                    int percent1 = KStringTools.toInt(KJsonTools.getValue(map1, "percent"));
                    if (percent1==percent) {
                        int status = KStringTools.toInt(KJsonTools.getValue(map, "status"));
                        int status1 = KStringTools.toInt(KJsonTools.getValue(map1, "status"));
                        return status1 - status;
                    } else {
                        return percent1 - percent;
                    }
                }));
            }
            return list;
        }

        /// <summary>
        /// Merges one report into the cached entry. Total size is replaced only by a positive
        /// value, and read size and percent only grow. With a cached percent of 60, a report of 55
        /// leaves 60. Speed is always overwritten, and status becomes transfer.
        /// </summary>
        public static void refershDocumentProgress(string id, string local,string space,ProgressEventArgs args) {
            try {
                if (!KCacheTools.containsMyCache(DocumentInJobProgress, id)) {
                    initDocumentProgress(id, local, space, args.datasize);
                }
                Progress progress = KCacheTools.getMyCache(DocumentInJobProgress, id) as Progress;
                if (args.datasize > 0) {
                    progress.totalsize = args.datasize;
                }

                if (args.dataread > progress.readsize) {
                    progress.readsize = args.dataread;
                }
                if (args.getPercent() > progress.percent) {
                    progress.percent = args.getPercent();
                }
                progress.speed = args.speed;
                progress.status = Progress.STATUS_TRANSFER;
                KCacheTools.setMyCache(DocumentInJobProgress, id, progress);
            } catch (Exception e) {
                KLogs.error(e);
            }
        }

        /*初始化文件同步任务的进度*/
        private static void initDocumentProgress(FileSyncDocument document) {
            initDocumentProgress(document.id, document.local, document.space, KFileTools.getFileSize(document.local));
        }

        /// <summary>
        /// Returns without change if an entry exists, so reseeding a running document keeps its
        /// progress. A non-positive totalsize leaves the Progress default in place.
        /// </summary>
        private static void initDocumentProgress(string id, string local, string space, long totalsize) {
            if (KCacheTools.containsMyCache(DocumentInJobProgress, id)) {
                return;
            }
            /*readsize,totalsize,percent,speed */
            Progress progress = new Progress();
            progress.local = KStringTools.ParsePath(local);
            progress.space = KStringTools.ParsePath(space);
            progress.readsize = 0;
            if (totalsize > 0) {
                progress.totalsize = totalsize;
            }
            progress.percent = 0;
            progress.speed = "";
            progress.status = Progress.STATUS_WAIT;
            progress.time = KTimeTools.GetUnixTime();

            KCacheTools.setMyCache(DocumentInJobProgress, id, progress);
        }

    }

    /// <summary>
    /// Pool work item for one document and the progress delegate created for it.
    /// </summary>
    class MyJob : KJob {

        private FileSyncDocument document;
        private ProgressEventReportDelegate onReport;

        public MyJob(FileSyncDocument document,ProgressEventReportDelegate onReport) {
            this.document = document;
            this.onReport = onReport;
        }

        public void execute() {
            String th = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            KLogs.info("FileJob 执行开始", th, System.Threading.Thread.CurrentThread.Name, document.ToString());
            if (onReport != null) {
                // Sends an empty report first, which switches the cached entry to transfer status
                // as soon as the job starts.
                onReport(null, new ProgressEventArgs());
            }

            object execsender = null;
            FileJobResult result = FileExecute.execute(document, FileJob.GetJobCallback(document),onReport, out execsender);
            FileSyncTask.RemoveSyncTask(document.id);
            // Clearing the mark lets LaunchJob schedule this id again.
            KCacheTools.removeMyCache(FileJob.DocumentInJob, document.id);
            // Only Fail is filed as an error; Skip is not. The message comes from the sender when
            // it is an Exception, and is null for failed creates and renames.
            if (result.Equals(FileJobResult.Fail)) {
                Exception error = execsender as Exception;
                FileErrorTask.AddErrorTask(document, error != null ? error.Message : null);
            }
            KLogs.info("FileJob 执行结束", th, System.Threading.Thread.CurrentThread.Name,  result.ToString());
        }

    }
}
