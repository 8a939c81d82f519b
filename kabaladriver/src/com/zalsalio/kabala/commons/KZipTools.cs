/*
 * Builds zip archives with SharpZipLib's ZipOutputStream. doZip packs a folder tree with paths
 * relative to that folder, and Compress packs a list of files flat under their bare names. Both
 * delete an existing target first and copy each file through a 1 MB buffer. A failing file is
 * logged and the next one is tried, and any other error is logged instead of thrown.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace com.zalsalio.kabala.commons
{

    public class KZipTools
    {
        /***
         * 把文件夹压缩
         */
        public static void doZip(String dirpath, String target)
        {
            // An empty dirpath returns before the target is touched.
            if (null == dirpath || 0 == dirpath.Length)
            {
                return;
            }
            if (KFileTools.isFile(target))
            {
                KFileTools.deleteFile(target);
            }
            try
            {
                //获取路径下的所有内容
                var _children = KFileTools.FindDirectoryChildren(dirpath, true, true, 0);
                using (var s = new ZipOutputStream(File.Create(target)))
                {
                    for (int i = _children.Count - 1; i >= 0; i--)
                    {
                        var _node = _children[i];
                        string fpath = _node.path; //真实的文件夹路径
                        // Cuts dirpath plus one separator off the front: with dirpath C:\data, the
                        // path C:\data\a\b.txt becomes a\b.txt before parsePath. A child path
                        // shorter than that makes Substring throw, and the outer catch then ends
                        // the whole archive.
                        string lpath = KFileTools.parsePath(_node.path.Substring(dirpath.Length + 1));  //zip文件中的文件夹路径


                        //压缩文件
                        if (KFileTools.isFile(fpath) == true)
                        {
                            try
                            {
                                // The source is opened before its entry is added, so a file that
                                // cannot be opened leaves no entry behind.
                                using (var source = KFileTools.getFileInputOnlyReadStream(fpath))
                                {
                                    var entry = new ZipEntry(lpath);
                                    s.PutNextEntry(entry);
                                    byte[] buffer = new byte[1024 * 1024];//缓存1M
                                    int len = source.Read(buffer, 0, buffer.Length);//读取出流中的数据
                                    // Copies until Read returns 0, writing only the len bytes
                                    // actually read in each pass.
                                    while (len > 0)
                                    {
                                        s.Write(buffer, 0, len);
                                        len = source.Read(buffer, 0, buffer.Length);
                                    }
                                }
                            }
                            catch (Exception exs)
                            {
                                KLogs.error(exs);
                            }
                        }
                        else
                        {
                            //空文件夹处理
                            var entry = new ZipEntry(lpath + "/");

                            s.PutNextEntry(entry);
                        }
                    }
                    _children.Clear();
                    _children = null;
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        public static void Compress(String[] sources, String target)
        {
            // Null or empty sources return before the target is deleted.
            if (null == sources || 0 == sources.Length)
            {
                return;
            }
            try
            {
                if (KFileTools.isFile(target))
                {
                    KFileTools.deleteFile(target);
                }

                using (var s = new ZipOutputStream(File.Create(target)))
                {
                    for (int i = 0; i < sources.Length; i++)
                    {
                        // Paths that are not existing files are skipped silently and get no entry.
                        if (KFileTools.isFile(sources[i]))
                        {
                            KLogs.info("压缩文件", sources[i]);
                            try
                            {
                                using (var source = new FileStream(sources[i], FileMode.OpenOrCreate, FileAccess.Read))
                                {
                                    // Only the file name is kept, so two sources in different
                                    // folders with the same name produce two entries with that
                                    // name.
                                    var entry = new ZipEntry(KFileTools.getName(sources[i]));

                                    s.PutNextEntry(entry);
                                    byte[] buffer = new byte[1024 * 1024];//缓存1M
                                    int len = source.Read(buffer, 0, buffer.Length);//读取出流中的数据
                                    while (len > 0)
                                    {
                                        s.Write(buffer, 0, len);
                                        len = source.Read(buffer, 0, buffer.Length);
                                    }
                                }
                            }
                            catch (Exception exs)
                            {
                                KLogs.error(exs);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

    }

}
