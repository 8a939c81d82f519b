/*
 * Deletes the selected server files and folders one node at a time and refuses nodes that hold a
 * lock. Nodes either come from paths, resolved in countFile when start runs, or are passed in
 * directly; with the second constructor serverpaths is null, so countFile keeps the given list.
 * Each node adds one entry to successDatas, errorDatas or skipDatas. handleError finds failed
 * nodes again by the path kept at index 0 of each error entry. pause and cancel change only
 * jobStat.status, which is checked between nodes.
 */
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;

namespace kabala.ui
{
    /**
    * 删除文件任务
    */
    public class DeleteJobImpl : JobInterface
    {
        string[] serverpaths;
        /// <summary>
        /// The nodes to delete; its count is the total that progress is measured against.
        /// </summary>
        List<Spacenode> serverNodes = new List<Spacenode>();
        JobStat jobStat;

        public DeleteJobImpl(string[] serverpaths)
        {
            this.serverpaths = serverpaths;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.delete");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<String[]>();
            jobStat.errorDatas = new List<String[]>();
            jobStat.skipDatas = new List<String[]>();
        }
        public DeleteJobImpl(List<Spacenode> spacenodes)
        {
            this.serverNodes = spacenodes;
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.delete");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<String[]>();
            jobStat.errorDatas = new List<String[]>();
            jobStat.skipDatas = new List<String[]>();
        }
        /**
        * 计算任务数量
        */
        public void countFile()
        {
            // Only the path constructor sets serverpaths; node lists passed in directly are left
            // as they are.
            if (serverpaths != null && serverpaths.Length > 0)
            {
                serverNodes = KabalaSpace.getnodes(new List<string>(serverpaths), true);
            }
        }
        /// <summary>
        /// Case-insensitive linear search by path; returns null when no node matches, which
        /// start(Spacenode) records as a skip.
        /// </summary>
        public static Spacenode findNode(List<Spacenode> snodes, string spacepath)
        {
            for (int i = 0; i < snodes.Count; i++)
            {
                if (snodes[i].path.Equals(spacepath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return snodes[i];
                }
            }
            return null;
        }
        /**
        * 开始执行删除任务
        */
        public void start()
        {
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            for (int i = 0; i < serverNodes.Count; i++)
            {
                try
                {
                    // Pause is checked only between nodes; a delete already in progress finishes
                    // first.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);//间隔1s
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        // EXIT makes isExit() true and skips the OVER status and the tray message.
                        jobStat.status = JobStatus.EXIT;//任务取消退出
                        return;
                    }
                    start(serverNodes[i]);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                    // The error is recorded against jobStat.srcpath, which holds the last node
                    // path set, or the counting label if none was set.
                    jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message });
                }
            }
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1005"));
                return;
            }
            Tray.ShowSuccessInfo(KLanguage.getValue("k.deleteready"));
        }
        /**
* 执行删除服务器文件任务
*/
        public void start(Spacenode node)
        {
            // Errors are caught here, so a failed node adds exactly one error entry and the loop
            // in start() goes on.
            try
            {
                if (node == null)
                {
                    // A null node, for example a retry path that findNode could not match, adds a
                    // skip holding the current srcpath.
                    jobStat.skipDatas.Add(new string[] { jobStat.srcpath });
                    return;
                }
                jobStat.srcpath = node.path;
                // A node with any lock owner is refused before the server is called; the message
                // names the lock owner through KabalaApis.getUidName.
                if (node.lockuser != null && node.lockuser.Length > 0)
                {
                    throw new Exception(KLanguage.getValue("e.filelocked") + ": " + KabalaApis.getUidName(node.lockuser));
                }
                KLogs.info("DeleteJobImpl path=" + node.path);
                KabalaSpace.deletes(new List<string>() { node.path });
                jobStat.successDatas.Add(new string[] { jobStat.srcpath });
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Error entries are [path, message]; handleError reads only index 0.
                jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message });
            }
        }
        //获取总进度
        private string getTotalProgress()
        {
            int finish = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            // Skips do not count as finished; for example, 5 nodes with 2 deleted and 1 failed
            // gives "3/5".
            return (finish).ToString() + "/" + serverNodes.Count.ToString();
        }
        //获取总数
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString() + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", " + KLanguage.getValue("k.skip") + " "
              + jobStat.skipDatas.Count.ToString() + " , " + KLanguage.getValue("k.remain") + " " + (serverNodes.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }
        //获取进度
        private int getPercent()
        {
            if (serverNodes.Count == 0) return 0;
            // The zero guard above avoids dividing by zero; the example above gives 3 * 100 / 5 =
            // 60, capped at 100.
            int percent = (jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100 / serverNodes.Count;
            if (percent > 100) percent = 100;
            return percent;
        }

        public JobStat stat()
        {
            jobStat.totalprogress = getTotalProgress();
            jobStat.totalnumber = getTotalNumber();
            jobStat.precent = getPercent();
            return jobStat;
        }
        //暂停任务
        public void pause()
        {
            jobStat.status = JobStatus.PAUSE;
        }
        //取消任务
        public void cancel()
        {
            jobStat.status = JobStatus.CANCEL;
        }
        //启动任务
        public void running()
        {
            jobStat.status = JobStatus.RUN;
        }

        public Boolean isExit()
        {
            return jobStat.status == JobStatus.EXIT;
        }
        //处理异常
        public void handleError()
        {
            jobStat.status = JobStatus.RUN;
            // Takes a copy of the errors and clears the list, so every retry that fails again adds
            // a fresh entry.
            string[][] errors = this.jobStat.errorDatas.ToArray();
            //清除异常
            this.jobStat.errorDatas.Clear();
            if (errors != null && errors.Length > 0)
            {
                for (int i = 0; i < errors.Length; i++)
                {
                    while (this.jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);//间隔1s
                    }
                    if (this.jobStat.status == JobStatus.CANCEL)
                    {
                        // Cancel stops the retries but falls through to OVER, not EXIT.
                        break;
                    }
                    this.start(findNode(serverNodes, errors[i][0]));
                }
            }
            jobStat.status = JobStatus.OVER;
        }

    }
}
