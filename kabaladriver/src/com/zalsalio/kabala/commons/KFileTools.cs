/*
 * Wraps System.IO file and directory work in static helpers, with paths named, split and
 * normalized through KPath. Most checks go through isFile and isDir, which pass any lookup
 * exception to KLogs and then report the path as absent. exists, the delete and create methods and
 * the rename methods build on those two, and they often re-check the filesystem after acting to
 * decide what to return. Most operations catch exceptions, pass them to KLogs and return false,
 * -1, an empty string or null. moveDir, copyFile, moveFile, the stream openers, the write methods
 * and the size sums let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using commons;
using com.zalsalio.kabala;
using com.zalsalio.kabala.commons;
namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Holds no state, so its methods can be called in any order and from anywhere.
    /// </summary>
    public class KFileTools
    {
        /// <summary>
        /// Result entry of FindDirectoryChildren: a normalized path plus whether it names a
        /// directory.
        /// </summary>
        public class LFileNode
        {
            public LFileNode(string path, bool isdir)
            {
                this.path = path;
                this.isdir = isdir;
            }
            public string path { get; set; }
            public bool isdir { get; set; }
        }

        /// <summary>
        /// Collects descendant directories and/or files of localdir at every depth, optionally only
        /// those last accessed after unixTime, and returns them longest path first. An empty list
        /// comes back when localdir is not a directory or both include flags are false; a unixTime
        /// of zero or less turns the time filter off.
        /// </summary>
        public static List<LFileNode> FindDirectoryChildren(string localdir, bool includedir, bool includefile, long unixTime)
        {
            var ret = new List<LFileNode>();
            if (!isDir(localdir))
            {
                return ret;
            }
            if (!includedir && !includefile)
            {
                return ret;
            }
            if (includedir)
            {
                // The last access time is converted by KTimeTools.GetUnixTime, and only a value
                // strictly greater than unixTime keeps the entry.
                ret.AddRange(Directory.GetDirectories(localdir, "*", SearchOption.AllDirectories).Where(path =>
                {
                    if (unixTime <= 0) return true;
                    DirectoryInfo f = new DirectoryInfo(path);
                    long last = KTimeTools.GetUnixTime(f.LastAccessTime);
                    if (last > unixTime)
                    {
                        return true;
                    }
                    return false;
                }).Select<string, LFileNode>((path) =>
                        {
                            // Paths go through KPath.formatPath, so C:\a\b is returned as C:/a/b.
                            return new LFileNode(parsePath(path), true);
                        }).ToList());
            }
            if (includefile)
            {
                ret.AddRange(Directory.GetFiles(localdir, "*", SearchOption.AllDirectories).Where(path =>
                {
                    if (unixTime <= 0) return true;
                    DirectoryInfo f = new DirectoryInfo(path);
                    long last = KTimeTools.GetUnixTime(f.LastAccessTime);
                    if (last > unixTime)
                    {
                        return true;
                    }
                    return false;
                }).Select<string, LFileNode>((path) =>
                {
                    return new LFileNode(parsePath(path), false);
                }).ToList());
            }
            // Orders by path length, longest first; an ancestor path is always strictly shorter,
            // so e.g. C:/a/b/c.txt comes before C:/a/b.
            ret.Sort((a, b) =>
            {
                int la = a.path.Length;
                int lb = b.path.Length;
                if (la > lb)
                {
                    return -1;
                }
                return 1;
            });
            return ret;
        }
        public static string getParentPath(string path)
        {
            return KPath.getParentPath(path);
        }
        /// <summary>
        /// Reads the Hidden flag from FileInfo or DirectoryInfo depending on what the path is; a
        /// path that is neither, or whose lookup failed, counts as not hidden.
        /// </summary>
        public static bool isHidden(string localPath)
        {
            if (KFileTools.isFile(localPath))
            {
                FileInfo f = new FileInfo(localPath);
                return (f.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            }
            else if(KFileTools.isDir(localPath))
            {
                DirectoryInfo f = new DirectoryInfo(localPath);
                return (f.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            }
            return false;
        }
        /// <summary>
        /// Same shape as isHidden, testing the System attribute instead.
        /// </summary>
        public static bool isSystem(string localPath)
        {
            if (KFileTools.isFile(localPath))
            {
                FileInfo f = new FileInfo(localPath);
                return (f.Attributes & FileAttributes.System) == FileAttributes.System;
            }
            else if (KFileTools.isDir(localPath))
            {
                DirectoryInfo f = new DirectoryInfo(localPath);
                return (f.Attributes & FileAttributes.System) == FileAttributes.System;
            }
            return false;
        }
        public static string getName(string path)
        {
            return KPath.getName(path);
        }
        public static string parsePath(string path)
        {
            return KPath.formatPath(path);
        }
        public static string parseDriverPath(string path)
        {
            return KPath.parseDriverPath(path);
        }
        /// <summary>
        /// True for a file or a directory; since both lookups swallow exceptions, a failed lookup
        /// reads as absent.
        /// </summary>
        public static bool exists(string path)
        {
            return isFile(path) || isDir(path);
        }
        /// <summary>
        /// Any exception from the check is passed to KLogs.error and the path is treated as not a
        /// file.
        /// </summary>
        public static bool isFile(string path)
        {
            try
            {
                return System.IO.File.Exists(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }
        public static bool isDir(string path)
        {
            try
            {
                return Directory.Exists(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }
        /// <summary>
        /// Tries to open the file with FileShare.None, which fails while another handle is open on
        /// it; on success the stream is closed at once and false is returned. Any failure to open
        /// reports true, while a path that is not a file reports false.
        /// </summary>
        public static bool isLocked(string path)
        {
            if (!KFileTools.isFile(path))
            {
                return false;
            }
            FileStream fs = null;
            bool isLocked = true;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                isLocked = false;
            }
            catch (Exception e)
            {
                KLogs.error(e,path);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return isLocked;
        }

        /// <summary>
        /// An existing directory counts as failure: the throw lands in the empty handler below and
        /// false is returned, as for any other error, with nothing logged.
        /// </summary>
        public static bool createDirs(string path)
        {
            try
            {
                if (KFileTools.isDir(path))
                {
                    throw new Exception(KLanguage.getValue("e.direxit")+"：" + path);
                }
                // CreateDirectory also creates missing parent directories; the result comes from
                // re-checking the path.
                Directory.CreateDirectory(path);
                return KFileTools.isDir(path);
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Removes a directory tree bottom-up: files first, subdirectories by recursion, then the
        /// emptied directory. A missing directory counts as success. The first exception stops the
        /// walk, is logged, and leaves whatever was not yet removed in place.
        /// </summary>
        public static bool deleteDirs(string path)
        {
            try
            {
                if (!KFileTools.isDir(path))
                {
                    return true;
                }
                string[] fils = Directory.GetFileSystemEntries(path);
                foreach (string file in fils)
                {
                    if (System.IO.File.Exists(file))
                    {
                        FileInfo fi = new FileInfo(file);
                        // File.Delete refuses read-only files, so their attributes are reset to
                        // Normal first; matching on the attribute text also catches combined
                        // values such as "ReadOnly, Archive".
                        if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                            fi.Attributes = FileAttributes.Normal;
                        System.IO.File.Delete(file);
                    }
                    else
                    {
                        // Any entry that is not a file is handled as a subdirectory.
                        DirectoryInfo fd = new DirectoryInfo(file);
                        // The recursive call removes the subdirectory itself too; only if it failed
                        // is the directory still there, and deleting it then reports the failure.
                        deleteDirs(fd.FullName);
                        if (KFileTools.isDir(file))
                        {
                            Directory.Delete(file);
                        }
                    }
                }
                // Directory.Delete without the recursive flag only succeeds on an empty directory,
                // so it has to come after the loop.
                Directory.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }

        /// <summary>
        /// Deletes only an empty directory. Unlike deleteDirs, a missing directory is an error here
        /// (logged, false), and a non-empty one makes Directory.Delete throw, which also gives
        /// false.
        /// </summary>
        public static bool deleteDir(string path)
        {
            try
            {
                if (!KFileTools.isDir(path))
                {
                    throw new Exception(KLanguage.getValue("e.dirnotexit") + "：" + path);
                }
                Directory.Delete(path);
                return !KFileTools.isDir(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }

        /// <summary>
        /// Has no catch: a missing source or an existing target throws with KLanguage text, and
        /// errors from Directory.Move reach the caller. Returns true when the source is gone and
        /// the target is a directory.
        /// </summary>
        public static bool moveDir(string path, string newpath)
        {
            if (!KFileTools.isDir(path))
            {
                throw new Exception(KLanguage.getValue("e.dirnotexit") + "：" + path);
            }
            if (KFileTools.isDir(newpath))
            {
                throw new Exception(KLanguage.getValue("e.direxit") + "：" + newpath);
            }
            Directory.Move(path, newpath);
            return !KFileTools.isDir(path) && KFileTools.isDir(newpath);
        }

        /// <summary>
        /// Renames within the same parent, building the target as parent + "/" + name, so C:\a\old
        /// with name new becomes C:/a/new.
        /// </summary>
        public static bool renameDir(string path, string name)
        {
            try
            {
                string cname = KFileTools.getName(path);
                // An identical name is treated as success without touching the disk.
                if (cname.Equals(name))
                {
                    return true;
                }
                string newpath = KFileTools.getParentPath(path) + "/" + name;
                // A change of letter case alone skips the existence check, because on a
                // case-insensitive filesystem the target would match the source itself and be seen
                // as taken.
                if(cname.Equals(name,StringComparison.CurrentCultureIgnoreCase))
                {
                    Directory.Move(path, newpath);
                    return KFileTools.isDir(newpath);
                }
                // Any other existing file or directory at the target aborts; the exception is
                // caught below and becomes false.
                if (KFileTools.exists(newpath))
                {
                    throw new Exception(KLanguage.getValue("e.fileexit") + "：" + path);
                }
                Directory.Move(path, newpath);
                Console.WriteLine("r1.1=" + KFileTools.exists(newpath));
                Console.WriteLine("r1.2=" + KFileTools.exists(path));
                // Success needs the new path to exist and the old one to be gone.
                return KFileTools.exists(newpath)&&!KFileTools.exists(path);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                KLogs.error(e);
            }
            return false;
        }
        /// <summary>
        /// The caller owns the returned stream and must close it.
        /// </summary>
        public static Stream getFileInputStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }
        public static Stream getFileInputOnlyReadStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        public static Stream getFileInputStream(string path, long offset)
        {
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        }
        /// <summary>
        /// Creates the file or truncates an existing one, so nothing of its old content is left
        /// after what is written.
        /// </summary>
        public static Stream getFileOutputStream(string path)
        {
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Any existing file or directory at the path counts as success and is left as it is.
        /// Otherwise a zero-length file is created, and the handle from Create is closed at once so
        /// the file is not kept open.
        /// </summary>
        public static bool createEmptyFile(string path)
        {
            try
            {
                if (KFileTools.exists(path))
                {
                    return true;
                }
                FileInfo fi = new FileInfo(path);
                fi.Create().Close();
                return KFileTools.isFile(path);
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }
        /// <summary>
        /// Copies the stream from its current position into a new file in 1048576-byte chunks until
        /// Read returns 0; the input stream is left open for the caller. Anything already at the
        /// path makes it refuse, through a caught exception that yields false.
        /// </summary>
        public static bool createFile(string path, Stream stream)
        {
            try
            {
                if (KFileTools.exists(path))
                {
                    throw new Exception(KLanguage.getValue("e.fileexit") + "：" + path);
                }
                FileStream fs = null;
                try
                {
                    fs = new FileStream(path, FileMode.Create);
                    byte[] buffer = new byte[1048576];
                    int read = 0;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        fs.Write(buffer, 0, read);
                    }
                }
                finally
                {
                    // Closes the new file even when a read or write throws; whatever was written
                    // by then stays on disk, and the failure is logged and returns false.
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
                return KFileTools.isFile(path);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }
        /// <summary>
        /// Throws instead of returning false when destpath is already a file; errors from
        /// File.Copy, such as a missing source, are not caught either.
        /// </summary>
        public static bool copyFile(string path, string destpath)
        {
            if (KFileTools.isFile(destpath))
            {
                throw new Exception(KLanguage.getValue("e.fileexit"));
            }
            File.Copy(path, destpath);
            return KFileTools.isFile(destpath);
        }
        /// <summary>
        /// Same contract as copyFile, but the source is moved; only an existing file at destpath is
        /// checked, and a directory there is left for File.Move to reject.
        /// </summary>
        public static bool moveFile(string path, string destpath)
        {
            if (KFileTools.isFile(destpath))
            {
                throw new Exception(KLanguage.getValue("e.fileexit"));
            }
            File.Move(path, destpath);
            return KFileTools.isFile(destpath);
        }
        /// <summary>
        /// A missing file counts as success; a read-only flag is not cleared here, so File.Delete
        /// throws on such a file and false is returned.
        /// </summary>
        public static bool deleteFile(string path)
        {
            try
            {
                if (!KFileTools.isFile(path))
                {
                    return true;
                }
                File.Delete(path);
                return !KFileTools.isFile(path);
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }

        /// <summary>
        /// Mirrors renameDir for files, with the same no-op rule, case-only rule and parent + "/" +
        /// name target.
        /// </summary>
        public static bool renameFile(string path, string name)
        {
            try
            {
                string cname = KFileTools.getName(path);
                if (cname.Equals(name))
                {
                    return true;
                }
                string newpath = KFileTools.getParentPath(path) + "/" + name;
                if (cname.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    File.Move(path, newpath);
                    return KFileTools.isFile(newpath);
                }
                if (KFileTools.exists(newpath))
                {
                    throw new Exception(KLanguage.getValue("e.fileexit") + "：" + path);
                }
                File.Move(path, newpath);
                return KFileTools.isFile(newpath) && !KFileTools.isFile(path);
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return false;
        }
        /// <summary>
        /// Returns -1 for anything that is not a file, which keeps it apart from a real size of 0.
        /// </summary>
        public static long getFileSize(string path)
        {
            if(!KFileTools.isFile(path))
            {
                return -1;
            }
            return new FileInfo(path).Length;
        }
        /// <summary>
        /// Times come back as ToFileTimeUtc values, or -1 when the path is not a file;
        /// getDirModifyTime and getDirAccessTime do the same for directories.
        /// </summary>
        public static long getModifyTime(string path)
        {
            if (!KFileTools.isFile(path))
            {
                return -1;
            }
            return new FileInfo(path).LastWriteTime.ToFileTimeUtc();
        }
        public static long getAccessTime(string path)
        {
            if (!KFileTools.isFile(path))
            {
                return -1;
            }
            return new FileInfo(path).LastAccessTime.ToFileTimeUtc();
        }
        public static long getDirModifyTime(string path)
        {
            if (!KFileTools.isDir(path))
            {
                return -1;
            }
            return System.IO.Directory.GetLastWriteTime(path).ToFileTimeUtc();
        }
        public static long getDirAccessTime(string path)
        {
            if (!KFileTools.isDir(path))
            {
                return -1;
            }
            return System.IO.Directory.GetLastAccessTime(path).ToFileTimeUtc();
        }
        public static long getCreateTime(string path)
        {
            if (!KFileTools.isFile(path))
            {
                return -1;
            }
            return new FileInfo(path).CreationTime.ToFileTimeUtc();
        }
        /// <summary>
        /// Hashes the file contents with MD5 and writes the 16-byte digest as 32 lowercase hex
        /// characters, two per byte from "x2". Any failure, such as a missing file or one open for
        /// writing elsewhere, is logged with the path and returns an empty string.
        /// </summary>
        public static string getMD5(string path)
        {
            FileStream fs = null;
            try
            {

                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return "";
        }
        /// <summary>
        /// Reads line by line and re-adds Environment.NewLine after each line, so line endings
        /// become the platform's and a final newline is added even if the file had none. A read
        /// error goes to KLogs.info and returns what was read so far, which is empty for a missing
        /// file.
        /// </summary>
        public static string readContentUTF8(string path)
        {
            StreamReader reader = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                reader = new StreamReader(path, Encoding.UTF8);
                string line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                }
            }
            catch (Exception e)
            {
                KLogs.info(e.ToString(), path);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Same as readContentUTF8 but decodes with Encoding.Default instead of UTF-8.
        /// </summary>
        public static string readContentASC(string path)
        {
            StreamReader reader = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                reader = new StreamReader(path, Encoding.Default);
                string line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                }
            }
            catch (Exception e)
            {
                KLogs.info(e.ToString(), path);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Replaces the whole file. UTF8Encoding(true) only affects GetPreamble, and GetBytes never
        /// adds it, so the bytes written carry no byte order mark. Errors propagate after the
        /// stream is closed.
        /// </summary>
        public static void writeContentUTF8(string path, string text)
        {
            FileStream writer = null;
            try
            {
                writer = new FileStream(path, FileMode.Create);
                byte[] info = new UTF8Encoding(true).GetBytes(text);
                writer.Write(info, 0, info.Length);
                writer.Flush();
            }
            catch(Exception e)
            {
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
        /// <summary>
        /// StreamWriter with append set to false overwrites the file, encoding with
        /// Encoding.Default; errors propagate after the writer is closed.
        /// </summary>
        public static void writeContentASC(string path, string text)
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(path, false,Encoding.Default);
                writer.Write(text);
                writer.Flush();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }

        }
        /// <summary>
        /// Lists only the immediate children of path as pairs { name, "true" } for directories and
        /// { name, "false" } for files, directories first when both are asked for. Returns null
        /// when path is not a directory, when neither flag is set, or when listing fails (reported
        /// to KLogs.info).
        /// </summary>
        public static string[][] getDirList(string path, bool includeSubDirs, bool includeSubFiles)
        {
            if (!isDir(path))
            {
                return null;
            }
            if (!includeSubDirs && !includeSubFiles)
            {
                return null;
            }
            try
            {
                string[][] ret = null;
                List<string[]> ds = new List<string[]>();
                List<string[]> fs = new List<string[]>();
                // Both lists are always built; the flags only choose which ones are returned
                // below.
                string[] dirs = Directory.GetDirectories((path));
                foreach (string mpath in dirs)
                {
                    DirectoryInfo subdir = new DirectoryInfo(mpath);
                    string[] info = new string[] { subdir.Name, "true" };
                    ds.Add(info);
                }
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo f in files)
                {
                    string[] info = new string[] { f.Name, "false" };
                    fs.Add(info);
                }
                if (includeSubDirs & includeSubFiles)
                {
                    ds.AddRange(fs);
                    ret = ds.ToArray();
                }
                else
                {
                    if (includeSubDirs)
                    {
                        ret = ds.ToArray();
                    }
                    else if (includeSubFiles)
                    {
                        ret = fs.ToArray();
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                KLogs.info(e.Message, path, includeSubDirs, includeSubFiles);
            }
            return null;

        }
        /// <summary>
        /// Takes the text after the last dot of the name part only, so dots in directory names are
        /// ignored. C:\a.b\file.tar.gz gives "gz", while "file" and "file." both give an empty
        /// string.
        /// </summary>
        public static string getFileExt(string localPath)
        {
            if (localPath == null || localPath.Length == 0)
            {
                return "";
            }
            localPath = getName(localPath);
            int offset = localPath.LastIndexOf(".");
            if (offset >= 0 && offset < localPath.Length - 1)
            {
                return localPath.Substring(offset + 1);
            }
            return "";
        }
        /// <summary>
        /// Counterpart of getFileExt: file.tar.gz gives file.tar, and ".bashrc" gives an empty
        /// string. When getFileExt would return "", the whole name comes back, so "file." stays
        /// "file.".
        /// </summary>
        public static string getPureName(string localPath)
        {
            if (localPath == null || localPath.Length == 0)
            {
                return "";
            }
            localPath = getName(localPath);
            int offset = localPath.LastIndexOf(".");
            if (offset >= 0 && offset < localPath.Length - 1)
            {
                return localPath.Substring(0, offset);
            }
            return localPath;
        }
        /// <summary>
        /// Stamps the current local time; does nothing for a path that is not a file, and logs
        /// failures instead of throwing them.
        /// </summary>
        public static void setLastWriteTime(string path)
        {
            try
            {
                if (KFileTools.isFile(path))
                {
                    File.SetLastWriteTime(path, DateTime.Now);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Clears the read-only flag when it is set; a missing file is ignored.
        /// </summary>
        public static void setFileRead(string localpath)
        {
            try
            {
                FileInfo f = new FileInfo(localpath);
                if (f.Exists)
                {
                    if (f.IsReadOnly)
                    {
                        f.IsReadOnly = false;
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Makes the read-only flag match onlyread and leaves it alone when it already matches; a
        /// missing file is ignored.
        /// </summary>
        public static void setFileOnlyRead(string localpath, bool onlyread)
        {
            try
            {
                FileInfo f = new FileInfo(localpath);
                if (!f.Exists)
                {
                    return;
                }
                if (f.IsReadOnly && !onlyread)
                {
                    f.IsReadOnly = false;
                }
                if(!f.IsReadOnly && onlyread) 
                {
                    f.IsReadOnly = true;
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Overload that takes an explicit time instead of now.
        /// </summary>
        public static void setLastWriteTime(string path, DateTime date)
        {
            try
            {
                if (KFileTools.isFile(path))
                {
                    File.SetLastWriteTime(path, date);
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// 递归计算目录总大小（包括目录下所有子目录的内容大小）
        /// </summary>
        /// <param name="dirPath">目录路径</param>
        /// <returns>目录总大小（即目录下所有文件大小之和）</returns>
        public static long GetAllDirectoryLength(string dirPath)
        {
            // A missing directory gives 0 rather than an error; nothing below catches exceptions,
            // so an unreadable subdirectory makes the whole call throw.
            if (!Directory.Exists(dirPath))
                return 0;
            long len = 0L;
            string[] tfiles = Directory.GetFileSystemEntries(dirPath);
            foreach (string file in tfiles)
            {
                // Any entry not seen as a file is recursed into as a directory.
                if (KFileTools.isFile(file))
                {
                    len += KFileTools.getFileSize(file);
                }
                else
                {
                    len += KFileTools.GetAllDirectoryLength(file);
                }
            }
            return len;
        }
        /// <summary>
        /// 计算指定目录的总大小
        /// <br />不计算该目录子目录的大小
        /// </summary>
        /// <param name="dirPath">目录路径</param>
        /// <returns>目录总大小</returns>
        public static long GetDirectoryLength(string dirPath)
        {
            if (!Directory.Exists(dirPath))
                return 0;
            long len = 0L;

            DirectoryInfo di = new DirectoryInfo(dirPath);
            FileInfo[] fis = di.GetFiles();
            if (fis == null || fis.Length == 0)
            {
                return 0L;
            }
            foreach (FileInfo fi in fis)
            {
                len += fi.Length;
            }
            return len;
        }
    }
}
