/*
 * Runs one queued sync document against the cloud space. execute picks a rename, move,
 * create-directory, download or upload routine from the document's type, and each routine reports
 * its outcome through a shared Callback. That callback stores the result and its data in locals
 * captured by execute, passes a status to the progress delegate, notifies the optional
 * FileJobExecuteEvent through OnJobFinish, and shows a tray message when the document asks for
 * one. execute returns the last result given to the callback and hands its data back as sender, so
 * a caller can read the exception on failure or the result map on success.
 */
using commons;
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

using kabaladriver.filesync;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using log4net.Plugin;
using static kabala.sdk.upload.KabalaUploader;

namespace kabaladriver {
    class FileExecute {
        /// <summary>
        /// Completion signature used by every Execute routine. execdata is the result map after a
        /// transfer, true after a successful space operation, the Exception for failed transfers
        /// and moves, and null for skips and for failed creates or renames.
        /// </summary>
        private delegate void Callback(FileJobResult result, object execdata);

        /// <summary>
        /// Shows a tray balloon for the finished job only when showTray is set. The title comes
        /// from a language key chosen by type and outcome. The text is the file name of destspace
        /// for renames and of local for the other types. MoveFile has no branch, so moves never
        /// reach the tray.
        /// </summary>
        private static void ShowTryMessage(FileSyncDocument document, FileJobResult result, object data) {
            if (!(document.showTray)) {
                return;
            }
            if (data != null && data is Dictionary<string, object>) {
                Dictionary<string, object> sdata = data as Dictionary<string, object>;
                if (sdata.ContainsKey("result")) {
                    int iresult = KStringTools.toInt(sdata["result"].ToString());
                }
            }
            if (document.type.Equals(ConsumerType.RenameFile)) {
                if (result.Equals(FileJobResult.Ok)) {
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.title.rename"), KFileTools.getName(document.destspace));
                } else {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("k.title.rename") + KLanguage.getValue("k.failed"), KFileTools.getName(document.destspace));
                }
                return;
            }
            if (document.type.Equals(ConsumerType.RenameDir)) {
                if (result.Equals(FileJobResult.Ok)) {
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.title.dirrename"), KFileTools.getName(document.destspace));
                } else {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("k.title.dirrename") + KLanguage.getValue("k.failed"), KFileTools.getName(document.destspace));
                }
                return;
            }
            if (document.type.Equals(ConsumerType.CreateDir)) {
                if (result.Equals(FileJobResult.Ok)) {
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.type.createdir"), KFileTools.getName(document.local));
                } else {
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("k.type.createdir") + KLanguage.getValue("k.failed"), KFileTools.getName(document.local));
                }
                return;
            }
            if (document.type.Equals(ConsumerType.DownloadFile) || document.type.Equals(ConsumerType.OnlyDownloadFile)) {
                if (result.Equals(FileJobResult.Ok)) {
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.downloadready"), KFileTools.getName(document.local));
                } else {
                    // For a failed download, the exception message, when data is an Exception, is
                    // added on a new line under the file name.
                    string err = KFileTools.getName(document.local);
                    if (data != null && data is Exception) {
                        err = err + "\r\n" + ((Exception)data).Message;
                    }
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), err);
                }
                return;
            }
            if (document.type.Equals(ConsumerType.UploadFile) || document.type.Equals(ConsumerType.OnlyUploadFile)) {
                if (result.Equals(FileJobResult.Ok)) {
                    com.zalsalio.kabala.commons.Tray.ShowSuccessInfo(KLanguage.getValue("k.uploadok"), KFileTools.getName(document.local));
                } else {
                    string err= KFileTools.getName(document.local);
                    if (data != null && data is Exception) {
                        err = err + "\r\n"+((Exception)data).Message;
                    }
                    com.zalsalio.kabala.commons.Tray.ShowErrorInfo(KLanguage.getValue("k.uploadfailed"), err);
                }
                return;
            }
        }

        /// <summary>
        /// Overload for callers that do not need the callback data; the out value is discarded.
        /// </summary>
        public static FileJobResult execute(FileSyncDocument document, FileJobExecuteEvent evet,KabalaUploader.ProgressEventReportDelegate onReport) {
            object _sender;
            return execute(document, evet, onReport,out _sender);
        }

        
        /// <summary>
        /// Runs the document synchronously on the calling thread. ret starts at Ok, so a type with
        /// no case in the switch never invokes the callback and returns Ok with a null sender.
        /// </summary>
        public static FileJobResult execute(FileSyncDocument document, FileJobExecuteEvent evet, KabalaUploader.ProgressEventReportDelegate onReport ,out object sender) {

            FileJobResult ret = FileJobResult.Ok;
            object mysender = null;
            // Captures ret and mysender, and each call overwrites them. If the callback itself
            // throws inside a routine, that routine's catch reports Fail, and a later report
            // replaces an earlier one.
            Callback callback = new Callback((FileJobResult result, object data) => {
                mysender = data;
                ret = result;
                ProgressEventArgs args = new ProgressEventArgs();

                // Every result except Fail, Skip included, reaches the progress delegate as a
                // success status.
                args.setStatus(!(result.Equals(FileJobResult.Fail)));

                if (onReport != null) {
                    onReport(null, args);
               }

                // OnJobFinish receives the same data object, so the handler can inspect the result
                // map or the exception.
                if (evet != null) {
                    evet.OnJobFinish(document, result, data);
                }
                ShowTryMessage(document, result, data);

            });
            KLogs.info("FileExecute 执行开始", document.ToString());
            try {
                switch (document.type) {
                    case ConsumerType.RenameFile:
                        ExecuteForRenameSpaceFile(document, callback);
                        break;
                    case ConsumerType.RenameDir:
                        ExecuteForRenameSpaceDir(document, callback);
                        break;

                    case ConsumerType.MoveFile:
                        ExecuteForMoveFile(document, callback);
                        break;
                    case ConsumerType.CreateDir:
                        ExecuteForCreateSpaceDir(document, callback);
                        break;
                    case ConsumerType.DownloadFile:
                        // DownloadFile and OnlyDownloadFile take the same path.
                        ExecuteForDownload(document, callback, evet, onReport);
                        break;
                    case ConsumerType.UploadFile:
                        // strict is true for UploadFile and false for OnlyUploadFile; it is only
                        // passed on to OnExecuteUploadBefore.
                        ExecuteForUpload(document, callback, evet, true, onReport);
                        break;
                    case ConsumerType.OnlyDownloadFile:
                        ExecuteForDownload(document, callback, evet, onReport);
                        break;
                    case ConsumerType.OnlyUploadFile:
                        ExecuteForUpload(document, callback, evet, false, onReport);
                        break;
                }

            } catch (Exception e) {
                // Handles anything that escapes a routine or its callback: it is recorded as Fail,
                // with the exception as sender.
                callback(FileJobResult.Fail,e);
                KLogs.info("FileExecute 执行异常", document.id);
                KLogs.error(e);
            }
            KLogs.info("FileExecute 执行结束", document.id);
            sender = mysender;
            return ret;
        }

        /// <summary>
        /// Uploads document.local to document.space. With an event handler, OnExecuteUploadBefore
        /// can veto the job, which is reported as Skip with null data; otherwise it supplies the
        /// MD5 and the target node. Without a handler, the MD5 is computed from the local file and
        /// the node is looked up in the space.
        /// </summary>
        private static void ExecuteForUpload(FileSyncDocument document,  Callback callback, FileJobExecuteEvent evet, bool strict,KabalaUploader.ProgressEventReportDelegate onReport) {
            try {
                string localpath = document.local;
                string spacepath = document.space;

                string md5 = "";                               
                Spacenode node = null;
                if (evet!=null) {
                    if (!evet.OnExecuteUploadBefore(document, strict, out md5, out node)) {
                        //跳过
                        callback(FileJobResult.Skip, null);
                        return;
                    }
                } else {
                    md5 = KFileTools.getMD5(localpath);
                    node = KabalaSpace.getnode(spacepath, true);
                }
                
                // The uploader's integer return is stored unchanged under the result key. Ok is
                // reported whatever its value; only an exception leads to Fail.
                int result = new KabalaUploader().upload(localpath,md5,spacepath,node,onReport);
                // datashow result to web
                Dictionary<string, object> map = new Dictionary<string, object>();
                map.Add("datahash", md5);
                map.Add("datasize", KFileTools.getFileSize(localpath));
                map.Add("datatime", KFileTools.getModifyTime(localpath));
                map.Add("result", result);
                callback(FileJobResult.Ok, map);
            } catch (Exception e) {
                callback(FileJobResult.Fail, e);
                KLogs.error(e, document.ToString());
            }
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="document"></param>
        /// <param name="callback"></param>
        private static void ExecuteForDownload(FileSyncDocument document, Callback callback, FileJobExecuteEvent evet,KabalaUploader.ProgressEventReportDelegate onReport) {
            // Downloads document.space over document.local, with the same veto and fallback as
            // upload but through OnExecuteDownloadBefore, which takes no strict flag.
            try {
                string localpath = document.local;
                string spacepath = document.space;


                string md5 = "";
                Spacenode node = null;
                if (evet != null) {
                    if (!evet.OnExecuteDownloadBefore(document, out md5, out node)) {
                        //跳过
                        callback(FileJobResult.Skip, null);
                        return;
                    }
                } else {
                    // Without a handler, the MD5 is computed from the existing local file before
                    // the download, and that value is reported as datahash.
                    md5 = KFileTools.getMD5(localpath);
                    node = KabalaSpace.getnode(spacepath, true);
                }

                // Asks the space for a download URL, passing null for every optional argument.
                string url = KabalaSpace.askdownload(spacepath, null,null,null,null,null).url;

                // The expected size comes from node.datasize, so a null node throws here and is
                // reported as Fail.
                int result= new KabalaDownload().download(localpath, url, node.datasize,onReport, 3, true, Util.getRecycleDir());


                // datashow result to web
                Dictionary<string, object> map = new Dictionary<string, object>();
                // Size and modify time are read from the local file after the download has
                // finished.
                map.Add("datasize", KFileTools.getFileSize(localpath));
                map.Add("datatime", KFileTools.getModifyTime(localpath));
                map.Add("datahash", md5);
                map.Add("result", result);
                callback(FileJobResult.Ok, map);
            } catch (Exception e) {
                callback(FileJobResult.Fail,e);
                KLogs.error(e, document.ToString());
            }
        }

        /// <summary>
        /// 创建云端文件目录
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static bool ExecuteForCreateSpaceDir(FileSyncDocument document, Callback callback) {
            // Creates the space directory only when getnode finds nothing there. An existing node,
            // file or directory, still counts as Ok.
            string virtualdir = document.space;
            try {
                Spacenode node = KabalaSpace.getnode(virtualdir);
                Dictionary<string, object> map = new Dictionary<string, object>();

                if (node == null) {
                    map.Add("needLog", "true");
                    KabalaSpace.mkdir(virtualdir, null);
                }
                callback(FileJobResult.Ok, true);
            } catch (Exception e) {
                // A failure passes null rather than the exception, so the sender gives no error
                // message to the error task.
                callback(FileJobResult.Fail,null);
                KLogs.error(e);
            }
            return true;
        }


        /// <summary>
        /// 重命名云端文件
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static void ExecuteForRenameSpaceFile(FileSyncDocument document, Callback callback) {
            string spacepath = document.space;
            string destspacepath = document.destspace;
            try {

                // Renames only when the node exists and is a file; a missing node or a directory
                // is reported as Ok without any action. rename is given the source path and the
                // value PathName derives from destspace.
                Spacenode node = KabalaSpace.getnode(spacepath);
                Dictionary<string, object> map = new Dictionary<string, object>();
                if (node != null && node.isfile) {
                    map.Add("needLog", "true");
                    KabalaSpace.rename(spacepath, KStringTools.PathName(destspacepath), null);
                }
                callback(FileJobResult.Ok, true);
            } catch (Exception e) {
                callback(FileJobResult.Fail, null);
                KLogs.error(e, "重命名目录失败!", "spacepath=" + spacepath, "destspacepath=" + destspacepath);
            }
        }



        /// <summary>
        /// 重命名云端文件夹
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static void ExecuteForRenameSpaceDir(FileSyncDocument document, Callback callback) {
            string spacepath = document.space;
            string destspacepath = document.destspace;
            try {
                Spacenode node = KabalaSpace.getnode(spacepath);
                Dictionary<string, object> map = new Dictionary<string, object>();
                // Works like the file rename but acts only on an existing directory; anything else
                // is logged and still reported Ok.
                if (node != null && !node.isfile) {
                    map.Add("needLog", "true");
                    KabalaSpace.rename(spacepath, KStringTools.PathName(destspacepath), null);
                } else {
                    KLogs.info("重命名目录", new string[] { "云端不存在或是文件", spacepath, destspacepath });
                }
                callback(FileJobResult.Ok, true);
            } catch (Exception e) {
                callback(FileJobResult.Fail, null);
                KLogs.error(e, "重命名云端目录失败!", "spacepath=" + spacepath, "destspacepath=" + destspacepath);
            }
        }

        /// <summary>
        /// 移动云端文件
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static void ExecuteForMoveFile(FileSyncDocument document, Callback callback) {
            string spacepath = document.space;
            string destspacepath = document.destspace;

            try {
                Spacenode node = KabalaSpace.getnode(spacepath);
                Dictionary<string, object> map = new Dictionary<string, object>();
                // Moves one file by passing one-element source and destination lists to moves.
                // Directories and missing nodes are logged and reported Ok.
                if (node != null && node.isfile) {
                    List<string> list = new List<string>();
                    list.Add(spacepath);
                    List<string> destlist = new List<string>();
                    destlist.Add(destspacepath);
                    KabalaSpace.moves(list, destlist);
                    map.Add("needLog", "true");
                } else {
                    KLogs.info("移动同步", new string[] { "云端文件不存在或是目录", spacepath, destspacepath});
                }
                callback(FileJobResult.Ok, true);
            } catch (Exception e) {
                // Unlike the create and rename routines, a failed move passes the exception, so
                // its message reaches the error task.
                callback(FileJobResult.Fail, e);
                KLogs.error(e, "移动云端文件失败!", "spacepath=" + spacepath, "destspacepath=" + destspacepath);
            }
        }
    }
}
