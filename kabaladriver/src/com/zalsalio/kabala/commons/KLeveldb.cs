/*
 * Wraps LevelDB key-value stores, one store per table name, each in its own folder under a shared
 * data home. Every public operation except alldatabase holds the single static lockObj, so calls
 * on all tables run one at a time. open reuses the DB cached in _tables, or opens a new one,
 * caches it and creates its folder as needed. deleteDB closes and forgets the cached handle before
 * removing the folder, so a later call on that table opens a fresh, empty store. Writes are synced
 * to disk, and reads do not fill the cache.
 */
using LevelDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    public class KLeveldb
    {
        /// <summary>
        /// Cache of open stores keyed by table name. It is read and written only inside the lockObj
        /// blocks.
        /// </summary>
        static Dictionary<String, DB> _tables = new Dictionary<string, DB>();

        /// <summary>
        /// 操作当前表是否加锁
        /// </summary>
        private static Object lockObj = new Object();

        /// <summary>
        /// Has no locking of its own: it checks and fills _tables, so it is called only from inside
        /// lock (lockObj).
        /// </summary>
        private static DB open(String table)
        {
            if (_tables.ContainsKey(table))
            {
                if (null != _tables[table])
                {
                    return _tables[table];
                }
            }

            // CreateIfMissing makes the first access to a new table create an empty store instead
            // of failing.
            Options op = new Options() { CreateIfMissing = true };
            // The home folder comes from leveldb.data.home, falling back to datas/leveldb under
            // the working directory. For example, table "cfg" with the variable unset and working
            // directory /app gives /app/datas/leveldb/cfg.
            String db_home = Environment.GetEnvironmentVariable("leveldb.data.home");
            if (null == db_home || 0 == db_home.Length)
            {
                db_home = Environment.CurrentDirectory + "/datas/leveldb";
            }
            db_home = db_home + "/" + table;

            //判断文件夹是否存在
            if (!KFileTools.isDir(db_home))
            {
                KFileTools.createDirs(db_home);
            }

            _tables[table] = new DB(op, db_home, Encoding.UTF8);
            return _tables[table];
        }

        public static List<String> alldatabase()
        {
            String db_home = Environment.GetEnvironmentVariable("leveldb.data.home");
            if (null == db_home || 0 == db_home.Length)
            {
                db_home = Environment.CurrentDirectory + "/datas/leveldb";
            }
            // Runs without lockObj. Each returned entry is the first element of one row of
            // getDirList's result, and an empty or missing result gives null, not an empty list.
            String[][] files = KFileTools.getDirList(db_home, true, false);
            if (null == files || 0 == files.Length)
            {
                return null;
            }
            else
            {
                List<string> ret = new List<string>();
                foreach (String[] file in files)
                {
                    ret.Add(file[0]);
                }
                return ret;
            }
        }

        public static String get(String table, String name)
        {
            if (null == table || 0 == table.Length)
            {
                // A null or empty table or key returns an empty string without opening any store.
                return "";
            }
            else if (null == name || 0 == name.Length)
            {
                return "";
            }
            lock (lockObj)
            {
                DB db = open(table);
                if (null == db)
                {
                    //此表数据为空
                    return "";
                }
                // FillCache false keeps these reads from loading blocks into LevelDB's block
                // cache.
                ReadOptions ro = new ReadOptions() { FillCache = false };

                return db.Get(name, ro);
            }
        }

        public static Dictionary<String, String> gets(String table, List<String> names)
        {
            if (null == table || 0 == table.Length)
            {
                return null;
            }
            else if (null == names || 0 == names.Count)
            {
                return null;
            }

            lock (lockObj)
            {
                DB db = open(table);
                if (null == db)
                {
                    return null;
                }
                ReadOptions ro = new ReadOptions() { FillCache = false };

                Dictionary<String, String> result = new Dictionary<string, string>();
                foreach (String str in names)
                {
                    String val = db.Get(str, ro);
                    // Keys whose value is null or empty are left out, so the result can hold fewer
                    // entries than names. A name listed twice makes Add throw ArgumentException,
                    // which reaches the caller after the lock is released.
                    if (null == val || 0 == val.Length)
                    {
                        continue;
                    }
                    result.Add(str, val);
                }
                return result;
            }
        }

        public static void set(String table, String name, String val)
        {
            if (null == table || 0 == table.Length)
            {
                return;
            }
            else if (null == name || 0 == name.Length)
            {
                return;
            }
            lock (lockObj)
            {
                DB db = open(table);
                if (null == db)
                {
                    return;
                }
                // Sync true makes each Put wait until the write reaches disk before returning.
                WriteOptions wo = new WriteOptions() { Sync = true };
                db.Put(name, val, wo);
            }
        }

        /// <summary>
        /// Unlike get and set, the arguments are not checked here; they go straight to open and
        /// Delete.
        /// </summary>
        public static void del(String table, String name)
        {
            lock (lockObj)
            {
                DB db = open(table);
                if (null == db)
                {
                    //此表数据为空
                    return;
                }
                db.Delete(name);
            }
        }

        public static void deleteDB(String table)
        {
            lock (lockObj)
            {
                try
                {
                    // The store is closed before its folder is deleted, and removing the cache
                    // entry makes the next open build a new store.
                    if (_tables.ContainsKey(table))
                    {
                        _tables[table].Close();
                        _tables.Remove(table);
                    }
                    String db_home = Environment.GetEnvironmentVariable("leveldb.data.home");
                    if (null == db_home || 0 == db_home.Length)
                    {
                        db_home = Environment.CurrentDirectory + "/datas/leveldb";
                    }
                    db_home = db_home + "/" + table;
                    if (KFileTools.isDir(db_home))
                    {
                        KFileTools.deleteDirs(db_home);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown; if the failure came after Remove, the
                    // table is already gone from the cache.
                    KLogs.error(ex);
                }
            }
        }


        public static IEnumerable<KeyValuePair<String, String>> alldatas(String table)
        {
            if (null == table || 0 == table.Length)
            {
                return null;
            }
            lock (lockObj)
            {
                DB db = open(table);
                if (null == db)
                {
                    //此表数据为空
                    return null;
                }
                // Read in full here, under the lock, before another thread can write to the
                // table or close it.
                return (from kv in db select kv).ToList();
            }
        }
    }
}
