using DokanNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using FileAccess = System.IO.FileAccess;

namespace kabaladriver.dokan
{
    public interface KFileSystemInterface
    {
        /**
        * 获取磁盘占用信息
        * @param freeBytesAvailable
        * @param totalBytes
        * @param totalFreeBytes
        */

        void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes);

        /**
   * 获取存储器标记名
   * @param volumeLabel
   */

        void GetVolumeLabel(out String volumeLabel);

        /**
         * 发现目录下的所有文件
         * @param dokanpath
         * @return
         */

        IList<KFileInformation> FindFiles(KContext context, String dokanpath);

        /**
         * 获取某个文件或者文件夹下的信息
         * @param dokanpath
         * @return
         */

        KFileInformation GetFileInformation(KContext context, String dokanpath);

        /**
         * 获取文件夹属性
         * @param fileOrDir
         * @return
         */

        FileSystemSecurity GetAttributes(KContext context, String dokanpath);

        /**
         * 设置文件属性
         * @param fileOrDir
         * @param attr
         * @return
         */

        NtStatus SetFileAttributes(KContext context, String dokanpath, FileAttributes attr);

        /**
         * 设置文件安全属性
         * @param fileOrDir
         * @param attr
         * @param context
         * @return
         */

        NtStatus SetFileSecurity(KContext context, String dokanpath, FileSystemSecurity security, AccessControlSections sections);

        /**
         * 创建目录
         * @param dokanpath
         * @param context
         * @return
         */

        NtStatus CreateDirectory(KContext context, String dokanpath);

        /**
         * 删除目录
         * @param dokanpath
         * @param context
         * @return
         */

        NtStatus DeleteDirectory(KContext context, String dokanpath);

        /**
         * 创建本地文件流
         * @param dokanpath
         */

        Stream OpenStream(KContext context, string dokanpath, String dokancmd, bool InMomery, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, FileAttributes attributes);

        /**
         * 删除文件
         * @param dokanpath
         * @param context
         * @return
         */

        NtStatus DeleteFile(KContext context, String dokanpath);

        /**
         * 锁定文件
         * @param dokanpath
         * @param context
         * @return
         */

        NtStatus LockFile(KContext context, String dokanpath);

        /**
         * 解锁文件
         * @param driverPath
         * @param context
         * @return
         */

        NtStatus UnlockFile(KContext context, String driverPath);

        /**
         * 移动或者修改名称
         * @param driverPath
         * @param newpath
         * @param movereplace
         * @param context
         * @return
         */

        NtStatus MoveOrRename(KContext context, String driverPath, String newpath, bool movereplace);
    }
}
