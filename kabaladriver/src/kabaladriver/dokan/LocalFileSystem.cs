/*
 * Keeps the virtual drive's contents in a temp folder on the drive that holds the executable.
 * ParsePath prefixes every driver path with that drive and /temp, and each operation maps onto
 * KFileTools or System.IO calls on the resulting path. A lookup probes for a file first, then a
 * directory, and returns null when neither exists; listings are built from that lookup and leave
 * out hidden entries. A move within one parent folder becomes a rename, and a move to another
 * folder goes through a move call. The volume label and the disk sizes are fixed values.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Management;
using FileAccess = System.IO.FileAccess;

namespace kabaladriver.dokan
{
    class LocalFileSystem : KFileSystemInterface
    {

        /// <summary>
        /// Only the drive part of the executable's folder is used. Example: with the executable
        /// under D:\apps, the path \docs\a.txt becomes D:/temp\docs\a.txt, which parsePath then
        /// normalizes.
        /// </summary>
        private String ParsePath(String path)
        {
            return KFileTools.parsePath(KCommonTools.getExeParentPath().Substring(0, 2) + "/temp" + path);
        }

        public NtStatus CreateDirectory(KContext context, string driverPath)
        {
            KFileTools.createDirs(ParsePath(driverPath));
            return DokanResult.Success;
        }

        /// <summary>
        /// Builds a FileStream on the mapped path with the mode, access, share, buffer size and
        /// options given by the caller.
        /// </summary>
        public Stream OpenStream(KContext context, string driverPath, string dokancmd, bool InMemory, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, FileAttributes attributes)
        {
            return new FileStream(ParsePath(driverPath), mode, access, share, bufferSize, options);
        }

        public NtStatus DeleteDirectory(KContext context, string driverPath)
        {
            KFileTools.deleteDir(ParsePath(driverPath));
            return DokanResult.Success;
        }

        public NtStatus DeleteFile(KContext context, string driverPath)
        {
            KFileTools.deleteFile(ParsePath(driverPath));
            return DokanResult.Success;
        }

        /// <summary>
        /// getDirList yields rows whose first element is used as the entry name. Each name is
        /// joined back onto the driver path and looked up again, and hidden entries are left out.
        /// </summary>
        public IList<KFileInformation> FindFiles(KContext context, string driverPath)
        {
            IList<KFileInformation> list = new List<KFileInformation>();
            string[][] finds = KFileTools.getDirList(ParsePath(driverPath),true,true);
            if (finds != null && finds.Length > 0)
            {
                for (int i = 0; i < finds.Length; i++)
                {
                    KFileInformation fileinfo =GetFileInformation( driverPath + "\\" + finds[i][0]);
                    if ((fileinfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        list.Add(fileinfo);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Files are checked before directories. Name is taken from the driver path, not from the
        /// mapped path.
        /// </summary>
        public KFileInformation GetFileInformation(string path)
        {
            FileInfo file = new FileInfo(ParsePath(path));
            if (file.Exists)
            {
                return new KFileInformation
                {
                    Name = KFileTools.getName(path),
                    Length = file.Length,
                    Attributes = file.Attributes,
                    LastAccessTime = file.LastAccessTime,
                    LastWriteTime = file.LastWriteTime,
                    CreationTime = file.CreationTime,
                    isfile = true
                };
            }

            DirectoryInfo dir = new DirectoryInfo(ParsePath(path));
            if (dir.Exists)
            {
                return new KFileInformation
                {
                    Name = KFileTools.getName(path),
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

        public void GetVolumeLabel(out string volumeLabel)
        {
            volumeLabel = "开始云盘";
        }

        /// <summary>
        /// 768 GiB are free to the caller, 1 TiB is the total and 256 GiB are free in total,
        /// computed with long arithmetic.
        /// </summary>
        public void  GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
        {
            freeBytesAvailable = 768L * 1024 * 1024 * 1024;
            totalBytes = 1024L * 1024 * 1024 * 1024;
            totalFreeBytes = 256L * 1024 * 1024 * 1024;
        }

        public KFileInformation GetFileInformation(KContext context, string driverPath)
        {
            return GetFileInformation(driverPath);
        }

        public void info(string info)
        {
            commons.KLogger.getLogger("driver").kinfo(info);
        }

        public void init()
        {

        }
        public NtStatus LockFile(KContext context, string driverPath)
        {
            return DokanResult.Success;
        }

        /// <summary>
        /// The parent folders of the mapped paths are compared ignoring case. Example: \a\x.txt to
        /// \a\y.txt renames the file to y.txt in place, while \a\x.txt to \b\x.txt moves it to the
        /// mapped destination.
        /// </summary>
        public NtStatus MoveOrRename(KContext context, string driverPath, string newpath, bool movereplace)
        {
            String parent = KFileTools.getParentPath(ParsePath(driverPath));
            String newparent = KFileTools.getParentPath(ParsePath(newpath));
            if (parent.Equals(newparent,StringComparison.CurrentCultureIgnoreCase))
            {
                if (KFileTools.isFile(ParsePath(driverPath)))
                {
                    KFileTools.renameFile(ParsePath(driverPath), KFileTools.getName(newpath));
                    return DokanResult.Success;

                }
                else
                {
                    KFileTools.renameDir(ParsePath(driverPath), KFileTools.getName(newpath));
                    return DokanResult.Success;
                }
            }
            else
            {
                if (KFileTools.isFile(ParsePath(driverPath)))
                {
                    KFileTools.moveFile(ParsePath(driverPath), ParsePath(newpath));
                    return DokanResult.Success;
                }
                else
                {
                    KFileTools.moveDir(ParsePath(driverPath), ParsePath(newpath));
                    return DokanResult.Success;
                }
            }
        }


        public NtStatus UnlockFile(KContext context, string driverPath)
        {
            return DokanResult.Success;
        }

        /// <summary>
        /// Returns the ACL of the directory or file at the mapped path, or null when neither
        /// exists.
        /// </summary>
        public FileSystemSecurity GetAttributes(KContext context, string dokanpath)
        {
            String path = ParsePath(dokanpath);
            if (KFileTools.isDir(path))
            {
                return System.IO.Directory.GetAccessControl(path);
            }
            else if (KFileTools.isFile(path))
            {
                return System.IO.File.GetAccessControl(path);
            }
            return null;
        }

        /// <summary>
        /// The security descriptor is not applied; the method reports Success.
        /// </summary>
        public NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security, AccessControlSections sections)
        {
            return DokanResult.Success;
        }


        /// <summary>
        /// The attributes are written straight to the mapped path through
        /// System.IO.File.SetAttributes.
        /// </summary>
        public NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr)
        {
            System.IO.File.SetAttributes(ParsePath(dokanpath), attr);
            return DokanResult.Success;
        }
    }
}
