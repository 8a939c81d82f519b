/*
 * Backs a compare window (CommonForm) that checks the local cache copy of one space item, file or
 * folder, against the server and lets the user act on the differences. startDiffCompare classifies
 * each local file with ComputeCompareConsumerType, collects the rows in difflist and sends a
 * summary to the page through CSharpCallback_AfterDiffCompare. The fileDiff_, doExecuteByFile and
 * dirDiff_ methods then queue FileJob documents or start kabaladiff.exe on the local file and the
 * server download URL. difflist is shared state: it is null until startDiffCompare has run, so the
 * dirDiff_ methods depend on an earlier compare. Several methods start their own Thread so the
 * caller returns at once, and exceptions there are logged with KLogs.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static com.zalsalio.kabala.commons.KFileTools;
using Message = commons.Message;

namespace kabaladriver.dokan
{
    class PanControl
    {
        #region 数据结构
        /// <summary>
        /// Local cache path of the compared item, derived from spacepath in the constructor; each
        /// row's "path" is its local path with this prefix removed.
        /// </summary>
        private string localpath { get; set; }
        /// <summary>
        /// Server path of the compared item; inside startDiffCompare's folder loop, a local
        /// variable of the same name hides it.
        /// </summary>
        private string spacepath { get; set; }
        private FileSyncCompareStat stat { get; set; }
        private CommonForm form { get; set; }
        /// <summary>
        /// Rows of the last compare, each with "localpath", "spacepath", "path" and "type" (a
        /// ConsumerType name); every startDiffCompare rebuilds it from empty.
        /// </summary>
        private List<Dictionary<string, object>> difflist { get; set; }
        #endregion

        #region 初始化

        public PanControl(string virtualpath, CommonForm from)
        {
            // The virtual path becomes a space path, then the local cache path, so both fields
            // refer to the same item.
            this.spacepath = DokanPath.ParseSpaceFromVirtual(virtualpath);
            this.localpath = DokanPath.ParseLocalFromSpace(spacepath);
            this.form = from;

        }
        #endregion

        #region 对比
        public void asyncDiffCompare()
        {
            // The compare runs on its own thread, and exceptions are logged instead of reaching
            // the caller.
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    startDiffCompare();

                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }));
            thread.Start();
        }

        public void closeWindow()
        {
            // Hide, Close and Dispose run on a new thread, so the caller returns before the form
            // is gone; a failure is only logged.
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    form.Hide();
                    form.Close();
                    form.Dispose();
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }));
            thread.Start();
        }

        public void showMainAndClose()
        {
            // The main window is activated before the compare window is closed.
            KGlobal.mainWindow.activeTopLevel();
            this.closeWindow();
        }

        

        private Dictionary<string,Spacenode> WrapperSpacenode(List<Spacenode> snodes)
        {
            // Indexes the server nodes by path so each local file finds its node with one lookup;
            // Dictionary.Add throws ArgumentException if two nodes share a path.
            Dictionary<string, Spacenode> sdic = new Dictionary<string, Spacenode>();
            foreach (Spacenode snode in snodes)
            {
                sdic.Add(snode.path, snode);
            }
            return sdic;
        }

        private void DoFileCompare(Dictionary<string,string> lpaths, List<Spacenode> snodes)
        {
            Dictionary<string, Spacenode> sdic = WrapperSpacenode(snodes);
            foreach (KeyValuePair<string,string> kv in lpaths)
            {
                Spacenode sn = null;
                // A path the server batch did not return leaves sn null, which
                // ComputeCompareConsumerType reads as absent on the server. Rows are appended to
                // difflist, so results build up across batches.
                sdic.TryGetValue(kv.Value, out sn);
                ConsumerType ct = ComputeCompareConsumerType(kv.Key, kv.Value, sn);
                Dictionary<string, object> difference = new Dictionary<string, object>();
                difference.Add("localpath", kv.Key);
                difference.Add("spacepath", kv.Value);
                // With localpath C:\cache\docs and key C:\cache\docs\a\b.txt, "path" is \a\b.txt.
                difference.Add("path", kv.Key.Substring(localpath.Length));
                difference.Add("type", ct.ToString());
                difflist.Add(difference);
            }

        }
        private static ConsumerType ComputeCompareConsumerType(string local,string server, Spacenode spacenode)
        {
            // After normalising the path, anything that is not an existing file, such as a folder,
            // yields Continue, which none of the summary counts include.
            local = KFileTools.parsePath(local);
            if(!KFileTools.isFile(local))
            {
                return ConsumerType.Continue;
            }

            // Three inputs decide the type: the server node, the swap info saved at the last
            // download, and the local data hash.
            ConsumerType ct = ConsumerType.Continue;
            if (spacenode == null)
            {
                // With no server file and no swap info, the file was created locally and is
                // uploaded; swap info shows it had come from the server.
                Spacenode swap_spacenode = DokanIO.GetLocalSwapInfo(local);
                if (swap_spacenode == null)
                {
                    ct = ConsumerType.UploadFile;
                }
                else
                {
                    string localHash = DokanIO.GetFileDatahash(local);
                    //删除远程服务端已经删除的文件
                    if (localHash.Equals(swap_spacenode.datahash) || FileSyncCompare.isHistoryVersionMd5(localHash, swap_spacenode.versions))
                    {
                        ct = ConsumerType.DeleteLocalFile;
                    }
                    else
                    {
                        // A local hash matching neither the swap hash nor any earlier version
                        // means edits made after the download, so the file is uploaded rather than
                        // deleted.
                        ct = ConsumerType.UploadFile;
                    }
                }
            }
            else
            {
                //本地和远程 文件都存在查看本地文件的Swapsnode.md5 和服务端 spacenode.md5

                Spacenode swap_spacenode = DokanIO.GetLocalSwapInfo(local);
                // Both sides exist; the local hash is computed once for both branches below.
                string local_datahash = DokanIO.GetFileDatahash(local);
                // Without swap info, only a direct hash match is Continue; any difference is a
                // Conflict, since nothing shows which side changed.
                if (swap_spacenode == null)
                {
                    if (local_datahash.Equals(spacenode.datahash))
                    {
                        ct = ConsumerType.Continue;
                    }
                    else
                    {
                        ct = ConsumerType.Conflict;
                    }
                }
                else
                {
                    // If the server has not changed since the sync, a local change means upload.
                    // If the server has changed, an unchanged local copy is downloaded and a
                    // changed one is a Conflict.
                    if (swap_spacenode.datahash.Equals(spacenode.datahash))
                    {
                        // Swap H1 and server H1: local H1 gives Continue, local H2 gives
                        // UploadFile.
                        if (local_datahash.Equals(spacenode.datahash))
                        {
                            ct = ConsumerType.Continue;
                        }
                        else
                        {
                            ct = ConsumerType.UploadFile;
                        }
                    }
                    else if (local_datahash.Equals(swap_spacenode.datahash))
                    {
                        // Swap H1, server H2, local H1: only the server changed, so DownloadFile.
                        ct = ConsumerType.DownloadFile;
                    }
                    else
                    {
                        // Swap H1, server H2, local H3: both sides changed, so Conflict.
                        ct = ConsumerType.Conflict;
                    }
                }
            }

            return ct;
        }

        public void startDiffCompare()
        {
            form.TopMost = false;
            // hm is the summary sent to the page: "isdir" always, "execute" for a single file, and
            // the counts and "list" for a folder.
            Dictionary<string, object> hm = new Dictionary<string, object>();
            difflist = new List<Dictionary<string, object>>();

            List<KFileTools.LFileNode> locals = new List<KFileTools.LFileNode>();
            // A single file is classified directly against GetSpaceNode(spacepath) and difflist
            // stays empty, so the window is not resized afterwards.
            if (KFileTools.isFile(localpath))
            {
                locals.Add(new LFileNode(localpath, false));
                ConsumerType ct = ComputeCompareConsumerType(localpath, spacepath, DokanFile.GetSpaceNode(spacepath));
                hm.Add("execute",ct.ToString());
                hm.Add("isdir", false);
            }
            else
            {
                hm.Add("isdir", true);
                locals = KFileTools.FindDirectoryChildren(localpath, false, true, 0L);
                 //处理本地server 文件一一对应关系
                List<string> spacepaths = new List<string>();
                Dictionary<string, string> pathsdic = new Dictionary<string, string>();
                // Maps each local child to its space path and queries the server in batches. A
                // batch is sent when 100 paths have gathered or at the last child, then both
                // collections are cleared. 250 children give batches at i = 99, 199 and 249 of
                // 100, 100 and 50 paths; an empty folder sends none and reports zero counts with
                // an empty list.
                for (int i = 0; i < locals.Count; i++)
                {
                    string spacepath = DokanPath.ParseSpaceFromLocal( locals[i].path);
                    spacepaths.Add(spacepath);
                    pathsdic.Add(locals[i].path, spacepath);
                    //请求服务器批量接口100批量

                    if ((spacepaths.Count % 100 == 0) || (i == (locals.Count - 1)))
                    {
                        List<Spacenode> dest =KabalaSpace.getnodes(spacepaths, true);
                        DoFileCompare(pathsdic, dest);
                        spacepaths.Clear();
                        pathsdic.Clear();
                    }
                }
                // Counts rows by type name; Continue rows are in the list but in no count.
                int conflictCount = 0, downloadCount = 0, deleteCount = 0, uploadCount = 0;
                for (int i = 0; i < difflist.Count; i++)
                {
                    if (difflist[i]["type"].Equals(ConsumerType.Conflict.ToString()))
                    {
                        conflictCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.UploadFile.ToString()))
                    {
                        uploadCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.DownloadFile.ToString()))
                    {
                        downloadCount++;
                    }
                    else if (difflist[i]["type"].Equals(ConsumerType.DeleteLocalFile.ToString()))
                    {
                        deleteCount++;
                    }
                }
                hm.Add("conflictCount", conflictCount);
                hm.Add("downloadCount", downloadCount);
                hm.Add("deleteCount", deleteCount);
                hm.Add("uploadCount", uploadCount);
                hm.Add("list", KJsonTools.ObjectToJson(difflist)); 
            }
           
            // In both the file and folder cases, the summary reaches the page as a JSON argument
            // to CSharpCallback_AfterDiffCompare.
            form.invokeJS("CSharpCallback_AfterDiffCompare(" + KJsonTools.Map2Json(hm) + ")", true);
            
            // A folder with at least one row enlarges the window and centres it in the primary
            // screen's working area: on 1920×1040, Left = (1920 − 1000) / 2 = 460 and Top = (1040
            // − 700) / 2 = 170.
            if (KFileTools.isDir(localpath) && difflist.Count > 0)
            {
                
                form.Width = 1000;
                form.Height = 700;
                form.Left = (Screen.PrimaryScreen.WorkingArea.Width - form.Width) / 2;
                form.Top = (Screen.PrimaryScreen.WorkingArea.Height - form.Height) / 2;
                
            }
        }
  
        #endregion

        #region 文件对比操作

        public void fileDiff_Deletelocal()
        {
            // The fileDiff_ methods act on the window's root item, localpath and spacepath, not on
            // a difflist row, and only queue a FileJob document.
            DokanCtrl.GetLogger().kinfo("文件对比-删除本地", localpath, spacepath);
            FileJob.addJob(new filesync.FileSyncDocument(localpath, spacepath, ConsumerType.DeleteLocalFile));
           
        }

        public void fileDiff_Uploadfile()
        {
            DokanCtrl.GetLogger().kinfo("文件对比-上传文件", localpath, spacepath);
            FileJob.addJob(new filesync.FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile) { showTray = true });

        }

        public void fileDiff_Downloadfile()
        {
            DokanCtrl.GetLogger().kinfo("文件对比-下载文件",localpath,spacepath);
            FileJob.addJob(new filesync.FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile) { showTray = true });
        }

        public void fileDiff()
        {
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    // The diff tool runs only when the local copy is a file; for a folder the
                    // thread ends with nothing done.
                    if(KFileTools.isFile(localpath))
                     startKabalaDiff(localpath,spacepath);

                }
                catch (System.Exception e)
                {
                    KLogs.error(e);
                }

            }));
            thread.Start();
        }

        private void startKabalaDiff(string local,string space)
        {
            form.TopMost = false;
            // The node is read from the server again; a missing node shows a message and stops
            // before any download URL is requested.
            Spacenode snode = KabalaSpace.getnode(space);
            if (snode == null)
            {
                KDialogTools.Show(KLanguage.getValue(Message.e_serverfilenotexit), KLanguage.getValue(Message.k_msgremind),
                    MessageBoxButtons.OK, new String[] { KLanguage.getValue(Message.k_ok) });
                return;
            }
            else
            {
                string download_url = null;
                Exception err = null;
                try
                {
                    download_url = KabalaSpace.askdownload(space, snode.datahash, null, null, null, null).url;
                }
                catch (Exception e)
                {
                    err = e;
                    KLogs.error(e);
                }
                // A null URL covers both a thrown askdownload and a result without a URL; the
                // exception text is appended when there is one.
                if (download_url == null)
                {
                    string showmsg = KLanguage.getValue(Message.k_conflict_text4) + "! ";
                    if (err != null)
                    {
                        showmsg += Environment.NewLine + err.Message;
                    }
                    KDialogTools.Show(showmsg, KLanguage.getValue(Message.k_msgremind),
                        MessageBoxButtons.OK, new String[] { KLanguage.getValue(Message.k_ok) });
                }
                else
                {
                    // Starts kabaladiff.exe from the executable's folder with the local file as
                    // -onefile, the download URL as -twofile and the node's datasize as -twosize,
                    // all quoted. WaitForExit blocks this thread until the tool closes; fileDiff
                    // and doExecuteByFile call this method on a thread of their own.
                    Process process = new Process();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                    process.StartInfo.FileName = "kabaladiff.exe";
                    process.StartInfo.Arguments = "-name \""+ KStringTools.PathName(local) +"\" -onefile \"" + local + "\" -twofile \"" + download_url + "\" -twosize \"" + snode.datasize.ToString() + "\"";
                    process.Start();
                    process.WaitForExit();
                    process.Close();
                }
            }
        }
        #endregion

        #region 目录文件对比操作
        /// <summary>
        /// /对比结果-》通用操作Action
        /// </summary>
        public void doExecuteByFile(string type,string local,string space)
        {
            // Dispatches a row action by string: "diff" starts the diff tool on a worker thread,
            // while "upload", "download" and "deletelocalfile" queue a FileJob document with
            // showTray set. Any other string does nothing.
            if (type.Equals("diff"))
            {
                Thread thread = new Thread(new ThreadStart(delegate ()
                {
                    try
                    {
                        startKabalaDiff(local,space);
                    }
                    catch (System.Exception e)
                    {
                        KLogs.error(e);
                    }

                }));
                thread.Start();
            }
            else if (type.Equals("upload"))
            {
                FileJob.addJob(new filesync.FileSyncDocument(local, space, ConsumerType.OnlyUploadFile) { showTray = true });
            }
            else if (type.Equals("download"))
            {
                FileJob.addJob(new filesync.FileSyncDocument(local, space, ConsumerType.OnlyDownloadFile) { showTray = true });
            }
            else if(type.Equals("deletelocalfile"))
            {
                FileJob.addJob(new filesync.FileSyncDocument(local, space, ConsumerType.DeleteLocalFile) { showTray = true });
            }
        }

        /// <summary>
        /// 文件对比一键 上传下载
        /// </summary>
        public void dirDiff_AllUploadOrDownload()
        {
           // Both calls return at once, each having started its own thread, so uploads and
           // downloads are queued concurrently in no fixed order; both read difflist from the last
           // compare.
           this.dirDiff_OnlyUpload();
            this.dirDiff_OnlyDown();
        }
        /// <summary>
        /// 文件对比一键上传
        /// </summary>
        public void dirDiff_OnlyUpload()
        {
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    // Collects every UploadFile row into one batch and queues it as OnlyUploadFile
                    // with a single addJob call; an empty list is still passed. If no compare has
                    // run, difflist is null and the foreach throws, which is caught and logged.
                    List<filesync.FileSyncDocument> list = new List<filesync.FileSyncDocument>();
                    foreach (Dictionary<string, object> dic in difflist)
                    {
                        if (dic["type"].Equals(ConsumerType.UploadFile.ToString()))
                        {
                            list.Add(new filesync.FileSyncDocument(dic["localpath"].ToString(), 
                                dic["spacepath"].ToString(), ConsumerType.OnlyUploadFile) { showTray = true });
                        }
                    }
                    FileJob.addJob(list);
                }
                catch (System.Exception e)
                {
                    KLogs.error(e);
                }

            }));
            thread.Start();
        }
        /// <summary>
        /// 文件对比一键下载
        /// </summary>
        public void dirDiff_OnlyDown()
        {
            Thread thread = new Thread(new ThreadStart(delegate ()
            {
                try
                {
                    // Same as the upload batch, for DownloadFile rows; these are queued with
                    // ConsumerType.DownloadFile.
                    List<filesync.FileSyncDocument> list = new List<filesync.FileSyncDocument>();
                    foreach (Dictionary<string, object> dic in difflist)
                    {
                        if (dic["type"].Equals(ConsumerType.DownloadFile.ToString()))
                        {
                            list.Add(new filesync.FileSyncDocument(dic["localpath"].ToString(), 
                                dic["spacepath"].ToString(), ConsumerType.DownloadFile) { showTray = true });
                        }
                    }
                    FileJob.addJob(list);
                }
                catch (System.Exception e)
                {
                    KLogs.error(e);
                }

            }));
            thread.Start();
        }
        #endregion
    }

}
