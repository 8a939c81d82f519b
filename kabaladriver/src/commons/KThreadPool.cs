/*
 * Runs queued jobs on named pools, each with at most 10 concurrent workers. KThreadPool maps pool
 * names to KThread instances, and KThread.newJob enqueues a job under thisLock and starts an
 * observer task if none is running. The observer loops: it reaps workers whose status became Idle,
 * and it waits while the pool is full or while workers are busy and the queue is empty. It exits
 * when both are empty; otherwise it dequeues one job and runs it on its own long-running task. A
 * worker goes Ready, Running, then Idle in a continuation that also increments completeCount.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace commons
{
    public class KThreadPool
    {
        private static Dictionary<String, KThread> threadpools = new Dictionary<String, KThread>();

        /// <summary>
        /// Creating an existing pool name does nothing, so the first maxThread given for a name
        /// stays in force.
        /// </summary>
        public static void create(string poolname, int maxThread)
        {
            if (threadpools != null && threadpools.ContainsKey(poolname) == true)
            {
                return;
            }
            threadpools.Add(poolname, new KThread(poolname, maxThread));
        }

        /// <summary>
        /// A job for a pool that was never created throws instead of creating the pool.
        /// </summary>
        public static void newJob(string poolname, KJob job)
        {
            if (threadpools != null && threadpools.ContainsKey(poolname) == true)
            {
                threadpools[poolname].newJob(job);
            }
            else
            {
                throw new Exception("not create thread pool " + poolname);
            }
        }

        public static Dictionary<string, int> stat(string poolname)
        {
            if (threadpools != null && threadpools.ContainsKey(poolname) == true)
            {
                return threadpools[poolname].stat();
            }
            else
            {
                throw new Exception("not create thread pool " + poolname);
            }
        }
    }

    class KThread
    {
        private string poolname;
        private int maxThread;
        /// <summary>
        /// Keyed by job id; an entry stays here from dequeue until the observer sees its status as
        /// Idle and removes it.
        /// </summary>
        private Dictionary<string, KJobTask> doingTasks = new Dictionary<string, KJobTask>();
        private Queue<KJobStack> todojobs = new Queue<KJobStack>();
        private int completeCount = 0;
        private object thisLock = new object();
        System.Threading.Tasks.Task observeTask = null;

        public KThread(string poolname, int maxThread)
        {
            this.poolname = poolname;
            this.maxThread = maxThread;
            // Caps the worker count at 10; e.g. create("io", 50) runs at most 10 jobs at once. A
            // value of 0 or less is kept, and then doingTasks.Count >= maxThread always holds, so
            // the observer only waits.
            if (this.maxThread > 10)
            {
                this.maxThread = 10;
            }
        }
        public Dictionary<string, int> stat()
        {
            Dictionary<string, int> stat = new Dictionary<string, int>();
            stat.Add("completeCount", completeCount);
            stat.Add("todoCount", todojobs.Count);
            stat.Add("doingCount", doingTasks.Count);
            return stat;
        }
        private void joblog(String title, params object[] infos)
        {
            KLogger.getLogger("joblogs").kinfo("[" + poolname.ToUpper() + "] " + title, infos);
        }
        private void joberror(System.Exception e, params object[] infos)
        {
            KLogger.getLogger("joblogs").kerror(e, infos);
        }
        private void startObserve()
        {
            // A running observer will pick up the newly queued job, so no second one is started.
            if (observeTask != null && observeTask.IsCompleted == false)
            {
                return;
            }
            else if (observeTask != null && observeTask.IsCompleted == true)
            {
                // Only a finished observer still held in observeTask is disposed here; the normal
                // exit path clears observeTask itself.
                observeTask.Dispose();
                observeTask = null;
                joblog("观察者线程已销毁");
            }

            joblog("观察者线程启动");
            observeTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        List<string> removeTaskKeys = new List<string>();
                        // Idle is set by each worker's continuation, so a worker is reaped on the
                        // observer pass after it finishes, not the moment it ends.
                        foreach (KeyValuePair<string, KJobTask> taskpair in doingTasks)
                        {
                            if (taskpair.Value.status == KJobStatus.Idle)
                            {
                                removeTaskKeys.Add(taskpair.Key);
                            }
                        }

                        if (removeTaskKeys.Count > 0)
                        {
                            for (int i = 0; i < removeTaskKeys.Count; i++)
                            {
                                string key = removeTaskKeys[i];
                                doingTasks[key].task.Dispose();
                                doingTasks.Remove(key);
                                joblog("任务线程回收 " + key);
                            }
                            removeTaskKeys.Clear();
                        }
                        // The observer polls every 300 ms while all worker slots are busy, and
                        // every 100 ms while the queue is empty but workers are still running.
                        if (doingTasks.Count >= maxThread)
                        {
                            joblog("工作线程已满(" + maxThread + "),等待其他任务执行完毕，当前队列数量： " + todojobs.Count + "，已处理任务数量:" + completeCount);
                            System.Threading.Thread.Sleep(300);
                            continue;
                        }

                        if (todojobs.Count <= 0)
                        {
                            if (doingTasks.Count > 0)
                            {
                                joblog("任务队列已全部响应,剩余工作线程：" + doingTasks.Count + ",已处理任务数量:" + completeCount);
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            else
                            {
                                // Decided under thisLock, which newJob holds to enqueue and call
                                // startObserve: a job queued meanwhile is taken here, and one
                                // queued after finds no observer and starts a new one.
                                lock (thisLock)
                                {
                                    if (todojobs.Count > 0)
                                    {
                                        continue;
                                    }
                                    joblog("任务队列及工作任务已全部处理完毕,共计处理任务数量:" + completeCount);
                                    observeTask = null;
                                    break;
                                }
                            }
                        }

                        KJobStack jobStack = null;
                        lock (thisLock)
                        {
                            jobStack = todojobs.Dequeue();
                        }
                        if (jobStack == null)
                        {
                            joblog("队列中无法获取任务信息,共计处理任务数量:" + completeCount);
                            break;
                        }
                        var datajob = new KJobTask();
                        // The job id from newJob is the key; a duplicate id would make Add throw,
                        // and the outer catch would log it.
                        doingTasks.Add(jobStack.id, datajob);
                        datajob.status = KJobStatus.Ready;

                        // LongRunning asks the scheduler for a dedicated thread rather than a pool
                        // thread, and the worker thread is named after the job id.
                        datajob.task = new System.Threading.Tasks.Task(() =>
                        {
                            datajob.status = KJobStatus.Running;
                            try
                            {
                                System.Threading.Thread.CurrentThread.Name = jobStack.id;
                                joblog("任务处理开始 " + jobStack.id);
                                jobStack.job.execute();
                                joblog("任务处理完毕 " + jobStack.id);
                            }
                            catch (Exception e)
                            {
                                // A job's exception is logged and swallowed, so the continuation
                                // still marks the worker Idle and counts it as completed.
                                joberror(e);
                                joblog("任务处理异常 " + jobStack.id);
                            }
                        }, TaskCreationOptions.LongRunning);
                        datajob.task.Start();

                        datajob.task.ContinueWith((myTask) =>
                        {
                            datajob.status = KJobStatus.Idle;
                            completeCount++;
                            joblog("任务线程回调 " + jobStack.id);
                        });

                    }
                    catch (Exception e)
                    {
                        joberror(e);
                    }
                }

            });

            // Runs once the observer loop exits, and disposes the finished observer task.
            observeTask.ContinueWith((myTask) =>
            {
                myTask.Dispose();
                joblog("观察者线程退出!");
            });
        }

        public string newJob(KJob job)
        {
            // An id is the pool name plus a random id, uppercased; e.g. pool "io" yields ids
            // starting "IO_".
            String jobid = (poolname + "_" + KStringTools.randomId()).ToUpper();
            joblog("新建任务 " + jobid);
            KJobStack jobstack = new KJobStack();
            jobstack.id = jobid;
            jobstack.job = job;
            lock (thisLock)
            {
                todojobs.Enqueue(jobstack);
                startObserve();
            }

            return jobid;
        }
    }

    /// <summary>
    /// Pairs a queued job with its id until the observer dequeues it.
    /// </summary>
    class KJobStack
    {
        public string id { get; set; }
        public KJob job { get; set; }
    }

    /// <summary>
    /// The per-worker record the observer polls: task is the worker's Task, and status moves from
    /// Ready to Running to Idle.
    /// </summary>
    class KJobTask
    {
        public System.Threading.Tasks.Task task { get; set; }
        public KJobStatus status { get; set; }
        public KJob job { get; set; }
    }
}
