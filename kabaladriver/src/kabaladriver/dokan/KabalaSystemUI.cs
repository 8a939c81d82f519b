/*
 * Runs the file-space actions (delete, upload, download, move, copy) as jobs, and prepares a space
 * file before it is opened locally. Each Do* action builds its job inside a delegate posted to
 * KGlobal.mainWindow with BeginInvoke, so the call returns at once and every dialog runs on the
 * main window's thread. ShowUI then drives the job's progress and error-retry dialogs, after which
 * the action updates the local cache folder and refreshes the window. Opening a file goes through
 * DoReadyFile, then ShowDownloadDialog or DoReadyFileByBoth. A successful download records the
 * server node as local swap info, which DoReadyFileByBoth later compares with the server to tell
 * whether the cached copy is stale.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.sdk.upload;
using kabala.ui;
using kabaladriver.transfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Message = commons.Message;

namespace kabaladriver.dokan
{
    class KabalaSystemUI
    {
        private static void ShowErrorDatas(JobInterface job)
        {
            // Loads errordata.html from the page folder next to the executable and exposes
            // ErrorDataControl to the page's script under the name "dataclient"; the registration
            // comes before ShowDialog, which blocks until the window is closed.
            CommonForm f = new CommonForm(KCommonTools.getExeParentPath() + "/page/errordata.html", KLanguage.getValue(Message.k_errorinfo));
            ErrorDataControl errorDataControl = new ErrorDataControl(f, job);
            f.RegisterJsObject("dataclient", errorDataControl);
            f.Width = 998;
            f.Height = 700;
            f.TopMost = true;
            f.BringToFront();
            f.ShowDialog();
        }
        public static void ShowUI(JobInterface job)
        {
            // The first dialog runs the job; the loop below only does anything when that run left
            // error rows in the job's stats.
            ProcessShellForm frm = new ProcessShellForm(job);
            frm.ShowDialog();
            // Loops while error rows remain, ending on an Error status or on any conflict-form
            // result other than OK or Yes. OK reruns the job in its error mode (second constructor
            // argument true); Yes shows the error rows and then returns to the conflict form. The
            // condition is re-read from job.stat() on every pass, so a rerun that clears the error
            // rows ends the loop.
            while (job.stat().errorDatas.Count > 0)
            {
                if (job.stat().status == JobStatus.Error)
                {
                    break;
                }
                ProcessConflictForm errorform = new ProcessConflictForm(job);
                errorform.ShowErrorInParentWindow(true);
                errorform.ShowDialog();
                if (errorform.DialogResult == DialogResult.OK)
                {
                    ProcessShellForm error_process = new ProcessShellForm(job, true);
                    error_process.ShowDialog();
                }
                else if (errorform.DialogResult == DialogResult.Yes)
                {
                    ShowErrorDatas(job);
                }
                else
                {
                    break;
                }
            }
        }

        #region system actions

        public static void DoDeletes(string[] spacepaths)
        {
            // Builds the confirmation text. Above three paths, only the first three names are
            // listed: five paths give the k_1019 text filled with "5", then ": a, b, c ... ?",
            // while two paths give the k_1020 text then ": a, b". Trimming two characters removes
            // the last ", ".
            string content = "";
            if (spacepaths.Length > 3)
            {
                content = KLanguage.getValue(Message.k_1019, spacepaths.Length.ToString()) + ": ";
                for (int i = 0; i < 3; i++)
                {
                    content += KFileTools.getName(spacepaths[i]) + ", ";
                }
                content = content.Substring(0, content.Length - 2) + " ... ?";
            }
            else
            {
                content = KLanguage.getValue(Message.k_1020) + ": ";
                for (int i = 0; i < spacepaths.Length; i++)
                {
                    content += KFileTools.getName(spacepaths[i]) + ", ";
                }
                content = content.Substring(0, content.Length - 2);
            }
            // Posted to the main window, so DoDeletes returns before the user answers; content and
            // spacepaths are captured by the delegate.
            MethodInvoker m_Action = delegate
            {
                DeleteMsgForm frm = new DeleteMsgForm(KLanguage.getValue(Message.k_title_delete), content);
                frm.TopMost = true;
                frm.BringToFront();
                frm.ShowDialog();
                if (frm.DialogResult == DialogResult.OK)
                {
                    // Only the paths the server still returns become job nodes; the list is kept
                    // so that afterwards the requested paths the server no longer has can be
                    // found.
                    List<Spacenode> exit_nodes = KabalaSpace.getnodes(spacepaths.ToList(),true);
                    DokanCtrl.GetLogger().kinfo("删除任务开始");
                    DeleteJobImpl j = new DeleteJobImpl(exit_nodes);
                    ShowUI(j);
                    JobStat stat = j.stat();
                    DokanCtrl.GetLogger().kinfo("删除任务结束");
                    // Success and skip rows both carry the space path in column 0, and for both
                    // the local cached copy goes to the recycle bin and its cache entry is
                    // dropped, so a skipped item is still removed locally.
                    for (int i = 0; i < stat.successDatas.Count; i++)
                    {
                        string spacepath = stat.successDatas[i][0];
                        DokanCtrl.GetLogger().kinfo("成功删除 " + spacepath);
                        DokanIO.DeleteFileToRecycled(DokanPath.ParseLocalFromSpace(spacepath));
                        DokanFile.CleanFileCache(spacepath);
                    }
                    for (int i = 0; i < stat.skipDatas.Count; i++)
                    {
                        string spacepath = stat.skipDatas[i][0];
                        DokanCtrl.GetLogger().kinfo("跳过的删除 " + spacepath);
                        DokanIO.DeleteFileToRecycled(DokanPath.ParseLocalFromSpace(spacepath));
                        DokanFile.CleanFileCache(spacepath);
                    }
                    // A requested path missing from exit_nodes (matched with KStringTools.eq) was
                    // not on the server, so only its local copy is recycled and its cache cleared.
                    // For paths [a, b] where the server returned only a, b is handled here.
                    for (int i = 0; i < spacepaths.Length; i++)
                    {
                        bool exitHave = false;
                        if (exit_nodes != null && exit_nodes.Count > 0)
                        {
                            foreach (Spacenode en in exit_nodes)
                            {
                                if (KStringTools.eq(en.path, spacepaths[i]))
                                {
                                    exitHave = true;
                                    break;
                                }
                            }
                        }
                        if (!exitHave)
                        {
                            DokanIO.DeleteFileToRecycled(DokanPath.ParseLocalFromSpace(spacepaths[i]));
                            DokanFile.CleanFileCache(spacepaths[i]);
                        }
                    }
                    // The refresh comes after all local removals so the window shows their result.
                    kabala.ui.Util.refershWindow();
                }
            };
            KGlobal.mainWindow.BeginInvoke(m_Action);
        }

        public static void DoUploads(string[] localpaths, string destPath)
        {
            // localpaths must hold at least one entry; the parent folder of the first is passed as
            // the source root for every item.
            string srcPath = KFileTools.getParentPath(localpaths[0]);
            MethodInvoker m_Action = delegate
            {
                DokanCtrl.GetLogger().kinfo("上传任务开始",localpaths, destPath);
                UploadJobImpl j = new UploadJobImpl(destPath, srcPath, localpaths);
                ShowUI(j);
                DokanCtrl.GetLogger().kinfo("上传任务结束", localpaths, destPath);
                // Only the destination's cache is cleared; the uploaded items are local files.
                DokanFile.CleanFileCache(destPath);
                kabala.ui.Util.refershWindow();
            };
            KGlobal.mainWindow.BeginInvoke(m_Action);
        }
        public static void DoDownloads(string[] spacepaths, string localdir)
        {
            MethodInvoker m_Action = delegate
            {
                // No cache clearing or window refresh follows the download job, unlike the other
                // actions.
                DokanCtrl.GetLogger().kinfo("下载任务开始", localdir);
                DownloadJobImpl j = new DownloadJobImpl(localdir, spacepaths);
                ShowUI(j);
                DokanCtrl.GetLogger().kinfo("下载任务结束", localdir);
            };
            KGlobal.mainWindow.BeginInvoke(m_Action);


        }
        public static void DoMoves(string[] spacepaths, string destPath)
        {
            // The parent of the first path is used as the source folder for all moved items, so
            // spacepaths must be non-empty.
            string srcPath = KFileTools.getParentPath(spacepaths[0]);
            MethodInvoker m_Action = delegate
            {
                DokanCtrl.GetLogger().kinfo("移动文件开始");
                MoveJobImpl j = new MoveJobImpl(srcPath, destPath, spacepaths);
                ShowUI(j);
                JobStat stat = j.stat();
                DokanCtrl.GetLogger().kinfo("移动文件结束");
                // Each moved item's cached copy follows it: the success row holds the source and
                // destination space paths, given to MoveLocalFile as their cache paths.
                for (int i = 0; i < stat.successDatas.Count; i++)
                {
                    string localpath = DokanPath.ParseLocalFromSpace(stat.successDatas[i][0]);
                    string destpath = DokanPath.ParseLocalFromSpace(stat.successDatas[i][1]);
                    DokanIO.MoveLocalFile(localpath, destpath);
                }
                kabala.ui.Util.refershWindow();
            };
            KGlobal.mainWindow.BeginInvoke(m_Action);
        }
        public static void DoCopys(string[] spacepaths, string destPath)
        {
            // Only the first path is logged, before the job is posted; this indexing needs a
            // non-empty array.
            DokanCtrl.GetLogger().kinfo("copy " + spacepaths[0] + "-->" + destPath);
            MethodInvoker m_Action = delegate
            {
                CopyJobImpl j = new CopyJobImpl(destPath, spacepaths);
                ShowUI(j);
                // Only the destination's cache is cleared, since copying leaves the sources in
                // place.
                DokanFile.CleanFileCache(destPath);
                kabala.ui.Util.refershWindow();
            };
            KGlobal.mainWindow.BeginInvoke(m_Action);
        }
        #endregion

        #region File Open Logic
        private static bool ShowDownloadDialog(Spacenode snode, string localpath)
        {
            // Asks the server for a download URL for the node's current data hash. Any failure is
            // logged, reported in the tray with the exception message, and returns false without
            // opening the progress window.
            string ask_download_url = "";           
            try
            {
                ask_download_url = KabalaSpace.askdownload(snode.path, snode.datahash, null, null, null, null).url;
            }
            catch (Exception e)
            {
                DokanCtrl.GetLogger().kerror(e);
                com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue(Message.e_downloaderr), KLanguage.getValue(Message.e_1022) + " " + e.Message);
                return false;
            }
            // The progress window downloads from the URL to localpath, given the node's datasize;
            // it starts hidden and is shown modally over the main window by ShowDialongOnMain.
            ProcessWindow pframe = new ProcessWindow(localpath, ask_download_url,snode.datasize,false);
            pframe.Visible = false;
            pframe.BringToFront();
            DialogResult dr = KFrom.ShowDialongOnMain(KGlobal.mainWindow, pframe);
            // OK stores snode as the local swap info for localpath, the record of which server
            // data the cached copy came from. Retry reports a failed download naming the file, and
            // any other result returns false without a message.
            if (dr == DialogResult.OK)
            {
                DokanIO.SetLocalSwapInfo(localpath, snode);
                return true;
            }
            else if (dr == DialogResult.Retry)
            {
                com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue(Message.e_downloaderr), string.Format(KLanguage.getValue(Message.e_1038), KFileTools.getName(localpath)));
                return false;
            }
            else
            {
                return false;
            }

        }

        public static bool DoReadyFileBySrvOnly(string localpath, Spacenode snode)
        {
            // Used when only the server has the file: it is downloaded to localpath through the
            // same dialog.
            return ShowDownloadDialog(snode, localpath);

        }

        public static bool DoReadyFileByBoth(string localpath, Spacenode snode)
        {
            DokanCtrl.GetLogger().kinfo("DoReadyFileByBoth snodehash ", snode.datahash);
            // Swap info is the server node stored when localpath was last downloaded; null means
            // there is no record of where the local copy came from.
            Spacenode swap_spacenode = DokanIO.GetLocalSwapInfo(localpath);
            DokanCtrl.GetLogger().kinfo("DoReadyFileByBoth swapnode ", (swap_spacenode==null?"Is Null":swap_spacenode.toJson()));
            // Callbacks handed to the conflict dialog: md downloads the space file into the cache
            // file, and mu uploads the cache file and returns the node read back with
            // GetSpaceNode(spacepath, true), so the dialog receives the server state after the
            // upload.
            OpenConflictDialog.MyDownload md = (string filepath,string spacepath,KabalaUploader.ProgressEventReportDelegate progress) =>
            {
                DokanIO.NowDownloadToCache(filepath, spacepath, progress, true);
            };
            OpenConflictDialog.MyUpload mu = (string filepath, string spacepath, KabalaUploader.ProgressEventReportDelegate progress) =>
            {
                DokanIO.NowUploadFromCache(filepath, spacepath, true, progress);
                return DokanFile.GetSpaceNode( spacepath, true);
            };

            if (swap_spacenode == null)
            {
                // With no record, the local and server copies cannot be related, so the user
                // decides through the conflict dialog, given an empty version label.
                OpenConflictDialog conflictDialog = new OpenConflictDialog(localpath, snode, "", md, mu);               
                conflictDialog.Visible = false;
                if (KFrom.ShowDialongOnMain(KGlobal.mainWindow, conflictDialog) == DialogResult.OK)
                {
                    return true;
                }
            }
            else
            {

                // Equal hashes mean the server data has not changed since the local copy was
                // downloaded, so the local file, edited or not, is opened as is without a dialog.
                if (swap_spacenode.datahash.Equals(snode.datahash))
                {
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Continue Modify " + localpath);
                    return true;
                }
                string showversion = "";
                // Looks for the version the local copy was taken from among snode.versions,
                // starting at index 1, so index 0 is never matched; the match ignores case.
                // Versions [H3, H2, H1] with swap hash H1 pick versions[2].showversion; if none
                // matches, the label stays empty.
                if (snode.versions != null && snode.versions.Count > 1)
                {
                    for (int i = 1; i < snode.versions.Count; i++)
                    {
                        if (snode.versions[i].datahash.Equals(swap_spacenode.datahash, StringComparison.CurrentCultureIgnoreCase))
                        {
                            showversion = snode.versions[i].showversion;
                            break;
                        }
                    }
                }
                OpenConflictDialog conflictDialog = new OpenConflictDialog(localpath, snode, showversion, md, mu);
                conflictDialog.Visible = false;
                if (KFrom.ShowDialongOnMain(KGlobal.mainWindow, conflictDialog) == DialogResult.OK)
                {
                    return true;
                }
            }

            // Reached when the conflict dialog returns anything but OK.
            return false;
        }
        
        public static bool DoReadyFile(string spacepath, out bool writeable, out bool lockable)
        {
            // Both out flags are set to false first so every return path leaves them defined;
            // lockable becomes true only after askupload succeeds.
            string localpath = DokanPath.ParseLocalFromSpace(spacepath);

            writeable = false;
            lockable = false;

            Spacenode snode = null;
            // GetLockStatus also hands back the server node; a null node means the server has no
            // such file.
            DokanFile.LockStatus status = DokanFile.GetLockStatus(spacepath, true, out snode);
            if (snode == null)
            {
                // A local file with no server node is treated as newly created: it opens writable
                // with no further server call.
                if (KFileTools.isFile(localpath))
                {
                    writeable = true;
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Newing Open Local " + localpath);
                    return true;
                }
                else
                {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfoIgnoreTime("", KLanguage.getValue(Message.e_serverfilenotexit));
                    return false;
                }
            }

            // For Othrer the lock window decides. Only Yes continues, with writeable still false,
            // so the file is then opened read-only from the local copy or downloaded.
            if (status.Equals(DokanFile.LockStatus.Othrer))
            {

                 ProcessLockWindow f = new ProcessLockWindow(snode, KFileTools.isFile(localpath));
                if (f.ShowDialog() != DialogResult.Yes)
                {
                    return false;

                }
            }
            else if (status.Equals(DokanFile.LockStatus.None))
            {
                // For None, a successful askupload call counts as taking the file for writing, so
                // both flags become true. If it throws, the error is only logged and the open
                // continues read-only.
                try
                {
                    KabalaSpace.askupload(snode.path, snode.datahash, snode.datasize, 5242880L, 60, "", false, true, "");
                    lockable = true;
                    writeable = true;
                }
                catch (Exception e)
                {
                    writeable = false;
                    DokanCtrl.GetLogger().kerror(e);
                }
            }
            else
            {
                // Any other status makes the file writable without a new askupload call.
                writeable = true;
            }

            // Read-only with a local copy opens it directly, and read-only without one downloads
            // it. Writable with a local copy is compared with the server through
            // DoReadyFileByBoth, and writable without one is downloaded.
            if (!writeable)
            {
                if (KFileTools.isFile(localpath))
                {
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Readonly Open Local " + localpath);

                    return true;
                }
                else
                {
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Readonly Download To " + localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
            }
            else
            {
                if(KFileTools.isFile(localpath))
                {
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Writeable Conflict Compare " + localpath);
                    return DoReadyFileByBoth( localpath, snode);
                }
                else
                {
                    DokanCtrl.GetLogger().kinfo("DoReadyFile Writeable Download To " + localpath);
                    return ShowDownloadDialog(snode, localpath);
                }
            }
            

        }
        #endregion
    }

}
