/*
 * Caches per-file metadata in leveldb so that a file's MD5 need not be recomputed on every check.
 * Each sync object gets its own leveldb database, named "KSYNC_" plus its id in upper case and
 * found from the path through FileSync. Entries are keyed by the normalized path and hold md5,
 * size, mtime and rtime as JSON. getMd5ForDatabaseOrFile reuses a cached md5 while size and mtime
 * still match and the entry is under fifteen days old; otherwise it hashes the file again and
 * rewrites the entry. ClearFileSyncLeveldb drops KSYNC_ databases that no current sync driver
 * owns.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace kabaladriver.filesync
{
    static class FileSyncInfo
    {
        /// <summary>
        /// If FileSync returns a null id, ToUpper throws, and each caller's catch logs the error.
        /// </summary>
        private static string GetLeveldbCacheName(string localpath) {
            string syncObjectId = FileSync.GetSyncObjectIdFromLocalPath(localpath);
            return "KSYNC_"+syncObjectId.ToUpper();
        }

        public static void ClearFileSyncLeveldb() {
            try
            {
                List<string> dbs = KLeveldb.alldatabase();
                if (dbs == null || dbs.Count <= 0)
                {
                    return;
                }
                foreach (string db in dbs)
                {
                    // Only databases with the KSYNC_ prefix are considered; all others are left
                    // alone.
                    if (!db.StartsWith("KSYNC_"))
                    {
                        continue;
                    }
                    bool matched = false;
                    if (FileSync.fileSyncDrivers != null && FileSync.fileSyncDrivers.Count > 0) {
                        foreach (var driver in FileSync.fileSyncDrivers)
                        {
                            // The comparison ignores case, so a database is kept when its name
                            // equals KSYNC_ plus any driver's id. With no drivers at all, every
                            // KSYNC_ database is deleted.
                            if (db.Equals("KSYNC_" + driver.id.ToUpper(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                matched = true;
                                break;
                            }
                            
                        }
                    }
                    if (matched) {
                        continue;
                    }
                    KLogs.info("清理无效的同步索引表", db);
                    KLeveldb.deleteDB(db);

                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }


        /// <summary>
        /// Hashes the file, stores md5, size, mtime and the refresh time rtime, and returns the
        /// hash. On any failure it logs and returns "".
        /// </summary>
        private static string RefershFileInfoToLeveldb(string localpath)
        {
            try
            {
                string filemd5 = KFileTools.getMD5(localpath);
                Dictionary<string, object> value = new Dictionary<string, object>();
                value.Add("md5", filemd5);
                value.Add("size", KFileTools.getFileSize(localpath));
                value.Add("mtime", KFileTools.getModifyTime(localpath));
                // rtime is in Unix seconds; getMd5ForDatabaseOrFile subtracts it from the current
                // time to age out entries.
                value.Add("rtime", KTimeTools.GetUnixTimeSeconds());
               KLeveldb.set(GetLeveldbCacheName(localpath), KStringTools.ParsePath(localpath), KJsonTools.Map2Json(value));
                return filemd5;
            }
            catch (Exception e)
            {
                KLogs.error(e, new object[] { localpath });
                return "";
            }
        }

        private static Dictionary<string, object> GetFileInfoFromLeveldb(string localpath) {
            try
            {
                localpath = KStringTools.ParsePath(localpath);
                string val = KLeveldb.get(GetLeveldbCacheName(localpath), localpath);
                if (val!=null && val.Length>0) {
                    return KJsonTools.Json2Map(val);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, new object[] { localpath });

            }
            return null;
        }

        /// <summary>
        /// Unlike the other lookups, the key is used as given without ParsePath, so callers pass an
        /// already normalized path, as removeDirInfos does.
        /// </summary>
        public static void DeleteFileInfoInLeveldb(string localpath)
        {
            try
            {
                KLeveldb.del(GetLeveldbCacheName(localpath), localpath);
            }
            catch (Exception e)
            {
                KLogs.error(e, new object[] { localpath });
            }
        }

        public static void removeDirInfos(string localpath) {
            try
            {
                localpath = KStringTools.ParsePath(localpath);
                // All entries are copied into a list before any of them is deleted.
                List<KeyValuePair<string, string>> entries = KLeveldb.alldatas(GetLeveldbCacheName(localpath)).ToList();
                foreach (KeyValuePair<string,string> entry in entries) {
                    // Only paths under the directory plus "/" are removed. For "/a/b", the
                    // directory's own entry and a sibling like "/a/bc" stay.
                    if (entry.Key.StartsWith(localpath +"/")){
                        FileSyncInfo.DeleteFileInfoInLeveldb(entry.Key);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /**
         * 取文件MD5
         */
        internal static string getMd5ForDatabaseOrFile(string localpath)
        {
            string fileloc = KFileTools.parsePath(localpath);
           
            // A path that is empty after parsePath, or that is not a regular file, yields ""
            // without touching the cache.
            if (fileloc == null || fileloc.Length == 0 || !KFileTools.isFile(fileloc))
            {
                return "";
            }
            //判断数据库里是否包含该文件
            try
            {
                long mtime = 0;
                Dictionary<string, object> map = GetFileInfoFromLeveldb(fileloc);
                if (map == null || map.Count<=0)
                {
                    return RefershFileInfoToLeveldb(fileloc);
                }
                long filesize = KFileTools.getFileSize(fileloc);
                long update = KFileTools.getModifyTime(fileloc);
                long oldsize = KStringTools.toLong(map["size"].ToString());
                mtime = KStringTools.toLong(map["mtime"].ToString());
                string oldfilemd5 = map["md5"].ToString();
                // A change in size or modification time means the file changed since it was
                // hashed, so the hash is recomputed.
                if (oldsize != filesize || mtime != update)
                {
                    return RefershFileInfoToLeveldb(fileloc);
                }
                else if (oldfilemd5 == null || oldfilemd5.Length == 0)
                {
                    return RefershFileInfoToLeveldb(fileloc);
                }
                /// 如果刷新时间久于十五天，则重新计算MD5
                long rtime = KStringTools.toLong(map["rtime"].ToString());
                // 1296000 seconds is 15 days (15 × 86400). For example, an entry refreshed 10 days
                // ago is reused, while one from 16 days ago is rehashed even when size and mtime
                // match.
                if ((KTimeTools.GetUnixTimeSeconds() - rtime) <1296000 )
                {
                    return oldfilemd5;
                }
                return RefershFileInfoToLeveldb(fileloc);
            }
            catch (Exception e)
            {
                // Any error while reading the cached entry, such as a missing key in the map,
                // falls back to hashing the file directly. If that also fails, the method returns
                // "".
                KLogs.error(e, new object[] { localpath });
                try
                {
                    // 出错时直接计算当下文件的MD5值
                    return KFileTools.getMD5(localpath);
                }
                catch (Exception e2)
                {
                    KLogs.error(e2, new object[] { localpath });
                }
                return ""; 
            }
        }

       
    }
}
