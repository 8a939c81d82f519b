/*
 * Static helpers for the driver: reading session extension parameters, deciding which local paths
 * sync skips, moving deleted items into a dated recycle folder instead of erasing them, launching
 * the companion executables and opening browser views. Every doBrowserView overload ends in
 * startKabalaBrowser, passing its parameters through a JSON file written to the user's work temp
 * folder whose path goes on the command line. Several helpers read shared state in
 * FileSync.fileSyncDrivers and KabalaSession.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabaladriver.dokan;
using kabaladriver.filesync;
using commons;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace kabaladriver {
    public class Util {
        #region 公共方法
        /// <summary>
        /// A missing key yields "", never null, so callers such as showKabalaExplorer can call
        /// Equals on the result directly.
        /// </summary>
        public static string getExtParam(string key) {
            var value = KabalaSession.getAccessExt(key);
            if (value != null) {
                return value.ToString();
            }
            return "";
        }

        /// <summary>
        /// Shown unless the parameter is "false" in any letter case; a missing or any other value
        /// counts as true.
        /// </summary>
        public static bool showKabalaExplorer() {
            if (getExtParam("showkabalaexplorer").Equals("false",StringComparison.CurrentCultureIgnoreCase)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断是否忽略同步
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns></returns>
        public static bool IsIgnorePath(string localPath) {
            // Checks run in order and the first match returns true: empty path, transfer names
            // ending .kdownload or .kabala, extensions in the session's comma-separated
            // ignoretypes, extension-less files when that list holds kabalanull, names starting
            // with ~ with a listed document or tmp extension, then hidden or system attributes. A
            // null or empty path counts as ignored.
            localPath = KStringTools.ParsePath(localPath);
            if (localPath == null || localPath.Length == 0) {
                return true;
            }
            // Extension and name are lowercased, so the suffix tests match whatever the case on
            // disk, e.g. "A.KDOWNLOAD" is ignored.
            string fileExt = KFileTools.getFileExt(localPath).ToLower();
            string fileName = KFileTools.getName(localPath).ToLower();
            if(fileName.EndsWith(".kdownload") 
                || fileName.EndsWith(".kabala")) {
                return true;
            } 
            var ignoreTypes = KabalaSession.getAccessExt("ignoretypes");
            if (ignoreTypes!=null) {
                string exts = ignoreTypes.ToString();
                if (exts.Length > 0) {
                    string[] parseExts = exts.Split(",".ToCharArray());
                    if (KStringTools.stringExit(parseExts, fileExt)) {
                        return true;
                    }
                    // A file with no extension has fileExt "", so the token kabalanull in
                    // ignoretypes is how such files are listed.
                    if (fileExt.Length == 0 && KStringTools.stringExit(parseExts, "kabalanull")) {
                        return true;
                    }
                }
            }
            //office的缓存文件
            if (fileName.StartsWith("~")) {
                if (KStringTools.stringExit(
                    new string[] { "doc", "docx", "ppt", "pptx", "xls", "xlsx","tmp","TMP" }, fileExt)) {
                    return true;
                }
            }
            //隐藏文件不同步
            if (KFileTools.isHidden(localPath) || KFileTools.isSystem(localPath)) {
                return true;
            }
            return false;
        }
        #endregion

        #region 工具方法
        /// <summary>
        /// Hands the Dokan drive root, with a trailing slash, to Process.Start so the shell opens
        /// it.
        /// </summary>
        public static void openDriver() {
            Process.Start(DokanPath.GetDokanDriver()+"/");
        }

        /// <summary>
        /// An empty one-time login URL shows e.1014 and stops; any exception, including one from
        /// doBrowserView, is logged and shows e.500. Width and height are passed as 0.
        /// </summary>
        public static void openWeb() {
            try {
                string url = KabalaApis.askonceloginurl();
                if (url == null || url.Length == 0) {
                    KDialogTools.message(KLanguage.getValue("e.1014"));
                    return;
                }
                string title = KLanguage.getValue("k.drivername");
                doBrowserView(url, title, 0, 0);
            } catch (Exception e){
                KLogs.error(e);
                KDialogTools.message(KLanguage.getValue("e.500"));
           }
        }

        /// <summary>
        /// True when localPath is an ancestor or descendant of any sync folder; the appended "/"
        /// prevents bare prefix matches. Example: sync folder "D:/a/b" matches localPath "D:/a",
        /// while "D:/ab" does not match "D:/a". A path equal to a sync folder matches neither test,
        /// and paths must use "/" separators.
        /// </summary>
        internal static bool isSyncPath(string localPath) {
            bool isSyncPath = false;
            List<FileSyncObject> drivers = FileSync.fileSyncDrivers;
            if (drivers.Count > 0) {
                foreach (FileSyncObject driver in drivers) {
                    if (driver.local.StartsWith(localPath + "/") ||
                        (localPath.StartsWith(driver.local + "/"))) {
                        isSyncPath = true;
                        break;
                    }
                }
            }
            return isSyncPath;
        }

        /// <summary>
        /// The recycle root plus the date string gives one folder per day, created on first use.
        /// </summary>
        public static string getRecycleDir() {
            string filepath = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
            filepath = KFileTools.parsePath(filepath);
            if (!KFileTools.isDir(filepath)) {
                KFileTools.createDirs(filepath);
            }
            return filepath;
        }

        /// <summary>
        /// Walks depth-first: f[0] is the entry name and f[1] "true" marks a folder, which
        /// recurses, while files go to deleteFile. The listing is then read again and the folder is
        /// removed only if nothing remains, so a child whose move failed keeps its parent. A
        /// non-directory path goes straight to deleteFile.
        /// </summary>
        public static void deleteCache(string local) {
            KLogs.info("deleteCache=" + local);
            if (KFileTools.isDir(local)) {
                string[][] files = KFileTools.getDirList(local, true, true);
                if (files != null) {
                    foreach (string[] f in files) {
                        string childpath = local + "/" + f[0];
                        if (f[1].Equals("true")) {
                            deleteCache(childpath);
                        } else {
                            deleteFile(childpath);
                        }
                    }
                }
                files = KFileTools.getDirList(local, true, true);
                if (files == null || files.Length == 0) {
                    //删除空目录
                    KFileTools.deleteDir(local);
                }
            } else {
                deleteFile(local);
            }
        }

        /// <summary>
        /// Moves instead of deleting: the item lands in the day's recycle folder as "[" +
        /// getJavaLongTime() + "]" + name, so repeated deletions of the same name get distinct
        /// targets. Move failures are logged and not rethrown.
        /// </summary>
        public static void deleteFile(string local) {
            if (KFileTools.isFile(local)) {
                //文件移动到临时文件夹
                string tempDir = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
                tempDir = KFileTools.parsePath(tempDir);
                if (!KFileTools.isDir(tempDir)) {
                    KFileTools.createDirs(tempDir);
                }
                string tempName = "[" + KTimeTools.getJavaLongTime() + "]" + KFileTools.getName(local);
                string tempFile = tempDir + "/" + tempName;
                try {
                    KLogs.info("moveFile " + local + "-->" + tempFile);
                    KFileTools.moveFile(local, tempFile);
                } catch (Exception e) {
                    KLogs.error(e);
                }
            }
            if (KFileTools.isDir(local)) {
                //目录移动到临时文件夹
                string tempDir = KUserProfile.GetDeletedRecycled() + KTimeTools.getDateString();
                tempDir = KFileTools.parsePath(tempDir);
                if (!KFileTools.isDir(tempDir)) {
                    KFileTools.createDirs(tempDir);
                }
                string tempName = "[" + KTimeTools.getJavaLongTime() + "]" + KFileTools.getName(local);
                string tempFile = tempDir + "/" + tempName;
                try {
                    KLogs.info("moveDir " + local + "-->" + tempFile);
                    KFileTools.moveDir(local, tempFile);
                } catch (Exception e) {
                    KLogs.error(e);
                }
            }
        }

        internal static string formatSpace(string spacepath) {
            return KabalaSession.parseShowPathOfSpath(spacepath);
        }

        /// <summary>
        /// Launches kabalabrowser.exe from the executable's folder with url, title and
        /// parameter-file path each wrapped in double quotes, then waits at most two seconds.
        /// Errors are shown in a dialog and logged, not rethrown.
        /// </summary>
        public static void startKabalaBrowser(string url, string title, string filepath) {
            try {
                Process Proc = new Process();
                Proc.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                Proc.StartInfo.FileName = "kabalabrowser.exe";
                Proc.StartInfo.Arguments = "\"" + url + "\" \"" + title + "\" \"" + filepath + "\"";
                Proc.Start();
                Proc.WaitForExit(2000);
            }
            catch (Exception e) {
                KDialogTools.Error(e.ToString());
                KLogs.error(e);
            }
        }

        /// <summary>
        /// The form is built inside a delegate run through Invoke on the main window, so it is
        /// created on the UI thread; page/cache.html gets a CacheControl registered under the
        /// script name cacheclient.
        /// </summary>
        public static void OpenCache() {
            try {
                MethodInvoker method = delegate {
                    CommonForm kbform = new CommonForm(
                        KCommonTools.getExeParentPath() + "/page/cache.html",
                        KLanguage.getValue("k.tray.cache"));
                    kbform.RegisterJsObject("cacheclient", new CacheControl(kbform));
                    kbform.Width = 1024;
                    kbform.Height = 700;
                    kbform.TopMost = true;
                    kbform.BringToFront();
                    kbform.Show();
                };
                KGlobal.mainWindow.Invoke(method);
            }
            catch (Exception e) {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Does nothing when KGlobal.enableExplorer is false or the exe is missing; starts it
        /// hidden, waits up to one second, and Close only frees the Process object, leaving the
        /// child running.
        /// </summary>
        public static void startKabalaExplorer() {
            if (!KGlobal.enableExplorer) {
                return;
            }
            try {
                string exePath = KCommonTools.getExeParentPath() + "/kabalaexplorer.exe";
                if (KFileTools.isFile(exePath)) {
                    Process proc = new Process();
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                    proc.StartInfo.FileName = "kabalaexplorer.exe";
                    proc.Start();
                    proc.WaitForExit(1000);
                    proc.Close();
                }
            }
            catch (Exception e) {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Counts all entries, files and folders, under dirpath in the remote space, recursing into
        /// folders, and stops once the running count exceeds maxcount, so the result can overshoot
        /// it. A failed listing counts as zero. Example: maxcount 100, root holds 80 entries, the
        /// first subfolder adds 30; count is 110, the loop breaks and 110 is returned.
        /// </summary>
        public static int getAllFiles(string dirpath,int maxcount) {
            int count = 0;
            List<Spacenode> list = null;
            try {
                list = KabalaSpace.listdir(dirpath, true, true, true);
            }catch(Exception) {
                
            }
            if(list!=null && list.Count>0) {
                count += list.Count;
                foreach(Spacenode node in list) {
                    if(!node.isfile) {
                        count += getAllFiles(node.path,maxcount);
                    }
                    if (count > maxcount) {
                        break;
                    }
                }
            }
            return count;
        }

        #endregion

        #region 预定义窗口
        /// <summary>
        /// protocol, server and access come from the user config XML, each passed through
        /// desbase64Decrypt. getBrowserUrl's value is appended only when relative; an absolute one
        /// leaves url as protocol plus server. Failures there or in the GET probe are logged and
        /// rethrown as a localized e.1014 exception. Caller map entries are added after the fixed
        /// keys, and Dictionary.Add throws on a duplicate key such as width.
        /// </summary>
        public static void doBrowserView(string op, string title,string spacepath, int width, int height,
            Dictionary<string, object> map) {
            string userPath = ConfigManager.getKUserPath();
            string protocol = KCodeTools.desbase64Decrypt(
                 KXmlTools.getElement(userPath, "/kabala/login/protocol"));
            string server = KCodeTools.desbase64Decrypt(
                KXmlTools.getElement(userPath, "/kabala/login/server"));
            string access = KCodeTools.desbase64Decrypt(
                KXmlTools.getElement(userPath, "/kabala/login/access"));
            string url = protocol + server;
            try {
                string loginUrl = KabalaApis.getBrowserUrl();
                if (!loginUrl.StartsWith("http")) {
                    url += loginUrl;
                }
            } catch (Exception e) {
                KLogs.error(e);
                throw new Exception(KLanguage.getValue("e.1014"));
            }
            try {
                KHttpClient.doGet(url);
            } catch (Exception e) {
                KLogs.error(e);
                throw new Exception(KLanguage.getValue("e.1014"));
            }
            Dictionary<string, object> filemap = new Dictionary<string, object>();
            filemap.Add("op", op);
            filemap.Add("spacepath", spacepath);
            filemap.Add("access", access);
            filemap.Add("width", width);
            filemap.Add("height", height);
            if (map != null && map.Count > 0) {
                foreach (string key in map.Keys) {
                    filemap.Add(key, map[key]);
                }
            }
            string localfile = KUserProfile.GetUserWorkTemp() + "/" + KStringTools.randomId();
            if (!KFileTools.isDir(KUserProfile.GetUserWorkTemp())){
                KFileTools.createDirs(KUserProfile.GetUserWorkTemp());
            }
            KFileTools.writeContentUTF8(localfile, KJsonTools.Map2Json(filemap));
            startKabalaBrowser(url, title, localfile);
        }

        /// <summary>
        /// Sizes the window at 80% of the working area; a 1920 by 1040 area gives 1536 by 832.
        /// </summary>
        public static void doBrowserView(string url, string title) {
            int width = (int)(SystemInformation.WorkingArea.Width * 0.8);
            int height = (int)(SystemInformation.WorkingArea.Height * 0.8);
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("width", width);
            map.Add("height", height);
            doBrowserView(url, title, map);
        }

        /// <summary>
        /// Only packs width and height into the map for the shared overload.
        /// </summary>
        public static void doBrowserView(string url, string title, int width, int height) {
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("width", width);
            map.Add("height", height);
            doBrowserView(url, title, map);
        }

        /// <summary>
        /// Each call writes a new file named by randomId in the work temp folder; its path becomes
        /// the third argument of kabalabrowser.exe.
        /// </summary>
        public static void doBrowserView(string url, string title, Dictionary<string, object> map) {
            string localfile = KUserProfile.GetUserWorkTemp() + "/" + KStringTools.randomId();
            if (!KFileTools.isDir(KUserProfile.GetUserWorkTemp())) {
                KFileTools.createDirs(KUserProfile.GetUserWorkTemp());
            }
            KFileTools.writeContentUTF8(localfile, KJsonTools.Map2Json(map));
            startKabalaBrowser(url, title, localfile);
        }
        #endregion
    }
}
