/*
 * Holds the result lists of one local-versus-cloud directory compare, plus a LevelDB store of
 * space nodes for that compare. The store's name is built from KStringTools.randomId() in the
 * constructor, so each instance has its own. Nodes are saved as JSON under lower-cased paths and
 * can then be fetched, tested for or listed. Store errors go to the sync logger and become null or
 * false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;

namespace kabaladriver
{
    class FileSyncCompareStat
    {

        //同时存在于云空间与本地文件
        public List<String> BothFiles;

        //本地文件
        public List<String> OnlyLocalFiles;

        //云空间文件
        public List<String> OnlyServerFiles;

        //本地目录
        public List<String> OnlyLocalDirs;

        //云空间目录
        public List<String> OnlyServerDirs;

        private String leveldb = "";
        public FileSyncCompareStat()
        {
            this.leveldb = "KCOMPARE_" + KStringTools.randomId();
        }

        /// <summary>
        /// Keeps the caller's list references without copying them, so Clear also empties the
        /// caller's lists.
        /// </summary>
        public void setDiffObject(List<String> BothFiles, List<String> OnlyLocalFiles, List<String> OnlyServerFiles, List<String> OnlyLocalDirs, List<String> OnlyServerDirs)
        {
            this.BothFiles = BothFiles;
            this.OnlyLocalFiles = OnlyLocalFiles;
            this.OnlyServerFiles = OnlyServerFiles;
            this.OnlyLocalDirs = OnlyLocalDirs;
            this.OnlyServerDirs = OnlyServerDirs;
        }

        /// <summary>
        /// Keys are lower-cased, so two nodes whose paths differ only in case share one key and the
        /// later node wins.
        /// </summary>
        public void SaveSpaceNodeToLeveldb(List<Spacenode> nodes)
        {
            try
            {
                if (nodes != null && nodes.Count > 0)
                {
                    foreach(Spacenode node in nodes)
                    {
                        KLeveldb.set(this.leveldb, node.path.ToLower(), KJsonTools.ObjectToJson(node));
                    }
                }
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e);
            }
        }

        /// <summary>
        /// The lookup lower-cases the path the same way, so any casing finds the stored node; an
        /// exception gives null.
        /// </summary>
        public Spacenode GetSpaceNodeInLeveldb(String spacepath)
        {
            try
            {
                return KJsonTools.JsonToObject<Spacenode>(KLeveldb.get(this.leveldb, spacepath.ToLower()));
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e);
            }
            return null;
        }

        public bool ExistInLeveldb(String spacepath)
        {
            try
            {
                String json = KLeveldb.get(this.leveldb, spacepath.ToLower());
                // A stored empty string counts as absent.
                return (json != null) && (json.Length > 0) ? true : false;
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e);
            }
            return false;
        }

        /// <summary>
        /// Returns the lower-cased keys, not the nodes' original paths; on failure it returns null,
        /// unlike the empty list it returns for an empty store.
        /// </summary>
        public List<String> GetPathsInLeveldb()
        {
            try
            {
                IEnumerable<KeyValuePair<String, String>> datas = KLeveldb.alldatas(this.leveldb);
                List<string> result = new List<string>();
                foreach (KeyValuePair<String, String> pair in datas.ToList())
                {
                    result.Add(pair.Key);
                }
                return result;
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e);
            }
            return null;
        }

        /// <summary>
        /// The database is deleted first; if that throws, the lists are left as they were.
        /// </summary>
        public void Clear()
        {
            try
            {
                KLeveldb.deleteDB(this.leveldb);
                if (this.BothFiles != null)
                {
                    BothFiles.Clear();
                }
                if (this.OnlyLocalFiles != null)
                {
                    OnlyLocalFiles.Clear();
                }
                if (this.OnlyServerFiles != null)
                {
                    OnlyServerFiles.Clear();
                }
                if (this.OnlyLocalDirs != null)
                {
                    OnlyLocalDirs.Clear();
                }
                if (this.OnlyServerDirs != null)
                {
                    OnlyServerDirs.Clear();
                }
            }
            catch (Exception e)
            {
                KGlobal.getSyncLogger().kerror(e);
            }
        }
        
    }

}
