/*
 * Implements KFileSystemInterface for the mounted drive by forwarding requests to DokanCtrl,
 * DokanFile and DokanPath. Creating or deleting directories and files, renames and moves are first
 * appended to DokanWritelog under the calling process id and then carried out. Most calls pass
 * through Record, which bumps a KCounter and writes a line to the rfslogs logger. Streams opened
 * in memory mode are cached per path in a static dictionary, so later opens of that path reuse one
 * DokanNetStream until ReleaseNetStream drops it. Lock, unlock and security calls only log and
 * report success.
 */
using com.zalsalio.kabala.commons;
using commons;
using DokanNet;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using FileAccess = System.IO.FileAccess;

namespace kabaladriver.dokan
{
    internal class RemoteFileSystem : KFileSystemInterface
    {
        private static Dictionary<int, int> GetNodeCountMap = new Dictionary<int, int>();
        private static Dictionary<int, int> FindFilesCountMap = new Dictionary<int, int>();

        /// <summary>
        /// Static and keyed by drive path, so it is shared by every instance and thread; every
        /// access takes lock(CacheNetStream).
        /// </summary>
        private static Dictionary<String, DokanNetStream> CacheNetStream = new Dictionary<string, DokanNetStream>();

        private static KLogger GetLogger()
        {
            return KLogger.getLogger("rfslogs");
        }

        /// <summary>
        /// context must not be null, since its processId names the process in the log line; info
        /// values are passed on as extra log arguments.
        /// </summary>
        private static void Record(String cmd, KContext context, String dokanpath, NtStatus status, params Object[] info)
        {
            KCounter.add(cmd);
            GetLogger().kinfo("[" + cmd + "] [" + DokanProcess.GetProcessName(context.processId) + "] [" + context.processId + "] [" + status + "] " + dokanpath, info);
        }

        #region 目录处理

        public NtStatus CreateDirectory(KContext context, string dokanpath)
        {
            //创建目录
            NtStatus ret;
            // A write-log failure here is only logged, and the directory is still created; in
            // DeleteDirectory and DeleteFile an AppendWriteLog exception reaches the caller
            // instead.
            try
            {
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.CreateDirectory, dokanpath, null);
            }
            catch (Exception ex)
            {
                GetLogger().kerror(ex);
            }

            ret = DokanCtrl.DokanCreateDirectory(context.processId, dokanpath);

            Record("CreateDirectory", context, dokanpath, ret);
            return ret;
        }

        public NtStatus DeleteDirectory(KContext context, string dokanpath)
        {
            // Requests from a process that DokanProcess.IsWindowsCMD identifies are refused before
            // anything is logged or deleted; DeleteFile does the same.
            if (DokanProcess.IsWindowsCMD(context.processId))
            {
                return NtStatus.AccessDenied;
            }

            DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.DeleteDirectory, dokanpath, null);

            NtStatus ret = DokanCtrl.DokanDeleteDirectory(context.processId, dokanpath);

            Record("DeleteDirectory", context, dokanpath, ret);
            return ret;
        }

        #endregion 目录处理

        #region 文件操作

        /// <summary>
        /// Modes that may create the file first make a local empty file with the given attributes,
        /// and CreateFile goes to the write log only when CreateLocalEmptyFile reports success. In
        /// memory mode, a cached stream for the path is returned as is, whatever the new mode,
        /// access or share, and without a Record entry. Otherwise a new DokanNetStream is built
        /// and, in memory mode, takes the cache slot.
        /// </summary>
        public Stream OpenStream(KContext context, string dokanpath, string dokancmd, bool InMemory, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, FileAttributes attributes)
        {
            //判断文件是否使用的是create new 如果是user创建 需要创建本地空文件并 记录文件属性

            if (mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || mode == FileMode.Create)
            {
                if (DokanFile.CreateLocalEmptyFile(dokanpath, attributes))
                {
                    DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.CreateFile, dokanpath, null);
                }
            }

            if (InMemory)
            {
                lock (CacheNetStream)
                {
                    if (CacheNetStream.ContainsKey(dokanpath))
                    {
                        commons.KCounter.add("OpenStreamInMemoryCache");
                        return CacheNetStream[dokanpath];
                    }
                }
            }

            DokanNetStream dokanNetStream = new DokanNetStream(context.processId, dokanpath, dokancmd, InMemory, mode, access, share);
            if (InMemory)
            {
                //内存模式下 文件在内存中 缓存
                lock (CacheNetStream)
                {
                    CacheNetStream[dokanpath] = dokanNetStream;
                }
            }

            Record("OpenStream", context, dokanpath, dokanNetStream.getNtStatus());

            return dokanNetStream;
        }

        /// <summary>
        /// A stream that is closed, or has failed, leaves the in-memory cache, so that the next open
        /// of the path gets a stream of its own, for its own process.
        /// </summary>
        public static void ReleaseNetStream(string dokanpath, DokanNetStream stream)
        {
            lock (CacheNetStream)
            {
                DokanNetStream cached;
                // Removes the entry only if it is this very stream, so a stream released late
                // cannot evict a newer one cached under the same path.
                if (CacheNetStream.TryGetValue(dokanpath, out cached) && cached == stream)
                {
                    CacheNetStream.Remove(dokanpath);
                }
            }
        }

        public NtStatus DeleteFile(KContext context, string dokanpath)
        {
            if (DokanProcess.IsWindowsCMD(context.processId))
            {
                return NtStatus.AccessDenied;
            }

            DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.DeleteFile, dokanpath, null);

            NtStatus ret = DokanCtrl.DokanDeleteFile(context.processId, dokanpath);

            Record("DeleteFile", context, dokanpath, ret);

            return ret;
        }

        #endregion 文件操作

        /// <summary>
        /// A path of two characters or fewer is the drive root and is listed by
        /// ListFileInfoFromRoot without a Record. Otherwise each child node of the mapped space
        /// path becomes one entry. If listing throws, the entries gathered so far are returned, and
        /// InternalError appears only in the log, not to the caller.
        /// </summary>
        public IList<KFileInformation> FindFiles(KContext context, string dokanpath)
        {
            if (dokanpath.Length <= 2)
            {
                return DokanFile.ListFileInfoFromRoot();
            }

            IList<KFileInformation> list = null;

            NtStatus status = NtStatus.Success;
            try
            {
                list = new List<KFileInformation>();
                List<Spacenode> childs = DokanFile.ListChildren(DokanPath.ParseSpaceFromDokan(dokanpath));

                if (childs != null)
                {
                    foreach (Spacenode node in childs)
                    {
                        list.Add(DokanFile.ParseFileInfoFromNode(node));
                    }
                }
            }
            catch (Exception ex)
            {
                status = NtStatus.InternalError;
                DokanCtrl.GetLogger().kerror(ex);
            }

            Record("FindFiles", context, dokanpath, status, list == null ? 0 : list.Count);

            return list;
        }

        /// <summary>
        /// Free space is that of the volume holding the executable's folder, queried through
        /// DokanFile.GetDiskFreeSpaceEx; if that call fails, all three values are reported as 0.
        /// </summary>
        public void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
        {
            commons.KCounter.add("GetDiskFreeSpace");

            ulong outfreeBytesAvailable;
            ulong outtotalBytes;
            ulong outtotalFreeBytes;

            if (DokanFile.GetDiskFreeSpaceEx(KCommonTools.getExeParentPath(),
                out outfreeBytesAvailable,
                out outtotalBytes,
                out outtotalFreeBytes))
            {
                freeBytesAvailable = (long)outfreeBytesAvailable;
                totalBytes = (long)outtotalBytes;
                totalFreeBytes = (long)outtotalFreeBytes;
            }
            else
            {
                freeBytesAvailable = 0;
                totalBytes = 0;
                totalFreeBytes = 0;
            }
        }

        /// <summary>
        /// The local file is checked first, and the space node only when the local lookup returns
        /// null; an exception gives null. Record runs before the lookup, so it always logs Success
        /// whatever is found.
        /// </summary>
        public KFileInformation GetFileInformation(KContext context, string dokanpath)
        {
            Record("GetFileInformation", context, dokanpath, NtStatus.Success);
            KFileInformation fileInformation = null;

            try
            {
                //判断文件存在

                String localPath = DokanPath.ParseLocalFromDokan(dokanpath);

                fileInformation = DokanFile.GetFileInfoFromLocal(localPath);
                if (fileInformation == null)
                {
                    fileInformation = DokanFile.GetFileInfoFromSpace(DokanPath.ParseSpaceFromLocal(localPath));
                }
            }
            catch (Exception ex)
            {
                DokanCtrl.GetLogger().kerror(ex);
            }

            return fileInformation;
        }

        /// <summary>
        /// The label is the localized drive name text.
        /// </summary>
        public void GetVolumeLabel(out string volumeLabel)
        {
            volumeLabel = KLanguage.getValue("k.drivername");
        }

        /// <summary>
        /// Only logs: no lock is taken and Success is returned, as with UnlockFile and
        /// SetFileSecurity.
        /// </summary>
        public NtStatus LockFile(KContext context, string dokanpath)
        {
            Record("LockFile", context, dokanpath, NtStatus.Success);
            return NtStatus.Success;
        }

        public NtStatus MoveOrRename(KContext context, string dokanpath, string newpath, bool movereplace)
        {
            // Both paths go through parsePath before their parents are compared. For example,
            // \a\x.txt to \a\y.txt shares the parent \a and is a rename, while \a\x.txt to
            // \b\x.txt is a move.
            dokanpath = KFileTools.parsePath(dokanpath);
            newpath = KFileTools.parsePath(newpath);
            //判断 是move 还是 rename
            bool rename = KFileTools.getParentPath(dokanpath).Equals(KFileTools.getParentPath(newpath));

            NtStatus status = NtStatus.Success;

            if (rename) //rename 方法下 newpath 不要修改最后一个 目录分隔符
            {
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.Rename, dokanpath, newpath);
                status = DokanCtrl.DokanRename(context.processId, dokanpath, newpath);
            }
            else
            {
                DokanWritelog.AppendWriteLog(context.processId, DokanWritelog.WriteType.Move, dokanpath, newpath);
                status = DokanCtrl.DokanMove(context.processId, dokanpath, newpath);
            }

            Record("MoveOrRename", context, dokanpath, status);
            return status;
        }

        /// <summary>
        /// Security is read from the local file that the drive path maps to.
        /// </summary>
        public FileSystemSecurity GetAttributes(KContext context, string dokanpath)
        {
            Record("GetAttributes", context, dokanpath, NtStatus.Success);
            return DokanFile.GetAttributes(DokanPath.ParseLocalFromDokan(dokanpath));
        }

        public NtStatus UnlockFile(KContext context, string dokanpath)
        {
            Record("UnlockFile", context, dokanpath, NtStatus.Success);
            return NtStatus.Success;
        }

        public NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security,
            AccessControlSections sections)
        {
            Record("SetFileSecurity", context, dokanpath, NtStatus.Success);
            return NtStatus.Success;
        }

        /// <summary>
        /// Attributes are applied to the local file for the path; a failure is logged and Success
        /// is still returned.
        /// </summary>
        public NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr)
        {
            Record("SetFileAttributes", context, dokanpath, NtStatus.Success, attr.ToString());

            try
            {
                File.SetAttributes(DokanPath.ParseLocalFromDokan(dokanpath), attr);
            }
            catch (Exception ex)
            {
                GetLogger().kerror(ex);
            }
            return NtStatus.Success;
        }
    }
}
