/*
 * Copies the selected files and folders to a destination folder inside KabalaSpace. Folders are
 * expanded into their files and subfolders, the matching destination folders are made in one bulk
 * call, and then each file is copied on its own. start() must run first, because it fills
 * serverSrcNodes, serverfolders and destSpacenodes, and the two-argument start and handleError
 * read them. Each file ends up in exactly one of successDatas, skipDatas or errorDatas, which
 * stat() turns into progress. pause, cancel and running only change jobStat.status, and the copy
 * loop checks it between files.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;

namespace kabala.ui
{
    /// <summary>
    /// 文件复制任务
    /// 1.服务器上传文件
    /// 2.文件覆盖
    /// </summary>
    public class CopyJobImpl : JobInterface
    {
        string[] serverpaths;
        /// <summary>
        /// The parent of the first selected path; its length is cut from every source path to get
        /// the part kept under serverDestPath. For example, if "/a/b/x" has parent "/a/b" and the
        /// destination is "/t", then "/a/b/d/y.txt" becomes "/t/d/y.txt". This assumes all selected
        /// paths share that parent.
        /// </summary>
        string serverSrcPath = "";
        string serverDestPath = "";
        /// <summary>
        /// Every file to copy after folders are expanded; its count is the total that progress and
        /// "remain" are measured against.
        /// </summary>
        List<Spacenode> serverSrcNodes = new List<Spacenode>();
        /// <summary>
        /// Folder paths found during expansion; each is mapped to a destination folder that is made
        /// before any file is copied.
        /// </summary>
        List<string> serverfolders = new List<string>();
        /// <summary>
        /// Answer used when a destination file already exists: true records a skip, false hands the
        /// file to Util.uploadServerFile. It stays true unless the dialog returns something other
        /// than OK.
        /// </summary>
        Boolean isSkip = true;//是否覆盖
        /// <summary>
        /// Set once the user ticks the remember option; after that the dialog is no longer shown
        /// and the last isSkip is reused for every later conflict.
        /// </summary>
        Boolean isContinue = false;//后续操作是否跳过已存在的文件
        JobStat jobStat;
        /// <summary>
        /// Existing destination nodes, looked up by the lowercased destination path so that the
        /// match ignores case.
        /// </summary>
        Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();

        public CopyJobImpl(string serverDestPath, string[] serverpaths)
        {
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;
            if (serverpaths != null && serverpaths.Length > 0)
            {
                // With no selected paths the prefix stays empty, and countFile finds nothing to
                // copy.
                serverSrcPath = serverpaths[0].getParentPath();
            }
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.copy");
            jobStat.status = JobStatus.RUN;

            // The three lists must exist before start or stat runs, since the counters read them
            // without null checks.
            jobStat.successDatas = new List<String[]>();
            jobStat.errorDatas = new List<String[]>();
            jobStat.skipDatas = new List<String[]>();
        }
        /**
        * 计算任务数量
        */
        public void countFile()
        {
            if (serverpaths != null && serverpaths.Length > 0)
            {
                Spacenode snode = null;
                for (int i = 0; i < serverpaths.Length; i++)
                {
                    snode = KabalaSpace.getnode(serverpaths[i]);
                    if (snode != null)
                    {
                        if (snode.isfile)
                        {
                            serverSrcNodes.Add(snode);
                        }
                        else
                        {
                            // The folder's own path is added after its contents, so deeper folders
                            // come before their parents in serverfolders.
                            getAllFiles(serverpaths[i]);
                            serverfolders.Add(snode.path);
                        }
                    }
                }
            }
        }

        public void getAllFiles(string dirpath)
        {
            // Depth first: each subfolder is walked before its own path is recorded, and its files
            // join serverSrcNodes in the order they are listed.
            List<Spacenode> files = KabalaSpace.listdir(dirpath, true, true, true);
            if (files != null && files.Count > 0)
            {
                foreach (var snode in files)
                {
                    if (snode.isfile)
                    {
                        serverSrcNodes.Add(snode);
                    }
                    else
                    {
                        getAllFiles(snode.path);
                        serverfolders.Add(snode.path);
                    }
                }
            }
        }
        /**
        * 开始执行上传任务
        */
        public void start()
        {
            // Shows the counting label as the current path while countFile and the destination
            // lookups run.
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            this.countFile();
            List<string> destpaths = new List<string>();
            //目标服务器不存在的目录
            string destpath = "";
            for (int i = 0; i < serverfolders.Count; i++)
            {
                destpath = serverDestPath + serverfolders[i].Substring(serverSrcPath.Length);
                destpaths.Add(destpath);
            }
            // All destination folders are made before copying, so no file copy meets a missing
            // parent folder.
            KabalaUtils.blukMkdirs(destpaths);
            //获取目标路径文件详情并复用
            destpaths.Clear();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                destpath = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);
                destpaths.Add(destpath);
            }
            // Existing destination nodes are fetched once for all files, so each later conflict
            // check is a dictionary lookup.
            destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destpaths, 100, true));
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                try
                {
                    // Pause is only checked between files; a file already being copied finishes
                    // first.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);//间隔1s
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        // EXIT makes isExit() true; the return skips the OVER status and the tray
                        // message.
                        jobStat.status = JobStatus.EXIT;//任务取消退出
                        return;
                    }
                    destpath = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);
                    if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
                    {
                        start(serverSrcNodes[i], serverSrcNodes[i].path, destSpacenodes[destpath.ToLower()], destpath);
                    }
                    else
                    {
                        start(serverSrcNodes[i], serverSrcNodes[i].path, null, destpath);
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            jobStat.status = JobStatus.OVER;
            if (jobStat.errorDatas != null && jobStat.errorDatas.Count > 0)
            {
                // Any failure, including ones from earlier files, shows the error notice in place
                // of the success notice.
                Tray.error(KLanguage.getValue("e.1004"));
                return;
            }
            Tray.ShowSuccessInfo(KLanguage.getValue("k.copyready"));
        }

        /**
 * 开始执行上传文件任务
 */
        public void start(string serversrcpath, string destpath)
        {
            // Retry entry point used by handleError: it finds the node again in serverSrcNodes and
            // the destination node in destSpacenodes, both by path.
            Spacenode snode = KabalaUtils.findSpacenode(serverSrcNodes, serversrcpath);
            Spacenode destnode = null;
            if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
            {
                destnode = destSpacenodes[destpath.ToLower()];
            }
            // A source no longer in the list is recorded as skipped, not as an error.
            if (snode == null)
            {
                jobStat.skipDatas.Add(new string[] { serversrcpath, destpath });
                return;
            }
            this.start(snode, serversrcpath, destnode, destpath);
        }

        public void start(Spacenode srcNode, string serversrcpath, Spacenode destNode, string destpath)
        {
            try
            {
                jobStat.srcpath = srcNode.path;
                jobStat.destpath = destpath;

                if (destNode != null)
                {
                    // Identical content, judged by a case-insensitive datahash match, is skipped
                    // without asking. Copying a file onto its own path skips this check and goes
                    // to the dialog.
                    if (!serversrcpath.Equals(destpath) && srcNode.datahash.Equals(destNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        jobStat.skipDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath });
                        return;
                    }
                    //判断是否选择后续处理相同操作
                    if (!isContinue)
                    {
                        // Asks whether to skip or replace the existing file; the dialog blocks
                        // this thread until the user answers.
                        ProcessMsgForm msgForm = new ProcessMsgForm(
                       KLanguage.getValue("k.conflictremind"),
                       serversrcpath.getName() + " " + KLanguage.getValue("e.fileexit"),
                       "/icon/retry.png",
                       KLanguage.getValue("k.buton.skip"),
                       "/icon/copyfornewversion.png",
                       KLanguage.getValue("k.buton.newversion")
                       );
                        using (TopForm frm = new TopForm(msgForm))
                        {
                            frm.ShowDialog();
                            if (msgForm.isRemenberMe())
                            {
                                isContinue = true;
                            }
                            // OK means skip; any other result clears isSkip so the file is
                            // replaced.
                            isSkip = msgForm.DialogResult == System.Windows.Forms.DialogResult.OK;
                        }
                    }
                    if (isSkip)
                    {
                        jobStat.skipDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath });
                        return;
                    }
                    // The existing destination is handed to Util.uploadServerFile with the source
                    // path.
                    Util.uploadServerFile(serversrcpath, destpath);
                    jobStat.successDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath });
                }
                else
                {
                    KLogs.info("文件复制", serversrcpath, destpath);
                    // No destination file exists, so a plain server-side copy is done.
                    KabalaSpace.copy(new List<string>() { serversrcpath }, new List<string>() { destpath });
                    jobStat.successDatas.Add(new string[] { jobStat.srcpath, jobStat.destpath });
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Error entries are [source, message, destination]; handleError reads index 0 and
                // index 2.
                jobStat.errorDatas.Add(new string[] { jobStat.srcpath, e.Message, jobStat.destpath });
            }
        }
        //获取总进度
        private string getTotalProgress()
        {
            // Skipped files do not count as finished. For example, with 10 files, 3 successes, 1
            // error and 2 skips, this gives "4/10".
            int finish = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return (finish).ToString() + "/" + serverSrcNodes.Count.ToString();
        }
        //获取总数
        private string getTotalNumber()
        {
            // Remain subtracts skips as well; the example above gives 10 - 3 - 1 - 2 = 4.
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString() + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", " + KLanguage.getValue("k.skip") + " "
              + jobStat.skipDatas.Count.ToString() + " , " + KLanguage.getValue("k.remain") + " " + (serverSrcNodes.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }
        //获取进度
        private int getPercent()
        {
            if (serverSrcNodes.Count == 0) return 0;
            // The zero guard above avoids dividing by zero; the example above gives 4 * 100 / 10 =
            // 40, and the result is capped at 100.
            int percent = (jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100 / serverSrcNodes.Count;
            if (percent > 100) percent = 100;
            return percent;
        }

        public JobStat stat()
        {
            // Refreshes the derived progress fields on the shared jobStat each time it is called,
            // then returns that same object.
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
                        // Cancel here stops the retries but falls through to OVER, not EXIT.
                        break;
                    }
                    this.start(errors[i][0], errors[i][2]);
                }
            }
            jobStat.status = JobStatus.OVER;
        }
    }

}
