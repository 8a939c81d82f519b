/*
 * Debounces file-watcher events before they become sync jobs. Watchers enqueue documents, and a
 * background task started by Start drains the queue. Locked files are put back in the queue. A
 * path seen again while its cache entry lives is dropped. Every other document is marked with the
 * watcher order and passed to FileJob.addJob.
 */
using com.zalsalio.kabala.commons;
using kabaladriver.filesync;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace kabaladriver {
    class FileWatcherProcess {
        /// <summary>
        /// The watcher enqueues while Run dequeues on a separate task, so each takes the queue's lock.
        /// </summary>
        private static Queue<FileSyncDocument> fileWatcherQueue = new Queue<FileSyncDocument>();

        private static string cacheLib = "kabaladriver.watch.process";

        public static void AddFileWatcher(FileSyncDocument fd) {
            lock (fileWatcherQueue) {
                fileWatcherQueue.Enqueue(fd);
            }
        }

        public static void Start() {
            //注册文件名的过期时间，防止短时间反复生成重复的记录

            KCacheTools.registerCache(cacheLib, 3);

            // Start registers the cache before launching the drain loop, and that loop never
            // returns.
            Task.Factory.StartNew(new Action(new FileWatcherProcess().Run));
        }


        protected void Run() {


            while (true) {
                try {

                    while (fileWatcherQueue.Count > 0) {
                        FileSyncDocument doc;
                        lock (fileWatcherQueue) {
                            doc = fileWatcherQueue.Dequeue();
                        }
                        if (doc != null) {
                            // A locked file goes back to the tail after a 200 ms pause, so it is
                            // retried after the rest of the queue.
                            if (KFileTools.isLocked(doc.local)) {
                                //未锁定时再尝试读取,防止处理本系统下载/上传时产生新的任务
                                AddFileWatcher(doc);
                                System.Threading.Thread.Sleep(200);
                            } else if (KCacheTools.containsMyCache(cacheLib, doc.local)) {
                                //文件名接收时间过短，添加过有相同文件名的任务
                                KGlobal.getWatcherLogger().kinfo("[FileWatcherProcess]检测到相同路径已经添加到任务中", doc.ToString());
                            } else {
                                // The path is marked before the job is added, so a repeat within
                                // the cache lifetime of 3 is logged and dropped.
                                KCacheTools.setMyCache(cacheLib, doc.local, "");
                                doc.order = ConsumerOrder.WatcherOrder;
                                FileJob.addJob(doc);
                                KGlobal.getWatcherLogger().kinfo("[FileWatcherProcess] 文件任务加入队列 " + doc.local);
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(2000);
                } catch (Exception e) {
                    KGlobal.getWatcherLogger().kerror(e);
                }
            }
        }

    }
}
