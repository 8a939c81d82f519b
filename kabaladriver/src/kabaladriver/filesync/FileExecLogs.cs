/*
 * Keeps per-file sync history in two stores. A leveldb map named "datahash" maps each normalized
 * path to the data hash of its last swap, and the k_exec_logs table holds one row per executed
 * sync job. Paths pass through ParsePath before they are used as keys or stored, so lookups and
 * deletes match the stored form. The query methods page by time, newest first, and can filter by a
 * substring of the path; Count gives the matching total for the same filter.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace kabaladriver.filesync
{
    class FileExecLogs
    {
        /// <summary>
        /// Reads the hash saved by SetLastSwapDatahash or RenewSwapDatahash for the normalized
        /// path.
        /// </summary>
        public static string GetLastSwapDatahash(string localpath)
        {
            return KLeveldb.get("datahash", KStringTools.ParsePath(localpath));
        }

        public static void SetLastSwapDatahash(string localpath, string datahash)
        {
            // A null or empty hash deletes the entry instead of storing an empty value.
            // GetLastSwapDatahash and RenewSwapDatahash then see the path as having no hash.
            if (datahash == null || datahash.Length == 0)
            {
                KLeveldb.del("datahash", KStringTools.ParsePath(localpath));
                return;
            }
            KLeveldb.set("datahash", KStringTools.ParsePath(localpath), datahash);
        }

        public static void RenewSwapDatahash(string localpath)
        {
            string oldDatahash = GetLastSwapDatahash(localpath);
            // Only fills in a hash when none is stored; an existing hash is left unchanged. The
            // new value is the cached or freshly computed MD5 from FileSyncInfo, which is "" for a
            // path that is not a file.
            if (oldDatahash == null || oldDatahash.Length <= 0)
            {
                KLeveldb.set("datahash", KStringTools.ParsePath(localpath), FileSyncInfo.getMd5ForDatabaseOrFile(localpath));
            }
        }

        public static void AddExecLogs(FileSyncDocument doc, string tx_md5)
        {
            string sql =
              "insert into k_exec_logs (pk_id,tx_synctype,l_time,tx_localpath,tx_md5,tx_param) values(@1,@2,@3,@4,@5,@6)";
            // tx_localpath stores doc.local passed through ParsePath, the form the lookups use.
            KDatabase.execute("k_exec_logs", sql, KStringTools.randomId(), (int)doc.type, KTimeTools.getJavaLongTime(), KStringTools.ParsePath(doc.local), tx_md5, doc.ToString());
        }

        /// <summary>
        /// Returns the path's log rows newest first. On a query error it logs and returns an empty
        /// list rather than null.
        /// </summary>
        internal static List<Dictionary<string, object>> getFileExecLogs(string localpath)
        {
            localpath = KStringTools.ParsePath(localpath);
            try {
                string sql = "select * from k_exec_logs where tx_localpath = @1 order by l_time desc";
                return KDatabase.execuQueryJSON("k_exec_logs", sql, localpath);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return new List<Dictionary<string, object>>();
        }

        internal static void deleteDirExecLog(string localdir)
        {
            localdir = KStringTools.ParsePath(localdir);
            try
            {
                string sql = "delete from k_exec_logs where tx_localpath like @1";
                // Matches every row whose path starts with the directory plus "/". For example,
                // "/a/b" removes "/a/b/c.txt" and "/a/b/d/e", but not "/a/bc" or the row for
                // "/a/b" itself.
                KDatabase.execute("k_exec_logs", sql, localdir + "/%");
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        internal static void deleteLogById(string id)
        {
            try
            {
                string sql = "delete from k_exec_logs where pk_id=@1";
                KDatabase.execute("k_exec_logs", sql, id);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        internal static void deleteAllLog() {
            try
            {
                string sql = "delete from k_exec_logs ";
                KDatabase.execute("k_exec_logs", sql);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }


        internal static List<Dictionary<string, object >> queryFileExecLogs(int start, int limit) {
            // An empty search word selects the unfiltered branch of the overload below.
            return queryFileExecLogs("", start, limit);
        }


        internal static List<Dictionary<string, object>> queryFileExecLogs(string searchword,int start,int limit)
        {
            // start and limit are concatenated into the SQL text. A non-empty search word is bound
            // as a parameter wrapped in %, so it matches anywhere in tx_localpath.
            if (searchword==null || searchword.Length==0) {
                
                string sql =
                                 " select * from k_exec_logs order by l_time desc limit " + limit + " OFFSET " + start;
                  return KDatabase.execuQueryJSON("k_exec_logs", sql);
             
            }
      
                string sql2 =
                     "select * from k_exec_logs where tx_localpath like @1 order by l_time desc limit " + limit + " OFFSET " + start;
                // Unlike the path lookups above, the search word is used as given, without
                // ParsePath.
                return KDatabase.execuQueryJSON("k_exec_logs", sql2, "%"+searchword+"%");
 
        }

        /// <summary>
        /// Uses the same empty-versus-substring rule as queryFileExecLogs, so the total fits its
        /// pages. Errors and empty results give 0.
        /// </summary>
        internal static int Count(string searchword)
        {
            try
            {
                string sql = "";
                string[][] res = null;
                if (searchword == null || searchword.Length == 0)
                {
                    sql = " select count(*) from k_exec_logs";
                    res = KDatabase.execuQuery("k_exec_logs", sql);
                }
                else
                {
                    sql = " select count(*) from k_exec_logs where  tx_localpath like @1";
                    res = KDatabase.execuQuery("k_exec_logs", sql, "%" + searchword + "%");
                }
                if (res == null || res.Length < 1)
                {
                    return 0;
                }
                return KStringTools.toInt(res[0][0]);
            }
            catch (Exception e)
            {
                KLogs.error(e);
                return 0;
            }
        }


    }
}
