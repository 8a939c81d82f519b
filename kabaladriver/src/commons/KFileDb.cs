/*
 * Stores string values as one JSON file per row, in a directory per table. The data home comes
 * from the filedb.data.home environment variable, or else the current directory's datas/filedb.
 * Each row file is named by the MD5 of the lowercased id and holds {"key": id, "val": value}. set
 * writes or deletes rows, get and its JSON helpers read the val back, and ids lists a table by
 * reading every row file's key field.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace commons
{
    public class KFileDb
    {

        //////////////////////////////////////////////////////////////////
        /// 基础功能函数
        /// 
        private static string getTableHome(string table, bool createnotexitst)
        {
            // The environment variable is read on every call, so changing it while running
            // redirects later reads and writes.
            string dbhome = Environment.GetEnvironmentVariable("filedb.data.home");
            if (dbhome == null || dbhome.Length == 0)
            {
                dbhome = Environment.CurrentDirectory + "/datas/filedb";
            }

            string tablehome = dbhome + "/" + table;

            if ((createnotexitst) && KFileTools.isDir(tablehome) == false)
            {
                KFileTools.createDirs(tablehome);
            }
            return tablehome;
        }
        private static string getTableRowFile(string table, bool createnotexitst, string id)
        {
            return getTableHome(table, createnotexitst) + "/" + IdHash(id);
        }
        /// <summary>
        /// Lowercasing before hashing makes ids case-insensitive: "Abc" and "abc" map to the same
        /// file, and the file keeps whichever spelling was last written in its key field.
        /// </summary>
        private static string IdHash(string id)
        {
            return KStringTools.ToMD5(id.ToLower());
        }

        //////////////////////////////////////////////////////////////////


        //////////////////////////////////////////////////////////////////
        /// 经典功能函数
        /// 
        public static void set(string table, string id, string val)
        {
            string file = getTableRowFile(table, true, id);
            // A null or empty value deletes the row instead of storing it, so get then returns ""
            // just as for a row never written.
            if (val == null || val.Length == 0)
            {
                KFileTools.deleteFile(file);
                return;
            }
            else
            {
                 
                Dictionary<string, string> writedata = new Dictionary<string, string>();
                writedata.Add("key", id);
                writedata.Add("val", val);
                KFileTools.writeContentUTF8(file, KJsonTools.ObjectToJson(writedata));
            }

        }
        /// <summary>
        /// The map is stored as a JSON string inside val, and getJson and getValue parse it back.
        /// </summary>
        public static void set(string table, string id, Dictionary<string, object> datas)
        {
            set(table, id, KJsonTools.Map2Json(datas));
        }

        public static string get(string table, string id)
        {
            // Passing false avoids creating the table directory just to read from it.
            string file = getTableRowFile(table, false, id);
            if (KFileTools.isFile(file) == false)
            {
                return "";
            }
            string val = KFileTools.readContentUTF8(file);
            Dictionary<string, object> vals = KJsonTools.Json2Map(val);
            if (vals.ContainsKey("val"))
            {
                return vals["val"].ToString();
            }
            return "";
        }

        public static void del(string table, string id)
        {
            string file = getTableRowFile(table, false, id);
            if (KFileTools.isFile(file))
            {
                KFileTools.deleteFile(file);
            } 
        }

        public static Dictionary<string, object> getJson(string table, string id)
        {
            string json = get(table, id);
            // An empty get result means a missing row, and that returns null rather than an empty
            // map.
            if (json != null && json.Length > 0)
            {
                return KJsonTools.Json2Map(json);
            }
            return null;
        }


        public static string getValue(string table, string id, string key)
        {
            Dictionary<string, object> dict = getJson(table, id);
            if(dict == null || dict.Count==0 || dict.ContainsKey(key)==false)
            {
                return "";
            }
            return dict[key].ToString();
        }

        public static List<string> ids(string table)
        {
            string tablehome = getTableHome(table, false);
            string[][] tablefilelist = KFileTools.getDirList(tablehome, false, true);
            // Returns null, not an empty list, when the listing is null or empty; files without a
            // key field are skipped.
            if(tablefilelist == null || tablefilelist.Length==0)
            {
                return null;
            }
            List< string > ids = new List<string>();
            for(var i=0; i<tablefilelist.Length; i++)
            {
                string filename = tablefilelist[i][0];
                string filepath = tablehome + "/" + filename;
                if (KFileTools.isFile(filepath))
                {
                    String content = KFileTools.readContentUTF8(filepath);
                    Dictionary<string, object> kvmap = KJsonTools.Json2Map(content);
                    if (kvmap.ContainsKey("key"))
                    {
                        ids.Add(kvmap["key"].ToString());
                    }
                }
            }
            return ids;
        }
        //////////////////////////////////////////////////////////////////
    }
}
