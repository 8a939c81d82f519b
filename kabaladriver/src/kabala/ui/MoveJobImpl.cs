/*
 * Moves server files from one server folder to another. start() collects every file and folder
 * under the selected paths and creates the matching destination folders in one batch. It then
 * queries which destination files already exist and handles each file in turn on the calling
 * thread: a plain move, a skip when the hashes match, or a conflict dialog. Afterwards it deletes
 * the source folders left empty. Destination paths come from swapping the serverSrcPath prefix for
 * serverDestPath, and jobStat's status is polled between files for pause and cancel.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace kabala.ui
{
    public class MoveJobImpl : JobInterface
    {
        /// <summary>
        /// Every source path handled must begin with serverSrcPath, because its length is cut off
        /// before serverDestPath is prefixed.
        /// </summary>
        private String serverSrcPath = "";
        private String serverDestPath = "";
        private string[] serverpaths;
        private List<Spacenode> serverSrcNodes = new List<Spacenode>();
        private List<String> serverfolders = new List<String>();

        private List<String> skippaths = new List<string>();
        /// <summary>
        /// isSkip and isContinue keep the last conflict answer and the "remember me" choice across
        /// files, as in the download job.
        /// </summary>
        private bool isSkip = true;
        private bool isContinue;
        private JobStat jobStat;

        /// <summary>
        /// srcpath--dest
        /// </summary>
        Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();

        /// <summary>
        /// Only stores the arguments and prepares jobStat; the selection is expanded later, in
        /// start().
        /// </summary>
        public MoveJobImpl(string serverSrcPath, string serverDestPath, string[] serverpaths)
        {
            this.serverSrcPath = serverSrcPath;
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;

            this.jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.move");
            jobStat.status = JobStatus.RUN;
            jobStat.successDatas = new List<String[]>();
            jobStat.errorDatas = new List<String[]>();
            jobStat.skipDatas = new List<String[]>();
        }

        /**
         * 统计任务数量
         */
        public void countFile()
        {
            if (serverpaths != null && serverpaths.Length > 0)
            {
                // The selected paths are resolved in one batch call; files go straight into the
                // list, and folders are expanded by recursion.
                List<Spacenode> list = KabalaSpace.getnodes(new List<string>(serverpaths), true);
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].isfile)
                    {
                        this.serverSrcNodes.Add(list[i]);
                    }
                    else
                    {
                        // Contents are collected before the folder is added, so serverfolders
                        // lists children ahead of their parents, and the cleanup in start() relies
                        // on that order.
                        this.getAllFiles(list[i].path);
                        this.serverfolders.Add(list[i].path);
                    }
                }
            }
        }

        /// <summary>
        /// 获得选择目录或者文件下的所有子文件
        /// </summary>
        public void getAllFiles(string dirpath)
        {
            List<Spacenode> nodes = KabalaSpace.listdir(dirpath, true, true, true);
            if (nodes != null && nodes.Count > 0)
            {
                foreach (Spacenode node in nodes)
                {
                    if (node.isfile)
                    {
                        this.serverSrcNodes.Add(node);
                    }
                    else
                    {
                        this.getAllFiles(node.path);
                        this.serverfolders.Add(node.path);
                    }
                }
            }
        }

        /// <summary>
        /// 递归获得目录下文件的数量
        /// </summary>
        /// <param name="dirpath"></param>
        /// <returns></returns>
        public static int getFileCount(string dirpath)
        {
            // Counts every entry, folders included, so a folder that holds only an empty subfolder
            // counts 1 and is not treated as empty.
            int totalCount = 0;
            List<Spacenode> secondNodes = null;
            try
            {
                secondNodes = KabalaSpace.listdir(dirpath, true, true, true);
            }
            catch (Exception)
            {
                // A listing that fails is no empty folder: the caller then keeps the folder.
                throw;
            }
            if (secondNodes != null && secondNodes.Count > 0)
            {
                foreach (Spacenode node in secondNodes)
                {
                    totalCount++;
                }
                // A second pass recurses into subfolders, adding the entries found below them.
                foreach (Spacenode node in secondNodes)
                {
                    if (!node.isfile)
                    {
                        totalCount += getFileCount(node.path);
                    }
                }
            }
            return totalCount;
        }


        public void start()
        {
            //1统计数量
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            this.countFile();

            List<string> destpaths = new List<string>();
            string destpath = "";
            for (int i = 0; i < serverfolders.Count; i++)
            {
                // For example, with serverSrcPath "sp/a", the folder "sp/a/b" becomes
                // serverDestPath + "/b".
                destpath = this.serverDestPath + serverfolders[i].Substring(this.serverSrcPath.Length);
                destpaths.Add(destpath);
            }

            //批量创建指定目录
            KabalaUtils.blukMkdirs(destpaths);

            // The list is reused, now filled with destination file paths for the existence query.
            destpaths.Clear();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                destpath = this.serverDestPath + serverSrcNodes[i].path.Substring(this.serverSrcPath.Length);
                destpaths.Add(destpath);
            }

            // A single batch query finds which destination files already exist; entries are looked
            // up by lowercased path below.
            this.destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destpaths, 1000, true));

            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                try
                {
                    // Pause is polled once a second between files, never during a move.
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    // On cancel it returns with EXIT, so the folder cleanup below does not run.
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    destpath = this.serverDestPath + serverSrcNodes[i].path.Substring(this.serverSrcPath.Length);
                    // A file already at the destination goes to the conflict path; otherwise the
                    // file is moved.
                    if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
                    {
                        this.start(serverSrcNodes[i], serverSrcNodes[i].path, destSpacenodes[destpath.ToLower()], destpath);
                    }
                    else
                    {
                        this.start(serverSrcNodes[i], serverSrcNodes[i].path, null, destpath);
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                    // This record uses whatever paths jobStat holds at this moment, not values
                    // taken from this item.
                    this.jobStat.errorDatas.Add(new String[] { jobStat.srcpath, e.Message, jobStat.destpath });
                }
            }

            //清理移动后空目录
            for (int i = 0; i < serverfolders.Count; i++)
            {
                try
                {
                    // Children come before parents in serverfolders, so an emptied subfolder is
                    // deleted before its parent is counted, and the parent can then count 0 too.
                    // Folders still holding skipped files are kept.
                    if (MoveJobImpl.getFileCount(serverfolders[i]) == 0)
                    {
                        KabalaSpace.deletes(new List<string>() { serverfolders[i] });
                    }

                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }

            }
            //结束批处理

            this.jobStat.status = JobStatus.OVER;

            // Errors from any earlier step select the error notice.
            if (this.jobStat.errorDatas != null && this.jobStat.errorDatas.Count > 0)
            {
                Tray.error(KLanguage.getValue("e.1007"));
            }
            else
            {
                Tray.ShowSuccessInfo(KLanguage.getValue("k.moveready"));
            }
        }



        public void start(String serversrcpath, String destpath)
        {
            // Used by handleError: the source node must still be in serverSrcNodes, or the item is
            // recorded as skipped; the destination node comes from the map built in start().
            Spacenode srcNode = KabalaUtils.findSpacenode(serverSrcNodes, serversrcpath);
            Spacenode destNode = null;
            if (this.destSpacenodes != null && this.destSpacenodes.ContainsKey(destpath.ToLower()))
            {
                destNode = this.destSpacenodes[destpath.ToLower()];
            }
            if (srcNode == null)
            {
                this.jobStat.skipDatas.Add(new String[] { serversrcpath, destpath });
                return;
            }
            this.start(srcNode, serversrcpath, destNode, destpath);
        }


        /// <summary>
        /// 传递源node和dest的node进行处理，目录在serverpath处理函数中已经创建
        /// 任务怎么知道要上传完成呢，copy和move 都是独立的命令，
        ///    不需要上传完成，如果出一个错误继续执行后面的任务
        /// </summary>
        public void start(Spacenode srcNode, String serversrcpath, Spacenode destNode, String destpath)
        {
            try
            {
                this.jobStat.srcpath = serversrcpath;
                this.jobStat.destpath = destpath;

                // Text before the first "/" must match: "p1/x.txt" to "p2/x.txt" throws and is
                // recorded as an error. A path with no "/" makes Substring throw, and it is
                // recorded the same way.
                if (!serversrcpath.Substring(0, serversrcpath.IndexOf("/")).Equals(destpath.Substring(0, destpath.IndexOf("/"))))
                {
                    throw new Exception("不允许跨分区移动");
                }

                if (destNode != null)
                {
                    // Identical content is skipped and the source is left in place, so its folder
                    // is not deleted by the cleanup.
                    if (srcNode.datahash.Equals(destNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.jobStat.skipDatas.Add(new String[] { this.jobStat.srcpath, this.jobStat.destpath });
                    }
                    else //提示
                    {
                        // The dialog is shown only until "remember me" is chosen; after that every
                        // conflict reuses the stored isSkip.
                        if (!this.isContinue)
                        {
                            ProcessMsgForm msgFrom = new ProcessMsgForm(KLanguage.getValue("k.conflictremind"), KFileTools.getName(serversrcpath) + " " + KLanguage.getValue("e.fileexit"), "/icon/retry.png",
                                KLanguage.getValue("k.buton.skip"), "/icon/skip.png", KLanguage.getValue("k.buton.newversion"));
                            TopForm top = new TopForm(msgFrom);
                            top.ShowDialog();
                            if (msgFrom.isRemenberMe())
                            {
                                this.isContinue = true;
                            }
                            // OK means skip; otherwise the server file is uploaded over the
                            // destination and the source removed.
                            this.isSkip = msgFrom.DialogResult == DialogResult.OK;
                            top.Dispose();
                        }

                        if (this.isSkip)
                        {
                            this.jobStat.skipDatas.Add(new String[] { this.jobStat.srcpath, this.jobStat.destpath });
                            this.skippaths.Add(this.jobStat.srcpath);
                        }
                        else
                        {
                            // The source is deleted only after the upload returns; if the upload
                            // throws, the source stays and the item is recorded as an error.
                            Util.uploadServerFile(serversrcpath, destpath);
                            KabalaSpace.deletes(new List<string>(new string[] { serversrcpath }));
                            this.jobStat.successDatas.Add(new String[] { this.jobStat.srcpath, this.jobStat.destpath });
                        }
                    }
                }
                else
                {
                    KLogs.info("文件移动", serversrcpath, destpath);
                    // Without a destination file it is a single server-side move of one path.
                    KabalaSpace.moves(new List<string>(new string[] { serversrcpath }), new List<string>(new string[] { destpath }));
                    this.jobStat.successDatas.Add(new String[] { this.jobStat.srcpath, this.jobStat.destpath });
                }

            }
            catch (Exception e)
            {
                KLogs.error(e);
                this.jobStat.errorDatas.Add(new String[] { jobStat.srcpath, e.Message, jobStat.destpath });
            }
        }


        private String getTotalProgress()
        {
            // Skips are not counted as finished: with 10 files, 4 done, 1 failed and 2 skipped
            // this shows "5/10".
            int finishCount = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            return finishCount + "/" + this.serverSrcNodes.Count;
        }

        private String getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + this.jobStat.successDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.failed") + " " + this.jobStat.errorDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.skip") + " " + this.jobStat.skipDatas.Count.ToString()
                       + ", " + KLanguage.getValue("k.remain") + " " + (serverSrcNodes.Count - this.jobStat.successDatas.Count - this.jobStat.errorDatas.Count - this.jobStat.skipDatas.Count).ToString();
        }

        private int getPercent()
        {
            if (this.serverSrcNodes.Count == 0)
            {
                return 0;
            }

            // The same example gives (4 + 1) * 100 / 10 = 50, while getTotalNumber shows 3
            // remaining.
            int percent = (jobStat.successDatas.Count + jobStat.errorDatas.Count) * 100 / this.serverSrcNodes.Count;
            if (percent > 100)
            {
                percent = 100;
            }
            return percent;
        }

        /// <summary>
        /// 只统计已经完成的job没有统计已经获得source词还没有在dest完全创建的目录
        /// </summary>
        public JobStat stat()
        {
            this.jobStat.totalprogress = getTotalProgress();
            this.jobStat.totalnumber = getTotalNumber();
            this.jobStat.precent = getPercent();

            return this.jobStat;
        }

        public void pause()
        {
            // Takes effect only at the loops that poll the status between files.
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

        public bool isExit()
        {
            return this.jobStat.status == JobStatus.EXIT;
        }

        public void handleError()
        {
            // Each failed item is re-run from its stored source (index 0) and destination (index
            // 2), using the destination map from the first run; the folder cleanup is not
            // repeated.
            this.jobStat.status = JobStatus.RUN;
            string[][] errorDatas = jobStat.errorDatas.ToArray();
            jobStat.errorDatas.Clear();

            if (errorDatas != null && errorDatas.Length > 0)
            {
                for (int i = 0; i < errorDatas.Length; i++)
                {
                    while (jobStat.status == JobStatus.PAUSE)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (jobStat.status == JobStatus.CANCEL)
                    {
                        jobStat.status = JobStatus.EXIT;
                        return;
                    }
                    this.start(errorDatas[i][0], errorDatas[i][2]);

                }
            }

            // Cancel returns earlier with EXIT, so OVER is set only when all the retries have run.
            this.jobStat.status = JobStatus.OVER;
        }



    }
}
