/*
 * Adapts Dokan's IDokanOperations callbacks to a KFileSystemInterface backend. Each callback
 * builds a KContext from the caller's process id and forwards path operations such as lookups,
 * listings, directory creation, moves and stream opening. CreateFile uses the mode, the access
 * bits and one backend lookup to decide whether to create, open or refuse; for files it keeps the
 * opened Stream in info.Context, and ReadFile, WriteFile and the length setters then work through
 * that context. Deletion takes two steps: DeleteFile and DeleteDirectory only set DeletePending,
 * and Cleanup runs the backend delete after releasing the context. Top-level entries count as
 * root, so CreateFile refuses to create there, DeleteDirectory refuses to delete there and
 * MoveFile refuses to move them.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Contexts;
using System.Security.AccessControl;
using System.Security.Policy;
using FileAccess = DokanNet.FileAccess;

namespace kabaladriver.dokan
{
    /// <summary>
    /// Holds no per-handle state of its own; everything about an open handle lives in the
    /// IDokanFileInfo that Dokan passes to each call.
    /// </summary>
    class DokanFileSystem : IDokanOperations
    {
        /// <summary>
        /// If a request carries none of these bits, it wants no file content, and CreateFile
        /// answers an existing file's Open without opening a stream.
        /// </summary>
        const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData | FileAccess.Execute | FileAccess.GenericExecute | FileAccess.GenericWrite | FileAccess.GenericRead;
        /// <summary>
        /// If any of these bits is present, CreateFile opens the backend stream as ReadWrite,
        /// otherwise as Read. Delete counts as a write here, so an open that asks only for Delete
        /// still gets ReadWrite.
        /// </summary>
        const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite;

        /// <summary>
        /// The backend that receives every forwarded call. It is set once in the constructor.
        /// </summary>
        public KFileSystemInterface fileSystem;

        public DokanFileSystem(KFileSystemInterface fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// A fresh KContext is built on every call, and the process id is the only part of info
        /// passed to the backend.
        /// </summary>
        private KContext DokanInfo2KContext(IDokanFileInfo info)
        {
            return new KContext(info.ProcessId);
        }

        private void DokanPrint(IDokanFileInfo info, string dokan, string filename)
        {
            DokanPrint(info, dokan, filename, "");
        }

        private void DokanPrint(IDokanFileInfo info, string dokan, string filename, String msg, params object[] args)
        {

        }

        /// <summary>
        /// Returns true for the root itself (an empty or null normalized path) and for any entry
        /// whose parent is the root (getParentPath gives "" for both). A top-level file or folder
        /// therefore counts as root, which is what blocks creating, deleting and renaming at the
        /// top level.
        /// </summary>
        private bool IsDriverRoot(string driverPath)
        {
            // A null or empty normalized path is the drive root itself.
            string fmtpath = KFileTools.parsePath(driverPath);
            if (fmtpath == null || fmtpath.Length == 0)
            {
                return true;
            }

            // A top-level path such as \docs stops here and returns true.
            if (KFileTools.getParentPath(fmtpath).Length == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a Stream context is closed. The placeholder object that CreateFile sets for
        /// metadata-only opens is simply dropped. If Close throws, the exception is logged and
        /// swallowed, and the assignment to null below is skipped.
        /// </summary>
        public void ReleasContext(IDokanFileInfo info)
        {
            try
            {
                if (info.Context != null && info.Context is Stream)
                {
                    (info.Context as Stream).Close();
                }

                info.Context = null;
            }
            catch (System.Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Releasing first means the handle's stream is already closed when the backend deletes the
        /// entry. IsDirectory chooses which backend delete runs.
        /// </summary>
        public void Cleanup(string filename, IDokanFileInfo info)
        {

            DokanPrint(info, "Cleanup", filename);
            ReleasContext(info);

            // DeletePending is set when DeleteFile or DeleteDirectory has returned Success for
            // this handle.
            if (info.DeletePending)
            {
                if (info.IsDirectory)
                {
                    DokanPrint(info, "Cleanup", filename, "删除文件夹");
                    fileSystem.DeleteDirectory(DokanInfo2KContext(info), filename);
                }
                else {
                    DokanPrint(info, "Cleanup", filename, "删除文件");
                    fileSystem.DeleteFile(DokanInfo2KContext(info), filename);
                }
            }
        }

        /// <summary>
        /// If Cleanup has already released the context, Context is null, and releasing it again is
        /// a no-op.
        /// </summary>
        public void CloseFile(string filename, IDokanFileInfo info)
        {

            DokanPrint(info, "CloseFile", filename);
            ReleasContext(info);
        }

        /// <summary>
        /// Works in stages. First the root is handled on its own. Then one backend lookup tells
        /// whether the path exists and is a file or a directory. After that comes either a
        /// directory branch, which creates or checks the directory, or a file branch, which
        /// validates the mode, blocks creation at the top level and opens a backend stream into
        /// info.Context.
        /// </summary>
        public NtStatus CreateFile(string filename, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            // FileMode is not a flags enum. OpenOrCreate is 4 and Create is 2, so both HasFlag
            // tests pass only when bits 4 and 2 are set, which is FileMode.Append (6). Create or
            // OpenOrCreate on their own fail this test.
            if ((mode.HasFlag(FileMode.OpenOrCreate) && mode.HasFlag(FileMode.Create)) && filename.Equals("\\"))
            {
                info.IsDirectory = true;
                DokanPrint(info, "CreateFile", filename, "根目录创建请求[AlreadyExists]");
                return DokanResult.AlreadyExists;
            }

            // Any other request on the root succeeds as a directory without calling the backend,
            // and Context stays null.
            if (filename.Equals("\\"))
            {
                info.IsDirectory = true;
                return DokanResult.Success;
            }

            //文件类型
            bool sIsFile = false;
            //文件夹类型
            bool sIsDir = false;
            //是否存在
            bool sIsExist = false;

            // This is the only lookup. Its result drives every branch below and is not refreshed
            // after a directory or file is created.
            KFileInformation sFileInfo = fileSystem.GetFileInformation(DokanInfo2KContext(info), filename);
            if (sFileInfo != null)
            {
                sIsExist = true;
                if (sFileInfo.isfile)
                {
                    sIsFile = true;
                    sIsDir = false;
                }
                else
                {
                    sIsFile = false;
                    sIsDir = true;
                }
            }

            // The same Append-only test as for the root, here applied to an existing path, which
            // is refused before anything is opened.
            if ((mode.HasFlag(FileMode.OpenOrCreate) && mode.HasFlag(FileMode.Create)) && sIsExist)
            {
                DokanPrint(info, "CreateFile", filename, "针对已存在路径尝试创建[AlreadyExists]");
                return DokanResult.AlreadyExists;
            }

            // Dokan sets IsDirectory when the caller asked for a directory. Only CreateNew and
            // Open are checked in this branch; other modes fall through to the final Success.
            if (info.IsDirectory)
            {
                if (mode == FileMode.CreateNew)
                {
                    if (sIsDir)//创建文件夹 如果有相同的文件夹存在
                    {
                        DokanPrint(info, "CreateFile", filename, "isDirectory FileExists");
                        return DokanResult.AlreadyExists;
                    }
                    else if (IsDriverRoot(filename))
                    {
                        // Reached for a new top-level name such as \newdir, because IsDriverRoot
                        // treats it as root.
                        DokanPrint(info, "CreateFile", filename, "禁止在根目录创建[AccessDenied]");
                        return DokanResult.AccessDenied;
                    }
                    else if (fileSystem.CreateDirectory(DokanInfo2KContext(info), filename) == DokanResult.Success)
                    {
                        DokanPrint(info, "CreateFile", filename, "创建目录成功");
                    }
                    else
                    {
                        // Any status other than Success from the backend is reported as
                        // AccessDenied, not passed through.
                        DokanPrint(info, "CreateFile", filename, "目录创建失败[AccessDenied]");
                        return DokanResult.AccessDenied;
                    }
                }
                else if (mode == FileMode.Open)
                {
                    // An existing directory falls through to Success without a context. An
                    // existing file gives NotADirectory, and a missing path gives
                    // ObjectPathNotFound.
                    if (!sIsDir)
                    {
                        if (sIsFile)
                        {
                            DokanPrint(info, "CreateFile", filename, "NotADirectory");
                            return NtStatus.NotADirectory;
                        }
                        else
                        {
                            DokanPrint(info, "CreateFile", filename, "PathNotFound");
                            return NtStatus.ObjectPathNotFound;
                        }

                    }
                }
            }
            else {
                // sIsReadOnly is true when no data bit is requested. sIsNoWrite is true when no
                // write bit is requested, and the stream is then opened with Read access.
                bool sIsReadOnly = ((access & DataAccess) == 0);
                // Example: ReadAttributes | Synchronize makes both flags true. GenericRead makes
                // sIsReadOnly false but sIsNoWrite true, so the stream opens for Read.
                bool sIsNoWrite = ((access & DataWriteAccess) == 0);

                // Only Open, CreateNew and Truncate are checked here. Create, OpenOrCreate and
                // Append go straight on to the top-level check and the stream open.
                switch (mode)
                {
                    case FileMode.Open:
                        if (sIsExist)// 只读 或者 目录
                        {
                            // A metadata-only open, or a directory reached without the directory
                            // flag, succeeds without a stream. Context gets a plain object
                            // instead.
                            if (sIsReadOnly || sIsDir)
                            {
                                //支持文件删除
                                if (sIsDir && (access & FileAccess.Delete) == FileAccess.Delete && (access & FileAccess.Synchronize) != FileAccess.Synchronize)
                                {
                                    // Reached for a directory opened with Delete but without
                                    // Synchronize. When Synchronize is also present, the open
                                    // succeeds below.
                                    DokanPrint(info, "CreateFile", filename, "禁止同步删除文件夹[AccessDenied]");
                                    return DokanResult.AccessDenied;
                                }
                                info.IsDirectory = sIsDir;
                                info.Context = new object();
                                return DokanResult.Success;
                            }
                        }
                        else
                        {
                            return DokanResult.FileNotFound;
                        }
                        // An existing file opened with data access falls through to the stream
                        // open with FileMode.Open.
                        break;
                    case FileMode.CreateNew:
                        if (sIsExist) //只有在不存在的时候才创建
                        {
                            DokanPrint(info, "CreateFile", filename, "位置已存在[FileExists]");
                            return DokanResult.FileExists;
                        }
                        // CreateNew on a missing path goes on to create the file.
                        break;
                    case FileMode.Truncate:
                        if (!sIsExist) // 只有在存在的时候才截断
                        {
                            DokanPrint(info, "CreateFile", filename, "位置不存在存在[FileNotFound],Truncate");
                            return DokanResult.FileNotFound;
                        }
                        // Truncate on an existing file goes on to the stream open, which truncates
                        // it.
                        break;
                }

                // Only modes that would create a new top-level file are refused. Example: Create
                // on an existing \a.txt overwrites it, but Create on a missing \b.txt is denied.
                // Open, Truncate and Append at the top level still work on existing files.
                if (IsDriverRoot(filename))
                {
                    if (mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || (mode == FileMode.Create && !sIsExist))
                    {
                        DokanPrint(info, "CreateFile", filename, "根目录下禁止创建文件[AccessDenied]");
                        return DokanResult.AccessDenied;
                    }
                }

                //到这一步，如果已经存在则一定是覆盖策略，如果不存在则表示是创建或者OpenOrCreate
                try
                {
                    DokanPrint(info, "CreateFile", filename, "access=" + access.ToString() + ",share=" + share.ToString() + ",mode=" + mode.ToString() + ",options=" + options.ToString() + ",attributes=" + attributes.ToString());
                    // The buffer size is fixed at 4096. This stream becomes the handle's context
                    // for ReadFile, WriteFile and the length setters until ReleasContext closes
                    // it.
                    info.Context = fileSystem.OpenStream(DokanInfo2KContext(info), filename, "CreateFile", false, mode, sIsNoWrite ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite, share, 4096, options, attributes);
                    // For an existing path, OpenOrCreate and Create return AlreadyExists with the
                    // stream kept in Context; Dokan treats this as a successful open of an
                    // existing file.
                    if (sIsExist)
                    {
                        if (mode == FileMode.OpenOrCreate || mode == FileMode.Create)
                        {
                            return DokanResult.AlreadyExists;
                        }
                    }
                }
                catch (Exception e)
                {
                    DokanPrint(info, "CreateFile", filename, e.ToString());
                    // Every failure to open, whether the file is missing, shared or anything else,
                    // clears the context and is reported as AccessDenied.
                    ReleasContext(info);
                    DokanCtrl.GetLogger().kerror(e, filename);
                    return DokanResult.AccessDenied;
                }
            }

            // Reached by successful directory branches and by file opens that need no special
            // status.
            return DokanResult.Success;
        }

        /// <summary>
        /// Only marks the handle; Cleanup removes the directory later. A top-level directory is
        /// refused here, before it is ever marked.
        /// </summary>
        public NtStatus DeleteDirectory(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "DeleteDirectory", filename);
            if (IsDriverRoot(filename))
            {
                return DokanResult.AccessDenied;
            }

            info.DeletePending = true;
            return DokanResult.Success;

        }

        /// <summary>
        /// Only marks the handle, and Cleanup deletes the file. There is no top-level check here,
        /// unlike DeleteDirectory.
        /// </summary>
        public NtStatus DeleteFile(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "DeleteFile", filename);
            info.DeletePending = true;
            return DokanResult.Success;
        }

        /// <summary>
        /// Returns Success without touching the context stream.
        /// </summary>
        public NtStatus FlushFileBuffers(string filename, IDokanFileInfo info)
        {
            DokanPrint(info, "FlushFileBuffers", filename);
            return DokanResult.Success;
        }

        /// <summary>
        /// Asks the backend for every entry in the directory, then keeps the names that match
        /// searchPattern using Dokan's wildcard matcher with case ignored. A null result from the
        /// backend gives an empty list.
        /// </summary>
        private IList<FileInformation> getFiles(string fileName, string searchPattern, IDokanFileInfo info)
        {
            IList<FileInformation> files = new List<FileInformation>();

            // Each kept entry is copied field by field into Dokan's FileInformation, with only the
            // name and not the full path.
            IList<KFileInformation> finds = fileSystem.FindFiles(DokanInfo2KContext(info), fileName);
            if (finds != null)
            {
                foreach (var item in finds)
                {
                    if (DokanHelper.DokanIsNameInExpression(searchPattern, item.Name, true))
                    {
                        var fileInfo = new FileInformation
                        {
                            Attributes = item.Attributes,
                            CreationTime = item.CreationTime,
                            LastAccessTime = item.LastAccessTime,
                            LastWriteTime = item.LastWriteTime,
                            Length = item.Length,
                            FileName = item.Name
                        };
                        files.Add(fileInfo);
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Processes that DokanProcess.IsAcceptListFile rejects get a null list but still a Success
        /// status. Accepted processes get every entry, because "*" matches all names.
        /// </summary>
        public NtStatus FindFiles(string filename, out IList<FileInformation> files, IDokanFileInfo info)
        {

            if (!DokanProcess.IsAcceptListFile(info.ProcessId))
            {
                files = null;
            }
            else
            {
                files = getFiles(filename, "*", info);
                DokanPrint(info, "FindFiles", filename, "查询结果=" + (files == null ? 0 : files.Count));
            }

            return DokanResult.Success;
        }

        /// <summary>
        /// The root always exists. It reports Directory, with timestamps taken from the
        /// executable's parent folder.
        /// </summary>
        public NtStatus GetFileInformation(string filename, out FileInformation fileinfo, IDokanFileInfo info)
        {
            //根目录默认存在
            if (filename == "\\")
            {
                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(KCommonTools.getExeParentPath());
                fileinfo = new FileInformation
                {
                    FileName = filename,
                    Attributes = FileAttributes.Directory,
                    LastAccessTime = dirInfo.LastAccessTime,
                    LastWriteTime = dirInfo.LastWriteTime,
                    CreationTime = dirInfo.CreationTime,
                    Length = 0
                };
                return DokanResult.Success;
            }

            // Existence is decided in CreateFile. This call always returns Success, even for a
            // missing path.
            var fsInfo = fileSystem.GetFileInformation(DokanInfo2KContext(info), filename);
            if (fsInfo != null)
            {
                fileinfo = new FileInformation
                {
                    FileName = filename,
                    Attributes = fsInfo.Attributes,
                    CreationTime = fsInfo.CreationTime,
                    LastAccessTime = fsInfo.LastAccessTime,
                    LastWriteTime = fsInfo.LastWriteTime,
                    Length = fsInfo.Length
                };
                DokanPrint(info, "GetFileInformation", filename, fsInfo.Attributes.ToString());
            }
            else
            {
                // A missing entry gets Archive attributes, length 0 and the executable folder's
                // timestamps, rather than NotFound.
                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(KCommonTools.getExeParentPath());
                fileinfo = new FileInformation
                {
                    FileName = filename,
                    Attributes = FileAttributes.Archive,
                    LastAccessTime = dirInfo.LastAccessTime,
                    LastWriteTime = dirInfo.LastWriteTime,
                    CreationTime = dirInfo.CreationTime,
                    Length = 0
                };
                DokanPrint(info, "GetFileInformation", filename, fileinfo.Attributes.ToString(), "节点不存在");
            }

            return DokanResult.Success;
        }

        /// <summary>
        /// Byte-range locks are neither tracked nor enforced; UnlockFile likewise always succeeds.
        /// </summary>
        public NtStatus LockFile(string filename, long offset, long length, IDokanFileInfo info)
        {
            return DokanResult.Success;
        }

        public NtStatus MoveFile(string filename, string newname, bool replace, IDokanFileInfo info)
        {
            // Releasing first closes the handle's stream on the source before the backend moves
            // it. Only the source is checked with IsDriverRoot.
            DokanPrint(info, "MoveFile", filename, "", newname, replace);
            ReleasContext(info);
            try
            {
                if (IsDriverRoot(filename))
                {
                    DokanPrint(info, "MoveFile", filename, "禁止重命名根节点", newname, replace);
                    return DokanResult.AccessDenied;
                }

                // The backend's status is returned unchanged. Any exception is logged and turned
                // into AccessDenied.
                return fileSystem.MoveOrRename(DokanInfo2KContext(info), filename, newname, replace);
            }
            catch (System.Exception e)
            {
                DokanPrint(info, "MoveFile", filename, "操作出错", newname, replace, e);
                DokanCtrl.GetLogger().kerror(e, filename);
                return DokanResult.AccessDenied;
            }
        }

        /// <summary>
        /// Without a context, opens a one-off stream (InMemory true), reads once at offset and
        /// closes it. With a context, reads from that stream under a lock, so that the position set
        /// and the read stay paired when Dokan reads in parallel. One Read call can return fewer
        /// bytes than the buffer holds, and readBytes reports that count, which is 0 at end of
        /// file.
        /// </summary>
        public NtStatus ReadFile(string filename, byte[] buffer, out int readBytes, long offset, IDokanFileInfo info)
        {
            try
            {
                readBytes = 0;
                Stream stream = null;

                if (info.Context == null)
                {
                    stream = fileSystem.OpenStream(DokanInfo2KContext(info), filename, "ReadFile", true, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, buffer.Length, FileOptions.None, FileAttributes.Archive);
                    stream.Position = offset;
                    readBytes = stream.Read(buffer, 0, buffer.Length);
                    DokanPrint(info, "ReadFile", filename, "从内存中打开文件流,offset=" + offset + ",readBytes=" + readBytes);
                    stream.Close();
                }
                else
                {
                    stream = info.Context as Stream;
                    lock (stream) //Protect from overlapped read
                    {
                        stream.Position = offset;
                        readBytes = stream.Read(buffer, 0, buffer.Length);
                        DokanPrint(info, "ReadFile", filename, "从上下文获取文件流,offset=" + offset + ",readBytes=" + readBytes);
                    }
                }
                return DokanResult.Success;
            }
            catch (DokanIOException e)
            {
                readBytes = 0;
                // A DokanIOException carries its own NtStatus, which is passed through without
                // being logged.
                return e.DokanStatus;
            }
            catch (Exception e)
            {
                readBytes = 0;
                DokanCtrl.GetLogger().kerror(e, filename);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Only a Stream context is resized. With a null or placeholder context, Success is
        /// returned and nothing changes. An IOException is reported as DiskFull.
        /// </summary>
        public NtStatus SetEndOfFile(string filename, long length, IDokanFileInfo info)
        {
            DokanPrint(info, "SetEndOfFile", filename, "length=" + length);
            try
            {
                if (info.Context != null && info.Context is Stream)
                {
                    (info.Context as Stream).SetLength(length);
                }

                return DokanResult.Success;
            }
            catch (DokanIOException e)
            {
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length, e);
                return e.DokanStatus;
            }
            catch (IOException e)
            {
                DokanCtrl.GetLogger().kerror(e, filename);
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length, e);
                return DokanResult.DiskFull;
            }
            catch (Exception e)
            {
                DokanCtrl.GetLogger().kerror(e, filename);
                DokanPrint(info, "SetEndOfFile", filename, "length=" + length, e);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// Implemented with SetLength, exactly like SetEndOfFile. A 1000-byte file given length 500
        /// is therefore truncated to 500 bytes, not just reserved.
        /// </summary>
        public NtStatus SetAllocationSize(string filename, long length, IDokanFileInfo info)
        {
            DokanPrint(info, "SetAllocationSize", filename, "length=" + length);
            try
            {
                if (info.Context != null && info.Context is Stream)
                {
                    (info.Context as Stream).SetLength(length);
                }

                return DokanResult.Success;
            }
            catch (DokanIOException e)
            {
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length, e);
                return e.DokanStatus;
            }
            catch (IOException e)
            {
                DokanCtrl.GetLogger().kerror(e, filename);
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length, e);
                return DokanResult.DiskFull;
            }
            catch (Exception e)
            {
                DokanCtrl.GetLogger().kerror(e, filename);
                DokanPrint(info, "SetAllocationSize", filename, "length=" + length, e);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// The backend call's return value is not used, and Success is reported. Exceptions from
        /// the backend are not caught here.
        /// </summary>
        public NtStatus SetFileAttributes(string filename, FileAttributes attr, IDokanFileInfo info)
        {
            DokanPrint(info, "SetFileAttributes", filename);
            fileSystem.SetFileAttributes(DokanInfo2KContext(info), filename, attr);
            return DokanResult.Success;
        }

        /// <summary>
        /// The timestamps are not stored anywhere; the call only reports Success.
        /// </summary>
        public NtStatus SetFileTime(string filename, DateTime? ctime, DateTime? atime, DateTime? mtime, IDokanFileInfo info)
        {
            DokanPrint(info, "SetFileTime", filename);
            return DokanResult.Success;
        }

        public NtStatus UnlockFile(string filename, long offset, long length, IDokanFileInfo info)
        {
            return DokanResult.Success;
        }

        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            DokanPrint(info, "Mounted", "");
            return DokanResult.Success;
        }

        public NtStatus Unmounted(IDokanFileInfo info)
        {
            DokanPrint(info, "Unmounted", "");
            return DokanResult.Success;
        }

        /// <summary>
        /// The figures come from the backend unchanged.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes, IDokanFileInfo info)
        {
            fileSystem.GetDiskFreeSpace(out freeBytesAvailable, out totalBytes, out totalFreeBytes);
            return DokanResult.Success;
        }

        /// <summary>
        /// An offset of -1 means append. Without a context, opens a one-off stream in Append or
        /// Open mode with Write access and closes it after one write. With a context, positions the
        /// shared stream under a lock, seeking to the end for append; a context stream that cannot
        /// seek fails an append with Error. Stream.Write either writes the whole buffer or throws,
        /// so writtenBytes is either the buffer length or 0.
        /// </summary>
        public NtStatus WriteFile(string filename, byte[] buffer, out int writtenBytes, long offset, IDokanFileInfo info)
        {
            try
            {
                writtenBytes = 0;

                bool append = offset == -1;
                Stream stream = null;

                if (info.Context == null)
                {
                    stream = fileSystem.OpenStream(DokanInfo2KContext(info), filename, "WriteFile", false, append ? FileMode.Append : FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite, buffer.Length, FileOptions.None, FileAttributes.Archive);

                    if (!append) // Offset of -1 is an APPEND: https://dokan-dev.github.io/dokany-doc/html/
                    {
                        stream.Position = offset;
                    }

                    stream.Write(buffer, 0, buffer.Length);
                    writtenBytes = buffer.Length;
                    DokanPrint(info, "WriteFile", filename, "从内存中获取文件流," + "Append=" + append + ",offset=" + offset + ";writtenBytes=" + writtenBytes);
                    stream.Close();
                }
                else
                {
                    stream = info.Context as Stream;
                    lock (stream) //Protect from overlapped write
                    {
                        if (append)
                        {
                            if (stream.CanSeek)
                            {
                                stream.Seek(0, SeekOrigin.End);
                            }
                            else
                            {
                                DokanPrint(info, "WriteFile", filename, "从上下文中获取文件流不支持Seek寻流," + "Append=" + append + ",offset=" + offset);
                                writtenBytes = 0;
                                return DokanResult.Error;
                            }

                        }
                        else
                        {
                            stream.Position = offset;
                        }

                        stream.Write(buffer, 0, buffer.Length);
                    }

                    writtenBytes = buffer.Length;
                    DokanPrint(info, "WriteFile", filename, "从上下文中获取文件流," + "Append=" + append + ",offset=" + offset + ";writtenBytes=" + writtenBytes);
                }

                return DokanResult.Success;
            }
            catch (DokanIOException e)
            {
                writtenBytes = 0;
                DokanPrint(info, "SetAllocationSize", filename, "offset=" + offset, e);
                return e.DokanStatus;
            }
            catch (IOException e)
            {
                writtenBytes = 0;
                DokanPrint(info, "SetAllocationSize", filename, "offset=" + offset, e);
                DokanCtrl.GetLogger().kerror(e, filename);
                return DokanResult.DiskFull;
            }
            catch (Exception e)
            {
                writtenBytes = 0;
                DokanPrint(info, "SetAllocationSize", filename, "offset=" + offset, e);
                DokanCtrl.GetLogger().kerror(e, filename);
                return DokanResult.InternalError;
            }
        }

        /// <summary>
        /// The volume reports NTFS as its file system name, no feature flags and 256-character path
        /// components. The label comes from the backend.
        /// </summary>
        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            fileSystem.GetVolumeLabel(out volumeLabel);
            features = FileSystemFeatures.None;
            fileSystemName = "NTFS";
            maximumComponentLength = 256;

            return DokanResult.Success;
        }

        /// <summary>
        /// Security descriptors are not provided; the caller gets null with NotImplemented.
        /// </summary>
        public NtStatus GetFileSecurity(string fileName, out System.Security.AccessControl.FileSystemSecurity security, System.Security.AccessControl.AccessControlSections sections, IDokanFileInfo info)
        {
            DokanPrint(info, "GetFileSecurity", fileName);
            security = null;
            return NtStatus.NotImplemented;
        }

        /// <summary>
        /// The backend's status is returned unchanged.
        /// </summary>
        public NtStatus SetFileSecurity(string fileName, System.Security.AccessControl.FileSystemSecurity security, System.Security.AccessControl.AccessControlSections sections, IDokanFileInfo info)
        {
            DokanPrint(info, "SetFileSecurity", fileName);
            return fileSystem.SetFileSecurity(DokanInfo2KContext(info), fileName, security, sections);
        }

        /// <summary>
        /// Alternate data streams are not listed.
        /// </summary>
        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            DokanPrint(info, "FindStreams", fileName);
            streams = null;
            return NtStatus.NotImplemented;
        }

        /// <summary>
        /// The same process gate as FindFiles applies, but here Dokan's searchPattern is passed to
        /// getFiles instead of "*".
        /// </summary>
        public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
        {
            if (!DokanProcess.IsAcceptListFile(info.ProcessId))
            {
                files = null;
            }
            else
            {
                files = getFiles(fileName, searchPattern, info);
                DokanPrint(info, "FindFilesWithPattern", fileName, "searchPattern = " + searchPattern + " size = " + files.Count);
            }

            return DokanResult.Success;
        }
    }
}
