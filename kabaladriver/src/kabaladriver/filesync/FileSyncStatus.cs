/*
 * Tracks each file's sync status in three in-memory dictionaries keyed by normalized path:
 * uploading, waiting to upload, and conflict. A path found in none of them reads as uploaded, so
 * removing a path's entries marks it as synced. setFileStatus removes a path from all three before
 * adding it to the matching one, so it leaves the path in at most one cache. Lookups check
 * uploading first, then waiting, then conflict. Folder queries report the first of these statuses
 * found for any file below the folder.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace kabaladriver.filesync
{
    class FileSyncStatus
    {
        /// <summary>
        /// 所有文件的状态列表
        /// 分为四种状态：
        /// 未有记录表示已成功同步：uploaded
        /// 等待上传：waitupload
        /// 上传中：uploading
        /// 冲突：conflict
        /// 
        /// 等待上传和上传中是一种过渡状态，可理解为有任务需要处理
        /// </summary>
        public static Dictionary<string, string> CacheForUploading = new Dictionary<string, string>();
        /// <summary>
        /// Each value is the status name string, the same status the dictionary itself stands for.
        /// </summary>
        public static Dictionary<string, string> CacheForWait = new Dictionary<string, string>();
        public static Dictionary<string, string> CacheForConflict = new Dictionary<string, string>();


        /// <summary>
        /// The path is normalized here. setFileStatus does not normalize, so a direct call to it
        /// needs an already parsed path.
        /// </summary>
        internal static void AddOrUpdate(string localPath, FileStatus fileStatus)
        {
            localPath = KStringTools.ParsePath(localPath);
            setFileStatus(localPath, fileStatus.ToString());
        }

        internal static void RemoveStatus(string localPath)
        {
            try
            {
                localPath = KStringTools.ParsePath(localPath);
                CacheForConflict.Remove(localPath);
                CacheForWait.Remove(localPath);
                CacheForUploading.Remove(localPath);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }
        /// <summary>
        /// 删除一个目录下的所有的状态文件，当删除目录之前需要删除文件状态
        /// </summary>
        /// <param name="localpath"></param>
        internal static void RemoveAllDirStatus(string localpath)
        {
            try
            {
                // The trailing "/" limits removal to entries below the folder: "/a/b/" matches
                // "/a/b/x" but not "/a/bc" or "/a/b" itself. Each dictionary is copied with ToList
                // so entries can be removed while iterating.
                localpath = KStringTools.ParsePath(localpath) + "/";
                foreach (KeyValuePair<string, string> item in CacheForConflict.ToList())
                {
                    if (item.Key.StartsWith(localpath))
                    {
                        CacheForConflict.Remove(item.Key);
                    }
                }
                foreach (KeyValuePair<string, string> item in CacheForWait.ToList())
                {
                    if (item.Key.StartsWith(localpath))
                    {
                        CacheForWait.Remove(item.Key);
                    }
                }
                foreach (KeyValuePair<string, string> item in CacheForUploading.ToList())
                {
                    if (item.Key.StartsWith(localpath))
                    {
                        CacheForUploading.Remove(item.Key);
                    }
                }
            }
            catch (Exception e)
            {

                KLogs.error(e);
            }
        }

        /// <summary>
        /// The priority is uploading, then waitupload, then conflict. For example, a folder holding
        /// one conflicting file and one waiting file reports waitupload. An error or no match
        /// returns uploaded.
        /// </summary>
        internal static string findDirStatus(string path)
        {
            try
            {
                path = KStringTools.ParsePath(path) + "/";
                foreach (KeyValuePair<string, string> item in CacheForUploading.ToList())
                {
                    if (item.Key.StartsWith(path))
                    {
                        return FileStatus.uploading.ToString();
                    }
                }
                foreach (KeyValuePair<string, string> item in CacheForWait.ToList())
                {
                    if (item.Key.StartsWith(path))
                    {
                        return FileStatus.waitupload.ToString();
                    }
                }
                foreach (KeyValuePair<string, string> item in CacheForConflict.ToList())
                {
                    if (item.Key.StartsWith(path))
                    {
                        return FileStatus.conflict.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return FileStatus.uploaded.ToString();

        }

        /// <summary>
        /// path is used as given, so it must already be in ParsePath form to match keys added
        /// through AddOrUpdate.
        /// </summary>
        internal static string getFileStatus(string path)
        {
            try
            {
                if (CacheForUploading.ContainsKey(path))
                {
                    return FileStatus.uploading.ToString();
                }
                if (CacheForWait.ContainsKey(path))
                {
                    return FileStatus.waitupload.ToString();
                }
                if (CacheForConflict.ContainsKey(path))
                {
                    return FileStatus.conflict.ToString();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
           
            return FileStatus.uploaded.ToString();
        }
        private static Dictionary<string, string> GetCacheByFileStatus(string fileStatus) {
            if (FileStatus.conflict.ToString().Equals(fileStatus))
            {
                return CacheForConflict;
            }
            if (FileStatus.uploading.ToString().Equals(fileStatus))
            {
                return CacheForUploading;
            }
            if (FileStatus.waitupload.ToString().Equals(fileStatus))
            {
                return CacheForWait;
            }
            // Any other status, including uploaded, maps to no cache.
            return null;
        }

        internal static void setFileStatus(string localPath, string fileStatus)
        {
            try
            {
                CacheForConflict.Remove(localPath);
                CacheForWait.Remove(localPath);
                CacheForUploading.Remove(localPath);
                // With a null cache the path is only removed, which makes it read as uploaded.
                Dictionary<string, string> cache = GetCacheByFileStatus(fileStatus);
                if (cache != null)
                {
                    // Add cannot hit an existing key, because the three Remove calls above cleared
                    // this path.
                    cache.Add(localPath, fileStatus);
                }
            }
            catch (Exception e) {
                KLogs.error(e);
            }

        }

    }
}
