/*
 * Copies the selected files and folders inside KabalaSpace, counting each selected item as one
 * unit of progress. Folders are not expanded up front: copyFolder walks each one itself when its
 * turn comes. A destination that already exists is never overwritten and no prompt is shown. The
 * copy gets a new name ending in " - 副本", with a counter when that name is taken too.
 * copyServerFile and copyFolder rethrow any error, so a failure anywhere inside a folder marks the
 * whole selected item as failed. start() must run first, since the retry path reads serverSrcNodes
 * and destSpacenodes.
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
    * 服务器文件复制任务
    */
    public class CopyServerJobImpl : JobInterface
    {
        string[] serverpaths;
        /// <summary>
        /// The parent of the first selected path; its length is cut from each selected path to find
        /// its place under serverDestPath.
        /// </summary>
        string serverSrcPath = "";
        string serverDestPath = "";
        /// <summary>
        /// One node per selected item, files and folders alike; its count is the total used by
        /// progress.
        /// </summary>
        List<Spacenode> serverSrcNodes = new List<Spacenode>();
        /// <summary>
        /// Declared but not filled anywhere in this class.
        /// </summary>
        List<string> serverfolders = new List<string>();
        /// <summary>
        /// Existing destination nodes for the selected items, looked up by the lowercased
        /// destination path.
        /// </summary>
        Dictionary<string, Spacenode> destSpacenodes = new Dictionary<string, Spacenode>();
        JobStat jobStat;


        public CopyServerJobImpl(string serverDestPath, string[] serverpaths)
        {
            this.serverDestPath = serverDestPath;
            this.serverpaths = serverpaths;
            if (serverpaths != null && serverpaths.Length > 0)
            {
                serverSrcPath = serverpaths[0].getParentPath();//windows路径
            }
            jobStat = new JobStat();
            jobStat.title = KLanguage.getValue("k.title.copy");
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
            // Resolves all selected paths in one call. Unlike the other copy job, folders stay
            // single entries here.
            if (serverpaths != null && serverpaths.Length > 0)
            {
                List<Spacenode> nodes = KabalaSpace.getnodes(new List<string>(serverpaths), true);
                for (int i = 0; i < nodes.Count; i++)
                {
                    serverSrcNodes.Add(nodes[i]);
                }
            }
        }

        /// <summary>
        /// Returns every descendant of dirpath, walked depth first. Each folder comes before its
        /// own contents, so parents precede children in the list.
        /// </summary>
        public List<Spacenode> getAllFiles(string dirpath)
        {
            List<Spacenode> files = KabalaSpace.listdir(dirpath, true, true, true);
            List<Spacenode> allNodes = new List<Spacenode>();
            if (files != null && files.Count > 0)
            {
                foreach (var snode in files)
                {
                    allNodes.Add(snode);
                    if (snode.isfile == false)
                    {
                        allNodes.AddRange(getAllFiles(snode.path));
                    }
                }
            }
            return allNodes;
        }
        /**
        * 开始执行上传任务
        */
        public void start()
        {
            // Shows the counting label while the selected nodes and their destinations are
            // resolved.
            jobStat.srcpath = KLanguage.getValue("k.job.count");
            countFile();
            var destpath = "";
            List<string> destpaths = new List<string>();
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                destpath = serverDestPath + serverSrcNodes[i].path.Substring(serverSrcPath.Length);
                destpaths.Add(destpath);
            }
            //获取目标路径文件详情并复用
            destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(destpaths, 1000, true));
            for (int i = 0; i < serverSrcNodes.Count; i++)
            {
                try
                {
                    // Pause is checked only between selected items; a whole folder copy runs to
                    // the end before a pause takes effect.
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
                Tray.error(KLanguage.getValue("e.1004"));
                return;
            }
            Tray.ShowSuccessInfo(KLanguage.getValue("k.copyready"));
        }

        /// <summary>
        /// Copies one file and makes its parent folder first if it is missing. The parent check
        /// costs one server call per file.
        /// </summary>
        public void copyServerFile(string serversrcpath, string destpath, Spacenode destNode)
        {
            try
            {
                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;
                string destparentPath = destpath.getParentPath();
                Spacenode snode = KabalaSpace.getnode(destparentPath);
                if (snode == null)
                {
                    KabalaSpace.mkdir(destparentPath, "");
                }
                // For example, if getPureName gives "a" and getFileExt gives "txt", a taken
                // "/t/a.txt" is tried as "/t/a - 副本.txt", then "/t/a - 副本 (1).txt", "(2)" and so
                // on.
                if (destNode != null)//如果目标路径文件已经存在，自动生成新名称
                {
                    var extName = destpath.getFileExt();
                    var destpureName = destpath.getPureName() + " - 副本";
                    int j = 0;
                    // Each try costs one getnode call; the loop ends at the first name with no
                    // node.
                    do
                    {
                        if (extName.Length > 0)
                        {
                            if (j > 0)
                            {
                                destpath = destparentPath + "/" + destpureName + " (" + j + ")." + extName;
                            }
                            else
                            {
                                destpath = destparentPath + "/" + destpureName + "." + extName;
                            }
                        }
                        else
                        {
                            if (j > 0)
                            {
                                destpath = destparentPath + "/" + destpureName + " (" + j + ")";
                            }
                            else
                            {
                                destpath = destparentPath + "/" + destpureName;
                            }
                        }
                        j++;
                    } while (KabalaSpace.getnode(destpath) != null);
                    KLogs.info("文件复制 copyServerFile", serversrcpath, destpath);
                    // Stores the generated name so that the progress shows the path actually
                    // used.
                    jobStat.destpath = destpath;
                    KabalaSpace.copy(new List<string>() { serversrcpath }, new List<string>() { destpath });
                }
                else
                {
                    //文件不存在，执行复制
                    KLogs.info("文件复制 copyServerFile", serversrcpath, destpath);
                    // No destination node was passed, so the original name is used without
                    // checking the server again.
                    KabalaSpace.copy(new List<string>() { serversrcpath }, new List<string>() { destpath });
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Rethrown so that the caller records the selected item as failed.
                throw e;
            }
        }

        /// <summary>
        /// Copies a whole folder tree. It picks the folder name (renamed if taken), makes that
        /// folder, makes every subfolder in one bulk call, and then copies each file through
        /// copyServerFile.
        /// </summary>
        public void copyFolder(string serversrcpath, string destpath, Spacenode destNode)
        {
            try
            {
                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;
                if (destNode != null)//如果目标路径文件已经存在，自动生成新名称
                {
                    var destparentPath = destpath.getParentPath();
                    // The same extension split is applied to a folder name, so a folder name with
                    // a dot gets the counter before its last part.
                    var extName = destpath.getFileExt();
                    var destpureName = destpath.getPureName() + " - 副本";
                    int j = 0;
                    do
                    {
                        if (extName.Length > 0)
                        {
                            if (j > 0)
                            {
                                destpath = destparentPath + "/" + destpureName + " (" + j + ")." + extName;
                            }
                            else
                            {
                                destpath = destparentPath + "/" + destpureName + "." + extName;
                            }
                        }
                        else
                        {
                            if (j > 0)
                            {
                                destpath = destparentPath + "/" + destpureName + " (" + j + ")";
                            }
                            else
                            {
                                destpath = destparentPath + "/" + destpureName;
                            }
                        }
                        j++;
                    } while (KabalaSpace.getnode(destpath) != null);

                    // The folder is made under the free name, so the tree below is copied into a
                    // new, separate folder.
                    KabalaSpace.mkdir(destpath, "");
                    KLogs.info("文件复制 copyFolder", serversrcpath, destpath);

                    var nodeDestpath = "";
                    // Every descendant is listed once; each path is re-rooted by swapping the
                    // source folder prefix for the chosen destination folder.
                    List<Spacenode> allNodes = getAllFiles(serversrcpath);
                    List<string> dirDestpaths = new List<string>();
                    List<string> fileDestpaths = new List<string>();
                    foreach (var snode in allNodes)
                    {
                        // For example, a source "/s/f" copied to "/t/f - 副本" maps "/s/f/d/y.txt"
                        // to "/t/f - 副本/d/y.txt".
                        nodeDestpath = destpath + snode.path.Substring(serversrcpath.Length);
                        if (snode.isfile == false)
                        {
                            dirDestpaths.Add(nodeDestpath);
                        }
                        else
                        {
                            fileDestpaths.Add(nodeDestpath);
                        }
                    }
                    // Subfolders are all made before any file copy, so each file finds its parent.
                    KabalaUtils.blukMkdirs(dirDestpaths);
                    // This local map hides the field of the same name and only serves the files
                    // inside this folder.
                    Dictionary<string, Spacenode> destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(fileDestpaths, 1000, true));
                    foreach (var snode in allNodes)
                    {
                        if (snode.isfile)
                        {
                            nodeDestpath = destpath + snode.path.Substring(serversrcpath.Length);
                            if (destSpacenodes != null && destSpacenodes.ContainsKey(nodeDestpath.ToLower()))
                            {
                                // An existing file inside the tree is not replaced; copyServerFile
                                // gives it a " - 副本" name beside it.
                                copyServerFile(snode.path, nodeDestpath, destSpacenodes[nodeDestpath.ToLower()]);
                            }
                            else
                            {
                                copyServerFile(snode.path, nodeDestpath, null);
                            }
                        }
                    }
                }
                else
                {
                    // The destination folder does not exist yet. It is made here under the given
                    // name, so an empty folder is copied too; its subfolders and files follow.
                    KabalaSpace.mkdir(destpath, "");
                    KLogs.info("文件复制 copyFolder", serversrcpath, destpath);
                    string nodeDestpath = "";
                    List<Spacenode> allNodes = getAllFiles(serversrcpath);
                    List<string> dirDestpaths = new List<string>();
                    List<string> fileDestpaths = new List<string>();
                    foreach (var snode in allNodes)
                    {
                        // The same re-rooting as the renamed branch, using the requested
                        // destination folder path.
                        nodeDestpath = destpath + snode.path.Substring(serversrcpath.Length);
                        if (snode.isfile == false)
                        {
                            dirDestpaths.Add(nodeDestpath);
                        }
                        else
                        {
                            fileDestpaths.Add(nodeDestpath);
                        }
                    }
                    // Subfolders are made in one call before any file inside them is copied.
                    KabalaUtils.blukMkdirs(dirDestpaths);
                    Dictionary<string, Spacenode> destSpacenodes = KabalaUtils.snodesToMap(KabalaUtils.getspacenodes(fileDestpaths, 1000, true));
                    foreach (var snode in allNodes)
                    {
                        if (snode.isfile)
                        {
                            nodeDestpath = destpath + snode.path.Substring(serversrcpath.Length);
                            if (destSpacenodes != null && destSpacenodes.ContainsKey(nodeDestpath.ToLower()))
                            {
                                copyServerFile(snode.path, nodeDestpath, destSpacenodes[nodeDestpath.ToLower()]);
                            }
                            else
                            {
                                copyServerFile(snode.path, nodeDestpath, null);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Rethrown so that the whole selected folder is counted as one error, even when
                // only one file inside it failed.
                throw e;
            }
        }

        /**
* 开始执行服务器文件copy任务
*/
        public void start(string serversrcpath, string destpath)
        {
            // Retry entry point used by handleError; it finds the selected node and its
            // destination again, both by path.
            Spacenode snode = KabalaUtils.findSpacenode(serverSrcNodes, serversrcpath);
            Spacenode destnode = null;
            if (destSpacenodes != null && destSpacenodes.ContainsKey(destpath.ToLower()))
            {
                destnode = destSpacenodes[destpath.ToLower()];
            }
            // A path no longer among the selected nodes is recorded as a skip.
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
                // Shows the selected item; copyServerFile may later replace destpath with a
                // generated name.
                jobStat.srcpath = serversrcpath;
                jobStat.destpath = destpath;
                // A null srcNode copies nothing and still reaches the success entry below.
                if (srcNode != null)
                {
                    if (srcNode.isfile == false)//文件夹复制
                    {
                        copyFolder(serversrcpath, destpath, destNode);
                    }
                    else
                    {
                        //文件复制
                        copyServerFile(serversrcpath, destpath, destNode);
                    }
                }
                // The success entry keeps the requested destination, not any generated " - 副本"
                // name.
                jobStat.successDatas.Add(new string[] { serversrcpath, destpath });
            }
            catch (Exception e)
            {
                KLogs.error(e);
                // Error entries are laid out as [source, message, destination] of the selected
                // item, not of the file inside it that failed. handleError reads index 0 and index 2.
                jobStat.errorDatas.Add(new string[] { serversrcpath, e.Message, destpath });
            }
        }
        //获取总进度
        private string getTotalProgress()
        {
            int finish = jobStat.successDatas.Count + jobStat.errorDatas.Count;
            // One finished unit is one selected item, however many files a folder held.
            return (finish).ToString() + "/" + serverSrcNodes.Count.ToString();
        }
        //获取总数
        private string getTotalNumber()
        {
            return KLanguage.getValue("k.success") + " " + jobStat.successDatas.Count.ToString() + " , " + KLanguage.getValue("k.failed") + " " + jobStat.errorDatas.Count.ToString() + ", " + KLanguage.getValue("k.skip") + " "
              + jobStat.skipDatas.Count.ToString() + " , " + KLanguage.getValue("k.remain") + " " + (serverSrcNodes.Count - jobStat.successDatas.Count - jobStat.errorDatas.Count - jobStat.skipDatas.Count).ToString();
        }
        //获取进度
        private int getPercent()
        {
            if (serverSrcNodes.Count == 0) return 0;
            // The zero guard above avoids dividing by zero; for example, 2 done of 5 items gives 2
            // * 100 / 5 = 40, capped at 100.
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
                        // Unlike the other copy job, cancel during retries sets EXIT and returns
                        // without setting OVER.
                        jobStat.status = JobStatus.EXIT;//任务取消退出
                        return;
                    }
                    // Index 0 is the source and index 2 the destination, as written in the error
                    // entry.
                    this.start(errors[i][0], errors[i][2]);
                }
            }
            jobStat.status = JobStatus.OVER;
        }
    }
}
