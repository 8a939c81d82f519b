/*
 * Compares a local path with a cloud-space path, shows the result in a form, and queues the sync
 * jobs the user then picks. startDiffCompare, usually started on a worker thread by
 * asyncDiffCompare, handles two cases: for a single file it asks FileSyncCompare for one action,
 * and for a directory it walks the server-only, local-only and both-present lists and classifies
 * each entry. It fills the shared difflist and passes a summary map to the form's
 * CSharpCallback_AfterDiffCompare script. The dirDiff_ methods later read that same difflist, so a
 * compare must have run first. Form properties are changed through form.Invoke because this work
 * runs on worker threads.
 */
using kabala.sdk;
using kabala.sdk.bean;
using kabaladriver.filesync;
using commons;
using System;
using System.Collections.Generic;
using System.Threading;
using com.zalsalio.kabala.commons;
using System.Diagnostics;
using ThreadState = System.Threading.ThreadState;
using kabala.ui;
using System.Windows.Forms;
using System.Runtime.Remoting.Contexts;

namespace kabaladriver
{
    class DiffControl
    {
        private String localpath { get; set; }
        private String spacepath { get; set; }
        private FileSyncCompareStat stat { get; set; }
        private CommonForm form { get; set; }
        /// <summary>
        /// One entry per differing file, with keys localpath, spacepath, path (relative to the
        /// compared root) and type (a ConsumerType name); null until the first startDiffCompare,
        /// then rebuilt on each run.
        /// </summary>
        private List<Dictionary<String, Object>> difflist { get; set; }

        /// <summary>
        /// The parameter named from is the form that receives the results and is closed by
        /// closeWindow.
        /// </summary>
        public DiffControl(String localpath,String spacepath,CommonForm from)
        {
            this.localpath = localpath;
            this.spacepath = spacepath;
            this.form = from;
        }

        /// <summary>
        /// Exceptions from the compare are only logged, so on failure the form's script callback is
        /// never invoked.
        /// </summary>
        public void asyncDiffCompare()
        {
            new Thread(new ThreadStart(()=> {
                try
                {
                    startDiffCompare();
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }

        /// <summary>
        /// From a separate thread, hides, closes and disposes the form on the form's own thread.
        /// Any exception from touching the form there is caught and logged, not rethrown.
        /// </summary>
        public void closeWindow()
        {
            new Thread(new ThreadStart(()=> {
                try
                {
                    this.form.Invoke((MethodInvoker)delegate
                    {
                        this.form.Hide();
                        this.form.Close();
                        this.form.Dispose();
                    });
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }

        /// <summary>
        /// Classifies one file that exists on both sides by checksum. If the server node is
        /// missing, a local hash equal to the last exchanged hash gives DeleteLocalFile, otherwise
        /// UploadFile. If the node exists, an equal hash gives Continue, a hash found among the
        /// node's old versions gives DownloadFile because the server copy is newer, and anything
        /// else gives Conflict.
        /// </summary>
        public static ConsumerType diffNode(String localfile, String serverfile)
        {
            localfile = KFileTools.parsePath(localfile);
            serverfile = KFileTools.parsePath(serverfile);
            Spacenode node = KabalaSpace.getnode(serverfile);
            // Ignored paths yield Continue whatever the server state, so they never reach
            // difflist.
            if (Util.IsIgnorePath(localfile)) {
                //忽略文件或目录
                return ConsumerType.Continue;
            }
            // This starting value is overwritten in both branches below.
            ConsumerType type = ConsumerType.Continue;

            if (node == null)
            {
                //云端不存在，那本地就是新增的
                type = ConsumerType.UploadFile;
                String localmd5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);
                String lastswapmd5 = FileExecLogs.GetLastSwapDatahash(localfile);
                if (KStringTools.eq(localmd5, lastswapmd5))
                {
                    //lastswaphash防止刚刚执行完文件，但是日志又被清空，那么会判断为本地文件是新增的
                    type = ConsumerType.DeleteLocalFile;
                }
                else
                {
                    type = ConsumerType.UploadFile;
                }
            }
            else
            {
                String localmd5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);
                if (KStringTools.eq(localmd5, node.datahash))
                {
                    type = ConsumerType.Continue;
                }
                else if (FileSyncCompare.isHistoryVersionMd5(localmd5, node.versions))
                {
                    type = ConsumerType.DownloadFile;
                }
                else
                {
                    type = ConsumerType.Conflict;
                }
            }
            // A zero-byte local file is never proposed for upload; for example, an empty new file
            // with no server node ends as Continue instead of UploadFile.
            if (type == ConsumerType.UploadFile && KFileTools.isFile(localfile) && KFileTools.getFileSize(localfile) <= 0)
            {
                type = ConsumerType.Continue;
            }
            return type;
        }

        /// <summary>
        /// Brings the main window forward first; the compare form is then closed from a separate
        /// thread.
        /// </summary>
        public void showMainAndClose()
        {
            KGlobal.mainWindow.activeTopLevel();
            closeWindow();
        }

        /// <summary>
        /// Runs synchronously and makes network lookups plus blocking form.Invoke calls, which is
        /// why asyncDiffCompare runs it on its own thread.
        /// </summary>
        public void startDiffCompare()
        {
            // difflist has not been reset yet, so this logs the previous run's list, or null on
            // the first run.
            KLogs.info("开始对比", localpath, KJsonTools.ObjectToJson(difflist));
            form.Invoke((MethodInvoker)delegate { form.TopMost = false; });

            // diff is the payload for the form script; directory runs add counts and the list,
            // single-file runs add only execute and isdir.
            Dictionary<String, Object> diff = new Dictionary<String, Object>();
            // Reset here so the dirDiff_ methods act only on this run's results.
            difflist = new List<Dictionary<string, object>>();
            FileSyncObject syncobject = FileSync.GetSyncObjectFromLocalPath(localpath);

            if (KFileTools.isFile(localpath))
            {
                //单文件比较
                Spacenode node = null;
                // If the node lookup fails, the error is logged and a null node is passed to
                // GetFileCompareConsumer.
                try
                {
                    node = KabalaSpace.getnode(spacepath, true);
                }
                catch (Exception e)
                {
                    KLogs.error(e, spacepath);
                }
                ConsumerType type = FileSyncCompare.GetFileCompareConsumer(localpath, spacepath, node);
                // A single-file compare adds nothing to difflist, so the later resize is skipped
                // and dirDiff_ methods find nothing to queue.
                diff.Add("execute", type.ToString());
                diff.Add("isdir", false);
                KLogs.info("文件比对结果", localpath, KJsonTools.ObjectToJson(diff));
            }
            else
            {
                //文件夹比较
                stat = FileSyncCompare.GetDiffObjectFromDirectoryCompare(localpath, spacepath);
                diff.Add("isdir", true);

                int uploadcount = 0;
                int downcount = 0;
                int conflictcount = 0;
                int deletecount = 0;
                if (stat.OnlyServerFiles != null && stat.OnlyServerFiles.Count > 0)
                {
                    foreach (String file in stat.OnlyServerFiles)
                    {
                        // The relative part is cut by length, assuming each server path starts
                        // with spacepath; for spacepath "/docs" and file "/docs/a/b.txt" the cut
                        // is "/a/b.txt", appended to localpath and passed through
                        // KFileTools.parsePath.
                        String lp = KFileTools.parsePath(localpath + "/" + file.Substring(this.spacepath.Length));
                        Dictionary<String, Object> entry = new Dictionary<String, Object>();
                        entry.Add("localpath", lp);
                        entry.Add("spacepath", file);
                        entry.Add("path", file.Substring(this.spacepath.Length));
                        entry.Add("type", ConsumerType.DownloadFile.ToString());
                        difflist.Add(entry);
                    }
                    // Server-only files are all downloads; the both-present loop below can add
                    // more to this count.
                    downcount = stat.OnlyServerFiles.Count;
                }
                // Local-only files are all uploads, mapped onto the space path by the same length
                // cut against localpath.
                if (stat.OnlyLocalFiles != null && stat.OnlyLocalFiles.Count > 0)
                {
                    foreach (String file in stat.OnlyLocalFiles)
                    {
                        String sp = KFileTools.parsePath(spacepath + "/" + file.Substring(this.localpath.Length));
                        Dictionary<String, Object> entry = new Dictionary<String, Object>();
                        entry.Add("localpath", file);
                        entry.Add("spacepath", sp);
                        entry.Add("path", file.Substring(this.localpath.Length));
                        entry.Add("type", ConsumerType.UploadFile.ToString());
                        difflist.Add(entry);
                    }
                    uploadcount = stat.OnlyLocalFiles.Count;
                }
                if (stat.BothFiles != null && stat.BothFiles.Count > 0)
                {
                    foreach (String file in stat.BothFiles)
                    {
                        String sp = KFileTools.parsePath(spacepath + "/" + file.Substring(this.localpath.Length));
                        // Files present on both sides need a per-file check; a Continue result is
                        // neither listed nor counted.
                        ConsumerType type = diffNode(file, sp);
                        if (type == ConsumerType.Conflict || type == ConsumerType.DeleteLocalFile || type == ConsumerType.UploadFile || type == ConsumerType.DownloadFile)
                        {
                            Dictionary<String, Object> entry = new Dictionary<String, Object>();
                            entry.Add("localpath", file);
                            entry.Add("spacepath", sp);
                            entry.Add("path", file.Substring(this.localpath.Length));
                            entry.Add("type", type.ToString());
                            difflist.Add(entry);
                        }
                        if (type == ConsumerType.Conflict)
                        {
                            conflictcount++;
                        }
                        else if (type == ConsumerType.UploadFile)
                        {
                            uploadcount++;
                        }
                        else if (type == ConsumerType.DownloadFile)
                        {
                            downcount++;
                        }
                        else if (type == ConsumerType.DeleteLocalFile)
                        {
                            deletecount++;
                        }
                    }
                }
                diff.Add("conflictCount", conflictcount);
                diff.Add("downloadCount", downcount);
                diff.Add("deleteCount", deletecount);
                diff.Add("uploadCount", uploadcount);
                // When nothing differs, the stored status of every entry under localpath is
                // removed.
                if (conflictcount + downcount + deletecount + uploadcount == 0)
                {
                    FileSyncStatus.RemoveAllDirStatus(localpath);
                }

                KLogs.info("目录比对结果", localpath, KJsonTools.ObjectToJson(difflist));
                // difflist is serialized on its own and stored as a string value in diff.
                diff.Add("list", KJsonTools.ObjectToJson(difflist));
            }
            this.form.invokeJS("CSharpCallback_AfterDiffCompare(" + KJsonTools.Map2Json(diff) + ")", true);
            // Only a directory compare with at least one difference enlarges the form to 1000×700
            // and centres it; with a 1920×1040 working area that gives Left 460 and Top 170.
            if (KFileTools.isDir(localpath) && difflist.Count > 0)
            {
                this.form.Invoke((MethodInvoker)delegate
                {
                    this.form.Width = 1000;
                    this.form.Height = 700;
                    this.form.Left = (Screen.PrimaryScreen.WorkingArea.Width - form.Width) / 2;
                    this.form.Top = (Screen.PrimaryScreen.WorkingArea.Height - form.Height) / 2;
                });
            }
        }

        /// <summary>
        /// The delete job gets an empty space path, since only the local file is acted on.
        /// </summary>
        public void fileDiff_Deletelocal()
        {
            KLogs.info("对比执行命令-删除本地文件", localpath);
            FileJob.addJob(new FileSyncDocument(localpath, "", ConsumerType.DeleteLocalFile));
        }

        public void fileDiff_Uploadfile()
        {
            KLogs.info("对比执行命令-上传文件", localpath, spacepath);
            // Queued as OnlyUploadFile, the same kind the directory upload path uses.
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile));
        }

        public void fileDiff_Downloadfile()
        {
            KLogs.info("对比执行命令-下载文件", localpath, spacepath);
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile));
        }

        /// <summary>
        /// Acts only when localpath is a file; for a directory it only logs.
        /// </summary>
        public void fileDiff()
        {
            KLogs.info("对比执行命令-文件对比", localpath, spacepath);
            new Thread(new ThreadStart(()=> {
                try {
                    if (KFileTools.isFile(localpath))
                    {
                        //只对比文件
                        startKabalaDiff(localpath, spacepath);
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }
        
        /// <summary>
        /// Blocks its calling thread until the external diff tool exits. It first needs the server
        /// node and a download URL for its current datahash. If either is missing, it shows a
        /// message box and returns without starting the tool.
        /// </summary>
        private void startKabalaDiff(String local, String space)
        {
            this.form.Invoke((MethodInvoker)delegate { this.form.TopMost = false; });
            Spacenode remote_node= KabalaSpace.getnode(space);
            if (remote_node == null)
            {
                // The dialog is shown from the worker thread that called this method, not through
                // form.Invoke.
                KDialogTools.Show(KLanguage.getValue("e.serverfilenotexit"), KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, KLanguage.getValue("k.ok"));
                return;
            }
            String url = null;
            Exception error = null;
            try
            {
                url = KabalaSpace.askdownload(space, remote_node.datahash, null, null, null, null).url;
            }
            catch (Exception e)
            {
                error = e;
                KLogs.error(e);
            }
            // Covers both a thrown request and a reply without a URL; the exception text is
            // appended only in the first case.
            if (url == null)
            {
                String msg = KLanguage.getValue("k.conflict.text4") + "! ";
                if (error != null)
                {
                    msg = msg + Environment.NewLine + error.Message;
                }
                KDialogTools.Show(msg, KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, KLanguage.getValue("k.ok"));
                return;
            }

            Process p = new Process();
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // kabaladiff.exe is found through the working directory set to the parent directory of
            // the running executable.
            p.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
            p.StartInfo.FileName = "kabaladiff.exe";
            // Each value is wrapped in double quotes so paths with spaces stay one argument: the
            // display name, the local file, the remote URL and the remote size.
            p.StartInfo.Arguments = "-name \""+KStringTools.PathName(local)+"\" -onefile \""+local+"\" -twofile \""+url+"\" -twosize \""+remote_node.datasize+"\"";
            p.Start();
            p.WaitForExit();
            p.Close();
        }

        /// <summary>
        /// Runs one action chosen for a single entry of the directory result. Only the strings
        /// diff, upload, download and deletelocalfile are handled, and any other value does
        /// nothing. It acts on the passed paths, while the log line records the instance paths.
        /// </summary>
        public void doExecuteByFile(String type, string local, string space)
        {
            KLogs.info("对比执行命令-目录对比单个执行命令", type, localpath, spacepath);
            if (type.Equals("diff"))
            {
                new Thread(new ThreadStart(()=> {
                    try
                    {
                        startKabalaDiff(local, space);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                })).Start();
            }else if (type.Equals("upload"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.OnlyUploadFile));
            }else if (type.Equals("download"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.OnlyDownloadFile));
            }
            else if (type.Equals("deletelocalfile"))
            {
                FileJob.addJob(new FileSyncDocument(local, space, ConsumerType.DeleteLocalFile));
            }
        }

        /// <summary>
        /// Each call starts its own thread, so the upload and download batches are built
        /// concurrently and their order of reaching FileJob is not fixed.
        /// </summary>
        public void dirDiff_AllUploadOrDownload()
        {
            KLogs.info("对比执行命令-根据结果执行上传或下载", localpath, spacepath);
            dirDiff_OnlyUpload();
            dirDiff_OnlyDown();
        }

        /// <summary>
        /// Reads difflist from the last startDiffCompare; if none has run, the foreach on null
        /// throws and the error is only logged.
        /// </summary>
        public void dirDiff_OnlyUpload()
        {
            KLogs.info("对比执行命令-根据结果执行上传", localpath, spacepath);
            new Thread(new ThreadStart(()=> {
                try
                {
                    List<FileSyncDocument> list = new List<FileSyncDocument>();
                    foreach (Dictionary<String, Object> entry in difflist)
                    {
                        if (entry["type"].Equals(ConsumerType.UploadFile.ToString()))
                        {
                            FileSyncDocument sync_job = new FileSyncDocument(entry["localpath"].ToString(), entry["spacepath"].ToString(), ConsumerType.OnlyUploadFile);
                            list.Add(sync_job);
                        }
                    }
                    // The whole batch is queued in one call, even when it is empty.
                    FileJob.addJob(list);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }

        public void dirDiff_OnlyDown()
        {
            KLogs.info("对比执行命令-根据结果执行下载", localpath, spacepath);
            new Thread(new ThreadStart(()=> {
                try
                {
                    List<FileSyncDocument> list = new List<FileSyncDocument>();
                    foreach (Dictionary<String, Object> entry in difflist)
                    {
                        if (entry["type"].Equals(ConsumerType.DownloadFile.ToString()))
                        {
                            // Download entries are queued as DownloadFile, while single-file and
                            // per-entry downloads use OnlyDownloadFile.
                            FileSyncDocument sync_job = new FileSyncDocument(entry["localpath"].ToString(), entry["spacepath"].ToString(), ConsumerType.DownloadFile);
                            list.Add(sync_job);
                        }
                    }
                    FileJob.addJob(list);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            })).Start();
        }

    }
}
