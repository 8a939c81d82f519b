/*
 * Provides the actions behind the main window's UI: hiding or minimizing the window, opening local
 * folders, file and folder pickers, and managing sync configurations and the three log lists.
 * Pickers run on their own background STA threads and send the choice back by evaluating a
 * JavaScript callback in KGlobal.mainWindow. Sync-config methods save through ConfigManager first,
 * then bring the shared FileSync.fileSyncDrivers list into line by stopping watchers, removing or
 * adding drivers and clearing exec logs and dir infos for the affected local folder. Query methods
 * map database rows to page keys and return JSON holding a total count plus the page rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.components;
using kabaladriver.dokan;
using kabaladriver.filesync;

namespace kabaladriver {
    /// <summary>
    /// Holds no state of its own; every method works through static globals such as
    /// KGlobal.mainWindow and FileSync.fileSyncDrivers.
    /// </summary>
    class UIControl {
        /// <summary>
        /// Hide keeps the form alive, so the same KGlobal.mainWindow instance can be shown again
        /// later.
        /// </summary>
        public void closeWindow() {
            KGlobal.mainWindow.Hide();
        }

        public void minWindow() {
            KGlobal.mainWindow.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Only an existing directory is opened; any other path, including a file, shows the
        /// localized e.dirnotexit message.
        /// </summary>
        public void openlocaldir(string path) {
            if (KFileTools.isDir(path)) {
                KCommonTools.openfile(path);
            } else {
                KDialogTools.message(KLanguage.getValue("e.dirnotexit"));
            }
        }

        public string formatSpace(string spacepath) {
            return Util.formatSpace(spacepath);
        }

        /// <summary>
        /// Explorer's "/select," switch opens the parent folder with the file highlighted;
        /// FileInfo.FullName turns a relative path into an absolute one first.
        /// </summary>
        public void openexplorerfile(string filepath) {
            if (KFileTools.isFile(filepath)) {
                System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
                Info.FileName = "explorer";
                Info.Arguments = "/select," + new System.IO.FileInfo(filepath).FullName;
                Proc.StartInfo = Info;
                Proc.Start();
            } else {
                KDialogTools.message(KLanguage.getValue("e.dirnotexit"));
            }
        }

        /// <summary>
        /// Dialogs need a single-threaded apartment, so each picker gets its own STA thread;
        /// IsBackground lets the process exit while a dialog is still open.
        /// </summary>
        public void asyncSelectLocalDir(string path) {
            Thread th = new Thread(new ParameterizedThreadStart(selectLocalDir));
            object[] paramlist = new object[1] { path };
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start(paramlist);
        }

        /// <summary>
        /// Same threading pattern as asyncSelectLocalDir, but shows a file picker.
        /// </summary>
        public void asyncSelectLocalPath(string path) {
            Thread th = new Thread(new ParameterizedThreadStart(selectLocalPath));
            object[] paramlist = new object[1] { path };
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start(paramlist);
        }

        /// <summary>
        /// Same threading pattern, but browses folders of the remote space through
        /// KabalaBrowserDialog.
        /// </summary>
        public void asyncSelectSpaceDir(string path) {
            Thread th = new Thread(new ParameterizedThreadStart(selectSpacthDir));
            object[] paramlist = new object[1] { path };
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start(paramlist);
        }

        public void doSyncFile(string type, string local, string space) {
        }

        public void doSyncAllFile() {
        }

        /// <summary>
        /// On OK the folder path is normalized with ParsePath and inserted as a double-quoted
        /// JavaScript string argument of CharpCallback_AfterSelectDir; Cancel sends no callback at
        /// all.
        /// </summary>
        public static void selectLocalDir(object path) {
            FolderBrowserDialog f = new FolderBrowserDialog();

            if (f.ShowDialog() == DialogResult.OK) {
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectDir(\""
                    + KStringTools.ParsePath(f.SelectedPath) + "\")", false);
            }
        }

        /// <summary>
        /// Reports the chosen file through the same CharpCallback_AfterSelectDir callback the
        /// folder picker uses.
        /// </summary>
        public static void selectLocalPath(object path) {
            OpenFileDialog f = new OpenFileDialog();

            if (f.ShowDialog() == DialogResult.OK) {
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectDir(\""
                    + KStringTools.ParsePath(f.FileName) + "\")", false);
            }
        }

        /// <summary>
        /// The callback takes two arguments, the normalized space path and its display form from
        /// Util.formatSpace, so the page can keep one and show the other.
        /// </summary>
        public static void selectSpacthDir(object path) {
            KabalaBrowserDialog dirdialog = new KabalaBrowserDialog(false, false);
            dirdialog.ShowDialog();
            if (dirdialog.DialogResult == DialogResult.OK) {
                string selectPath = KStringTools.ParsePath(dirdialog.SelectPath());
                string showPath = Util.formatSpace(selectPath);
                KGlobal.mainWindow.invokeJS("CharpCallback_AfterSelectSpaceDir(\""
                    + selectPath + "\",\"" + showPath + "\")", false);
            }
        }

        #region 配置同步
        /// <summary>
        /// Deletes the stored config first, then looks for a running driver with the same id, stops
        /// its watcher, drops it from the shared list and wipes exec logs and sync infos for its
        /// local folder. The break right after Remove matters: continuing a foreach over a List
        /// that was just changed throws InvalidOperationException. Returns true whether or not a
        /// driver matched.
        /// </summary>
        public bool DeleteSyncConfig(string id) {
            ConfigManager.DeleteSyncConfig(id);
            foreach (FileSyncObject driver in FileSync.fileSyncDrivers) {
                if (driver.id != null && id.Length > 0 && driver.id.Equals(id)) {
                    if (driver.fileWatcher != null) {
                        driver.fileWatcher.stop();
                    }
                    FileSync.fileSyncDrivers.Remove(driver);
                    FileExecLogs.deleteDirExecLog(driver.local);
                    FileSyncInfo.removeDirInfos(driver.local);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty local or space path returns "" without saving anything. Otherwise the response
        /// JSON from ConfigManager is returned as is, and only when its code is 0 is the running
        /// state rebuilt.
        /// </summary>
        public string UpsetSyncConfig(
            string id,
            string localpath,
            string spacepath,
            int status,
            string ignoreType,
            string syncType) {
            if (localpath == null || localpath.Length == 0 || spacepath == null || spacepath.Length == 0) {
                return "";
            }
            string json = ConfigManager.UpsetSyncConfig(id, localpath, spacepath, status, ignoreType, syncType);
            Dictionary<string, object> map = ResponseJSON.Json2Map(json);
            if (int.Parse(map["code"].ToString()) == 0) {
                    // id and both paths are replaced by the stored values from data, so a newly
                    // created config continues with the id it was given.
                    Dictionary<string, object> data = ResponseJSON.Json2Map(map["data"].ToString());
                    id = data["id"].ToString();
                    localpath = data["localPath"].ToString();
                    spacepath = data["spacePath"].ToString();
                    //先移除，重新添加同步
                    foreach (FileSyncObject driver in FileSync.fileSyncDrivers) {
                        // The old driver is removed whatever the new status is; a status other
                        // than 1 leaves the config saved with no running driver.
                        if (driver.id != null && id.Length > 0 && driver.id.Equals(id)) {
                            if (driver.fileWatcher != null) {
                                driver.fileWatcher.stop();
                            }
                            FileSync.fileSyncDrivers.Remove(driver);
                            break;
                        }
                    }
                    if (status == 1) {
                        FileSyncObject driver = new FileSyncObject();
                        driver.id = id;
                        driver.local = KFileTools.parsePath(localpath);
                        driver.space = KFileTools.parsePath(spacepath);
                        driver.status = status == 1;
                        driver.ignoreType = ignoreType;
                        // A null or empty syncType defaults to UploadAndDownload; a non-numeric
                        // one such as "abc" makes int.Parse throw, which is logged and falls back
                        // to the same default.
                        if(syncType == null || syncType.Length==0) {
                            driver.syncType = FileSyncType.UploadAndDownload;
                        }
                        else {
                            try {
                                driver.syncType = (FileSyncType)int.Parse(syncType);
                            }
                            catch (Exception e) {
                                KLogs.error(e);
                                driver.syncType = FileSyncType.UploadAndDownload;
                            }
                        }
                        // Only drivers whose needWatcher() is true get a FileWatcher; the rest
                        // keep null, which is why both removal loops test fileWatcher before
                        // calling stop.
                        if (driver.needWatcher()) {
                            driver.fileWatcher = new FileWatcher(driver, new FileWatcherEventImpl());
                        }
                        else {
                            driver.fileWatcher = null;
                        }
                        // The driver joins the shared list before its full comparison starts, so
                        // it is already visible to the rest of the sync code while comparing.
                        FileSync.fileSyncDrivers.Add(driver);
                        //加入后，执行一次自动的全量比对
                        new Thread(new ThreadStart(() => {
                            // Runs on a plain foreground thread, so the reply to the caller is not
                            // held up and the process stays alive until the comparison ends.
                            FileSyncCompareTask.compareNodesWithFull(driver);
                        })).Start();
                    }
                    //删除日志，重新同步
                    FileExecLogs.deleteDirExecLog(localpath);
                    // Clearing happens on every successful save, status 0 included, so the next
                    // sync of that folder starts from empty logs and infos.
                    FileSyncInfo.removeDirInfos(localpath);
                }
                return json;
            }

        /// <summary>
        /// Both log-delete methods return true without checking what the FileExecLogs call did.
        /// </summary>
        public bool DeleteFileSyncedLog(string id) {
            FileExecLogs.deleteLogById(id);
            return true;
        }

        public bool DeleteAllFileSyncedLogs() {
            FileExecLogs.deleteAllLog();
            return true;
        }

        /// <summary>
        /// Fetches one page with start and pagesize passed straight through, mapping pk_id to id,
        /// l_time through javaLongTime2DateTime to a formatted time, tx_synctype to both a type
        /// label and isfile, tx_localpath to local and tx_param to param. A failure while reading
        /// or mapping is logged and the rows mapped so far are still returned. data holds the rows
        /// already serialized to a JSON string, and count is the total for searchword, not the page
        /// length.
        /// </summary>
        public string QueryPageFileSyncedLogs(string searchword, int start, int pagesize) {
            List<Dictionary<string, object>> parseList = new List<Dictionary<string, object>>();
            string json;
            try {
                List<Dictionary<string, object>> dirlist = FileExecLogs.queryFileExecLogs(searchword, start, pagesize);
                if (dirlist != null && dirlist.Count > 0) {
                    foreach (Dictionary<string, object> map in dirlist) {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        row.Add("id", KJsonTools.getValue(map, "pk_id"));
                        row.Add("time",
                            KTimeTools.formatDateTime(
                            KTimeTools.javaLongTime2DateTime(KStringTools.toLong(
                            KJsonTools.getValue(map, "l_time")))));
                        string type = KGlobal.parseConsumerType(
                            KJsonTools.getValue(map, "tx_synctype"));
                        row.Add("type", type);
                        row.Add("local", KJsonTools.getValue(map, "tx_localpath"));
                        row.Add("param", KJsonTools.getValue(map, "tx_param"));
                        row.Add("isfile", KGlobal.isFile(KJsonTools.getValue(map, "tx_synctype")));
                        parseList.Add(row);
                    }
                }
            } catch (Exception e) {
                KLogs.error(e);
            }
            json = KJsonTools.ObjectToJson(parseList);
            return KJsonTools.Map2Json(new Dictionary
                <string, object>() {
                { "count", FileExecLogs.Count(searchword) },
                { "data", json},
            });
        }

        /// <summary>
        /// Removes the error log entry by id and writes the id to the info log; always returns
        /// true.
        /// </summary>
        public bool DeleteFileSyncErrorLog(string id) {
            FileErrorTask.removeErrorLogsById(id);
            KLogs.info("删除同步日志", id);
            return true;
        }

        /// <summary>
        /// Hands the entry back to FileErrorTask for another attempt; true only means the request
        /// was passed on.
        /// </summary>
        public bool RetryErrorFileSyncLog(string id) {
            KLogs.info("tryErrorLog=" + id);
            FileErrorTask.tryErrorLog(id);
            return true;
        }

        public bool DeleteAllFileSyncErrorLogs() {
            KLogs.info("clearAllErrorLog");
            FileErrorTask.removeAllErrorLogs();
            return true;
        }

        public bool RetryAllErrorFileSyncLogs() {
            KLogs.info("tryAllErrorLog");
            FileErrorTask.tryAllErrorLog();
            return true;
        }

        /// <summary>
        /// Unlike the synced-log query there is no search word, local is read from the "local" key
        /// of the JSON in tx_param rather than a column, and tx_error is added as error.
        /// </summary>
        public string QueryPageFileSyncErrorLogs(int start, int pagesize) {
            List<Dictionary<string, object>> parseList = new List<Dictionary<string, object>>();
            string json;
            try {
                List<Dictionary<string, object>> dirlist = FileErrorTask.getErrorLogs(start, pagesize);
                if (dirlist != null && dirlist.Count > 0) {
                    foreach (Dictionary<string, object> map in dirlist) {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        row.Add("id", KJsonTools.getValue(map, "pk_id"));
                        row.Add("time",
                            KTimeTools.formatDateTime(
                            KTimeTools.javaLongTime2DateTime(KStringTools.toLong(
                            KJsonTools.getValue(map, "l_time")))));
                        string type = KGlobal.parseConsumerType(
                            KJsonTools.getValue(map, "tx_synctype"));
                        row.Add("type", type);

                        Dictionary<string, object> json2map = KJsonTools.Json2Map(KJsonTools.getValue(map, "tx_param"));

                        row.Add("local", KJsonTools.getValue(json2map, "local"));
                        row.Add("param", KJsonTools.getValue(map, "tx_param"));
                        row.Add("error", KJsonTools.getValue(map, "tx_error"));
                        row.Add("isfile", KGlobal.isFile(KJsonTools.getValue(map, "tx_synctype")));
                        parseList.Add(row);
                    }
                }
            } catch (Exception e) {
                KLogs.error(e);
            }
            json = KJsonTools.ObjectToJson(parseList);
            return KJsonTools.Map2Json(new Dictionary
                <string, object>() {
                { "count", FileErrorTask.Count() },
                { "data", json},
            });
        }

        /// <summary>
        /// Returns only the total error count, in the same count field the paged queries use.
        /// </summary>
        public string QueryCountFileSyncErrorLogs() {
            return KJsonTools.Map2Json(new Dictionary
                <string, object>() {
                { "count", FileErrorTask.Count()},
            });
        }

        public void log(string info) {
            KLogs.info(info);
        }

        public string QueryCountFileSyncTaskLogs() {
            return KJsonTools.Map2Json(new Dictionary
                <string, object>() {
                { "count", FileSyncTask.Count() },
            });
        }

        /// <summary>
        /// Each task row starts with percent 0 and an empty speed; for a file that still exists
        /// locally showpercent is formatSize(0) joined by "/" to the formatted file size, otherwise
        /// it is empty.
        /// </summary>
        public string QueryPageFileSyncTaskLogs(int start, int pagesize) {
            List<Dictionary<string, object>> parseList = new List<Dictionary<string, object>>();
            string json;
            try {
                List<Dictionary<string, object>> dirlist = FileSyncTask.getSyncTask(start, pagesize);
                if (dirlist != null && dirlist.Count > 0) {
                    foreach (Dictionary<string, object> map in dirlist) {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        row.Add("id", KJsonTools.getValue(map, "pk_id"));
                        row.Add("time",
                            KTimeTools.formatDateTime(
                            KTimeTools.javaLongTime2DateTime(KStringTools.toLong(
                            KJsonTools.getValue(map, "l_time")))));
                        string type = KGlobal.parseConsumerType(
                            KJsonTools.getValue(map, "tx_synctype"));
                        row.Add("type", type);
                        string local = KJsonTools.getValue(
                            KJsonTools.Json2Map(KJsonTools.getValue(map, "tx_param")), "local");
                        row.Add("local", local);
                        row.Add("param", KJsonTools.getValue(map, "tx_param"));
                        row.Add("percent", 0);
                        string isfile = KGlobal.isFile(KJsonTools.getValue(map, "tx_synctype"));
                        // KGlobal.isFile yields a string here, so it is compared with "true"
                        // rather than tested as a bool.
                        if (isfile.Equals("true") && KFileTools.isFile(local)) {
                            row.Add("showpercent",
                                KStringTools.formatSize(0) + "/" +
                                KStringTools.formatSize(KFileTools.getFileSize(local)));
                        } else {
                            row.Add("showpercent", "");
                        }
                        row.Add("speed", "");
                        row.Add("isfile", isfile);
                        parseList.Add(row);
                    }
                }
            } catch (Exception e) {
                KLogs.error(e);
            }
            // Only the first page goes through FileJob.refreshProgress, whose returned list
            // replaces the rows; later pages keep the zero placeholders.
            if (start == 0) {
                parseList = FileJob.refreshProgress(parseList);
            }
            json = KJsonTools.ObjectToJson(parseList);
            return KJsonTools.Map2Json(new Dictionary
                <string, object>() {
                { "count", FileSyncTask.Count() },
                { "data", json},
            });
        }
            #endregion

        }
    }
