/*
 * Static helpers that connect cached local files, the remote space and the Windows shell. Space
 * paths are mapped to local cache paths under the user's work directory. For each cached file,
 * createInfoFile writes an info.json sidecar, keyed by an MD5 of the local path, recording the
 * space node and version it came from. getFileInfo and getAllCacheFiles read those sidecars back,
 * and the scan reports whether each file was edited since. Other helpers post Win32 messages or
 * shell notifications to refresh or close windows, move deleted files into a dated recycle folder,
 * and resolve names containing '?' by matching name fragments.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace kabala.ui
{
    public class Util
    {
        /// <summary>
        /// PostMessage queues the message and returns at once; the refresh helpers use it so they
        /// never wait on the target window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventID, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The handle arrives as a hexadecimal string, e.g. "1A2B" becomes 0x1A2B. Message 0x100 is
        /// WM_KEYDOWN and 0x74 is the F5 virtual-key code, so the window receives an F5 key press.
        /// Text that is not hex, or a value that does not fit in an Int32, makes Convert throw; the
        /// exception is logged, not rethrown.
        /// </summary>
        public static void refershHwnd(string hwnd)
        {
            if (hwnd == null || hwnd.Length == 0)
            {
                return;
            }
            try
            {
                PostMessage(new IntPtr(Convert.ToInt32(hwnd, 16)), 0x100, 0x74, 0);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Same F5 key press as the string overload, for callers that already hold an IntPtr
        /// handle.
        /// </summary>
        public static void refershHwnd(IntPtr hwnd)
        {
            try
            {
                PostMessage(hwnd, 0x100, 0x74, 0);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        public static void refersh(string path)
        {
            // Event 0x2000 is SHCNE_UPDATEITEM, an existing file or folder has changed. Flag
            // 0x0001 tells the shell that item1 is an ANSI path, which is why the path is
            // marshalled with StringToHGlobalAnsi.
            SHChangeNotify(0x2000, 0x0001, Marshal.StringToHGlobalAnsi(System.IO.Path.GetFullPath(path)), System.IntPtr.Zero);
        }

        /// <summary>
        /// Event 0x08000000 is SHCNE_ASSOCCHANGED with no item, which asks the shell to refresh in
        /// general rather than for one path.
        /// </summary>
        public static void refershWindow()
        {
            SHChangeNotify(0x08000000, 0x0000, System.IntPtr.Zero, System.IntPtr.Zero);
        }
        /// <summary>
        /// Message 0x10 is WM_CLOSE. It goes through SendMessage, so the call blocks until the
        /// target window has handled it. Handle parsing and error logging work as in refershHwnd.
        /// </summary>
        public static void closeHwnd(string hwnd)
        {
            if (hwnd == null || hwnd.Length == 0)
            {
                return;
            }
            try
            {
                SendMessage(new IntPtr(Convert.ToInt32(hwnd, 16)), 0x10, 0, 0);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Returns the display path from the session when one exists; a null or empty result falls
        /// back to the raw space path.
        /// </summary>
        internal static string formatSpace(string spacepath)
        {
            string showpath = KabalaSession.parseShowPathOfSpath(spacepath);
            if (showpath != null && showpath.Length > 0)
            {
                return showpath;
            }
            return spacepath;
        }

        public static string getBaseDir()//本地的缓存目录
        {
            return commons.KUserProfile.GetUserWorkSaved() + "/files";//本地的缓存目录
        }
        /// <summary>
        /// Replaces the root of the first listed space that prefixes the path with that space's
        /// name. Example: root "/r1", name "Team", path "/r1/doc/a.txt" gives "Team" + "/" +
        /// "/doc/a.txt", which is then passed through parsePath. If the space list is null or no
        /// root matches, the path is returned unchanged.
        /// </summary>
        private static string getSpaceRelativePath(string spacepath)//计算spacepath相对space目录的相对路径
        {
            List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.SPACE_ROOT_DIR);
            if (spaces != null)
            {
                foreach (SessionSpace space in spaces)
                {
                    if (spacepath.StartsWith(space.spaceroot))
                    {
                        return KFileTools.parsePath(space.spacename + "/" + spacepath.Substring(space.spaceroot.Length));
                    }
                }
            }
            return spacepath;
        }
        public static string getLocalPath(string spacepath, string cnum, string datahash)// 获取文件在本地的存储路径
        {
            if (cnum == null || cnum.Length < 6)
            {
                cnum = datahash;
            }
            if (cnum == null || cnum.Length < 6)
            {
                cnum = "00000000";
            }
            string fpath = KFileTools.parsePath(getBaseDir() + "/" + getSpaceRelativePath(spacepath));
            if (fpath.Length > 260)//长度限制
            {
                KLogs.info("本地路径过长=" + fpath);
                return KFileTools.parsePath(getBaseDir() + "/" + cnum.Substring(0, 6) + "/" + cnum + "/" + KFileTools.getName(spacepath));
            }
            return fpath;
        }

        /// <summary>
        /// Always uses the short cnum-keyed layout and adds a datahash folder. As a result, each
        /// content version of the same file gets its own directory, e.g.
        /// base/123456/1234567/&lt;hash&gt;/&lt;name&gt;. cnum falls back as in getLocalPath.
        /// </summary>
        public static string getReadOnlyLocalPath(string spacepath, string cnum, string datahash)//获取只读文件在本地的存储路径 	
        {
            if (cnum == null || cnum.Length < 6)
            {
                cnum = datahash;
            }
            if (cnum == null || cnum.Length < 6)
            {
                cnum = "00000000";
            }
            string cpath = getBaseDir() + "/" + cnum.Substring(0, 6) + "/" + cnum;
            return KFileTools.parsePath(cpath + "/" + datahash + "/" + KFileTools.getName(spacepath));
        }

        /// <summary>
        /// Copies on the server without sending any bytes: it asks to upload the source's hash and
        /// size to the destination. The copy goes through only when the server answers "HIT". If
        /// the destination already has the same hash, nothing is done. If it has a different hash,
        /// preOverwrite becomes false. If it is missing, its parent is created when absent. A null
        /// source node returns silently.
        /// </summary>
        public static void uploadServerFile(string srcPath, string destPath)//服务器文件复制，这里的srcPath是csopserver://内的文件路径
        {
            Spacenode srcNode = KabalaSpace.getnode(srcPath);
            Spacenode destNode = KabalaSpace.getnode(destPath);
            if (srcNode != null)
            {
                bool preOverwrite = true;
                if (destNode != null)
                {
                    if (srcNode.datahash.Equals(destNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return;
                    }
                    else
                    {
                        preOverwrite = false;
                    }
                }
                else
                {
                    string parent = KFileTools.getParentPath(destPath);
                    if (KabalaSpace.getnode(parent) == null)
                    {
                        KabalaSpace.mkdir(parent, null);
                    }
                }

                // The two numeric arguments evaluate to 5242880 and 86400.
                UploadObject upobject = KabalaSpace.askupload(destPath, srcNode.datahash, srcNode.datasize, 5 * 1024 * 1024L, 24 * 3600, null, preOverwrite, true, "");

                // A null answer and any upmethod other than "HIT" both end in a localized
                // exception, so callers must expect a throw whenever the content is not already on
                // the server.
                if (upobject == null)
                {
                    throw new Exception(commons.KLanguage.getValue("e.forbiddenuploadop"));
                }
                else if (upobject.upmethod.Equals("HIT"))
                {
                    KabalaSpace.submitupload(destPath, upobject.uptoken, preOverwrite, true);
                    return;
                }
                KLogs.info("uploadServerFile 未实现 ", srcPath, destPath);
                throw new Exception(commons.KLanguage.getValue("e.forbiddenop"));
            }
        }

        public static string getInfoBasePath() //本地映射文件的缓存目录
        {
            return commons.KUserProfile.GetUserWorkSaved() + "/info";//只映射文件
        }
        /// <summary>
        /// Sidecars are bucketed by the first 3 hex characters of the local path's MD5. Example:
        /// hash "abc9…" gives info/abc/abc9…/info.json. The exact spelling of the path string
        /// therefore decides which sidecar is found.
        /// </summary>
        public static string getInfoPath(string localpath)
        {
            string md5 = KStringTools.ToMD5(localpath);
            return getInfoBasePath() + "/" + md5.Substring(0, 3) + "/" + md5 + "/info.json";
        }
        /// <summary>
        /// Replaces any existing sidecar. If deleting it fails, the error is logged and the write
        /// goes ahead. node.versions[0] is read as the version to show, so the node must carry at
        /// least one version. Numbers are stored as strings.
        /// </summary>
        public static void createInfoFile(string localpath, Spacenode node)
        {
            string infopath = getInfoPath(localpath);
            if (KFileTools.isFile(infopath))
            {
                try
                {
                    KFileTools.deleteFile(infopath);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            string parent = KFileTools.getParentPath(infopath);
            if (!KFileTools.isDir(parent))
            {
                KFileTools.createDirs(parent);
            }
            //生成Info文件
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("spacepath", node.path);
            map.Add("cnum", node.cnum.ToString());
            map.Add("localpath", localpath);
            map.Add("datahash", node.datahash);
            map.Add("datasize", node.datasize.ToString());
            map.Add("showversion", node.versions[0].getShowVersion());
            map.Add("showpath", formatSpace(node.getShowPath()));
            KFileTools.writeContentUTF8(infopath, KJsonTools.Map2Json(map));
        }
        /// <summary>
        /// Returns null when no sidecar exists or when reading or parsing it throws.
        /// </summary>
        public static Dictionary<string, object> getFileInfo(string localpath)
        {
            try
            {
                string infopath = getInfoPath(localpath);
                if (KFileTools.isFile(infopath))
                {
                    return KJsonTools.Json2Map(KFileTools.readContentUTF8(infopath));
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return null;
        }

        /// <summary>
        /// Counts bytes in the system's default ANSI encoding. If that throws, the character count
        /// is returned instead.
        /// </summary>
        public static int getBytes(string param)
        {
            try
            {
                return Encoding.Default.GetByteCount(param);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return param.Length;
        }
        /// <summary>
        /// Each getDirList entry is used as a pair: [0] is the name and [1] is "true" or "false"
        /// for directory. Here each hash-bucket directory under the info root is walked by the
        /// recursive overload. Failures are logged and whatever was collected so far is returned.
        /// </summary>
        public static List<Dictionary<string, object>> getAllCacheFiles()
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            try
            {
                string basedir = getInfoBasePath();
                var dirArr = KFileTools.getDirList(basedir, true, false);
                if (dirArr != null && dirArr.Length > 0)
                {
                    for (var i = 0; i < dirArr.Length; i++)
                    {
                        result.AddRange(getAllCacheFiles(basedir + "/" + dirArr[i][0]));
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return result;
        }
        /// <summary>
        /// Recurses into subdirectories and handles every info.json it finds. Parse or read
        /// failures are logged per file, so one bad sidecar does not stop the walk.
        /// </summary>
        public static List<Dictionary<string, object>> getAllCacheFiles(string dir)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            try
            {
                var dirArr = KFileTools.getDirList(dir, true, true);
                if (dirArr != null && dirArr.Length > 0)
                {
                    for (var i = 0; i < dirArr.Length; i++)
                    {
                        if (dirArr[i][1].Equals("true"))
                        {
                            result.AddRange(getAllCacheFiles(dir + "/" + dirArr[i][0]));
                        }
                        else if (dirArr[i][0].Equals("info.json"))
                        {
                            string informpath = dir + "/info.json";
                            try
                            {
                                var info = KJsonTools.Json2Map(KFileTools.readContentUTF8(informpath));
                                if (info != null && info.ContainsKey("spacepath"))
                                {
                                    string filespacepath = info["spacepath"].ToString();
                                    // The "localpath" key is read without a check. A sidecar that
                                    // lacks it throws KeyNotFoundException, which the inner catch
                                    // logs, and the entry is skipped.
                                    string filelpath = info["localpath"].ToString();
                                    if (KFileTools.isFile(filelpath))
                                    {
                                        string showversion = KJsonTools.getValue(info, "showversion");
                                        string filemd5 = KJsonTools.getValue(info, "datahash");
                                        string showpath = KJsonTools.getValue(info, "showpath");
                                        bool ismodify = true;
                                        // ismodify is true unless the file's current MD5 matches
                                        // the hash recorded at download, compared
                                        // case-insensitively. bool.ToString stores it as "True" or
                                        // "False".
                                        if (KFileTools.getMD5(filelpath).Equals(filemd5, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            ismodify = false;
                                        }
                                        Dictionary<string, object> model = new Dictionary<string, object>();
                                        model.Add("localpath", filelpath);
                                        model.Add("spacepath", filespacepath);
                                        model.Add("showversion", showversion);
                                        model.Add("datahash", filemd5);
                                        model.Add("showpath", showpath);
                                        model.Add("ismodify", ismodify.ToString());
                                        result.Add(model);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // The cached file is gone, so its sidecar directory is
                                            // removed. Later scans then stop reporting it.
                                            KLogs.info("getAllCacheFiles 实体文件不存在 删除文件夹", dir);
                                            KFileTools.deleteDirs(dir);
                                            KFileTools.deleteDir(dir);
                                        }
                                        catch (Exception e)
                                        {
                                            KLogs.error(e);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                KLogs.error(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return result;
        }
        /// <summary>
        /// '?' splits the name into fragments. The first file in the parent directory whose name
        /// contains every fragment, in any order, is returned. Example: "report?.docx" splits into
        /// "report" and ".docx", which matches "report (1).docx". An empty fragment matches any
        /// name. If nothing matches, the result is "".
        /// </summary>
        public static string getLocalPath(string path)  // 查找被重命名的原始文件
        {
            string fileName = KFileTools.getName(path);
            string parentPath = KFileTools.getParentPath(path);
            var dirArr = KFileTools.getDirList(parentPath, true, true);
            var reNames = fileName.Split(new char[] { '?' });
            if (dirArr != null && dirArr.Length > 0)
            {
                foreach (var item in dirArr)
                {
                    if (item[1].Equals("false"))//是文件
                    {
                        bool isSameName = true;//判断是否包含相同的元素
                        for (int j = 0; j < reNames.Length; j++)
                        {
                            if (!item[0].Contains(reNames[j]))
                            {
                                isSameName = false;
                                break;
                            }
                        }
                        if (isSameName)
                        {
                            return KFileTools.parsePath(parentPath + "/" + item[0]);
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Same fragment matching as the local overload, run over the server listing of the parent.
        /// Only file nodes are considered, and the result is "" when none match.
        /// </summary>
        public static string getServerPath(string spacepath) // 查找被重命名的原始文件
        {
            string fileName = KFileTools.getName(spacepath);
            string parentPath = KFileTools.getParentPath(spacepath);
            var reNames = fileName.Split(new char[] { '?' });
            List<Spacenode> dirlist = KabalaSpace.listdir(parentPath, true, true, true);
            if (dirlist != null && dirlist.Count > 0)
            {
                foreach (var item in dirlist)
                {
                    if (item.isfile)//是文件
                    {
                        string itemName = KFileTools.getName(item.path);
                        bool isSameName = true;//判断是否包含相同的元素
                        for (int j = 0; j < reNames.Length; j++)
                        {
                            if (!itemName.Contains(reNames[j]))
                            {
                                isSameName = false;
                                break;
                            }
                        }
                        if (isSameName)
                        {
                            return KFileTools.parsePath(parentPath + "/" + itemName);
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Tries a direct lookup first. The fragment search runs only when that fails and the path
        /// contains '?'. If the search finds nothing, the result stays null.
        /// </summary>
        public static Spacenode getNode(string spacepath)
        {
            Spacenode node = KabalaSpace.getnode(spacepath);
            if (node == null && spacepath.Contains("?"))
            {
                spacepath = getServerPath(spacepath);
                if (spacepath.Length > 0)
                    node = KabalaSpace.getnode(spacepath);
            }
            return node;

        }

        /// <summary>
        /// The recycle root sits under the account's per-month temp directory.
        /// </summary>
        public static string getLocalRecycled()
        {
            return commons.KUserProfile.GetAccountTempMonth() + "/recycle";
        }
        /// <summary>
        /// Soft delete: the file is moved to recycle/&lt;date&gt;/[unix time]&lt;name&gt;, so
        /// same-named files deleted on one day rarely collide. A missing file does nothing. If the
        /// move fails, the error is logged and the file stays in place.
        /// </summary>
        public static void deleteFile(string localpath)
        {
            try
            {
                if (KFileTools.isFile(localpath))
                {
                    KFileTools.setFileRead(localpath);
                    string recycleDir = getLocalRecycled() + "/" + KTimeTools.getDateString();
                    recycleDir = KFileTools.parsePath(recycleDir);
                    if (!KFileTools.isDir(recycleDir))
                    {
                        KFileTools.createDirs(recycleDir);
                    }
                    string targetFileName = "[" + KTimeTools.GetUnixTime().ToString() + "]" + KFileTools.getName(localpath);
                    string targetPath = recycleDir + "/" + targetFileName;
                    try
                    {
                        KFileTools.moveFile(localpath, targetPath);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// 判断本地的md5是否sapce的历史版本的md5（不包含最新版的md5）
        /// </summary>
        /// <param name="md5"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public static bool isHistoryDatahash(string md5, Spacenode node)
        {
            // versions[0] is taken as the latest, as in createInfoFile, so the loop starts at 1.
            // With fewer than two versions there is no history to match.
            if (node.versions.Count <= 1) return false;
            for (int i = 1; i < node.versions.Count; i++)
            {
                if (node.versions[i].datahash.Equals(md5, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Matches on size alone. Any older version that happens to have the same byte count
        /// returns true.
        /// </summary>
        public static bool isHistoryDataSize(long datasize, Spacenode node)
        {
            if (node.versions.Count <= 1) return false;
            for (int i = 1; i < node.versions.Count; i++)
            {
                if (node.versions[i].datasize == datasize)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
