/*
 * Runs SQL against SQLite database files named by path, opening a fresh connection for each call
 * and closing it in a finally block before returning. Every public method takes the same static
 * lock first, so within one process only one statement runs at a time, whichever file it targets.
 * Most database errors are passed to KLogs.error with the SQL and then swallowed, so callers see
 * null, 0, an empty list or nothing at all. Queries return either a jagged string array or a list
 * of column-name dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Stateless static helpers; the only shared member is the lock below.
    /// </summary>
    public class KSQLiteTools
    {
        /// <summary>
        /// Shared by every public method, so even calls against different database files wait for
        /// each other.
        /// </summary>
        private static readonly object objectlock = new object();
        /// <summary>
        /// A relative name that is not an existing file resolves against the current directory, so
        /// it can point somewhere else once the working directory changes; an absolute one is kept.
        /// </summary>
        private static SQLiteConnection getConnection(string dbname)
        {
            string url = dbname;
            if (!KFileTools.isFile(dbname))
            {
                url = System.IO.Path.Combine(Environment.CurrentDirectory, dbname);
            }
            // The resolved path is the only connection setting; the caller owns the opened
            // connection and must close it.
            SQLiteConnection db = new SQLiteConnection("Data Source=" + url);
            db.Open();
            return db;
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any quote inside it, so a"b becomes "a""b";
        /// null gives an empty string.
        /// </summary>
        private static string quoteName(string name)
        {
            if (name == null)
                return "";
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Dropping a table that does not exist fails inside execute, which logs the error rather
        /// than throwing it.
        /// </summary>
        public static void deleteTable(string dbname, string tablename)
        {
            execute(dbname, "drop table " + quoteName(tablename));
        }

        /// <summary>
        /// count(*) always yields one row when the table exists, even if it is empty, so only a
        /// failed query makes execuQuery return null and this return false.
        /// </summary>
        public static bool existTable(string dbname, string tablename)
        {
            string[][] res = execuQuery(dbname, "select count(*) from " + quoteName(tablename));
            if (res != null)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Despite the name, the result is the affected-row count that ExecuteNonQuery reports, or
        /// 0 after a logged failure.
        /// </summary>
        public static int countQuery(string dbname, string sql)
        {
            lock (objectlock)
            {
                SQLiteConnection dbcon = null;
                SQLiteCommand mycommand = null;
                SQLiteDataReader dr = null;
                try
                {
                    dbcon = getConnection(dbname);
                    mycommand = new SQLiteCommand(sql, dbcon);
                    return mycommand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    KLogs.error(e, sql);
                    return 0;
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (dbcon != null) dbcon.Close();
                }
            }
        }


        /// <summary>
        /// Each fields entry is read as name, type and optional size, so every row needs at least
        /// three elements; a table that already exists is left unchanged.
        /// </summary>
        public static void createTable(string dbname, string tablename, string[][] fields)
        {
            lock (objectlock)
            {
                SQLiteConnection dbcon = null;
                StringBuilder sql = new StringBuilder();
                try
                {
                    dbcon = getConnection(dbname);
                    sql.Append("create table IF NOT EXISTS ").Append(quoteName(tablename)).Append(" (");
                    if (fields != null)
                    {
                        for (int i = 0; i < fields.Length; i++)
                        {
                            // Column names and types are appended as given, without quoteName, so
                            // the caller must supply valid SQL text.
                            sql.Append(fields[i][0]).Append(" ").Append(fields[i][1]).Append(" ");
                            // A size entry of "50" gives a column such as name varchar (50); a
                            // null or empty size adds nothing.
                            if (fields[i][2] != null && fields[i][2].Length > 0)
                                sql.Append("(" + fields[i][2] + ")");
                            if (i < (fields.Length - 1))
                                sql.Append(" , ");
                        }
                    }
                    sql.Append(" )");
                    SQLiteCommand mycommand = new SQLiteCommand(sql.ToString(), dbcon);
                    mycommand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Errors are logged with the statement built so far and are not rethrown.
                    KLogs.error(e, sql);
                }
                finally
                {
                    if (dbcon != null)
                        dbcon.Close();
                }
            }
        }


        /// <summary>
        /// Reads every row into memory as strings, one inner array per row with one entry per
        /// result column.
        /// </summary>
        public static string[][] execuQuery(string dbname, string sql)
        {
            lock (objectlock)
            {
                SQLiteConnection dbcon = null;
                SQLiteCommand mycommand = null;
                SQLiteDataReader dr = null;
                try
                {
                    dbcon = getConnection(dbname);
                    mycommand = new SQLiteCommand(sql, dbcon);
                    dr = mycommand.ExecuteReader();
                    // An empty result returns null, the same value returned after a failure, so
                    // callers cannot tell the two cases apart.
                    if (!dr.HasRows)
                        return null;
                    int count = dr.FieldCount;
                    ArrayList list = new ArrayList();
                    while (dr.Read())
                    {
                        string[] row = new string[count];
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                // A SQL NULL comes back as DBNull, whose ToString gives an empty
                                // string.
                                row[i] = dr.GetValue(i).ToString();
                            }
                            catch (Exception e)
                            {
                                // If one cell cannot be read, that entry stays null and the rest
                                // of the row is still filled.
                                KLogs.error(e, sql);
                            }
                        }
                        list.Add(row);
                    }
                    // The ArrayList holds untyped rows, so they are copied into a string[][] in
                    // read order.
                    string[][] datas = new string[list.Count][];
                    int n = 0;
                    foreach (string[] values in list)
                    {
                        datas[n] = values;
                        n++;
                    }
                    return datas;
                }
                catch (Exception e)
                {
                    KLogs.error(e, sql);
                    return null;
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (dbcon != null) dbcon.Close();
                }
            }
        }

        /// <summary>
        /// Same query flow as execuQuery, but each row becomes a dictionary from column name to the
        /// raw value the reader returned, with no string conversion.
        /// </summary>
        public static List<Dictionary<string, object>> execuQueryJSON(string dbname, string sql)
        {
            lock (objectlock)
            {
                SQLiteConnection dbcon = null;
                SQLiteCommand mycommand = null;
                SQLiteDataReader dr = null;
                List<Dictionary<string, object>> lists = new List<Dictionary<string, object>>();
                try
                {
                    dbcon = getConnection(dbname);
                    mycommand = new SQLiteCommand(sql, dbcon);
                    dr = mycommand.ExecuteReader();
                    // No rows gives null, while a failure gives the list built so far, which may
                    // be empty.
                    if (!dr.HasRows)
                        return null;
                    int count = dr.FieldCount;
                    while (dr.Read())
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        for (int i = 0; i < count; i++)
                        {
                            // Dictionary.Add throws on a repeated column name, such as two
                            // unaliased count(*) columns; the catch logs it and the partial list
                            // is returned.
                            item.Add(dr.GetName(i), dr.GetValue(i));
                        }
                        lists.Add(item);
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, sql);
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (dbcon != null) dbcon.Close();
                }
                return lists;
            }
        }

        /// <summary>
        /// Runs one statement with no parameters and discards the affected-row count.
        /// </summary>
        public static void execute(string dbname, string sql)
        {
            lock (objectlock)
            {
                // The connection is opened outside the try, so a failure to open reaches the
                // caller instead of being logged.
                SQLiteConnection dbcon = getConnection(dbname);
                try
                {
                    SQLiteCommand mycommand = new SQLiteCommand(sql, dbcon);
                    mycommand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    KLogs.error(e, sql);
                }
                finally
                {
                    dbcon.Close();
                }
            }
        }

        public static void execute(string dbname, string sql, object[] datas)
        {
            lock (objectlock)
            {
                SQLiteConnection dbcon = getConnection(dbname);
                try
                {
                    SQLiteCommand mycommand = new SQLiteCommand(sql, dbcon);
                    if (datas != null)
                    {
                        SQLiteParameter[] parms = new SQLiteParameter[datas.Length];
                        for (int i = 0; i < datas.Length; i++)
                        {
                            // Index 0 becomes @1, so { "a", 5 } binds "a" to @1 and 5 to @2; a
                            // null datas sends the statement without parameters.
                            parms[i] = new SQLiteParameter("@" + (i + 1), datas[i]);
                        }
                        mycommand.Parameters.AddRange(parms);
                    }
                    mycommand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    KLogs.error(e, sql);
                }
                finally
                {
                    dbcon.Close();
                }
            }

        }

    }
}
