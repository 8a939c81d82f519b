/*
 * Records failed sync jobs as rows in the k_sync_error table, and lets them be listed, counted,
 * deleted or put back into the task queue. Each row keeps the job's synctype and its serialized
 * FileSyncDocument as tx_param. A retry can therefore rebuild the same task through
 * FileSyncTask.AddSyncTask without the original document object. The retry methods insert first
 * and delete second, so a job leaves the error table only after it has been queued again. Most
 * methods catch and log their own exceptions, but the removeErrorLogs helpers, getErrorLogs and
 * getErrorLogById let exceptions reach the caller.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace kabaladriver.filesync
{
    class FileErrorTask
    {
        /// <summary>
        /// Stores one failed document with a fresh random id and the current time from
        /// getJavaLongTime. doc.ToString() is the JSON that tryErrorLog later passes back as the
        /// task param. A null document is ignored, and a failing insert is only logged, so the
        /// caller is not told whether the error was recorded.
        /// </summary>
        public static void AddErrorTask(FileSyncDocument doc, string error)
        {
            if (doc == null)
            {
                return;
            }
            try
            {
                string sql = "insert into k_sync_error (pk_id,tx_synctype,l_time,tx_param,tx_error) values(@1,@2,@3,@4,@5)";
                KDatabase.execute("k_sync_error", sql, new object[] { KStringTools.randomId(), (int)doc.type, KTimeTools.getJavaLongTime(), doc.ToString(), error });
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        internal static void removeErrorLogs(string tx_localpath)
        {
            // The path is normalized with ParsePath before it is matched, and no exception is
            // caught here.
            KDatabase.execute("k_sync_error", "delete from k_sync_error where tx_localpath = @1", KStringTools.ParsePath(tx_localpath));
        }

        internal static void removeErrorLogsById(string pk_id)
        {
            KDatabase.execute("k_sync_error", "delete from k_sync_error where pk_id = @1", pk_id);
        }

        internal static void removeErrorLogsByIds(List<string> pk_ids)
        {
            // Null or empty lists return early, because the placeholder list below would otherwise
            // be "in ()".
            if (pk_ids == null || pk_ids.Count == 0)
            {
                return;
            }
            // Builds one numbered placeholder per id, and the list's elements are bound in order.
            // For example, three ids give "in (@1,@2,@3)".
            List<string> marks = new List<string>();
            for (int i = 1; i <= pk_ids.Count; i++)
            {
                marks.Add("@" + i);
            }
            KDatabase.execute("k_sync_error", "delete from k_sync_error where pk_id in (" + string.Join(",", marks) + ")", pk_ids.ToArray());
        }

        internal static int Count()
        {
            try
            {
                string sql =
                    " select count(*) from k_sync_error ";

                string[][] res = KDatabase.execuQuery("k_sync_error", sql);
                // An empty result yields 0, and so does any exception. tryAllErrorLog's loop
                // treats that 0 as an empty table.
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

        internal static List<Dictionary<string, object>> getErrorLogs(int start, int limit)
        {
            // start and limit are concatenated into the SQL text. Rows come newest first, each as
            // a map from column name to value.
            return KDatabase.execuQueryJSON("k_sync_error", "select * from k_sync_error order by l_time  desc limit " + limit + " offset " + start);
        }

        internal static string[] getErrorLogById(string id)
        {
            // Returns the five columns in select order, so index 1 is tx_synctype and index 3 is
            // tx_param as tryErrorLog reads them. Returns null when the id has no row.
            string[][] rows = KDatabase.execuQuery("k_sync_error", "select pk_id,tx_synctype,l_time,tx_param,tx_error from k_sync_error where pk_id=@1", id);
            if (rows == null || rows.Length ==0) {
                return null;
            }
            return rows[0];

        }

        /// <summary>
        /// Retries one stored error by id. An unknown id does nothing, and any exception is logged
        /// rather than thrown.
        /// </summary>
        internal static void tryErrorLog(string id)
        {
            try
            {
                string[] log = FileErrorTask.getErrorLogById(id);
                if (log != null) {
                    // The retry goes back into the task queue with TryErrorOrder and the stored
                    // synctype and param.
                    // The error row is deleted only when the task insert succeeded, so a failed
                    // insert leaves the job listed for another retry.
                    if (FileSyncTask.AddSyncTask(KStringTools.toInt(log[1]), (int)ConsumerOrder.TryErrorOrder, log[3]))
                    {
                        FileErrorTask.removeErrorLogsById(id);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
           
        }

        internal static void tryAllErrorLog()
        {
            try
            {
                // Up to 50 errors are moved per pass. For example, 120 stored rows take passes of
                // 50, 50 and 20, each done as one batched insert followed by one delete of those
                // ids.
                int limit = 50;
                List<Dictionary<string, object>> errorLogs = null;
                int count = FileErrorTask.Count();
                List<object[]> tasks = new List<object[]>();
                List<string> ids = new List<string>();
                // Each pass always reads from offset 0, because the rows from the previous pass
                // have already been deleted. The loop stops when the table is empty, or when an
                // insert fails, whose rows are then kept.
                while (FileErrorTask.Count() > 0)
                {
                   errorLogs = FileErrorTask.getErrorLogs(0,limit);
                    ids.Clear();
                    tasks.Clear();
                    if (errorLogs != null && errorLogs.Count >0) {
                        foreach (var map in errorLogs)
                        {
                            ids.Add(KJsonTools.getValue(map,"pk_id"));
                            // Each task row is {synctype, order, param}, the shape
                            // FileSyncTask.AddSyncTask(List<object[]>) reads at indexes 0, 1 and
                            // 2. The order goes in as the enum value TryErrorOrder.
                            tasks.Add(new object[] { KJsonTools.getValue(map, "tx_synctype"), ConsumerOrder.TryErrorOrder, KJsonTools.getValue(map, "tx_param")});
                        }
                        if (!FileSyncTask.AddSyncTask(tasks))
                        {
                            break;
                        }
                        removeErrorLogsByIds(ids);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }

        }

        /// <summary>
        /// Empties the whole error table; a failure is logged, not thrown.
        /// </summary>
        internal static void removeAllErrorLogs()
        {
            try
            {
                string sql =" delete from k_sync_error ";
                KDatabase.execute("k_sync_error", sql);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
    }
}
