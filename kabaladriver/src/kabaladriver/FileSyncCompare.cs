/*
 * Works out how a local directory tree differs from a server directory reached through
 * KabalaSpace, and decides file by file whether to upload, download or skip. Local entries come
 * from a recursive file-system listing. Server nodes are fetched in pages of 100 and written into
 * a FileSyncCompareStat, which the diff methods query by server path and finally fill with result
 * lists. GetDiffObjectFromDirectoryCompare compares both whole trees, while DiffSubNodeOnlyUpload
 * looks only at local entries changed since its last run for that directory.
 * DoFileCompareWithFileSyncType and GetFileCompareConsumer choose the action for one file from
 * hashes.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabaladriver.filesync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace kabaladriver
{
    class FileSyncCompare
    {
        /// <summary>
        /// One local entry: its path as returned by KFileTools.parsePath, and whether it is a
        /// directory.
        /// </summary>
        public class LFileNode
        {
            public LFileNode(string path, bool isdir)
            {
                this.path = path;
                this.isdir = isdir;
            }
            public string path { set; get; }
            public bool isdir { set; get; }
        }

        /// <summary>
        /// 查询本地目录，递归查询所有下级
        /// </summary>
        /// <param name="localdir"></param>
        /// <param name="unixTime">最后访问时间，如果小于等于0 就无视日期差异</param>
        /// <returns></returns>
        public static List<LFileNode> FindDirectoryChildren(string localdir,long unixTime)
        {
            // Returns an empty list, not null, when localdir is not a directory. Directories are
            // listed before files, both across all levels, and ignored paths are dropped.
            List<LFileNode> files = new List<LFileNode>();
            if(!KFileTools.isDir(localdir))
            {
                return files;
            }
            files.AddRange(Directory.GetDirectories(localdir, "*", SearchOption.AllDirectories)
                .Where(path => {
                    if (Util.IsIgnorePath(path))
                    {
                        return false;
                    }
                    // Zero or negative means no date filter. Otherwise only entries last accessed
                    // (files: or last written) strictly after unixTime are kept.
                    if (unixTime <= 0)
                    {
                        return true;
                    }
                   
                    DirectoryInfo info = new DirectoryInfo(path);
                    // Example: with unixTime 1000, a directory last accessed at 1000 is dropped
                    // and one accessed at 1001 is kept.
                    if (KTimeTools.GetUnixTime(info.LastAccessTime) > unixTime)
                    {
                        return true;
                    }
                    return false;
                }).Select(path =>
            {
                return new LFileNode(KFileTools.parsePath(path), true);
            }).ToList());
            files.AddRange(Directory.GetFiles(localdir, "*", SearchOption.AllDirectories)
                .Where(path => {
                    if (Util.IsIgnorePath(path))
                    {
                        return false;
                    }
                    if (unixTime <= 0)
                    {
                        return true;
                    }
                    DirectoryInfo info = new DirectoryInfo(path);
                    // A file counts as changed when either its access time or its write time is
                    // later than unixTime; directories use access time alone.
                    if (KTimeTools.GetUnixTime(info.LastAccessTime) > unixTime || KTimeTools.GetUnixTime(info.LastWriteTime) > unixTime)
                    {
                        return true;
                    }
                    return false;
                }).Select(path =>
            {
                return  new LFileNode(KFileTools.parsePath(path), false);
            }).ToList());
            return files;
        }


        /// <summary>
        /// 查询 KABALA 示指定的目录，递归查询所有下级,分批查询，分批存储
        /// </summary>
        /// <param name="serverdir"></param>
        /// <returns></returns>
        private static void FindServerDirectoryChildrenAndSaved(FileSyncCompareStat stat, string serverdir,bool querydir, bool queryfile)
        {
            // Returns without querying when stat or serverdir is null, or when neither kind is
            // requested.
            if(stat == null)
            {
                return;
            }
            if(serverdir == null)
            {
                return;
            }
            if(querydir == false && queryfile == false)
            {
                return;
            }
            List<Spacenode> info = null;
            // Pages are chained by path: after the first request, each one passes the last path of
            // the previous page as queryStr. The loop stops on a null or empty page, or on one
            // shorter than pageSize. Example: 250 directories come back as 100, 100 and 50, and
            // the third page ends the loop; with exactly 200, a third, empty request is needed.
            int pageSize = 100;
            if (querydir)
            {
                string queryStr = "";
                while (true)
                {
                    info = KabalaSpace.querydirs(serverdir, "", 0, pageSize, queryStr, "", true, true);
                    if (info == null || info.Count == 0)
                    {
                        break;
                    }
                    // Each page is stored before the next is requested, so the results build up in
                    // the stat, not in this list.
                    stat.SaveSpaceNodeToLeveldb(info);
                    if (info.Count < pageSize)
                    {
                        break;
                    }
                    queryStr = info[info.Count - 1].path;
                    info.Clear();
                    // A 200 ms pause separates successive server requests.
                    Thread.Sleep(200);
                }

                if (info != null)
                {
                    info.Clear();
                }
            }

            if (queryfile)
            {
                string queryStr = "";
                while (true)
                {
                    // Same paging as for directories, but through queryfiles.
                    info = KabalaSpace.queryfiles(serverdir, "", 0, pageSize, queryStr, "", true, true);
                    if (info == null || info.Count == 0)
                    {
                        break;
                    }
                    stat.SaveSpaceNodeToLeveldb(info);
                    if (info.Count < pageSize)
                    {
                        break;
                    }
                    queryStr = info[info.Count - 1].path;
                    info.Clear();
                    Thread.Sleep(200);
                }

                if (info != null)
                {
                    info.Clear();
                    info = null;
                }
            }
        }


        /// <summary>
        /// 查询 KABALA 示指定的目录，递归查询所有下级
        /// </summary>
        /// <param name="serverdir"></param>
        /// <returns></returns>
        private static void QueryServerPathAndSaved(FileSyncCompareStat stat, List<string> serverpaths)
        {
            if (stat == null)
            {
                return;
            }
            // A null or empty list stores nothing.
            if (serverpaths == null || serverpaths.Count <= 0)
            {
                return;
            }
            // Slices the list by index into batches of 100 for KabalaSpace.getnodes. Example with
            // 250 paths: batch 1 is 0..99 and batch 2 is 100..199. In batch 3, to is 300, which is
            // more than 250, so toIndex becomes 50, the batch takes 200..249 and the loop ends.
            // With 200 paths, to reaches 200 in batch 2 and the loop ends there.
            int pageIndex = 1, pageSize = 100,totil = serverpaths.Count;
            while (true)
            {
                int from = (pageIndex - 1) * pageSize;
                int to = pageIndex * pageSize;
                int toIndex = pageSize;
                if(to > totil)
                {
                    toIndex = totil - from;
                }
                stat.SaveSpaceNodeToLeveldb(KabalaSpace.getnodes(serverpaths.GetRange(from , toIndex), true));
                if(to >= totil || toIndex < pageSize)
                {
                    break;
                }
                ++pageIndex;
            }
        }

        /// <summary>
        /// For each local directory, the Unix time at which DiffSubNodeOnlyUpload last finished
        /// listing it. It is static, so it lasts for the process and every call shares it.
        /// </summary>
        private static Dictionary<string, long> SyncDirLastTimes = new Dictionary<string, long>(); 
        /// <summary>
        /// 文件系统差异对比 本地存在 服务器不存在、服务器存在 本地 不存在、本地与服务器MD5不一致 、新建节点 
        /// </summary>
        /// <param name="localdir">本地目录全路径</param>
        /// <param name="serverdir">服务器目录全路径</param>
        /// <returns></returns>
        public static FileSyncCompareStat GetDiffObjectFromDirectoryCompare(string localdir,string serverdir)
        {
            List<LFileNode> localfile = null;
            FileSyncCompareStat stat = null;
            KLogs.info("[完整目录对比] 开始");
            try
            { 
                // Five result lists: serverpaths gets server-only files, serverNotExistLocal
                // server-only directories, bothfiles files present on both sides,
                // localNotExistService local-only files and localaddnewnode local-only
                // directories.
                List<string> serverpaths = new List<string>(), localNotExistService = new List<string>(), serverNotExistLocal = new List<string>(), bothfiles = new List<string>(), localaddnewnode = new List<string>();

                stat = new FileSyncCompareStat();

                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询本地节点信息开始", localdir);
                // A unixTime of 0 turns off the date filter, so every local entry is compared.
                localfile = FileSyncCompare.FindDirectoryChildren(localdir, 0);
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询本地节点信息结束", localdir, localfile.Count);

                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询服务器目录节点信息开始", serverdir);
                // Directories and files are fetched in two separate passes into the same stat.
                FileSyncCompare.FindServerDirectoryChildrenAndSaved(stat, serverdir, true, false);
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询服务器目录节点信息结束", serverdir);

                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询服务器文件节点信息开始", serverdir);
                FileSyncCompare.FindServerDirectoryChildrenAndSaved(stat, serverdir, false, true);
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 查询服务器文件节点信息结束", serverdir);


                
                string serverfile = "";
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 对比本地列表及云端列表开始" );
                if (localfile != null)
                {
                    foreach (LFileNode lf in localfile)
                    {
                        // Maps a local path to its server path by cutting off the localdir prefix
                        // by length and appending the rest to serverdir. Example: localdir C:/a,
                        // local path C:/a/b/c.txt and serverdir /s give /s//b/c.txt, which is then
                        // passed through parsePath.
                        serverfile = KFileTools.parsePath( serverdir+"/"+ lf.path.Substring(localdir.Length) );
                        // Looks the server path up among the stored nodes; null means the server
                        // listing had no node there.
                        Spacenode serverNode = stat.GetSpaceNodeInLeveldb(serverfile);
                        // Local-only directories and local-only files go to separate lists. A file
                        // on both sides goes to bothfiles. A type mismatch is only logged
                        // and enters no list. A directory on both sides needs nothing.
                        if (serverNode == null)
                        {
                            if (lf.isdir)
                            {
                                localaddnewnode.Add(lf.path);
                            }
                            else
                            {
                                localNotExistService.Add(lf.path);
                            }
                        }
                        else if (serverNode.isfile)
                        {
                            if (lf.isdir == false)
                            {
                                bothfiles.Add(lf.path);
                            }
                            else
                            {
                                KGlobal.getSyncLogger().kinfo("对比冲突-本地是目录云端是文件", lf.path, serverfile);
                            }
                        }
                        else
                        {
                            if (lf.isdir == false)
                            {
                                KGlobal.getSyncLogger().kinfo("对比冲突-本地文件云端是目录", lf.path, serverfile);
                            }
                        }
                    }
                }
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 对比本地列表及云端列表结束" );



                KGlobal.getSyncLogger().kinfo("[完整目录对比] 挑选云端存在本地没有的节点开始" );
                // The second pass goes the other way: every stored server node is mapped back to a
                // local path and looked up in the local list.
                List<string> storedpaths = stat.GetPathsInLeveldb();
                if (storedpaths != null && storedpaths.Count > 0)
                {
                    foreach (string sp in storedpaths)
                    {
                        kabala.sdk.bean.Spacenode csn = stat.GetSpaceNodeInLeveldb(sp);
                        // Reverse mapping: the serverdir prefix is cut off by length and the rest
                        // is appended to localdir.
                        string localpath = KFileTools.parsePath(localdir + "/" + csn.path.Substring(serverdir.Length));
                        LFileNode lfo = null;
                        // The match ignores case and removes the found entry, so each local entry
                        // is matched at most once and later searches scan a shorter list.
                        for(int i = localfile.Count - 1; i >= 0; --i)
                        {
                            if (localfile[i].path.Equals(localpath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                lfo = localfile[i];
                                localfile.RemoveAt(i);
                                break;
                            }
                        }
                        // Only server nodes with no local counterpart are recorded, with files and
                        // directories in separate lists.
                        if(lfo == null)
                        {
                            if (csn.isfile)
                            {
                                serverpaths.Add(csn.path);
                            }
                            else
                            {
                                serverNotExistLocal.Add(csn.path);
                            }
                        }
                    }
                }
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 挑选云端存在本地没有的节点结束");

                stat.setDiffObject( bothfiles, localNotExistService, serverpaths, localaddnewnode, serverNotExistLocal);
              
                // The working lists are released; the returned stat keeps the stored nodes and the
                // result lists.
                storedpaths.Clear();
                storedpaths = null;
                localfile.Clear();
                localfile = null;
                return stat;
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e, localdir, serverdir);
                // On failure the partly filled stat is cleared before the exception is rethrown,
                // so no partial result is returned.
                if (stat != null)
                {
                    stat.Clear();
                }
                throw e;
            }
            finally
            { 
                KGlobal.getSyncLogger().kinfo("[完整目录对比] 结束");
            }
        }


        /// <summary>
        /// 文件系统差异对比 本地存在 服务器不存在、服务器存在 本地 不存在、本地与服务器MD5不一致 、新建节点 
        /// </summary>
        /// <param name="localdir">本地目录全路径</param>
        /// <param name="serverdir">服务器目录全路径</param>
        /// <returns></returns>
        public static FileSyncCompareStat DiffSubNodeOnlyUpload(string localdir, string serverdir)
        {
            List<LFileNode> localfile = null;
            List<string> serverpaths = new List<string>();

            FileSyncCompareStat stat = new FileSyncCompareStat();

            string serverpathstr = "";
            Exception exp = null;
            try
            {
                // Zero for a directory not seen before, which turns off the date filter and makes
                // the first run list everything.
                long lastupdatetime = SyncDirLastTimes.ContainsKey(localdir) ? SyncDirLastTimes[localdir] : 0;
                //上传模式 只传变动的
                KGlobal.getSyncLogger().kinfo("[上传对比] 查询本地路径信息开始,上次查询时间="+KTimeTools.ConvertUnixToDateTime(lastupdatetime));
                localfile = FileSyncCompare.FindDirectoryChildren(localdir, SyncDirLastTimes.ContainsKey(localdir) ? SyncDirLastTimes[localdir] : 0);
                KGlobal.getSyncLogger().kinfo("[上传对比] 查询本地路径信息结束，查询个数=" + localfile.Count);
                // The new stamp is taken after the listing, so the next call looks for entries
                // changed after this scan ended.
                SyncDirLastTimes[localdir] = KTimeTools.GetUnixTime();


                KGlobal.getSyncLogger().kinfo("[上传对比] 将本地路径转换为服务器路径");
                if (localfile != null)
                {
                    foreach (LFileNode lf in localfile)
                    {
                        string localelem = lf.path;
                        // Entries that don't start with localdir are skipped here, so they are
                        // never queried on the server.
                        if (localelem.StartsWith(localdir))
                        {
                            serverpathstr = KFileTools.parsePath(serverdir + "/" + localelem.Substring(localdir.Length));
                            serverpaths.Add(serverpathstr);
                        }
                    }
                }

                KGlobal.getSyncLogger().kinfo("[上传对比] 分批查询服务器节点信息开始,查询个数=" + serverpaths.Count);
                //分批查询服务器信息并存储
                FileSyncCompare.QueryServerPathAndSaved(stat, serverpaths);
                KGlobal.getSyncLogger().kinfo("[上传对比] 分批查询服务器节点信息结束", localdir);

                List<string> bothfiles = new List<string>(), localNotExistService = new List<string>(), localaddnewnode = new List<string>();

                if (localfile != null)
                {
                    foreach (LFileNode lf in localfile)
                    {
                        serverpathstr = KFileTools.parsePath(serverdir + "/" + lf.path.Substring(localdir.Length));
                        Spacenode serverNode = stat.GetSpaceNodeInLeveldb(serverpathstr);
                        // Classified as in the full compare above.
                        if (serverNode == null)
                        {
                            if (lf.isdir)
                            {
                                localaddnewnode.Add(lf.path);
                            }
                            else
                            {
                                localNotExistService.Add(lf.path);
                            }
                        }
                        else if (serverNode.isfile)
                        {
                            if (lf.isdir == false)
                            {
                                bothfiles.Add(lf.path);
                            }
                            else
                            {
                                KGlobal.getSyncLogger().kinfo("对比冲突-本地是目录云端是文件", lf.path, serverpathstr);
                            }
                        }
                        else
                        {
                            if (lf.isdir == false)
                            {
                                KGlobal.getSyncLogger().kinfo("对比冲突-本地文件云端是目录", lf.path, serverpathstr);
                            }
                        }
                    }
                }
                
                // The server-only lists are passed as null because this mode looks only at local
                // changes.
                stat.setDiffObject( bothfiles, localNotExistService, null, localaddnewnode, null);
            }
            catch (Exception e)
            {
                // The exception is held and rethrown after cleanup and the end log line, and the
                // store is cleared first. The stamp is dropped, so the next call scans everything.
                exp = e;
                SyncDirLastTimes.Remove(localdir);
                KGlobal.getSyncLogger().kerror(e, localdir, serverdir);
            }
            finally
            {
                // The working lists are cleared on success and on failure alike, while the stat
                // stays intact until the check below.
                if (serverpaths != null)
                {
                    serverpaths.Clear();
                }
                if (localfile != null)
                {
                    localfile.Clear();
                }
            }
            KGlobal.getSyncLogger().kinfo("[上传对比] 结束", localdir, serverdir);
            // A held exception clears the stat and is then rethrown, so no partial result is
            // returned.
            if (exp != null )
            {
                if (stat != null)
                {
                    stat.Clear();
                }
                throw exp;
            }
            return stat;
        }


        /// <summary>
        /// 文件差异对比及处理 本地存在、云端不存在 OR 本地不存在、云端存在 OR 不一致
        /// 判断文件是上传、下载、触发冲突处理或无动作
        /// </summary>
        /// <param name="filesyncType">同步类型</param>
        /// <param name="localfile">待对比的本地文件全路径</param>
        /// <param name="serverfile">服务器文件全路径</param>
        /// <param name="serverNode">服务器节点信息</param>
        public static ConsumerType DoFileCompareWithFileSyncType(FileSyncType filesyncType, string localfile, string serverfile, Spacenode serverNode)
        {
            // Upload-only: an ignored or missing local file needs nothing. Otherwise the file is
            // uploaded when the server has no node, or when its hash matches neither the server's
            // current hash nor any older version. A match with either means it is skipped.
            if(filesyncType == FileSyncType.OnlyUpload)
            {
                if (Util.IsIgnorePath(localfile))
                {
                    return ConsumerType.Continue;
                }
                if (KFileTools.isFile(localfile) == false)
                {
                    return ConsumerType.Continue;
                }
                ConsumerType consumerType = ConsumerType.UploadFile;
                if (serverNode == null)
                {
                    KGlobal.getSyncLogger().kinfo("[文件对比] [OnlyUpload] [UploadFile] [本地有云端不存在] ".ToUpper() + localfile);
                    consumerType = ConsumerType.UploadFile;
                }
                else
                {
                    // The local hash comes from FileSyncInfo.getMd5ForDatabaseOrFile and is
                    // compared ignoring case.
                    string localMd5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);
                    if (localMd5.Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                    {
                        consumerType = ConsumerType.Continue;
                    }
                    else if (FileSyncCompare.isHistoryVersionMd5(localMd5, serverNode.versions))
                    {
                        consumerType = ConsumerType.Continue;
                    }
                    else
                    {
                        KGlobal.getSyncLogger().kinfo("[文件对比] [OnlyUpload] [UploadFile] [本地与云端不一致] ".ToUpper() + localfile);
                        consumerType = ConsumerType.UploadFile;
                    }
                }
                return consumerType;
            }
            else if (filesyncType == FileSyncType.OnlyDownload)
            {
                // Download-only: a missing local file that is not ignored is always downloaded. An
                // existing file, or an ignored path, is skipped when the server has no node or the
                // hashes match, and downloaded otherwise.
                ConsumerType consumerType = ConsumerType.DownloadFile;
                if (false == Util.IsIgnorePath(localfile) && KFileTools.isFile(localfile) == false)
                {
                    KGlobal.getSyncLogger().kinfo("[OnlyDownload] [DownloadFile] [本地文件不存在] ".ToUpper() + localfile);
                    return ConsumerType.DownloadFile;
                }
                if (serverNode == null)
                {
                    consumerType = ConsumerType.Continue;
                }
                else if (FileSyncInfo.getMd5ForDatabaseOrFile(localfile).Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                {
                    consumerType = ConsumerType.Continue;
                }
                else
                {
                    KGlobal.getSyncLogger().kinfo("[OnlyDownload] [DownloadFile] [本地与云端不一致] ".ToUpper() + localfile);
                    consumerType = ConsumerType.DownloadFile;
                }
                return consumerType;
            }
            // Any other sync type falls through to the two-way decision.
            return GetFileCompareConsumer(localfile, serverfile, serverNode);
        }

        public static ConsumerType GetFileCompareConsumer(string localfile, string serverfile, Spacenode serverNode)
        {
            // Two-way decision. An ignored path is skipped, and a null server node means upload,
            // both before any hash is computed.
            localfile = KFileTools.parsePath(localfile);
            serverfile = KFileTools.parsePath(serverfile);
            ConsumerType consumerType = ConsumerType.UploadFile;
            if (Util.IsIgnorePath(localfile))
            {
                return ConsumerType.Continue;
            }
            if (serverNode == null)
            {
                return ConsumerType.UploadFile;
            }
            string localMd5 = FileSyncInfo.getMd5ForDatabaseOrFile(localfile);
            // A missing local file whose path has a non-empty last swap hash in FileExecLogs is
            // left alone; one with no such record is downloaded.
            if (false == KFileTools.isFile(localfile))
            {
                 
                if (FileExecLogs.GetLastSwapDatahash(localfile).Length > 0)
                {
                    return ConsumerType.Continue;
                }
                KGlobal.getSyncLogger().kinfo("[文件对比-双向同步]-文件从未出现在本地", localfile, serverfile, "DownloadFile");
                consumerType = ConsumerType.DownloadFile;

            }
            else
            {
                // Equal hashes need nothing. A local hash that matches an older server version is
                // downloaded, and any other difference is uploaded.
                if (localMd5.Equals(serverNode.datahash, StringComparison.CurrentCultureIgnoreCase))
                {
                    consumerType = ConsumerType.Continue;
                }
                else if (FileSyncCompare.isHistoryVersionMd5(localMd5, serverNode.versions))
                {
                    KGlobal.getSyncLogger().kinfo("[文件对比-双向同步]-本地为云端历史版本", localfile, serverfile, localMd5, "DownloadFile");
                    consumerType = ConsumerType.DownloadFile;
                }
                else
                {
                    KGlobal.getSyncLogger().kinfo("[文件对比-双向同步]-本地与云端不一致", localfile, serverfile, localMd5, "UploadFile");
                    consumerType = ConsumerType.UploadFile;
                }
            }
            return consumerType;
        }

        /// <summary>
        /// Compares md5 ignoring case against the hashes at index 1 onward; index 0 is never
        /// compared, so a list of fewer than two versions always gives false. Example: for versions
        /// A, B, C, md5 B gives true and md5 A gives false.
        /// </summary>
        public static bool isHistoryVersionMd5(string md5, List<kabala.sdk.bean.Version> versionList)
        {
            if(versionList != null && versionList.Count > 1)
            {
                for(int i =1 ;i < versionList.Count; ++i)
                {
                    if (versionList[i].datahash.Equals(md5, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
