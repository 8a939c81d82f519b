using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace kabaladriver.dokan
{
    /// <summary>
    /// The drive's view of the server. Nodes and folder listings are kept in two named caches for
    /// 30 seconds, the same time DokanPath keeps a resolved path; every server change made here
    /// drops the entries it makes stale.
    /// </summary>
    class DokanFile
    {
        /// <summary>
        /// None: nobody holds the lock. Othrer: another user holds it. Self: the signed-in user
        /// holds it.
        /// </summary>
        public enum LockStatus
        {
            None, Othrer, Self
        }

        /// <summary>
        /// 节点缓存 spacepath => Spacenode
        /// </summary>
        private static string NodeCache = "dokanfile.node";

        /// <summary>
        /// 目录子节点缓存 spacepath => List&lt;Spacenode&gt;
        /// </summary>
        private static string DirCache = "dokanfile.dir";

        private static int CacheSeconds = 30;

        public static void Init()
        {
            KCacheTools.registerCache(NodeCache, CacheSeconds);
            KCacheTools.registerCache(DirCache, CacheSeconds);
        }

        private static void PutNode(Spacenode node)
        {
            if (null != node)
            {
                KCacheTools.setMyCache(NodeCache, node.path, node);
            }
        }

        #region 节点

        public static Spacenode GetSpaceNode(string spacepath)
        {
            return GetSpaceNode(spacepath, false);
        }

        /// <summary>
        /// refresh skips the cache and asks the server. A path the server does not have gives null
        /// and is not cached.
        /// </summary>
        public static Spacenode GetSpaceNode(string spacepath, bool refresh)
        {
            if (!refresh)
            {
                Spacenode cnode = GetSpacenodeFormCache(spacepath);
                if (null != cnode)
                {
                    return cnode;
                }
            }
            Spacenode node = KabalaSpace.getnode(spacepath, true);
            if (null == node)
            {
                KCacheTools.removeMyCache(NodeCache, spacepath);
            }
            PutNode(node);
            return node;
        }

        /// <summary>
        /// Never asks the server: null when the node is not cached.
        /// </summary>
        public static Spacenode GetSpacenodeFormCache(string spacepath)
        {
            if (null == spacepath || spacepath.Length == 0)
            {
                return null;
            }
            return KCacheTools.getMyCache(NodeCache, spacepath) as Spacenode;
        }

        /// <summary>
        /// Drops the node, its own listing and its parent's listing.
        /// </summary>
        public static void CleanFileCache(string spacepath)
        {
            KCacheTools.removeMyCache(NodeCache, spacepath);
            KCacheTools.removeMyCache(DirCache, spacepath);
            KCacheTools.removeMyCache(DirCache, KFileTools.getParentPath(spacepath));
        }

        /// <summary>
        /// As CleanFileCache, and the same for every cached entry below the folder.
        /// </summary>
        public static void CleanDirCache(string spacepath)
        {
            List<Spacenode> childs = KCacheTools.getMyCache(DirCache, spacepath) as List<Spacenode>;
            if (null != childs)
            {
                foreach (Spacenode child in childs)
                {
                    CleanDirCache(child.path);
                }
            }
            CleanFileCache(spacepath);
        }

        public static bool IsSpaceRoot(string spacepath)
        {
            List<SessionSpace> slist = KabalaSession.listspaces();
            for (int i = 0; i < slist.Count; i++)
            {
                if (KStringTools.eq(KFileTools.parsePath(spacepath), slist[i].spaceroot))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region 目录列表

        /// <summary>
        /// The cached listing, or the server's when none is cached.
        /// </summary>
        public static List<Spacenode> ListChildren(string spacepath)
        {
            List<Spacenode> childs = KCacheTools.getMyCache(DirCache, spacepath) as List<Spacenode>;
            if (null != childs)
            {
                return childs;
            }
            return ListChildrenFromSpace(spacepath);
        }

        /// <summary>
        /// Always asks the server; the listing and each child node are cached.
        /// </summary>
        public static List<Spacenode> ListChildrenFromSpace(string spacepath)
        {
            List<Spacenode> childs = KabalaSpace.listdir(spacepath, true, true, true);
            if (null != childs)
            {
                KCacheTools.setMyCache(DirCache, spacepath, childs);
                foreach (Spacenode child in childs)
                {
                    PutNode(child);
                }
            }
            return childs;
        }

        /// <summary>
        /// One folder per space shown on the drive, named by the space. A space folder that is in
        /// the work directory (DokanCtrl.createSpaceIcon makes them) is described from there.
        /// </summary>
        public static IList<KFileInformation> ListFileInfoFromRoot()
        {
            IList<KFileInformation> list = new List<KFileInformation>();
            List<SessionSpace> slist = KabalaSession.listspaces(KabalaSpaceflag.DESKTOP);
            for (int i = 0; i < slist.Count; i++)
            {
                KFileInformation fileinfo = GetFileInfoFromLocal(DokanPath.GetDokanWorkDirectory() + "/" + slist[i].spacename);
                if (null == fileinfo)
                {
                    fileinfo = new KFileInformation
                    {
                        Name = slist[i].spacename,
                        Attributes = FileAttributes.Directory,
                        Length = 0,
                        isfile = false
                    };
                }
                list.Add(fileinfo);
            }
            return list;
        }

        #endregion

        #region 文件信息

        /// <summary>
        /// Server times are milliseconds since 1970; the write time is the current version's.
        /// </summary>
        public static KFileInformation ParseFileInfoFromNode(Spacenode node)
        {
            DateTime vtime = KTimeTools.ConvertUnixToDateTime(node.getVtime());
            return new KFileInformation
            {
                Name = node.getShowName(),
                Length = node.isfile ? Math.Max(0, node.datasize) : 0,
                Attributes = node.isfile ? FileAttributes.Normal : FileAttributes.Directory,
                LastAccessTime = vtime,
                LastWriteTime = vtime,
                CreationTime = KTimeTools.ConvertUnixToDateTime(node.ctime),
                isfile = node.isfile
            };
        }

        /// <summary>
        /// Files are checked before folders. Null means neither exists in the cache.
        /// </summary>
        public static KFileInformation GetFileInfoFromLocal(string localpath)
        {
            FileInfo file = new FileInfo(localpath);
            if (file.Exists)
            {
                return new KFileInformation
                {
                    Name = KFileTools.getName(localpath),
                    Length = file.Length,
                    Attributes = file.Attributes,
                    LastAccessTime = file.LastAccessTime,
                    LastWriteTime = file.LastWriteTime,
                    CreationTime = file.CreationTime,
                    isfile = true
                };
            }

            DirectoryInfo dir = new DirectoryInfo(localpath);
            if (dir.Exists)
            {
                return new KFileInformation
                {
                    Name = KFileTools.getName(localpath),
                    Length = 0,
                    Attributes = dir.Attributes,
                    LastAccessTime = dir.LastAccessTime,
                    LastWriteTime = dir.LastWriteTime,
                    CreationTime = dir.CreationTime,
                    isfile = false
                };
            }
            return null;
        }

        public static KFileInformation GetFileInfoFromSpace(string spacepath)
        {
            Spacenode node = GetSpaceNode(spacepath);
            if (null == node)
            {
                return null;
            }
            return ParseFileInfoFromNode(node);
        }

        /// <summary>
        /// The ACL of the cached folder or file, or null when the path does not exist. Mono has no
        /// ACLs and throws PlatformNotSupportedException; that is answered with null too.
        /// </summary>
        public static FileSystemSecurity GetAttributes(string localpath)
        {
            try
            {
                if (KFileTools.isDir(localpath))
                {
                    return Directory.GetAccessControl(localpath);
                }
                else if (KFileTools.isFile(localpath))
                {
                    return File.GetAccessControl(localpath);
                }
            }
            catch (PlatformNotSupportedException)
            {
            }
            return null;
        }

        #endregion

        #region 服务器操作

        public static void CreateDirectory(string spacepath)
        {
            KabalaSpace.mkdir(spacepath, null);
            CleanFileCache(spacepath);
        }

        public static void Delete(string spacepath)
        {
            KabalaSpace.deletes(new List<string>() { spacepath });
            CleanDirCache(spacepath);
        }

        /// <summary>
        /// name is the new last segment, not a path.
        /// </summary>
        public static void Rename(string spacepath, string name)
        {
            KabalaSpace.rename(spacepath, name, null);
            CleanDirCache(spacepath);
        }

        public static void Move(string spacepath, string destpath)
        {
            KabalaSpace.moves(spacepath, destpath);
            CleanDirCache(spacepath);
            CleanFileCache(destpath);
        }

        public static void LockFile(string spacepath)
        {
            PutNode(KabalaSpace.lockfile(spacepath));
        }

        public static void UnLockFile(string spacepath)
        {
            PutNode(KabalaSpace.unlockfile(spacepath));
        }

        public static LockStatus GetLockStatus(string spacepath, out Spacenode node)
        {
            return GetLockStatus(spacepath, false, out node);
        }

        /// <summary>
        /// A path the server does not have is None, with a null node.
        /// </summary>
        public static LockStatus GetLockStatus(string spacepath, bool refresh, out Spacenode node)
        {
            node = GetSpaceNode(spacepath, refresh);
            if (null == node || null == node.lockuser || node.lockuser.Length == 0)
            {
                return LockStatus.None;
            }
            if (KStringTools.eq(node.lockuser, KabalaSession.getAccesskeyUserId()))
            {
                return LockStatus.Self;
            }
            return LockStatus.Othrer;
        }

        #endregion

        #region 本地

        /// <summary>
        /// Makes the cache copy of a file being created: an empty file with the attributes the
        /// creator asked for. Nothing is made when the cache already has the file or the server
        /// does, so that an existing file is still downloaded rather than read as empty. True when
        /// it made the file.
        /// </summary>
        public static bool CreateLocalEmptyFile(string dokanpath, FileAttributes attr)
        {
            string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
            if (KFileTools.exists(localpath) || null != GetSpaceNode(DokanPath.ParseSpaceFromDokan(dokanpath)))
            {
                return false;
            }
            KFileTools.createDirs(KFileTools.getParentPath(localpath));
            KFileTools.createEmptyFile(localpath);
            File.SetAttributes(localpath, attr);
            return true;
        }

        /// <summary>
        /// The space of the disk that holds dir. False when it cannot be read.
        /// </summary>
        public static bool GetDiskFreeSpaceEx(string dir, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                freeBytesAvailable = (ulong)drive.AvailableFreeSpace;
                totalBytes = (ulong)drive.TotalSize;
                totalFreeBytes = (ulong)drive.TotalFreeSpace;
                return true;
            }
            catch (Exception ex)
            {
                KLogs.error(ex, dir);
                freeBytesAvailable = 0;
                totalBytes = 0;
                totalFreeBytes = 0;
                return false;
            }
        }

        #endregion
    }
}
