/*
 * Manages the persistent job queue in the k_sync_task table. Each row holds an id, the sync type,
 * an order, the insert time and the document's JSON. Producers add single documents, batches split
 * into chunks of 50, or raw {synctype, order, param} rows from the error retry path. getSyncTask
 * fetches up to 50 jobs and rebuilds them as FileSyncDocument objects, and RemoveSyncTask deletes
 * rows by id. Jobs are served highest order first and, within an order, oldest first. The two
 * AddSyncTask overloads that return bool report failure; the other inserts only log it.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace kabaladriver.filesync
{
    // task
    class FileSyncTask
    {
        /// <summary>
        /// Uses the document's own id as pk_id, which getSyncTask later copies back onto the
        /// rebuilt document.
        /// </summary>
        public static void AddSyncTask(FileSyncDocument doc)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_task", sql, doc.id, (int)doc.type, doc.order, KTimeTools.getJavaLongTime(), doc.ToString());
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Returns false when the insert throws; tryErrorLog and tryAllErrorLog keep the error rows
        /// in that case.
        /// </summary>
        public static bool AddSyncTask(int synctype, int order, string param)
        {
            try
            {
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_task", sql, KStringTools.randomId(), synctype, order, KTimeTools.getJavaLongTime(), param);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }

        public static void AddSyncTask(List<FileSyncDocument> docs)
        {
            if (docs == null || docs.Count == 0)
            {
                return;
            }
            // Splits the documents into chunks of 50; for example, 120 documents go in as 50, 50
            // and 20. When i+50 equals the count exactly, the second call takes the last 50.
            for (int i = 0; i < docs.Count; i = i + 50) {
                if (i+50<docs.Count) {
                    AddSyncTaskLimit(docs.GetRange(i,50));
                    continue;
                }
                AddSyncTaskLimit(docs.GetRange(i,docs.Count-i));
            }
        }

        public static void AddSyncTaskLimit(List<FileSyncDocument> docs)
        {
            try
            {
                long time = KTimeTools.getJavaLongTime();
                // All rows in a chunk share one timestamp, so within an order they tie on l_time.
                object[][] rows = new object[docs.Count][];
                for (int i = 0; i < docs.Count; i++) {
                    rows[i] = new object[] { docs[i].id, (int)docs[i].type, docs[i].order, time, docs[i].ToString() };
                }   
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_task", sql, rows);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        public static bool AddSyncTask(List<object[]> list)
        {
            try
            {
                long time = KTimeTools.getJavaLongTime();
                object[][] rows = new object[list.Count][];
                for (int i = 0; i < list.Count; i++)
                {
                    // Each entry is read as {synctype, order, param} and gets a new random id.
                    rows[i] = new object[] { KStringTools.randomId(), list[i][0], list[i][1], time, list[i][2] };
                }
                string sql = "insert into k_sync_task (pk_id,tx_synctype,l_order,l_time,tx_param) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_task", sql, rows);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }

        public static void RemoveSyncTask(string id)
        {
            string sql = "delete from k_sync_task  where pk_id = @1 ";
            KDatabase.execute("k_sync_task", sql, id);
        }


        public static void RemoveSyncTask(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            try
            {
                string sql = "delete from k_sync_task  where pk_id in ( ";
                for (int i = 1; i <= ids.Count; i++)
                {
                    sql += "@" + i + ",";
                }
                // Drops the trailing comma, so three ids give "in ( @1,@2,@3)".
                sql = sql.Substring(0, sql.Length - 1) + ")";
                KDatabase.execute("k_sync_task", sql, ids.ToArray());
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }


        /**
         * 获取任务，根据时间和排队顺序
         */

        public static List<FileSyncDocument> getSyncTask()
        {
            List<FileSyncDocument> docs = new List<FileSyncDocument>();
            try
            {
                // Highest l_order first, then oldest l_time, with at most 50 rows per call.
                string sql = "select pk_id,tx_synctype,l_order,l_time,tx_param from k_sync_task order by l_order desc,l_time asc limit 50 ";
                string[][] res = KDatabase.execuQuery("k_sync_task", sql);
                if (res != null && res.Length != 0)
                {
                    foreach (string[] items in res)
                    {
                        // The document is rebuilt from tx_param with l_time as its time. Its id is
                        // then set to the row's pk_id, so it names the row to remove.
                        FileSyncDocument doc = new FileSyncDocument(KJsonTools.Json2Map(items[4]), items[3]);
                        doc.id = items[0];
                        docs.Add(doc);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, "getSyncTask.....");
            }
            return docs;
        }

        public static List<Dictionary<string, object>> getSyncTask(int offset, int limit)
        {
            // offset and limit are concatenated into the SQL text. Rows come back as column maps
            // in the same order that getSyncTask() uses.
            string sql = "select * from k_sync_task order by l_order desc,l_time asc limit +"+limit+" offset "+offset;
            return KDatabase.execuQueryJSON("k_sync_task", sql);
        }
     
        public static int Count()
        {
            try
            {
                string sql = "select count(pk_id) from k_sync_task ";
                string[][] res = KDatabase.execuQuery("k_sync_task", sql);
                if (res != null && res.Length != 0)
                {
                    return KStringTools.toInt(res[0][0]);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            // Errors and empty results both count as 0.
            return 0;
        }

    }

}
