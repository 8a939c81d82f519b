/*
 * Links the mounted drive's local cache folder to the cloud space. It queues or runs uploads and
 * downloads, moves cached files into a dated recycle folder, and decides whether a cached file is
 * in conflict with the server copy. Two LevelDB namespaces hold per-file state, both keyed by
 * normalised local path. "swapnode" holds the last Spacenode exchanged with the server.
 * "localmeta" holds a cached MD5 with the size and mtime it was computed from. The in-memory
 * conflict cache is filled by IsConflictFile and emptied, entry by entry, whenever
 * SetLocalSwapInfo writes or removes a record, so a changed record forces a fresh check.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using kabaladriver.filesync;
using kabala.sdk;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;

using static kabala.sdk.upload.KabalaUploader;

namespace kabaladriver.dokan
{
    class DokanIO
    {
       
        /// <summary>
        /// Sends the local copy to the recycle folder when isHistoryVersionMd5 finds its hash among
        /// the versions of the remote node. A missing remote node, a remote folder or a hash that
        /// is not found leaves the file in place. Errors are logged, not thrown.
        /// </summary>
        public static void ClearLocalOldVersion(string spacepath,string localpath) {
            try
            {
                // Folders and missing paths are left alone, and no remote lookup is made for them.
                if (!KFileTools.isFile(localpath))
                {
                    return;
                }

                
                Spacenode rnode = DokanFile.GetSpaceNode(spacepath);
                if (null !=rnode && rnode.isfile)
                {
                    if (FileSyncCompare.isHistoryVersionMd5(DokanIO.GetFileDatahash(localpath), rnode.versions))
                    {
                        DokanIO.DeleteFileToRecycled(localpath);
                    }
                }
              
            }catch(Exception ex)
            {
                KLogs.error(ex);
            }
        }
        /// <summary>
        /// Queues the upload on FileJob and returns at once. The job runs later with the watcher
        /// order, unlike NowUploadFromCache, which blocks until it ends.
        /// </summary>
        public static void AsyncUploadFromCache(string localpath,string spacepath,bool onDesktop, ProgressEventReportDelegate reportDelegate)
        {
            FileJob.addJob(new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile) { showTray = onDesktop, order = ConsumerOrder.WatcherOrder });
        }
       
        public static void NowUploadFromCache(string localpath, string spacepath, bool onDesktop, ProgressEventReportDelegate reportDelegate)
        {
            //同步，不放在Upload队列
            FileExecute.execute(new FileSyncDocument(localpath, spacepath, ConsumerType.UploadFile) { showTray = onDesktop, order = ConsumerOrder.WatcherOrder }, new DokanFileJobCallback(), reportDelegate);

        }
        /// <summary>
        /// The parameter order differs from NowUploadFromCache: the report delegate comes before
        /// onDesktop here.
        /// </summary>
        public static void NowDownloadToCache(string localpath, string spacepath, ProgressEventReportDelegate reportDelegate, bool onDesktop)
        {
            //同步，不放在Download队列
            FileExecute.execute(new FileSyncDocument(localpath, spacepath, ConsumerType.DownloadFile) { showTray = onDesktop, order = ConsumerOrder.WatcherOrder }, new DokanFileJobCallback(), reportDelegate);
        }
      

        public enum DownloadOp
        {
            SkipExist,
            Overwrite
        }
        /// <summary>
        /// Walks the remote folder depth-first and queues a download for each remote file that has
        /// no local file yet. Existing local files are skipped, never overwritten. A null listing
        /// queues nothing.
        /// </summary>
        public static void DownloadDirectory(string dirpath, bool onDesktop)
        {
            //列出所有空间下的文件
            List<Spacenode> list = KabalaSpace.listdir(dirpath, true, true, true);
            if(null!= list)
            {
                for(int i = 0; i < list.Count; i++) {
                    if (!list[i].isfile)
                    {
                        KLogs.info("InvokeDownloadCommand DownloadDirectory Dir " + list[i].path);
                        // Subfolders are handled by recursion before the loop moves on, so a deep
                        // tree is fully listed before later siblings are queued.
                        DownloadDirectory(list[i].path, onDesktop);
                        continue;
                    }

                     string localpath=  DokanPath.ParseLocalFromSpace(list[i].path);
                    // The remote path is mapped to its cache path first, and a file already there
                    // is not queued again.
                    if (KFileTools.isFile(localpath))
                    {
                        continue;
                    }

                    KLogs.info("InvokeDownloadCommand DownloadDirectory File " + list[i].path);

                    FileJob.addJob(new FileSyncDocument(localpath, list[i].path, ConsumerType.DownloadFile) { showTray = onDesktop,order= ConsumerOrder.WatcherOrder });
                                   
                }
            }
        }
        /**
         * 把本地文件移动到回收站 返回在回收站的路径
         * **/
        public static string DeleteFileToRecycled(string localpath)
        {
            
            // Returns the recycle path, or "" if the move fails. Files go to
            // <work>/.recycled/<date string>/[<unix time>]<name>, and both folders are created
            // when they are missing.
            string recycled = DokanPath.GetDokanRecycledDirectory();
            if (!KFileTools.isDir(recycled))
            {
                KFileTools.createDirs(recycled);
            }
            string trashpath = KFileTools.parsePath(recycled+"/"+KTimeTools.getDateString());
            if (!KFileTools.isDir(trashpath))
            {
                KFileTools.createDirs(trashpath);
            }
            // The Unix-time prefix keeps two items with the same name in the same date folder
            // apart, for example "[1700000000]a.txt" and "[1700000042]a.txt".
            trashpath = trashpath + "/"+"["+ KTimeTools.GetUnixTime().ToString()+"]"+KFileTools.getName(localpath);
            try
            {
                List<KFileTools.LFileNode> deleteNodes = new List<KFileTools.LFileNode>();
                if (KFileTools.isFile(localpath))
                {
                    deleteNodes.Add(new KFileTools.LFileNode(localpath, false));

                    if (!KFileTools.moveFile(localpath, trashpath))
                    {
                        throw new Exception("移动到回收站失败");
                    }
                    DokanCtrl.GetLogger().kinfo("虚拟盘文件清理至回收站 " + localpath +" -> "+trashpath);
                }
                else
                {
                    // The children are listed before the move because their old paths no longer
                    // exist afterwards, and the metadata cleanup below needs those old paths.
                    deleteNodes = KFileTools.FindDirectoryChildren(localpath, false, true, 0);
                    if (!KFileTools.moveDir(localpath, trashpath))
                    {
                        throw new Exception("移动到回收站失败");
                    }
                    DokanCtrl.GetLogger().kinfo("虚拟盘文件清理至回收站 " + localpath + " -> " + trashpath);
                }

                //清理元数据
                try
                {
                    // Clears the swap record and the cached hash under each old path. Any failure
                    // here is only logged, so the method still returns the recycle path.
                    for(int i = 0; i < deleteNodes.Count; i++)
                    {
                        DokanIO.SetLocalSwapInfo(deleteNodes[i].path, null);
                        RemoveLocalFileCache(deleteNodes[i].path);
                    }
                }
                catch (Exception ee) { KLogs.error(ee); }

                deleteNodes.Clear();deleteNodes = null;

                return trashpath;
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
                return "";
            }
        }

        public static void MoveLocalFile(string localpath,string destpath)
        {
            try
            {
                // Moves only a file, and only when nothing exists at the destination. Swap info is
                // carried over only after the move succeeds.
                if (KFileTools.isFile(localpath)
                    && !KFileTools.exists(destpath)
                    )
                {
                    if (KFileTools.moveFile(localpath, destpath))
                    {
                        // The swap record follows the file from the source path to the destination.
                        DokanIO.MoveLocalSwapInfo(localpath, destpath);
                        DokanCtrl.GetLogger().kinfo("移动虚拟盘文件 " + localpath +" -> "+destpath);
                    }
                }
              
            }catch(Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
         
        }
        /// <summary>
        /// Once a cached file or folder has moved to destpath, the swap records of the file, or of
        /// the files under the folder, are carried from their old paths to their new ones.
        /// </summary>
        public static void MoveLocalSwapInfo(string localpath, string destpath)
        {
            // The list comes from the destination, so this must run after the move. A plain file
            // becomes a one-node list holding destpath itself.
            List<KFileTools.LFileNode> nodes = KFileTools.isDir(destpath) ? KFileTools.FindDirectoryChildren(destpath, false, true, 0) : new List<KFileTools.LFileNode>() { new KFileTools.LFileNode(destpath, false) };
            for (int i = 0; i < nodes.Count; i++)
            {
                // Swaps the destination prefix for the source prefix. For example, localpath
                // "a/x", destpath "b/y" and child "b/y/f.txt" give "a/x/f.txt". For a single file
                // the suffix is empty, so oldpath is localpath.
                string oldpath = localpath + nodes[i].path.Substring(destpath.Length);
                DokanIO.SetLocalSwapInfo(nodes[i].path, DokanIO.GetLocalSwapInfo(oldpath));
                // The old record is read before it is cleared. Both writes also drop the
                // conflict-cache entries of the two paths.
                DokanIO.SetLocalSwapInfo(oldpath, null);
            }
        }
        /**
         * 检查localpath文件，当前本地文件和云端版本是否存在冲突状态
         * 客户端文件无修改，需要下载
         * 客户端文件被修改，没有上传
         *客户端文件被修改，上传；
         * **/
        private static Dictionary<string,bool> Confilct= new Dictionary<string, bool>();
        /// <summary>
        /// Returns the cached verdict for the normalised path when there is one. Otherwise it runs
        /// ConflictCheck and stores the result. Non-files return false and are not cached.
        /// </summary>
        public static bool IsConflictFile(string localpath)
        {
            if (!KFileTools.isFile(localpath))
            {
                return false;
            }

            localpath = KFileTools.parsePath(localpath);

            bool _conflict = false;
            // Drive callbacks run on many threads: the cache is read and written under its lock,
            // which SetLocalSwapInfo also takes to drop an entry, and the check runs outside it.
            bool cached;
            lock (Confilct)
            {
                cached = Confilct.TryGetValue(localpath, out _conflict);
            }
            if (cached)
            {
                commons.KCounter.add("ConflictCheckFromCache");
            }
            else
            {
                _conflict = ConflictCheck(localpath);              
                lock (Confilct)
                {
                    Confilct[localpath] = _conflict;
                }
                commons.KCounter.add("ConflictCheckFromCheck");
            }
            return _conflict;
        }
           
        /// <summary>
        /// Returns true only when every exit below is passed. That needs a cached remote node and a
        /// swap record whose hash differs from the remote hash. It also needs a local hash that is
        /// neither the remote hash nor one that isHistoryVersionMd5 accepts.
        /// </summary>
        public static bool ConflictCheck(string localpath)
        {
           
            Spacenode node = DokanFile.GetSpacenodeFormCache(DokanPath.ParseSpaceFromLocal(localpath));
            if (null == node)
            {
                return false;
            }
            // When the swap record's hash equals the remote hash, the method returns false without
            // hashing the file. A local edit made since the last exchange is therefore not a
            // conflict.
            Spacenode lnode = DokanIO.GetLocalSwapInfo(localpath);
            if (null == lnode)
            {
                return false;
            }

            //本地记录的客户端交换信息，和空间上的md5相同
            if (lnode.datahash.Equals(node.datahash))
            {
                return false;
            }

            // The local file is hashed only here, after the server is known to differ from the
            // last exchanged record. The hash comes from the localmeta cache when that is still
            // valid.
            string _hash = DokanIO.GetFileDatahash(localpath);
            if (KStringTools.eq(_hash, node.datahash))
            {
                return false;
            }

            //历史版本一致
            if (FileSyncCompare.isHistoryVersionMd5(_hash, node.versions))
            {
                return false;
            }

           
            // The server has moved on from the last exchange, and the local content matches
            // neither the current version nor a version it accepts as history.
            return true;
        }

#region Dokan Local Meta
        /// <summary>
        /// LevelDB namespace for swap records. Each value is a Spacenode serialised as JSON.
        /// </summary>
        private static String SWAPNODE = "swapnode";
        /// <summary>
        /// Passing null removes the record. Paths outside the work directory are ignored. The
        /// conflict cache entry is removed under the same normalised path it is stored under.
        /// </summary>
        public  static void SetLocalSwapInfo(String localpath,Spacenode snode)
        {
            try
            {
                // The range check uses the path as passed, and normalisation happens afterwards.
                // Paths outside the work directory change neither the store nor the conflict
                // cache.
                if (!DokanPath.InDokanWorkDirectory(localpath))
                {
                    return;
                }
                localpath = KFileTools.parsePath(localpath);
                lock (Confilct)
                {
                    Confilct.Remove(localpath);
                }

                if (null != snode)
                {
                    KLeveldb.set(SWAPNODE, localpath, snode.toJson());
                }
                else
                {
                    KLeveldb.del(SWAPNODE, localpath);
                }
               
            }
            catch(Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }
        }
        /// <summary>
        /// Returns null, not an empty map, when no path has a record. Unlike GetLocalSwapInfo, the
        /// paths are not normalised before the lookup. A record whose JSON fails to parse is logged
        /// and left out of the result.
        /// </summary>
        public static Dictionary<string,Spacenode> GetLocalSwapInfos(List<string> localpaths)
        {
            Dictionary<string, string> map = KLeveldb.gets(SWAPNODE, localpaths);
            if (null == map || map.Count==0)
            {
                return null;
            }
            Dictionary<string, Spacenode> retmap = new Dictionary<string, Spacenode>();
            foreach (var kv in map)
            {
                try
                {
                    retmap.Add(kv.Key,KJsonTools.JsonToObject<Spacenode>(kv.Value));
                }
                catch (Exception ex) {
                    DokanCtrl.GetLogger().kerror(ex);
                }
            }
            map.Clear();
            return retmap;
        }
        /// <summary>
        /// Returns null when the record is missing or empty, or when reading or parsing fails.
        /// </summary>
        public static Spacenode GetLocalSwapInfo(String localpath)
        {
            try
            {
                localpath = KFileTools.parsePath(localpath);
                string jjson = KLeveldb.get(SWAPNODE, localpath);
               

                if (null == jjson || jjson.Length == 0)
                {
                    return null;
                }
                return KJsonTools.JsonToObject<Spacenode>(jjson);
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
                return null;
            }
        }
        /// <summary>
        /// Reports only whether a non-empty record exists. The JSON is not parsed, so a malformed
        /// record still counts as present.
        /// </summary>
        public static bool InFileSwap(string localpath)
        {
            try
            {
                localpath = KFileTools.parsePath(localpath);
                string jjson = KLeveldb.get(SWAPNODE, localpath);

                if (null == jjson || jjson.Length == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
                return false;
            }
        }
        /**
         * 本地磁盘文件删除后，清理响应的本地缓存
         * **/
        static void RemoveLocalFileCache(string localpath)
        {
            try
            {
                // The key is normalised with KStringTools.ParsePath, the same function
                // RefershLocalFileCache writes with.
                KLeveldb.del(LOCALMETA, KStringTools.ParsePath(localpath));
            }catch(Exception ex)
            {
                KLogs.error(ex);
            }
           
        }
        /**
         *数据查找 
         * **/
        static string RefershLocalFileCache(string localpath)
        {
            try
            {
                // Hashes the whole file and stores the hash together with the size and mtime it
                // belongs to, plus the refresh time in seconds. Returns the hash, or "" after
                // logging any failure.
                string md5 = KFileTools.getMD5(localpath);
                Dictionary<string, object> cachemap = new Dictionary<string, object>();
                cachemap.Add("datahash", md5);
                cachemap.Add("size", KFileTools.getFileSize(localpath));
                cachemap.Add("mtime", KFileTools.getModifyTime(localpath));
                cachemap.Add("rtime", KTimeTools.GetUnixTimeSeconds());//记录refresh时间，必要情况下重新刷新一次
                KLeveldb.set(LOCALMETA, KStringTools.ParsePath(localpath), KJsonTools.Map2Json(cachemap));
                return md5;
            }
            catch(Exception ex)
            {
                KLogs.error(ex,localpath);
                return "";
            }
         
        }

        /// <summary>
        /// LevelDB namespace for the cached MD5, size, mtime and refresh time of each cache file.
        /// </summary>
        private static String LOCALMETA = "localmeta";
        /**
         * 计算本地文件的数据数据信息
         * ** /
         */
        internal static string GetFileDatahash(string localpath)
        {
            // Returns "" for an empty path or a non-file. Otherwise the cached hash is reused only
            // when the entry exists, size and mtime are unchanged, the hash is not empty and the
            // entry was refreshed less than 15 days ago. Any other case recomputes and stores the
            // hash.
            string fmtpath = KFileTools.parsePath(localpath);
            if (null == fmtpath || fmtpath.Length == 0 || !KFileTools.isFile(fmtpath))
            {
                return "";
            }
            try
            {
                long mtime = 0;
                // The lookup uses the path as passed, not fmtpath. A missing or empty entry goes
                // straight to a fresh hash.
                Dictionary<string, object> cachemap = KJsonTools.Json2Map(KLeveldb.get(LOCALMETA, localpath));
                if (null == cachemap || cachemap.Count <= 0)
                {
                    return RefershLocalFileCache(fmtpath);
                }

                long size = KFileTools.getFileSize(fmtpath);
                long modifyTime = KFileTools.getModifyTime(fmtpath);

                long oldsize = KStringTools.toLong(cachemap["size"].ToString());
                mtime = KStringTools.toLong(cachemap["mtime"].ToString());
                string oldmd5 = cachemap["datahash"].ToString();

                if (oldsize != size || mtime != modifyTime)
                {
                    return RefershLocalFileCache(fmtpath);
                }

                if (null == oldmd5 || oldmd5.Length == 0)
                {
                    return RefershLocalFileCache(fmtpath);
                }
                long rtime = KStringTools.toLong(cachemap["rtime"].ToString());
                // 15*24*3600 = 1,296,000 seconds. With rtime 1,000,000 and the clock at 2,000,000,
                // the age of 1,000,000 is under that limit, so the cached hash is returned. At
                // 2,400,000 the file is hashed again.
                if (KTimeTools.GetUnixTimeSeconds() - rtime < 15*24 * 3600)
                {
                    return oldmd5;
                }
                return RefershLocalFileCache(fmtpath);
            }
            catch (Exception ex)
            {
                // An entry missing the "size", "mtime", "datahash" or "rtime" key throws and ends
                // up here. The hash is then computed directly and not cached, and "" is returned
                // if that fails too.
                KLogs.error(ex, localpath);
                try
                {
                    return KFileTools.getMD5(localpath);
                } catch(Exception exx) {
                    KLogs.error(exx, localpath);
                    return "";
                }
            }
        }
        #endregion
    }
}
