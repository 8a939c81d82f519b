/*
 * Lists files cached in the local drive work directory that still match a node in a space, and
 * sends them to the page hosted by a CefSharp form through the JavaScript callback
 * CSharpCallback_ListCacheFiles. The other methods open folders or files, format paths for
 * display, or move a cached file to the recycled area. listFiles starts listCacheFiles on a new
 * thread. That method fetches nodes one space at a time and then matches each cached file against
 * them by space path. Every UI call and script callback goes through the form passed to the
 * constructor.
 */
#region

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using CefSharp.WinForms;
using kabala.sdk;
using kabala.sdk.bean;

#endregion
namespace kabaladriver.dokan
{
    class CacheControl
    {
        /// <summary>
        /// The form that hosts the page; the JavaScript call at the end of listCacheFiles and the
        /// window calls go through it.
        /// </summary>
        CommonForm form { get; set; }
        public CacheControl(CommonForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// The form is hidden and disposed on its own thread. The calling thread returns at once.
        /// </summary>
        public void closeWindow()
        {
            form.BeginInvoke((MethodInvoker)(()=> {
                form.Hide();
                form.Close(); form.Dispose();
            }));
        }

        public void openDir(String filepath)
        {
            // Opens the folder that contains filepath, not the file itself.
            KCommonTools.openfile(KFileTools.getParentPath(filepath));
        }

        public String formatSpacePath(String spacepath)
        {
            String showpath = KabalaSession.parseShowPathOfSpath(spacepath);
            // A null or empty show path falls back to the raw space path, so the caller gets back
            // the input unchanged instead of an empty label.
            if (showpath == null || showpath.Length == 0)
            {
                return spacepath;
            }
            return showpath;
        }


        public String getName(String path)
        {
            return KFileTools.getName(path);
        }

        public void listFiles()
        {
            // The scan hashes cached files and queries every space, so it runs off the calling
            // thread. Results come back only through the JavaScript callback, not as a return
            // value.
            new System.Threading.Thread(()=> {
                listCacheFiles();
            }).Start();
        }
        /// <summary>
        /// Linear scan with case-sensitive Equals; returns the first node whose path equals
        /// spacepath, or null when none does.
        /// </summary>
        private Spacenode findNode(List<Spacenode> snodes, String spacepath)
        {
            foreach (Spacenode node in snodes)
            {
                if (node.path.Equals(spacepath))
                {
                    return node;
                }
            }
            return null;
        }

        public void listCacheFiles()
        {
            // listFiles runs this on a worker thread, so TopMost is set on the form's thread.
            form.Invoke((MethodInvoker)(() => form.TopMost = false));
            String localhome = DokanPath.GetDokanWorkDirectory();
            //取得2个列表对应关系
            List<KFileTools.LFileNode> filenodes = KFileTools.FindDirectoryChildren(localhome, false, true, 0);
            // One dictionary per reported file; serialized as a whole at the end.
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

            List<Spacenode> allnodes = new List<Spacenode>();
            //1、遍历空间文件夹
            List<SessionSpace> spaces = KabalaSession.listspaces();
            foreach (SessionSpace kspace in spaces)
            {

                // Space paths of the cached files that belong to this space, sent to getnodes in
                // one batch.
                List<string> spacepaths = new List<string>();
                //列出本地缓存目录下属于该空间的所有文件
                foreach (KFileTools.LFileNode node in filenodes)
                {
                    if (KFileTools.isHidden(node.path) || KFileTools.isSystem(node.path) || DokanPath.InDokanRecycled(node.path))
                    {
                        continue;
                    }
                    string currspace = kspace.spacename;
                    // Strips the work directory and its separator, e.g. localhome "C:/work" and
                    // path "C:/work/docs/a.txt" give "docs/a.txt".
                    string relativepath = node.path.Substring(localhome.Length + 1);
                    KLogs.info(node.path, currspace, relativepath);
                    // The prefix test ignores case and needs '/' right after the space name, so a
                    // space named "doc" does not claim "docs/a.txt".
                    if (relativepath.StartsWith(currspace + "/",StringComparison.CurrentCultureIgnoreCase))
                    {
                        string spacepath = DokanPath.ParseSpaceFromLocal(node.path);
                        spacepaths.Add(spacepath);
                    }
                }
                // Spaces with no cached files still call getnodes with an empty list; a null or
                // empty result adds nothing.
                List<Spacenode> snodes = KabalaSpace.getnodes(spacepaths,false);
                if (snodes != null && snodes.Count > 0)
                {
                    allnodes.AddRange(snodes);
                }
            }
            // Second pass over the same files: a file is reported only if its space path matched a
            // node fetched above, and all other files are left out.
            foreach (KFileTools.LFileNode node in filenodes)
            {
                if (KFileTools.isHidden(node.path) || KFileTools.isSystem(node.path) || DokanPath.InDokanRecycled(node.path))
                {
                    continue;
                }
                String spacepath = DokanPath.ParseSpaceFromLocal(node.path);
                Spacenode snode = findNode(allnodes, spacepath);
                if (snode != null)
                {
                    Dictionary<string, object> jsonFile = new Dictionary<string, object>();
                    jsonFile.Add("localpath", node.path);
                    jsonFile.Add("driverpath", DokanPath.ParseVirtualFromSpace(spacepath));
                    jsonFile.Add("spacepath", spacepath);
                    jsonFile.Add("showpath", snode.showpath);
                    String md5 = DokanIO.GetFileDatahash(node.path);


                    // A file counts as unmodified when its hash equals the node's current datahash
                    // or any of its history versions, so a cached copy of an older version is not
                    // flagged.
                    if (md5.Equals(snode.datahash) || FileSyncCompare.isHistoryVersionMd5(md5, snode.versions))
                    {
                        jsonFile.Add("ismodify", "false");
                    }
                    else
                    {
                        jsonFile.Add("ismodify", "true");
                    }

                    // Version and hash in the row come from the local swap info, not from the
                    // space node; without swap info both are empty strings.
                    Spacenode swapnode = DokanIO.GetLocalSwapInfo(node.path);
                    if (swapnode != null)
                    {
                        // Only the first entry of the swap node's versions list is shown.
                        jsonFile.Add("showversion", swapnode.versions[0].getShowVersion());
                        jsonFile.Add("datahash", swapnode.datahash);
                    }
                    else
                    {
                        jsonFile.Add("showversion", "");
                        jsonFile.Add("datahash", "");
                    }
                    list.Add(jsonFile);
                }
            }
            Dictionary<string, object> res = new Dictionary<string, object>();
            // The list is serialized to a JSON string first and then stored under "list", so the
            // page receives a string inside the outer JSON object.
            res.Add("list", KJsonTools.ObjectToJson(list));
            form.invokeJS("CSharpCallback_ListCacheFiles(" + KJsonTools.Map2Json(res) + ")", false);
        }
        public void doClear(String localpath)
        {
            DokanIO.DeleteFileToRecycled(localpath);
        }
        public void doModify(String localpath)
        {
            // Maps the cache path to its space path and then to its virtual drive path, so the
            // file opens through the drive and not from the cache copy.
            KCommonTools.openfile(DokanPath.ParseVirtualFromSpace(DokanPath.ParseSpaceFromLocal(localpath)));
        }
        public void doDiff(String localpath)
        {

        }
        public void doUpload(String localpath)
        {

        }
        public void doOpenDir(String dir)
        {

            KCommonTools.openfile(dir);
        }
    }


}
