/*
 * Runs the virtual drive's context-menu commands: download, preview, lock, unlock and clear cache.
 * Each command turns the shell's virtual paths into dokan, local and space paths with DokanPath
 * and looks up server nodes through DokanFile. Download gathers the selected nodes and asks one
 * skip, overwrite or cancel question. It then expands folders page by page and hands each file to
 * FileJob as a FileSyncDocument. Lock, unlock and clear cache work item by item, log or skip
 * failures, then show one tray message and refresh the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.ui;
using kabaladriver.filesync;

namespace kabaladriver.dokan
{
    class DokanContextMenu
    {
        /// <summary>
        /// Queues downloads for the selected items; a null array does nothing. Folders are expanded
        /// into their files, and the whole request is refused once the expanded set goes past
        /// maxCacheCount. As a result, at most ten files are queued per call.
        /// </summary>
        public static void InvokeDownloadCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                // Upper bound on files per download request; when a folder is selected, it is also
                // shown in the prompt text.
                int maxCacheCount = 10;
                // Keyed by local path, so an item selected twice is looked up and queued only
                // once.
                Dictionary<string, Spacenode> queue = new Dictionary<string, Spacenode>();
                bool hasDir = false;
                bool isLocalFileExits = false;
                for (var j = 0; j < virtualpaths.Length; j++)
                {
                    string virtualpath = virtualpaths[j];
                    string dokanpath = DokanPath.ParseDokanFromVirtual(virtualpath);
                    string localPath = DokanPath.ParseLocalFromDokan(dokanpath);
                    string spacePath = DokanPath.ParseSpaceFromDokan(dokanpath);
                    if (!queue.ContainsKey(localPath))
                    {
                        // Items with no server node are dropped silently; the error message
                        // appears only when none of the selected items is found.
                        Spacenode node = DokanFile.GetSpaceNode(spacePath);
                        if (node != null)
                        {
                            queue.Add(localPath, node);
                            if (!hasDir)
                            {
                                // Once any selected item is a folder, the flag stays true; it only
                                // picks which prompt text is shown.
                                hasDir = !node.isfile;
                            }
                            if (!isLocalFileExits)
                            {
                                isLocalFileExits = KFileTools.exists(localPath);
                            }
                        }
                    }
                }
                if (queue == null || queue.Count <= 0)
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(string.Format(KLanguage.getValue("e.serverfilenotexit")), "");
                    return;
                }
                // Both branches show the same three buttons, mapped as Yes to skip, No to
                // overwrite and Cancel to cancel. They differ only in the message, and the folder
                // message includes the limit.
                DialogResult dr = DialogResult.OK;
                if (hasDir)
                {
                    string title = KLanguage.getValue("k.confirnmsg");
                    string lab = string.Format(KLanguage.getValue("k.1034"), maxCacheCount);
                    string[] btns = new string[3] { KLanguage.getValue("k.buton.skip"), KLanguage.getValue("k.button.overwrite"), KLanguage.getValue("k.buton.cancelop") };
                    dr = KDialogTools.Show(lab, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, btns);
                }
                else
                {
                    string title = KLanguage.getValue("k.confirnmsg");
                    string lab = string.Format(KLanguage.getValue("k.1035"));
                    string[] btns = new string[3] { KLanguage.getValue("k.buton.skip"), KLanguage.getValue("k.button.overwrite"), KLanguage.getValue("k.buton.cancelop") };
                    dr = KDialogTools.Show(lab, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, btns);
                }
                if (dr.Equals(DialogResult.Cancel))
                {
                    return;
                }
                // The final file list, keyed by local path: files are copied from the queue as
                // they are, and folders are replaced by their listed files.
                Dictionary<string,Spacenode> downloaddatas=new Dictionary<string, Spacenode>();
                foreach(KeyValuePair<string,Spacenode> s in queue)
                {
                    if (s.Value.isfile)
                    {
                        if (!downloaddatas.ContainsKey(s.Key))
                        {
                            downloaddatas.Add(s.Key, s.Value);
                        }
                    }
                    else
                    {
                        // Called with each page of the folder listing; returning false stops
                        // further pages. Example with the limit at 10: adding the 11th node makes
                        // Count 11 > 10, paging stops, and the check after the loop rejects the
                        // request.
                        KabalaSpace.QueryDirPageCallback callback = (List<Spacenode> snodes) =>
                        {
                            for (var j = 0; j < snodes.Count; j++)
                            {
                                string spacepath = snodes[j].path;
                                string localPath = DokanPath.ParseLocalFromSpace(spacepath);
                                downloaddatas.Add(localPath, snodes[j]);
                                if (downloaddatas.Count > (maxCacheCount))
                                {
                                    return false;
                                }
                            }
                            return true;
                        };
                        KabalaSpace.querySubFiles(s.Value.path, false, true, callback);
                    }
                }
                // All or nothing: an oversize request queues no files and reports the limit in the
                // tray instead.
                if (downloaddatas.Count > maxCacheCount)
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime(string.Format(KLanguage.getValue("k.1036"), maxCacheCount), "");
                    downloaddatas.Clear();
                    downloaddatas = null;
                    queue.Clear();
                    queue = null;
                    return;
                }
                foreach(KeyValuePair<string,Spacenode> s in downloaddatas)
                {
                    string localPath = s.Key;
                    Spacenode node = s.Value;
                    KLogs.info("download", localPath, node.path);
                    // When the result is Yes (skip), a file that already exists locally keeps its
                    // local copy. Any other result that is not Cancel queues it again and
                    // overwrites it.
                    if(DialogResult.Yes.Equals(dr))
                    {
                        if (KFileTools.isFile(localPath))
                        {
                            continue;
                        }
                    }
                    // Each job carries the local target and the server path, shows tray progress,
                    // and is queued with watcher order.
                    FileSyncDocument job = new FileSyncDocument(localPath, node.path, ConsumerType.DownloadFile);
                    job.showTray = true;
                    job.order = ConsumerOrder.WatcherOrder;
                    FileJob.addJob(job);
                }
                downloaddatas.Clear();
                downloaddatas = null;
                queue.Clear();
                queue = null;
            }
        }

        /// <summary>
        /// Opens a server-side view of one file in the browser. A missing node shows a not-found
        /// message. Any exception while asking for the view URL or opening the browser is logged
        /// and shown as a generic error.
        /// </summary>
        public static void InvokePreviewCommand(string virtualpath)
        {
            // The dokan path is the virtual path with the drive prefix cut off, so the input is
            // expected to start with that prefix.
            string dokanpath = virtualpath.Substring(DokanPath.GetDokanDriver().Length);
            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            Spacenode spacenode = DokanFile.GetSpaceNode(spacepath);
            if (spacenode == null)
            {
                KDialogTools.message(KLanguage.getValue("e.serverfilenotexit"));
                return;
            }
            try
            {
                string fileviewurl = KabalaSpace.askviewurl(spacenode.path,spacenode.datahash,30);
                string filename = KFileTools.getName(spacenode.path);
                Util.doBrowserView(fileviewurl, filename);
            }catch(Exception ex)
            {
                KLogs.error(ex);
                KDialogTools.message(KLanguage.getValue("e.500"));
            }
        }

        /// <summary>
        /// Locks each selected item on the server. A failure on one item is logged and the loop
        /// goes on. The success tray message is shown even if some items failed.
        /// </summary>
        public static void InvokeFileLockCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                for (var i = 0; i < virtualpaths.Length; i++)
                {
                    string localPath = DokanPath.ParseLocalFromVirtual(virtualpaths[i]);
                    string spacePath = DokanPath.ParseSpaceFromLocal(localPath);
                    try
                    {
                        DokanFile.LockFile(spacePath);
                    }
                    catch(Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }
                com.zalsalio.kabala.commons.Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.filelockready"), "");
                kabala.ui.Util.refershWindow();
            }
        }

        /// <summary>
        /// Unlocks each selected item on the server, with the same per-item error logging and the
        /// same unconditional success message as the lock command.
        /// </summary>
        public static void InvokeFileUnLockCommand(string[] virtualpaths)
        {
            if (virtualpaths != null)
            {
                for (var i = 0; i < virtualpaths.Length; i++)
                {
                    string localPath = DokanPath.ParseLocalFromVirtual(virtualpaths[i]);
                    string spacePath = DokanPath.ParseSpaceFromLocal(localPath);
                    try
                    {
                        DokanFile.UnLockFile(spacePath);
                    }
                    catch (Exception ex)
                    {
                        KLogs.error(ex);
                    }
                }
                com.zalsalio.kabala.commons.Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.lock.fileunlockready"), "");
                kabala.ui.Util.refershWindow();
            }
        }

        /// <summary>
        /// Frees local cache space on the drive. Paths outside the virtual drive are skipped. A
        /// folder is emptied of its files and then of its empty subfolders, and a single file goes
        /// to the recycle bin. Conflict files are kept either way.
        /// </summary>
        public static void InvokeClearCacheCommand(string[] virtualpaths)
        {
            if (virtualpaths == null || virtualpaths.Length == 0)
            {
                return;
            }
            if (virtualpaths != null)
            {
                for (var i = 0; i < virtualpaths.Length; i++)
                {
                    if (DokanPath.InDokanVirtual(virtualpaths[i]))
                    {
                        string localPath = DokanPath.ParseLocalFromVirtual(virtualpaths[i]);
                        if (KFileTools.isDir(localPath))
                        {
                            // The child list is taken once and reused by both passes below, so
                            // deleting files does not change which folders get visited.
                            List<KFileTools.LFileNode> nodes = KFileTools.FindDirectoryChildren(localPath, true, true, 0);
                            foreach (KFileTools.LFileNode node in nodes)
                            {
                                if (!node.isdir)
                                {
                                    // Program paths and conflict files stay on disk, and the
                                    // folders holding them then survive the folder pass.
                                    if (DokanPath.IsDokanProgramPath(node.path))
                                    {
                                        continue;
                                    }
                                    if (DokanIO.IsConflictFile(node.path))
                                    {
                                        continue;
                                    }
                                    DokanIO.DeleteFileToRecycled(node.path);
                                }
                            }

                            // The folder pass runs after the files are gone, skips program paths
                            // and leaves a folder that still holds a file kept above.
                            foreach (KFileTools.LFileNode node in nodes)
                            {
                                if (node.isdir)
                                {
                                    if (DokanPath.IsDokanProgramPath(node.path)) continue;
                                    // A folder is removed only when a fresh listing of it comes
                                    // back empty at this point.
                                    if (KFileTools.FindDirectoryChildren(node.path, false, true, 0).Count > 0) continue;
                                    KFileTools.deleteDirs(node.path);
                                }
                            }
                            nodes.Clear();
                            nodes = null;
                        }else
                        {
                            // For a single selected file, only the conflict check applies; the
                            // program-path check is made only for files found inside folders.
                            if (DokanIO.IsConflictFile(localPath))
                            {
                                continue;
                            }
                            DokanIO.DeleteFileToRecycled(localPath);
                        } 
                    }
                }
                com.zalsalio.kabala.commons.Tray.ShowSuccessInfoIgnoreTime(KLanguage.getValue("k.cache.clearready"), "");
                kabala.ui.Util.refershWindow();
            }
        }

    }
}
