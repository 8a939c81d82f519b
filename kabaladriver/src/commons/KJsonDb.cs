/*
 * Keeps one file per record under a table directory, which sits under the path in the
 * filedb.data.home environment variable or, if that is unset or empty, under datas/filedb in the
 * current directory. Each file is named by KStringTools.ToMD5 of the lowercased id and holds a
 * JSON object with the original id and the record's data text. upsets reads that data text, parses
 * it as a map, merges or removes keys, and writes it back through saveJson, while getKey reads one
 * field the same way. ids walks the table directory and recovers the original ids from the files.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace commons
{
    public  class KJsonDb
    {
        /// <summary>
        /// Only saveJson passes true for createnotexitst, so reads, deletes and listings never
        /// create a table directory.
        /// </summary>
        private static string getTableHome(string table, bool createnotexitst)
        {
            string dbhome = System.Environment.GetEnvironmentVariable("filedb.data.home");
            if (dbhome == null || dbhome.Length == 0)
            {
                dbhome = System.Environment.CurrentDirectory + "/datas/filedb";
            }
            string tablehome = dbhome + "/" + table;
            if (createnotexitst && !KFileTools.isDir(tablehome))
            {
                KFileTools.createDirs(tablehome);
            }
            return tablehome;
        }
        private static string getTableRowFile(string table, bool createnotexitst, string id)
        {
            return getTableHome(table, createnotexitst) + "/" + KJsonDb.IdHash(id);
        }

        /// <summary>
        /// Ids that differ only in case map to the same file, so "User1" and "user1" share one
        /// record, and the stored id keeps the case of the last save.
        /// </summary>
        private static string IdHash(string id)
        {
            return KStringTools.ToMD5(id.ToLower());
        }

        private static void saveJson(string table, string id, String text)
        {
            // The whole file is overwritten, so any earlier data for this id is replaced rather
            // than merged.
            string file = getTableRowFile(table, true, id);
            var record = new Dictionary<String, Object>();
            record.Add("id", id);
            record.Add("data", text);
            KFileTools.writeContentUTF8(file, KJsonTools.Map2Json(record));
        }
        public static string readJson(string table, string id)
        {
            string file = getTableRowFile(table, false, id);
            if (!KFileTools.isFile(file))
            {
                // A missing record yields an empty string, not null, which upsets and getKey treat
                // as a record with no fields.
                return "";
            }
            var record = KJsonTools.Json2Map(KFileTools.readContentUTF8(file));
            if (record.ContainsKey("data"))
            {
                return record["data"].ToString();
            }
            return "";
        }

        public static void del(string table, string id)
        {
            string file = getTableRowFile(table, false, id);
            if (KFileTools.isFile(file))
            {
                // delete 
                KFileTools.deleteFile(file);
            }
        }

        public static List<String> ids(string table)
        {
            var dir = getTableHome(table, false);
            String[][] entries = KFileTools.getDirList(dir, false, true);
            if (entries == null || entries.Length == 0)
            {
                // Returns null, not an empty list, when the directory listing is null or has no
                // entries, so callers must check for null.
                return null;
            }
            var list = new List<String>();
            foreach (var entry in entries)
            {
                // The first element of each entry is taken as the file name, which is the hashed
                // id, so the real id has to be read from inside the file.
                var hashid = entry[0];
                var file = dir + "/" + hashid;
                // 判断是不是文件
                if (KFileTools.isFile(file))
                {
                    var json = KJsonTools.Json2Map(KFileTools.readContentUTF8(file));
                    if (json.ContainsKey("id"))
                    {
                        list.Add(json["id"].ToString());
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Wraps a single key; passing an empty jsonval removes that key instead of storing it.
        /// </summary>
        public static void upset(string table, string id, string jsonkey, string jsonval)
        {
            var dic = new Dictionary<string, object>();
            dic.Add(jsonkey, jsonval);
            upsets(table, id, dic);
        }
        public static void upsets(string table, string id, Dictionary<string, object> upjson)
        {
            string text = readJson(table, id);
            Dictionary<string, object> fields = new Dictionary<string, object>();
            if (text != null && text.Length > 0)
            {
                fields = KJsonTools.Json2Map(text);
            }
            foreach (var entry in upjson)
            {
                // For example, {"name": ""} removes "name" from the record, while a non-string
                // value is always stored.
                if (entry.Value == null || (entry.Value is String && entry.Value.ToString().Length == 0))
                {
                    // 空值 则剃掉这个key
                    fields.Remove(entry.Key);
                    continue;
                }
                if (fields.ContainsKey(entry.Key))
                {
                    fields[entry.Key] = entry.Value;
                }
                else
                {
                    fields.Add(entry.Key, entry.Value);
                }
            }

            // The merged record is logged in full before it is written.
            KLogs.info("upsets-save", KJsonTools.Map2Json(fields));
            // write back
            saveJson(table, id, KJsonTools.Map2Json(fields));
        }

        public static string getKey(string table, string id, string jsonkey)
        {
            string text = readJson(table, id);
            Dictionary<string, object> fields = new Dictionary<string, object>();
            if (text != null && text.Length > 0)
            {
                fields = KJsonTools.Json2Map(text);
            }
            if (fields.ContainsKey(jsonkey))
            {
                return fields[jsonkey].ToString();
            }
            // A key that is absent, or a record that does not exist, both give an empty string.
            return "";
        }
    }
}
