/*
 * Answers requests that another process sends over .NET remoting, such as the shell context menu,
 * through this MarshalByRefObject. getPathsShowType classifies a selection of paths so the caller
 * can decide which commands to show. handleRequest runs the chosen command on a new background
 * thread, so the remote call returns at once. Depending on the command, it opens dialogs, queues
 * sync jobs, calls Dokan drive commands, or opens comparison windows. Forms are created on the
 * main window's UI thread through BeginInvoke, not on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.components;
using kabaladriver.dokan;
using kabaladriver.filesync;
using kabaladriver.transfer;
using System.Windows.Forms;
using System.Runtime.Remoting;
using commons;

namespace kabaladriver
{
    /// <summary>
    /// ipc handler for context menu commands
    /// </summary>
    class IPCContextMenu : MarshalByRefObject
    {
        /// <summary>
        /// Builds a flag map for the selection: whether exactly one path was given, and whether any
        /// path is a plain local file, lies in a sync folder, is a directory, or is on the Dokan
        /// virtual drive. Example: a single local file outside any sync folder gives single=true,
        /// inlocal=true and all other flags false.
        /// </summary>
        public Dictionary<string, Object> getPathsShowType(string[] paths)
        {
            // Returns null rather than an all-false map when there is nothing to classify.
            if (paths == null || paths.Length == 0)
            {
                return null;
            }
            try
            {
                Dictionary<string, Object> rs = new Dictionary<string, object>();
                // Each flag is sticky: once any path sets it, later paths cannot clear it, so
                // mixed selections can report several flags as true.
                bool localfile = false;
                bool spacefile = false;
                bool includedir = false;
                bool inpan = false;
                for (int i = 0; i < paths.Length; i++)
                {
                    // After one directory is found, isDir is not called for the remaining paths.
                    if (!includedir)
                    {
                        if (KFileTools.isDir(paths[i]))
                        {
                            includedir = true;
                        }
                    }
                    // Virtual-drive paths only set inpan and skip the sync-folder lookup below, so
                    // they never count as local or space files.
                    if (DokanPath.InDokanVirtual(paths[i]))
                    {
                        inpan = true;
                        continue;
                    }
                    string spacepath = FileSync.GetSyncSpacePathFromLocalPath(KStringTools.ParsePath(paths[i]));
                    // A path with no mapped sync space path counts as a plain local file; any
                    // non-empty mapping counts as a sync-folder file.
                    if (spacepath == null || spacepath.Length <= 0)
                    {
                        localfile = true;
                        continue;
                    }
                    else
                    {
                        spacefile = true;
                        continue;
                    }
                }
                rs.Add("single", paths.Length == 1);
                rs.Add("inlocal", localfile);
                rs.Add("inspace", spacefile);
                rs.Add("includedir", includedir);
                rs.Add("inpan", inpan);
                return rs;
            }
            catch (Exception e)
            {
                // After a failure the caller gets null, the same as for empty input.
                KLogs.error(e);
            }
            return null;
        }

        /// <summary>
        /// The request is handled on a fresh thread, so the remote caller is not blocked by the
        /// dialogs below. Any exception, including a null or empty paths array reaching paths[0] or
        /// ToList, is logged and not returned to the caller. An unknown type shows an error message
        /// that includes the type string.
        /// </summary>
        public void handleRequest(string type, string[] paths)
        {
            new Thread(delegate () 
            {
                try
                {
                    if (type.Equals("cm_kabala_local_upload"))
                    {
                        //本地上传
                        KLogs.info("右键命令-本地上传",KStringTools.list2string(paths.ToList<string>(),","));
                        // The user picks a target space folder; a cancelled or empty selection
                        // ends the command without uploading.
                        KabalaBrowserDialog folder = new KabalaBrowserDialog(false, false);
                        folder.ShowDialog();
                        string spacepath = folder.SelectPath();
                        if (spacepath != null && spacepath.Length > 0)
                        {
                            // A second confirmation shows the formatted target path. The upload
                            // starts only on Yes; Button1 (OK) is the default.
                            if (KDialogTools.Show(Util.formatSpace(spacepath) + "\r\n " + KLanguage.getValue("k.1006"), KLanguage.getValue("k.confirnmsg"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, new string[] { KLanguage.getValue("k.ok"), KLanguage.getValue("k.cancel") }) == DialogResult.Yes)
                            {
                                KLogs.info("右键命令-本地上传到 "+ spacepath);
                                KabalaUI.LanuchUpload(spacepath, paths);
                            }
                            else
                            {
                                KLogs.info("右键命令-本地上传取消");
                            }
                        }                       
                    }
                    else if (type.Equals("cm_kabala_cloud_update"))
                    {
                        //同步上传
                        KLogs.info("右键命令-同步目录上传", KStringTools.list2string(paths.ToList<string>(), ","));
                        if (paths != null && paths.Length != 0)
                        {
                            // The tray notice is shown once, before any jobs are queued, not after
                            // they finish.
                            com.zalsalio.kabala.commons.Tray.ShowSuccessInfoIgnoreTime("", KLanguage.getValue("k.1027"));
                            for (int i = 0; i < paths.Length; i++)
                            {
                                string localpath = KStringTools.ParsePath(paths[i]);
                                string spacepath = FileSync.GetSyncSpacePathFromLocalPath(localpath);
                                // The upload settings carry the stored ignoreType for this local
                                // path when a stored sync object exists, so the compare honours
                                // the folder's ignore rules.
                                FileSyncObject persistObj = new FileSyncObject();
                                persistObj.local = localpath;
                                persistObj.space = spacepath;
                                FileSyncObject dbPersistObj = FileSync.GetSyncObjectFromLocalPath(localpath);
                                //配置
                                if (dbPersistObj != null)
                                {
                                    persistObj.ignoreType = dbPersistObj.ignoreType;
                                }
                                // A file becomes a single upload-only job, and a directory starts
                                // an upload-only compare. A path that is neither, for example one
                                // that was deleted, is skipped silently.
                                if (KFileTools.isFile(localpath))
                                {
                                    FileSyncDocument doc = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyUploadFile) { showTray = true };
                                    FileJob.addJob(doc);
                                }
                                else if (KFileTools.isDir(localpath))
                                {
                                    FileSyncCompareTask.compareLocalOnlyUpload(persistObj, localpath, spacepath);
                                }
                            }
                        }
                    }
                    else if (type.Equals("cm_kabala_cloud_download"))
                    {
                        //同步下载
                        KLogs.info("右键命令-同步目录下载", KStringTools.list2string(paths.ToList<string>(), ","));
                        // Unlike the upload branch, this tray notice is shown before paths is
                        // checked for emptiness.
                        com.zalsalio.kabala.commons.Tray.ShowSuccessInfoIgnoreTime("", KLanguage.getValue("k.1027"));
                        if (paths != null && paths.Length != 0)
                        {
                            for (int i = 0; i < paths.Length; i++)
                            {
                                string localpath = KStringTools.ParsePath(paths[i]);
                                string spacepath = FileSync.GetSyncSpacePathFromLocalPath(localpath);
                                FileSyncObject persistObj = new FileSyncObject();
                                persistObj.local = localpath;
                                persistObj.space = spacepath;
                                FileSyncObject dbPersistObj = FileSync.GetSyncObjectFromLocalPath(localpath);
                                //配置
                                if (dbPersistObj != null)
                                {
                                    persistObj.ignoreType = dbPersistObj.ignoreType;
                                }
                                // A file becomes a single download-only job, while a directory is
                                // compared against the server in download-only mode.
                                if (KFileTools.isFile(localpath))
                                {
                                    FileSyncDocument doc = new FileSyncDocument(localpath, spacepath, ConsumerType.OnlyDownloadFile) { showTray = true };
                                    FileJob.addJob(doc);
                                }
                                else if (KFileTools.isDir(localpath))
                                {
                                    FileSyncCompareTask.compareServerOnlyDownload(persistObj, localpath, spacepath);
                                }
                            }
                        }
                    }
                    else if (type.Equals("cm_kabala_cloud_diff"))
                    {
                        //文件比对
                        KLogs.info("右键命令-文件比对", KStringTools.list2string(paths.ToList<string>(), ","));
                        // Only the first selected path is compared; any other selected paths are
                        // ignored.
                        string path = KStringTools.ParsePath(paths[0]);
                        doDiff(path);
                    }
                    else if (type.Equals("cm_kabala_sync_add"))
                    {
                        KLogs.info("右键命令-添加同步文件夹", KStringTools.list2string(paths.ToList<string>(), ","));
                        // Registers the first selected folder as a sync folder mapped to the
                        // chosen space path. The main window's JavaScript sync list is then
                        // reloaded so it shows the new entry.
                        KabalaBrowserDialog folder = new KabalaBrowserDialog(false, false);
                        folder.ShowDialog();
                        string spacepath = folder.SelectPath();
                        if (spacepath != null && spacepath.Length > 0)
                        {
                            new UIControl().UpsetSyncConfig("", paths[0], spacepath, 1, "", "1");
                            KGlobal.mainWindow.invokeJS("CSharpCallback_ReloadSync()", false);
                        }
                    }
                    else if (type.Equals("cm_kabala_sync_delete"))
                    {
                        //删除云端节点
                        KLogs.info("右键命令-删除云端节点", KStringTools.list2string(paths.ToList<string>(), ","));
                        // Only the first path is deleted, with its space path resolved from the
                        // local sync mapping.
                        string path = KStringTools.ParsePath(paths[0]);
                        string spacepath = FileSync.GetSyncSpacePathFromLocalPath(path);
                        doDelete(path, spacepath);
                    }
                    else if (type.Equals("cm_kabala_pan_preview"))
                    {
                        // Preview and conflict use only the first path, while cache, lock and
                        // unlock pass the whole selection to the Dokan commands.
                        DokanContextMenu.InvokePreviewCommand(KStringTools.ParsePath(paths[0]));
                    }
                    else if (type.Equals("cm_kabala_pan_cache"))
                    {
                        KLogs.info("右键命令-缓存云盘文件", KStringTools.list2string(paths.ToList<string>(), ","));
                        DokanContextMenu.InvokeDownloadCommand(paths);
                    }
                    else if (type.Equals("cm_kabala_pan_clear"))
                    {
                        // Clearing the cache needs a confirmation; declining does nothing.
                        string caption = KLanguage.getValue("k.confirnmsg");
                        string text = KLanguage.getValue("k.1030");
                        if (KDialogTools.confirm(caption, text))
                        {
                            DokanContextMenu.InvokeClearCacheCommand(paths);
                        }
                    }
                    else if (type.Equals("cm_kabala_pan_conflict"))
                    {
                        string path = KStringTools.ParsePath(paths[0]);
                        doPanDiff(path);
                    }
                    else if (type.Equals("cm_kabala_pan_lock"))
                    {
                        KLogs.info("右键命令-锁定云盘文件", KStringTools.list2string(paths.ToList<string>(), ","));
                        DokanContextMenu.InvokeFileLockCommand(paths);
                    }
                    else if (type.Equals("cm_kabala_pan_unlock"))
                    {
                        KLogs.info("右键命令-解锁云盘文件", KStringTools.list2string(paths.ToList<string>(), ","));
                        DokanContextMenu.InvokeFileUnLockCommand(paths);
                    }
                    else
                    {
                        KDialogTools.message(KLanguage.getValue("e.1013") + " " + type);
                    }
                }
                catch(Exception e)
                {
                    KLogs.error(e);
                }
            }).Start();
        }
        
        private void doDeletes(string[] paths)
        {
            List<string> spacepaths = new List<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                string spacepath = FileSync.GetSyncSpacePathFromLocalPath(paths[i]);
                spacepaths.Add(spacepath);
            }
            string caption = KLanguage.getValue("k.confirnmsg");
            string text = KLanguage.getValue("k.1007") + "?";
            text += Environment.NewLine + Util.formatSpace(spacepaths[0]);
            if (KDialogTools.confirm(caption, text))
            {
                KabalaSpace.deletes(spacepaths);
                for (int i = 0; i < paths.Length; i++)
                {
                    Util.deleteFile(paths[i]);
                }
                com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.serverfiledelete"), KFileTools.getName(paths[0]));
            }
            
        }

        /// <summary>
        /// Deletes the server node first, after a confirmation, and removes the local file only if
        /// that succeeds.
        /// </summary>
        private void doDelete(string local,string space)
        {
            try
            {
                string caption = KLanguage.getValue("k.confirnmsg");
                string text = KLanguage.getValue("k.1007") + "?";
                text += Environment.NewLine + Util.formatSpace(space);
                if (KDialogTools.confirm(caption, text))
                {
                    try
                    {
                        KabalaSpace.deletes(new List<string>(new string[] { space }));
                    }
                    catch(Exception e)
                    {
                        com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("k.failed"), e.Message);
                        // Rethrowing skips the local delete and success notice; the outer catch
                        // then only logs, so the user sees the tray error alone.
                        throw;
                    }
                    Util.deleteFile(local);
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.serverfiledelete"), KFileTools.getName(local));
                }
            }catch(Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// 添加冲突对比窗口
        /// </summary>
        /// <param name="path"></param>
        private void doDiff(string path)
        {
            // Shows the version-compare page for a sync-folder file. Because handleRequest runs on
            // a worker thread, the form is built through BeginInvoke on the main window's UI
            // thread, and this method returns without waiting for it.
            MethodInvoker diff_method = delegate ()
            {
                CommonForm frm = new CommonForm(KCommonTools.getExeParentPath() + "/page/conflict.html", KLanguage.getValue("k.title.versiondiff"));
                // The page reaches the comparison logic through the JavaScript object
                // "diffclient", built from the local path and its mapped space path.
                frm.RegisterJsObject("diffclient", new DiffControl(path, FileSync.GetSyncSpacePathFromLocalPath(path), frm));             
                frm.Height = 400;
                frm.TopMost = true;
                frm.BringToFront();
                frm.Show();
            };
            KGlobal.mainWindow.BeginInvoke(diff_method);
        }

        /// <summary>
        /// Same conflict page as doDiff, but for a virtual-drive path; PanControl receives only the
        /// path and the form.
        /// </summary>
        private void doPanDiff(string path)
        {
            MethodInvoker diff_method = delegate ()
            {
                CommonForm frm = new CommonForm(KCommonTools.getExeParentPath() + "/page/conflict.html", KLanguage.getValue("k.title.versiondiff"));
                frm.RegisterJsObject("diffclient", new PanControl(path,frm));
                frm.Height = 400;
                frm.TopMost = true;
                frm.BringToFront();
                frm.Show();
            };
            KGlobal.mainWindow.BeginInvoke(diff_method);
        }
    }
}
