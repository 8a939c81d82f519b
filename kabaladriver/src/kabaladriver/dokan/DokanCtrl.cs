/*
 * Mounts the virtual drive and carries out the create, delete, rename and move operations it
 * forwards. DokanInit draws the space folder icons and initialises the file, stream and write-log
 * helpers. It then mounts RemoteFileSystem on a background thread and waits for the drive to
 * appear. Only then does it start the hook socket and explorer hooks. Each operation maps the
 * dokan path to a local cache path and a space path and changes the local copy. Rename and move
 * also change the server only when Explorer or cmd made the request, undoing the local step if the
 * server call throws. Results go to the corelogs logger with process name and status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using kabaladriver.driversystem.hook;
using kabaladriver.filesync;
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.ui;
using DokanNet;

namespace kabaladriver.dokan
{
    /// <summary>
    /// 虚拟盘虚拟化控制类
    /// </summary>
    class DokanCtrl
    {
        /// <summary>
        /// The file system handed to the mount; it is assigned on the mount thread started by
        /// DokanInit.
        /// </summary>
        private static DokanFileSystem dokanfs;

        /// <summary>
        /// 注册空间图标.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="infotip">Infotip.</param>
        /// <param name="lab">Lab.</param>
        /// <param name="icoName">Icon name.</param>
        private static void registerFolderIcon(string path, string infotip, string lab,string icoName)
        {
            // The folder may not exist yet, so it is created before desktop.ini is written into
            // it.
            if (!KFileTools.isDir(path))
            {
                KFileTools.createDirs(path);
            }
            string file=path+"\\desktop.ini"; 
            StreamWriter writer=null;
            try{	
                // The file is overwritten, not appended, and written in GBK. The icon path points
                // into the program's page\pan folder, with the icon name as the file name.
                writer=new StreamWriter(file, false, System.Text.Encoding.GetEncoding("GBK"));
                writer.WriteLine("[.ShellClassInfo]");
                writer.WriteLine("InfoTip=" + infotip);
                writer.WriteLine("IconResource=" + KCommonTools.getExeParentPath() + "\\page\\pan\\"+icoName+".ico");
                writer.WriteLine("LocalizedResourceName=" + lab);
                writer.WriteLine("ConfirmFileOp=0");
                writer.WriteLine("NoSharing=1");
            }catch(Exception ex){
                KLogs.error(ex);
            }finally{
                if(writer!=null){
                    writer.Close();
                }
            }
            // Explorer reads desktop.ini only from a folder marked System or ReadOnly, so the
            // folder is marked System and the file is made hidden, system and read-only. These
            // steps run even if the write above failed.
            FileInfo fileinfo = new FileInfo(file);
            fileinfo.Attributes = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly;
            FileInfo dirinfo = new FileInfo(path);
            dirinfo.Attributes = FileAttributes.System;
        }

        /// <summary>
        /// Gives each online space a folder named after it in the dokan work directory. A space is
        /// registered only when its folder or its desktop.ini is missing, so existing icons are
        /// left as they are. An error on one space is logged and the rest continue.
        /// </summary>
        public static void createSpaceIcon()
        {
            List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.Online);
            for (var j = 0; j < spaces.Count; j++)
            {
                try
                {
                    string lab = spaces[j].spacename;
                    string path = DokanPath.GetDokanWorkDirectory() + "/" + lab;
                    if (!KFileTools.isDir(path)||!KFileTools.isFile(path+"/desktop.ini"))
                    {
                        registerFolderIcon(path, lab, lab, spaces[j].spacetype);
                    }
                }
                catch(Exception ex)
                {
                    KLogs.error(ex);
                }
            }
        }

        /// <summary>
        /// Startup sequence: icons and helper Init calls run before the mount thread starts.
        /// DokanInit throws if the mount thread fails or the drive never appears as a directory.
        /// </summary>
        public static void DokanInit()
        {
            createSpaceIcon();
            DokanFile.Init();
            DokanNetStream.Init();
            DokanWritelog.Init();
            Exception error = null;
            // The mount, built by DokanInstanceBuilder, waits until the drive is unmounted, so it
            // runs on its own thread. Any exception it throws is captured so the caller can rethrow it.
            var dokanserver = new Thread(()=>{
                try
                { 
                    dokanfs = new DokanFileSystem(new RemoteFileSystem());
                    // The mount is limited to the current session, with worker threads and a
                    // 300-second timeout; it blocks until the drive is unmounted.
                    var logger = new DokanNet.Logging.NullLogger();
                    using (var dokan = new Dokan(logger))
                    using (var instance = new DokanInstanceBuilder(dokan).ConfigureLogger(() => logger).ConfigureOptions(o => { o.MountPoint = DokanPath.GetDokanDriver(); o.Options = DokanOptions.CurrentSession; o.SingleThread = false; o.TimeOut = TimeSpan.FromSeconds(300); }).Build(dokanfs))
                    {
                        // With uint.MaxValue as the wait, the thread stays here for as long as the
                        // drive is mounted and leaves when it is closed.
                        instance.WaitForFileSystemClosed(uint.MaxValue);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            dokanserver.Start();
            // Polls every 100 ms until the mount point shows up as a directory, stopping once
            // GetUnixTime has moved on by more than timeout. An error from the mount thread ends
            // the wait at once.
            int timeout = 3000;
            long curtime = KTimeTools.GetUnixTime();
            while ((KTimeTools.GetUnixTime() - curtime) <= timeout)
            {
                if(error!=null)
                {
                    // Rethrown on the calling thread so the mount failure reaches DokanInit's
                    // caller instead of dying with the worker thread.
                    throw error;
                }
                if (KFileTools.isDir(DokanPath.GetDokanDriver()))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // Checked again after the loop, so a timeout with no mount and no error still fails
            // startup.
            if (!KFileTools.isDir(DokanPath.GetDokanDriver()))
            {
                throw new Exception("虚拟盘注册失败");
            }
            // The hook socket and explorer hooks start only once the drive exists.
            DokanHookSocket.StartServer();
            KLogs.info("虚拟盘Socket服务初始完毕.");
            HookWatcher.insatllexplorers();
            KLogs.info( "虚拟盘HOOK初始化完毕.");
        }
      

        /// <summary>
        /// All operation records below go to the logger named corelogs.
        /// </summary>
        public static KLogger GetLogger()
        {
            return KLogger.getLogger("corelogs");
        }

        /// <summary>
        /// Writes one line in the form [cmd] [process name] [process id] [status] path. Extra
        /// values, such as the target path or exception text, are passed on to kinfo.
        /// </summary>
        private static void RecordDokanCtrl(string cmd, int processId, String dokanpath, NtStatus status, params Object[] info)
        {
            GetLogger().kinfo(string.Format("[{0}] [{1}] [{2}] [{3}] {4}"
                , cmd
                , DokanProcess.GetProcessName(processId)
                , processId
                , status, dokanpath), info);
        }

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <returns>The create directory.</returns>
        /// <param name="processid">Process id.</param>
        /// <param name="dokanpath">Dokan path.</param>
        public static NtStatus DokanCreateDirectory(int processid, String dokanpath)
        {
            try
            {
                // For a delay-upload process, the folder is only made in the local cache.
                // Otherwise it is created on the server, and an existing node there gives
                // ObjectNameCollision without any change.
                if (!DokanProcess.IsDelayUploadProcess(processid))
                {
                    string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
                    if (DokanFile.GetSpaceNode(spacepath) == null)
                    {
                        DokanFile.CreateDirectory(
                        spacepath);
                        RecordDokanCtrl("CreateDirectory", processid, dokanpath, NtStatus.Success);
                        return NtStatus.Success;
                    }
                    else
                    {
                        RecordDokanCtrl("CreateDirectory", processid, dokanpath, NtStatus.ObjectNameCollision);
                        return NtStatus.ObjectNameCollision;
                    }
                }
                else
                {
                    KFileTools.createDirs(DokanPath.ParseLocalFromDokan(dokanpath));
                    RecordDokanCtrl("CreateDirectoryInLocal", processid, dokanpath, NtStatus.Success);
                    return NtStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the path and reported as Unsuccessful.
                GetLogger().kerror(ex, dokanpath);
                return NtStatus.Unsuccessful;
            }
        }

        /// <summary>
        /// 删除目录
        /// </summary>
        /// <returns>The delete directory.</returns>
        /// <param name="processid">Process id.</param>
        /// <param name="dokanpath">Dokan path.</param>
        public static NtStatus DokanDeleteDirectory(int processid, String dokanpath)
        {
            try
            {
                // The server folder is deleted only if its node is already in the cache. The local
                // copy then goes to the recycle bin, and the folder's cache entry is cleared.
                string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
                if (DokanFile.GetSpacenodeFormCache(spacepath) != null)
                {
                    DokanFile.Delete(spacepath);
                }
                if (KFileTools.isDir(localpath))
                {
                    DokanIO.DeleteFileToRecycled(localpath);
                }
                RecordDokanCtrl("DeleteDirectory", processid, dokanpath, NtStatus.Success);
                DokanFile.CleanDirCache(spacepath);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                // Any failure here is logged and reported to the caller as DirectoryNotEmpty.
                GetLogger().kerror(ex, dokanpath);
                RecordDokanCtrl("DeleteDirectory", processid, dokanpath, NtStatus.DirectoryNotEmpty);
                return NtStatus.DirectoryNotEmpty;
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <returns>The delete file.</returns>
        /// <param name="processid">Process id.</param>
        /// <param name="dokanpath">Dokan path.</param>
        public static NtStatus DokanDeleteFile(int processid, String dokanpath)
        {
            try
            {
                string localpath = DokanPath.ParseLocalFromDokan(dokanpath);
                string spacepath = DokanPath.ParseSpaceFromLocal(localpath);
                bool byExplorerOrCmd = DokanProcess.IsWindowsExplorer(processid) || DokanProcess.IsWindowsCMD(processid);
                // The server copy is deleted when no local file exists, or when Explorer or cmd
                // deletes a file for which InFileSwap returns true. For example, another process
                // deleting an existing local file only removes the local copy.
                if (!KFileTools.isFile(localpath))
                {
                    DokanFile.Delete(spacepath);
                }
                else if (byExplorerOrCmd && DokanIO.InFileSwap(localpath))
                {
                    DokanFile.Delete(spacepath);
                }
                // Re-checked after the server step; the recycle-bin move runs for any process
                // whenever the local file is present.
                if (KFileTools.isFile(localpath))
                {
                    DokanIO.DeleteFileToRecycled(localpath);
                }
                RecordDokanCtrl("DeleteFile", processid, dokanpath, NtStatus.Success);
                // The file's cache entry is cleared only on success; the catch path returns before
                // reaching this line.
                DokanFile.CleanFileCache(spacepath);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                GetLogger().kerror(ex, dokanpath);
                RecordDokanCtrl("DeleteFile", processid, dokanpath, NtStatus.DirectoryNotEmpty);
                return NtStatus.DirectoryNotEmpty;
            }
        }

        public static NtStatus DokanRename(int ProcessId, String dokanpath, String dokannewpath)
        {
            // Only the last name part changes, and the target stays in the source's parent folder
            // both locally and on the server. An unchanged name returns Success with nothing done.
            string filename = KFileTools.getName(dokanpath);
            string newfilename = KFileTools.getName(dokannewpath);
            if (filename.Equals(newfilename))
            {
                return NtStatus.Success;
            }
            // When isSameName is true, the two collision checks below are skipped.
            bool isSameName = KStringTools.eq(KFileTools.getName(dokanpath), KFileTools.getName(dokannewpath));
            string filepath = DokanPath.ParseLocalFromDokan(dokanpath);
            string filetargetpath = KFileTools.getParentPath(filepath) + "/" + newfilename;
            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            string spacetargetpath = KFileTools.getParentPath(spacepath) + "/" + newfilename;
            // An existing local target is refused for any process, before anything is renamed.
            if (!isSameName && KFileTools.exists(filetargetpath))
            {
                RecordDokanCtrl("Rename", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath);
                return NtStatus.AccessDenied;
            }
            bool byExplorerOrCmd = DokanProcess.IsWindowsExplorer(ProcessId) || DokanProcess.IsWindowsCMD(ProcessId);
            // A server-side name clash is checked only for Explorer or cmd, the same callers that
            // rename on the server.
            if (byExplorerOrCmd && !isSameName && DokanFile.GetSpaceNode(spacetargetpath) != null)
            {
                RecordDokanCtrl("Rename", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath);
                return NtStatus.ObjectNameCollision;
            }
            // These flags record which local rename took place so the catch block can undo exactly
            // that one. If the path is neither a local folder nor a local file, neither flag is
            // set and only the server rename runs.
            bool renamedir = false;
            bool renamefile = false;
            if (KFileTools.isDir(filepath))
            {
                if (!KFileTools.renameDir(filepath, newfilename))
                {
                    RecordDokanCtrl("RenameDirectoryInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath);
                    return NtStatus.SharingViolation;
                }
                renamedir = true;
            }
            else if (KFileTools.isFile(filepath))
            {
                if (!KFileTools.renameFile(filepath, newfilename))
                {
                    RecordDokanCtrl("RenameFileInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath);
                    return NtStatus.SharingViolation;
                }
                renamefile = true;
            }

            // The server rename happens only for Explorer and cmd. If it fails, the local rename
            // is undone and AccessDenied is returned; otherwise the swap records follow.
            if (byExplorerOrCmd)
            {
                try
                {
                    // The server rename is skipped when the source has no server node, such as an
                    // item that exists only in the local cache.
                    if (DokanFile.GetSpaceNode(spacepath) != null)
                    {
                        DokanFile.Rename(spacepath, newfilename);
                    }
                }
                catch(Exception ex)
                {
                    GetLogger().kerror(ex, spacepath, spacetargetpath);
                    // Undoing renames the target back to the old name. The result of that step is
                    // only logged, and AccessDenied is returned either way.
                    if (renamefile)
                    {
                        if (KFileTools.renameFile(filetargetpath, filename))
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, ex.ToString());
                        }else
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.DirectoryNotEmpty, dokannewpath, ex.ToString());
                        }
                    }
                    if (renamedir)
                    {
                        if (KFileTools.renameDir(filetargetpath, filename))
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, ex.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.DirectoryNotEmpty, dokannewpath, ex.ToString());
                        }
                    }
                    RecordDokanCtrl("RenameError", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, ex.ToString());
                    return NtStatus.AccessDenied;
                }
                // Swap records follow the item to its new local path only after the server rename
                // has succeeded.
                DokanIO.MoveLocalSwapInfo(filepath, filetargetpath);
            }
            RecordDokanCtrl("Rename", ProcessId, dokanpath, NtStatus.Success, dokannewpath);
            return NtStatus.Success;
        }

        public static NtStatus DokanMove(int ProcessId, String dokanpath, String dokannewpath)
        {
            // Both paths are normalised first so the split below works on '/' separators.
            dokanpath = KFileTools.parsePath(dokanpath);
            dokannewpath = KFileTools.parsePath(dokannewpath);
            // Index 1 of the split is the first component under the root, and a move that changes
            // it is refused. Example: /A/x.txt to /B/x.txt compares A with B and returns
            // AccessDenied, while /A/x.txt to /A/sub/x.txt continues.
            if (!dokanpath.Split('/')[1].Equals(dokannewpath.Split('/')[1]))
            {
                return NtStatus.AccessDenied;
            }
            string filepath = DokanPath.ParseLocalFromDokan(dokanpath);
            string filetargetpath = DokanPath.ParseLocalFromDokan(dokannewpath);
            // The local target must be free for any process; the server target is checked only for
            // Explorer or cmd.
            if (KFileTools.exists(filetargetpath))
            {
                RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath, "本地目标位置已存在");
                return NtStatus.ObjectNameCollision;
            }
            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            string spacetargetpath = DokanPath.ParseSpaceFromDokan(dokannewpath);
            bool byExplorerOrCmd = DokanProcess.IsWindowsExplorer(ProcessId) || DokanProcess.IsWindowsCMD(ProcessId);
            if (byExplorerOrCmd&&DokanFile.GetSpaceNode(spacetargetpath) != null)
            {
                RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.ObjectNameCollision, dokannewpath, "云端目标位置已存在");
                return NtStatus.ObjectNameCollision;
            }
            bool movefile = false;
            bool movedir = false;
            // The local move is done first. If it fails, SharingViolation is returned with nothing
            // changed on the server. The cache holds only the folders whose files were opened, so
            // the target's folder is made there first.
            if (KFileTools.isDir(filepath))
            {
                KFileTools.createDirs(KFileTools.getParentPath(filetargetpath));
                if (!KFileTools.moveDir(filepath, filetargetpath))
                {
                    RecordDokanCtrl("MoveDirectoryInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath, "本地目录移动失败");
                    return NtStatus.SharingViolation;
                }
                movedir = true;
            }
            else if (KFileTools.isFile(filepath))
            {
                GetLogger().kinfo("movefile", filepath, filetargetpath);
                KFileTools.createDirs(KFileTools.getParentPath(filetargetpath));
                if (!KFileTools.moveFile(filepath, filetargetpath))
                {
                    RecordDokanCtrl("MoveFileInLocal", ProcessId, dokanpath, NtStatus.SharingViolation, dokannewpath, "本地文件移动失败");
                    return NtStatus.SharingViolation;
                }
                movefile = true;
            }

            // If the server move fails, the local item is moved back and AccessDenied is returned;
            // otherwise the swap records follow.
            if (byExplorerOrCmd)
            {
                try
                {
                    DokanFile.Move(spacepath, spacetargetpath);
                }
                catch (Exception ex)
                {
                    // Undoing moves the item back to its old local path. The result is only
                    // logged, and AccessDenied is returned whether or not that step worked.
                    if (movefile)
                    {
                        if (KFileTools.moveFile(filetargetpath, filepath))
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, ex.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameFileRestory", ProcessId, dokanpath, NtStatus.DirectoryNotEmpty, dokannewpath, ex.ToString());
                        }
                    }
                    if (movedir)
                    {
                        if (KFileTools.moveDir(filetargetpath, filepath))
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.Success, dokannewpath, ex.ToString());
                        }
                        else
                        {
                            RecordDokanCtrl("RenameDirRestory", ProcessId, dokanpath, NtStatus.DirectoryNotEmpty, dokannewpath, ex.ToString());
                        }
                    }
                    RecordDokanCtrl("MoveError", ProcessId, dokanpath, NtStatus.AccessDenied, dokannewpath, ex.ToString());
                    return NtStatus.AccessDenied;
                }
                // As with rename, swap records move to the new local path only after the server
                // has accepted the move.
                DokanIO.MoveLocalSwapInfo(filepath, filetargetpath);
            }
            RecordDokanCtrl("Move", ProcessId, dokanpath, NtStatus.Success, dokannewpath);
            return NtStatus.Success;
        }
    }
}
