/*
 * Keeps two SQLite connections per named database for the whole process and runs SQL on them
 * through static helpers. initDb must run first: for each name it makes sure the .db file exists
 * through getDatabaseFile, opens a write connection into connPool and a read connection into
 * connReadPool, and creates a ReaderWriterLock for that name. The execute overloads that take a
 * database name get the writer lock through GetConnection and give it back through ReleaseConn in
 * a finally block. The query helpers instead hold the read connection's monitor while they use it.
 * Overloads that take a SQLiteConnection do no locking and leave that connection open. Failures
 * are logged through KLogs and come back as null, 0 or partial results instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// sqlite的访问类
    /// 函数不一一做解释了，与LevelDB的差不多
    /// </summary>
    public class KDatabase
    {
        /// <summary>
        /// 如没有此库则新建，反之就打开
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static String getDatabaseFile(String tablename)
        {
            // The folder comes from the sqlite.data.home environment variable. An unset or empty
            // value falls back to datas/leveldb under the working directory, which is the same
            // default that KLeveldb builds.
            string db_home = Environment.GetEnvironmentVariable("sqlite.data.home");
            if (null == db_home || 0 == db_home.Length)
            {
                db_home = Environment.CurrentDirectory + "/datas/leveldb";
            }

            //判断文件夹是否存在
            if (!KFileTools.isDir(db_home))
            {
                // A missing folder and a missing file are both created here, so createConnection
                // later finds an existing file and uses the path exactly as given.
                KFileTools.createDirs(db_home);
            }

            // Example: with tablename "jobs", the variable unset and the working directory C:\app,
            // the result is C:\app/datas/leveldb\jobs.db, with the forward and back slashes mixed
            // as they are built.
            string path = db_home + "\\" + tablename + ".db";
            if (!KFileTools.isFile(path))
            {
                KFileTools.createEmptyFile(path);
            }

            return path;
        }
        /// <summary>
        /// The constructor is private, so the only instance is the static one that GetInstance
        /// returns; the pools and locks are static and shared by every caller.
        /// </summary>
        private KDatabase()
        {

        }

        /// <summary>
        /// 创建数据库连接
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        private static SQLiteConnection createConnection(String dbName)
        {
            SQLiteConnection conn = new SQLiteConnection();
            try
            {
                string db_file = dbName;
                // A name that is not an existing file is taken as relative to the working
                // directory; for example, "a.db" becomes C:\app\a.db when the working directory is
                // C:\app.
                if (false == KFileTools.isFile(dbName))
                {
                    db_file = Environment.CurrentDirectory + "\\" + dbName;
                                       
                }

                // Only the data source is set, so every other connection setting is the provider's
                // default.
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
                sb.DataSource = db_file;
                conn.ConnectionString = sb.ToString();
                conn.Open();
                return conn;
            }
            catch (Exception ex)//sqlite3数据库被锁住或正在被使用的时候就会抛出异常
            {
                KLogs.error(ex, dbName);
                // Any failure to open returns null. initDb stores that null in its pool, and
                // GetConnection and GetReadConnection then hand it back as null.
                return null;
            }

        }

        #region 实现IDispose
        /// <summary>
        /// This flag is set once, so a second Dispose call does nothing.
        /// </summary>
        private bool m_disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) has already closed the pooled connections; suppressing finalization
            // keeps the finalizer from running Dispose again.
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // Connections are closed only on an explicit Dispose. From the finalizer
                // (disposing false) they are left alone, because managed objects must not be
                // touched from a finalizer.
                if (disposing)
                {
                    CloseConn();
                }
                m_disposed = true;
            }
        }

        ~KDatabase()
        {
            this.Dispose(false);
        }
        #endregion

        /// <summary>
        /// 同一进程如果有文件锁那么执行Commit时就会正常执行，而不同的进程则会抛出异常
        /// 所以需要关闭连接，退出进程时关闭所有连接，此方法用来关闭所有连接
        /// </summary>
        public void CloseConn()
        {
            // Walks connPool, the write connections, and closes each one that is not already
            // closed. The dictionary entries stay, so later lookups by name still find the closed
            // connections.
            foreach (KeyValuePair<string, SQLiteConnection> kv in connPool)
            {
                SQLiteConnection conn = kv.Value;
                string dbName = kv.Key;

                if (null != conn && ConnectionState.Closed != conn.State)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                        conn = null;
                    }
                    catch (Exception ex)
                    {
                        // Errors while closing are swallowed, so one failing connection does not
                        // stop the others from being closed.
                        ex.ToString();
                    }
                    finally
                    {
                        conn = null;
                    }
                }
            }
        }

        /// <summary>
        /// 数据资源池
        /// </summary>
        private static Dictionary<string, SQLiteConnection> connPool = new Dictionary<string, SQLiteConnection>();

        /// <summary>
        /// Each database has one write connection in connPool, guarded by its ReaderWriterLock, and
        /// a second connection in connReadPool that the read methods use without taking that lock,
        /// one at a time: each holds the read connection's monitor while it uses it.
        /// </summary>
        private static Dictionary<string, SQLiteConnection> connReadPool = new Dictionary<string, SQLiteConnection>();
        /// <summary>
        /// Holds one lock per database name and is filled by initDb. Writers take the lock through
        /// GetConnection and drop it through ReleaseConn.
        /// </summary>
        private static Dictionary<String, ReaderWriterLock> readerWriterLocks = new Dictionary<String, ReaderWriterLock>();
        /// <summary>
        /// Created when the class is first used; GetInstance hands out this single object.
        /// </summary>
        private static readonly KDatabase instance = new KDatabase();
        public static KDatabase GetInstance()
        {
            return KDatabase.instance;
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        public static void initDb(string[] databases)
        {
            // Dictionary.Add throws ArgumentException on a name that is already present. A
            // repeated name, within one array or across two calls, therefore stops the loop there,
            // and the names before it stay registered.
            foreach (string d in databases)
            {
                string db_file = getDatabaseFile(d);
                readerWriterLocks.Add(d, new ReaderWriterLock());
                // The two connections are opened separately on the same file. A failed open stores
                // null rather than stopping the loop.
                connPool.Add(d, createConnection(db_file));
                connReadPool.Add(d, createConnection(db_file));
            }
        }

        /// <summary>
        /// 取得数据库连接
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public SQLiteConnection GetConnection(String name)
        {
            // The indexer sits outside the try, so a name never passed to initDb throws
            // KeyNotFoundException to the caller.
            SQLiteConnection conn = connPool[name];
            try
            {
                if (null != conn)
                {
                    // Waits up to 30000 ms (30 s) for the writer lock. On timeout ReaderWriterLock
                    // throws ApplicationException, which is logged here and becomes a null result.
                    // A thread that already holds the writer lock can take it again without
                    // blocking.
                    readerWriterLocks[name].AcquireWriterLock(30000);
                    return conn;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, name);
            }
            return null;
        }

        public SQLiteConnection GetReadConnection(String name)
        {
            // No lock is taken here, and an unknown name throws KeyNotFoundException just as in
            // GetConnection. Callers take turns by entering the monitor of the returned object.
            SQLiteConnection conn = connReadPool[name];
            try
            {
                if (null != conn)
                {
                    return conn;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, name);
            }
            return null;
        }

        /// <summary>
        /// 释放数据库连接
        /// </summary>
        /// <param name="name"></param>
        public void ReleaseConn(String name)
        {
            try
            {
                // ReleaseLock drops this thread's hold on the name's lock at once, whatever the
                // nesting count. Any exception is only logged.
                readerWriterLocks[name].ReleaseLock();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, name);

            }
        }

        /// <summary>
        /// 	执行非查询类SQL，返回影响行数
        /// </summary>
        public static int countQuery(String dbname, String sql)
        {
            SQLiteConnection conn = null;
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;

            try
            {
                // The statement runs on the read connection under its monitor, not under the
                // writer lock. ExecuteNonQuery returns the affected-row count; for example, an
                // UPDATE that touches three rows returns 3.
                conn = KDatabase.GetInstance().GetReadConnection(dbname);
                // If conn is null, Monitor.Enter throws ArgumentNullException, which is caught.
                // Because conn is still null, the finally block then skips Monitor.Exit.
                Monitor.Enter(conn);
                cmd = new SQLiteCommand(sql, conn);
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);

            }
            finally
            {
                if (null != dr)
                {
                    dr.Close();
                }
                if (null != conn)
                {
                    Monitor.Exit(conn);
                }
                KDatabase.GetInstance().ReleaseConn(dbname);
            }
            // Any failure returns 0, so the result cannot be told apart from a statement that
            // changed no rows.
            return 0;
        }

        public static String[][] execuQuery(String dbname, string sql)
        {
            // A null literal binds to the params array itself, so objectDatas is null and no
            // parameters are added.
            return execuQuery(dbname, sql, null);
        }

        public static String[][] execuQuery(String dbname, String sql, params Object[] objectDatas)
        {
            SQLiteConnection conn = null;
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            try
            {
                conn = KDatabase.GetInstance().GetReadConnection(dbname);
                Monitor.Enter(conn);
                cmd = new SQLiteCommand(sql, conn);
                if (null != objectDatas)
                {
                    SQLiteParameter[] param = new SQLiteParameter[objectDatas.Length];
                    for (int i = 0; i < objectDatas.Length; i++)
                    {
                        // Parameters are named by position starting at 1. For values {"a", 5}, the
                        // SQL must use @1 for "a" and @2 for 5.
                        param[i] = new SQLiteParameter("@" + (i + 1), objectDatas[i]);
                    }
                    cmd.Parameters.AddRange(param);
                }
                dr = cmd.ExecuteReader();
                // No rows returns null, not an empty array. The finally block still closes the
                // reader and exits the monitor.
                if (!dr.HasRows)
                {
                    return null;
                }
                else
                {
                    int cellCount = dr.FieldCount;
                    ArrayList lis = new ArrayList();
                    while (dr.Read())
                    {
                        String[] line = new String[cellCount];
                        for (int i = 0; i < cellCount; i++)
                        {
                            try
                            {
                                // Each cell becomes its string form. SQL NULL arrives as DBNull,
                                // whose ToString is an empty string, and a cell whose read throws
                                // is logged and left null.
                                line[i] = dr.GetValue(i).ToString();
                            }
                            catch (Exception exi)
                            {
                                KLogs.error(exi, sql);
                            }
                        }
                        lis.Add(line);
                    }
                    // Rows go into the ArrayList first because their count is unknown until the
                    // reader ends. For example, two rows of three columns become a 2×3 jagged
                    // array.
                    String[][] result = new String[lis.Count][];
                    int j = 0;
                    foreach (String[] line in lis)
                    {
                        result[j] = line;
                        j++;
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);
                // Null on any error, the same value as for no rows.
                return null;
            }
            finally
            {
                if (null != dr)
                {
                    dr.Close();
                }
                if (null != conn)
                {
                    Monitor.Exit(conn);
                }
            }
        }
        public static List<Dictionary<String, Object>> execuQueryJSON(String dbname, String sql)
        {
            return execuQueryJSON(dbname, sql, null);
        }
        public static List<Dictionary<String, Object>> execuQueryJSON(String dbname, String sql, params Object[] datas)
        {
            SQLiteConnection conn = null;
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            // The list is created before the query runs, so an error after some rows returns the
            // rows read so far. Only the no-row case returns null.
            List<Dictionary<string, Object>> ob_list = new List<Dictionary<string, Object>>();
            try
            {
                conn = KDatabase.GetInstance().GetReadConnection(dbname);
                Monitor.Enter(conn);
                cmd = new SQLiteCommand(sql, conn);
                if (null != datas)
                {
                    SQLiteParameter[] param = new SQLiteParameter[datas.Length];
                    for (int i = 0; i < datas.Length; i++)
                    {
                        param[i] = new SQLiteParameter("@" + (i + 1), datas[i]);
                    }
                    cmd.Parameters.AddRange(param);
                }
                dr = cmd.ExecuteReader();
                if (!dr.HasRows)
                {
                    return null;
                }
                else
                {
                    int cellCount = dr.FieldCount;

                    while (dr.Read())
                    {
                        Dictionary<string, Object> ob = new Dictionary<string, object>();
                        for (int i = 0; i < cellCount; i++)
                        {
                            // Keys are column names and values are the raw provider objects, with
                            // DBNull for SQL NULL. Two columns with the same name make Add throw,
                            // which ends the read; the earlier complete rows are kept.
                            ob.Add(dr.GetName(i), dr.GetValue(i));
                        }
                        ob_list.Add(ob);
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);
            }
            finally
            {
                if (null != dr)
                {
                    dr.Close();
                }
                if (null != conn)
                {
                    Monitor.Exit(conn);
                }
            }
            return ob_list;
        }

        public static void execute(String dbname, String sql)
        {
            SQLiteConnection conn = null;
            try
            {
                // GetConnection takes the writer lock. The finally block calls ReleaseConn on
                // every path, including the early return for a null connection.
                conn = KDatabase.GetInstance().GetConnection(dbname);
                if (null == conn)
                {
                    return;
                }
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);

            }
            finally
            {
                KDatabase.GetInstance().ReleaseConn(dbname);
            }
        }

        public static void execute(String dbname, String sql, params Object[] datas)
        {
            SQLiteConnection conn = null;
            try
            {
                conn = KDatabase.GetInstance().GetConnection(dbname);
                if (null == conn)
                {
                    return;
                }
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                if (null != datas)
                {
                    SQLiteParameter[] param = new SQLiteParameter[datas.Length];
                    for (int i = 0; i < datas.Length; i++)
                    {
                        // Values bind as @1, @2 and so on in array order, the same naming as the
                        // query helpers use.
                        param[i] = new SQLiteParameter("@" + (i + 1), datas[i]);
                    }
                    cmd.Parameters.AddRange(param);
                }
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);
            }
            finally
            {
                KDatabase.GetInstance().ReleaseConn(dbname);
            }
        }

        public static void execute(String dbname, String sql, Object[][] datas)
        {
            SQLiteConnection conn = null;
            SQLiteTransaction trans = null;
            try
            {
                // All rows run on one command inside one transaction while the writer lock is
                // held. If any exception occurs, Commit is never reached.
                conn = KDatabase.GetInstance().GetConnection(dbname);
                if (null == conn)
                {
                    return;
                }
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                // The transaction begins before the loop, so a null datas still opens and commits
                // an empty transaction.
                trans = conn.BeginTransaction();
                cmd.Transaction = trans;
                if (null != datas)
                {
                    foreach (Object[] odata in datas)
                    {
                        SQLiteParameter[] param = new SQLiteParameter[odata.Length];
                        for (int i = 0; i < odata.Length; i++)
                        {
                            param[i] = new SQLiteParameter("@" + (i + 1), odata[i]);
                        }
                        cmd.Parameters.AddRange(param);
                        // Each inner array adds its values as @1, @2 and so on, and the statement
                        // runs once for each inner array.
                        cmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);

            }
            finally
            {
                // Disposing a transaction that was not committed rolls it back, so a failed row
                // leaves the write connection outside any transaction.
                if (null != trans)
                {
                    trans.Dispose();
                }
                KDatabase.GetInstance().ReleaseConn(dbname);
            }
        }

        /// <summary>
        /// Runs on a connection the caller supplies, takes no monitor or writer lock and does not
        /// close the connection, so any ordering between threads is the caller's job. Results
        /// follow the other execuQueryJSON overload: null for no rows, and the rows read so far on
        /// error.
        /// </summary>
        public static List<Dictionary<String, Object>> execuQueryJSON(String sql, SQLiteConnection conn)
        {
            SQLiteCommand cmd = null;
            SQLiteDataReader dr = null;
            List<Dictionary<string, Object>> ob_list = new List<Dictionary<string, Object>>();
            try
            {
                cmd = new SQLiteCommand(sql, conn);
                dr = cmd.ExecuteReader();
                if (!dr.HasRows)
                {
                    return null;
                }
                else
                {
                    int cellCount = dr.FieldCount;

                    while (dr.Read())
                    {
                        Dictionary<string, Object> ob = new Dictionary<string, object>();
                        for (int i = 0; i < cellCount; i++)
                        {
                            ob.Add(dr.GetName(i), dr.GetValue(i));
                        }
                        ob_list.Add(ob);
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);
            }
            finally
            {
                if (null != dr)
                {
                    dr.Close();
                }

            }
            return ob_list;
        }
        /// <summary>
        /// Uses the same positional parameter naming, takes no lock and leaves conn open. Errors
        /// are only logged, so the caller cannot tell success from failure.
        /// </summary>
        public static void execute(String sql, Object[] datas, SQLiteConnection conn)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                if (null != datas)
                {
                    SQLiteParameter[] param = new SQLiteParameter[datas.Length];
                    for (int i = 0; i < datas.Length; i++)
                    {
                        param[i] = new SQLiteParameter("@" + (i + 1), datas[i]);
                    }
                    cmd.Parameters.AddRange(param);
                }
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);
            }
        }

        /// <summary>
        /// Same as the overload above, but without parameters.
        /// </summary>
        public static void execute(String sql, SQLiteConnection conn)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KLogs.error(ex, sql);

            }
        }
    }
}
