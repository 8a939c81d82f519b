/*
 * Downloads a remote file into a temporary "<target>.kabala" file and resumes from that file's
 * size on each retry; it swaps the file in for the target only when its size equals the expected
 * datasize. Both download overloads follow one path: skip if the target exists and overwrite is
 * off, clear the old temp file and create parent folders. Then they append to the temp file over
 * several attempts while raising throttled progress events, move the old target aside and rename
 * the temp file into place. setStop lets another caller end the copy loop between chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;

namespace kabala.sdk.upload
{
    public class KabalaDownload
    {
        /// <summary>
        /// download returns DOWNLOAD_EXIST, DOWNLOAD_DEFAULT or DOWNLOAD_ABORT, or it throws.
        /// </summary>
        public static int DOWNLOAD_EXIST = 10;
        public static int DOWNLOAD_SKIP = 20;
        public static int DOWNLOAD_HIT = 30;
        public static int DOWNLOAD_DEFAULT = 40;
        public static int DOWNLOAD_ABORT = 50; //客户端强行终止下载

        public static int ConsumerType_DownloadFile = 7;

        /// <summary>
        /// Holds the delegate passed to the latest download call; each download overwrites it, so
        /// one instance reports to one listener at a time.
        /// </summary>
        public event KabalaUploader.ProgressEventReportDelegate _reportDelegate;
        /// <summary>
        /// Does nothing when no listener is set; a datasize of zero or less is sent as 1, so
        /// listeners never see a total of zero or less.
        /// </summary>
        protected virtual void onProgress(long startTime, string speed, long dataread, long datasize)
        {
            if (_reportDelegate != null)
            {
                if (datasize <= 0) datasize = 1;
                ProgressEventArgs progressevent = new ProgressEventArgs(startTime, speed, dataread, datasize);
                _reportDelegate(this, progressevent);
            }
        }

        /// <summary>
        /// The copy loop reads this flag once per chunk, so setting it does not cancel a read
        /// already in progress. download never resets it, so a stopped instance aborts later
        /// downloads until setStop(false) is called.
        /// </summary>
        private bool isStop = false;
        public void setStop(bool isStop)
        {
            this.isStop = isStop;
        }

        /// <summary>
        /// lastReportTime is static, so the 100 ms progress throttle is shared by all instances and
        /// all downloads.
        /// </summary>
        private static long lastReportTime = 0L;
        public void pStream_BytesRead(Object sender, ProgressStreamReportEventArgs args)
        {
        }

        private static commons.KLogger GetLogger()
        {
            return commons.KLogger.getLogger("updownlogs");
        }

        /// <summary>
        /// First overload: attempts are numbered 1 to RetryCount, the temp file opens with
        /// OpenOrCreate, and the old target is renamed beside the temp file before it is moved into
        /// backdir.
        /// </summary>
        public int download(string localpath, string downloadUrl, long datasize, KabalaUploader.ProgressEventReportDelegate reportDelegate, int RetryCount, bool overwrite, string backdir)
        {
            GetLogger().kinfo("[下载文件]", localpath, downloadUrl, datasize, RetryCount, overwrite);
            // An existing target with overwrite off returns DOWNLOAD_EXIST before any file is
            // touched.
            if (KFileTools.isFile(localpath) && !overwrite)
            {
                GetLogger().kinfo("[下载文件]", "文件已存在切不需要覆盖,忽略本次下载.");
                return DOWNLOAD_EXIST;
            }
            // The temp file is deleted up front, so resuming happens only between attempts within
            // one call, never across calls.
            string tmppath = localpath + ".kabala";
            if (KFileTools.isFile(tmppath))
            {
                KFileTools.deleteFile(tmppath);
            }
            // The backup name adds a GetUnixTime stamp, for example report.pdf.<stamp>.kabala, and
            // the backup stays in the target's folder until it is moved to backdir.
            string backpath = localpath + "." + KTimeTools.GetUnixTime() + ".kabala";
            string filename = KFileTools.getName(localpath);
            _reportDelegate = reportDelegate;
            string parentPath = KFileTools.getParentPath(localpath);
            if (!KFileTools.isDir(parentPath))
            {
                KFileTools.createDirs(parentPath);
            }
            // A zero-byte file is created without any HTTP request and counts as a normal success.
            if (datasize == 0)
            {
                KFileTools.createEmptyFile(localpath);
                return DOWNLOAD_DEFAULT;
            }
            Exception excep = null;
            int retryi = 0;
            for (retryi = 1; retryi <= RetryCount; retryi++)
            {
                long start = 0;
                // The resume offset is the temp file's current size: 0 on the first attempt, or
                // the bytes kept from a failed attempt.
                if (KFileTools.isFile(tmppath))
                {
                    start = KFileTools.getFileSize(tmppath);
                }
                GetLogger().kinfo("[下载文件] 开始尝试第" + retryi + "次下载，续传位置:" + start);
                KHttpResponse response = null;
                Stream fs = null;
                Exception repex = null;
                try
                {
                    // The offset is handed to KHttpClient.doDownload, and the progress stream is
                    // sized to the remaining datasize - start bytes.
                    response = KHttpClient.doDownload(downloadUrl, start);
                    long startTime = KTimeTools.getJavaLongTime();
                    long currentRead = 0;
                    ProgressStream ps = new ProgressStream(response.getResponseStream(), 0, datasize - start);


                    ProgressStreamReportDelegate reportD = ((Object sender, ProgressStreamReportEventArgs args) =>
                    {
                        // Counts bytes from this attempt only, and progress reports add start back
                        // so the total includes resumed bytes. Speed is currentRead*1000/costtime;
                        // for example, 3,000,000 bytes after 1,500 time units reports 2,000,000
                        // per second.
                        currentRead += args.BytesMoved;
                        long now = KTimeTools.getJavaLongTime();
                        if (now - lastReportTime > 100)
                        {
                            long costtime = now - startTime;
                            if (costtime <= 0) costtime = 1;
                            long speed = (currentRead * 1000) / costtime;
                            onProgress(startTime, KStringTools.formatSize(speed) + "/s", start + currentRead, datasize);
                            lastReportTime = now;
                        }

                    });
                    ps.BytesRead += reportD;
                    // When start is 0 the temp file is missing or empty, so OpenOrCreate writes
                    // from the beginning with no stale tail; otherwise new bytes are appended to
                    // the kept part.
                    if(start > 0)
                    {
                        fs = new FileStream(tmppath, FileMode.Append);
                    } else
                    {
                        fs = new FileStream(tmppath, FileMode.OpenOrCreate);
                    }
                   
                
                   
                    byte[] buffer = new byte[1048576];
                    int readCount = 0;
                    while ((readCount = ps.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // The stop flag is checked after each successful read and before the
                        // write, so the chunk just read is dropped. The temp file stays on disk,
                        // and finally closes its handle.
                        if (isStop)
                        {
                            long datatemp = KFileTools.getFileSize(tmppath);
                            GetLogger().kinfo("[下载文件] 第" + retryi + "次下载过程,外部终止.当前大小: " + datatemp + ",剩余:" + (datasize - datatemp));
                            return DOWNLOAD_ABORT;
                        }
                        fs.Write(buffer, 0, readCount);
                    }
                    try
                    {
                        if(ps != null)
                        {
                            ps.Close();
                            ps = null;
                        }
                        
                    } catch(Exception e)
                    {
                        GetLogger().kerror(e, "ps流关闭异常");
                    }
                }
                catch (Exception eex)
                {
                    // A failed attempt keeps its partial temp file for the next attempt to resume
                    // from and records the exception; only a later successful attempt clears it.
                    long datatemp = KFileTools.getFileSize(tmppath);
                    GetLogger().kinfo("[下载文件] 第" + retryi + "次下载失败,当前大小: " + datatemp + ",剩余:" + (datasize - datatemp));
                    GetLogger().kerror(eex);
                    repex = eex;
                    excep = repex;

                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }

                }

                long endSize = KFileTools.getFileSize(tmppath);
                GetLogger().kinfo("[下载文件] 第" + retryi + "次下载结束,当前大小: " + endSize + ",剩余:" + (datasize - endSize));

                // An attempt succeeds only when it raised nothing and the temp size equals
                // datasize; a clean read that ends short just retries and does not clear an
                // earlier exception.
                if (repex == null)
                {
                    if (KFileTools.getFileSize(tmppath) == datasize)
                    {
                        excep = null;
                        break;
                    }
                }

                // The backoff grows with the attempt number: 4 s after attempt 1 and 6 s after
                // attempt 2, and it also runs after the final failed attempt.
                Thread.Sleep((retryi + 1) * 2000);
            }
            if (excep != null)
            {
                // Once the loop runs out, retryi equals RetryCount + 1, so with 3 attempts the
                // message shows 4.
                throw new Exception(commons.KLanguage.getValue("e.downloaderr") + ":" + retryi + ":" + filename + "(" + KFileTools.getFileSize(tmppath) + "/" + datasize + ")" + commons.KLanguage.getValue("e.errmsg") + ":" + excep.Message);
            }
            else
            {
                if (KFileTools.getFileSize(tmppath) == datasize)
                {
                    int n = 0;
                    // The existing target is renamed to the backup name, with up to 5 tries 500 ms
                    // apart; renameFile receives only the new file name.
                    while (n < 5 && KFileTools.isFile(localpath))
                    {
                        n++;
                        if (KFileTools.renameFile(localpath, KFileTools.getName(backpath)))
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    if (KFileTools.isFile(localpath))
                    {
                        // If the target still exists after those tries, the download fails and the
                        // complete temp file is kept.
                        throw new Exception(commons.KLanguage.getValue("e.1001") + ":" + KFileTools.getName(localpath));
                    }
                    n = 0;
                    while (n < 5 && KFileTools.isFile(tmppath))
                    {
                        n++;
                        // The temp file is renamed to the target name, with up to 5 tries 100 ms
                        // apart.
                        if (KFileTools.renameFile(tmppath, filename))
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    if (!KFileTools.isFile(localpath))
                    {
                        String msg = string.Format(commons.KLanguage.getValue("e.1040"), KFileTools.getName(tmppath));
                        throw new Exception(msg);
                    }
                    try
                    {
                        if (KFileTools.isFile(backpath))
                        {
                            // The backup moves into backdir as MMddHHmmss_DL_<name>; a failure
                            // here is only logged, because the new file is already in place.
                            string dest_backpath = KFileTools.parsePath(backdir + "/" + KTimeTools.getTimeString("MMddHHmmss") + "_DL_" + KFileTools.getName(localpath));
                            KFileTools.moveFile(backpath, dest_backpath);
                        }
                    }
                    catch (Exception ec)
                    {
                        GetLogger().kerror(ec);
                        GetLogger().kinfo("[下载文件]", "备份文件失败", ec.ToString());
                    }
                    GetLogger().kinfo("[下载文件]", "文件下载成功", localpath);
                    return DOWNLOAD_DEFAULT;
                }
                // Reached when no attempt threw but the size never matched; the temp file is
                // discarded and the call fails.
                if (KFileTools.isFile(tmppath))
                {
                    KFileTools.deleteFile(tmppath);
                }
                throw new Exception(commons.KLanguage.getValue("e.downloaderr") + ":" + filename + "(" + KFileTools.getFileSize(tmppath) + "/" + datasize + ")");
            }
        }

        /// <summary>
        /// Second overload: datasize comes from node.datasize, attempts are numbered from 0, and
        /// the temp file opens with Create. Inside a three-try loop, the old target is moved to
        /// backdir or deleted.
        /// </summary>
        public int download(string localpath, Spacenode node, string downloadUrl, KabalaUploader.ProgressEventReportDelegate reportDelegate, int RetryCount, bool overwrite, string backdir)
        {
            long datasize = node.datasize;
            GetLogger().kinfo("[下载文件]", localpath, downloadUrl, datasize, RetryCount, overwrite);
            if (KFileTools.isFile(localpath) && !overwrite)
            {
                GetLogger().kinfo("[下载文件]", "文件已存在切不需要覆盖,忽略本次下载.");
                return DOWNLOAD_EXIST;
            }
            string tmppath = localpath + ".kabala";
            if (KFileTools.isFile(tmppath))
            {
                KFileTools.deleteFile(tmppath);
            }
            _reportDelegate = reportDelegate;
            string filename = KFileTools.getName(localpath);
            string parentPath = KFileTools.getParentPath(localpath);
            if (!KFileTools.isDir(parentPath))
            {
                KFileTools.createDirs(parentPath);
            }
            if (datasize == 0)
            {
                KFileTools.createEmptyFile(localpath);
                return DOWNLOAD_DEFAULT;
            }
            Exception excep = null;
            int retryi = 0;
            // Backoff here is (retryi + 1) * 2000 ms: 2 s after attempt 0 and 4 s after attempt 1.
            for (retryi = 0; retryi < RetryCount; retryi++)
            {
                long start = 0;
                if (KFileTools.isFile(tmppath))
                {
                    start = KFileTools.getFileSize(tmppath);
                }
                GetLogger().kinfo("[下载文件]", "开始尝试第" + retryi + "次下载", localpath, start);
                KHttpResponse response = null;
                Stream outStream = null;
                Exception repex = null;
                try
                {
                    response = KHttpClient.doDownload(downloadUrl, start);
                    long startTime = KTimeTools.getJavaLongTime();
                    long currentRead = 0;
                    ProgressStream inStream = new ProgressStream(response.getResponseStream(), 0, datasize - start);

                    ProgressStreamReportDelegate reportD = ((Object sender, ProgressStreamReportEventArgs args) =>
                    {
                        currentRead += args.BytesMoved;
                        long now = KTimeTools.getJavaLongTime();
                        if (now - lastReportTime > 100)
                        {
                            long costtime = now - startTime;
                            if (costtime <= 0) costtime = 1;
                            long speed = (currentRead * 1000) / costtime;
                            onProgress(startTime, KStringTools.formatSize(speed) + "/s", start + currentRead, datasize);
                            lastReportTime = now;
                        }

                    });
                    inStream.BytesRead += reportD;
                    if (start > 0)
                    {
                        outStream = new FileStream(tmppath, FileMode.Append);
                    }
                    else
                    {
                        // Create truncates any existing file when there is nothing to resume.
                        outStream = new FileStream(tmppath, FileMode.Create);
                    }
                    byte[] data = new byte[1048576];
                    int readCount = 0;
                    while ((readCount = inStream.Read(data, 0, data.Length)) != 0)
                    {
                        // Aborts as the first overload does, but writes no log entry.
                        if (isStop)
                        {
                            return DOWNLOAD_ABORT;
                        }
                        outStream.Write(data, 0, readCount);
                    }
                    try
                    {
                        if (inStream != null)
                        {
                            inStream.Close();
                            inStream = null;
                        }

                    }
                    catch (Exception e)
                    {
                        GetLogger().kerror(e, "ps流关闭异常");
                    }
                }
                catch (Exception eex)
                {
                    GetLogger().kinfo("[下载文件]", "第" + retryi + "次下载失败", localpath, KFileTools.getFileSize(tmppath));
                    GetLogger().kerror(eex);
                    repex = eex;
                    excep = repex;
                }
                finally
                {
                    if (outStream != null)
                    {
                        outStream.Close();
                    }

                }
                if (repex == null)
                {
                    if (KFileTools.getFileSize(tmppath) == datasize)
                    {
                        excep = null;
                        break;
                    }
                    
                }
                Thread.Sleep((retryi + 1) * 2000);
            }
            if (excep != null)
            {
                throw new Exception(commons.KLanguage.getValue("e.downloaderr") + ":" + retryi + ":" + filename + "(" + KFileTools.getFileSize(tmppath) + "/" + datasize + ")" + commons.KLanguage.getValue("e.errmsg") + ":" + excep.Message);
            }
            else
            {
                if (KFileTools.getFileSize(tmppath) == datasize)
                {
                    int n = 0;
                    // Each pass moves the current target into backdir, or deletes it when backdir
                    // is null or empty, and then renames the temp file into place. A pass succeeds
                    // only when the target exists and the temp file is gone.
                    while (n < 3)
                    {
                        try
                        {
                            if (KFileTools.isFile(localpath))
                            {
                                if (backdir != null && backdir.Length > 0)
                                {
                                    if (!KFileTools.isDir(backdir))
                                    {
                                        KFileTools.createDirs(backdir);
                                    }
                                    string backpath = KFileTools.parsePath(backdir + "/" + KTimeTools.getTimeString("MMddHHmmss") + "_DL_" + filename);
                                 
                                    // If the move returns false, the target remains, the rename
                                    // below is skipped and the success check fails, so the loop
                                    // tries again.
                                    if (KFileTools.moveFile(localpath, backpath))
                                    {
                                        KLogs.info("[下载文件]", "备份文件成功", localpath, backpath);
                                    }
                                    else
                                    {
                                        KLogs.info("[下载文件]", "备份文件失败", localpath, backpath);
                                    }
                                } else
                                {
                                    KFileTools.deleteFile(localpath);
                                }

                            }
                            if (!KFileTools.isFile(localpath))
                            {
                                KFileTools.renameFile(tmppath, filename);
                            }
                            if (KFileTools.isFile(localpath) && !KFileTools.isFile(tmppath))
                            {
                                GetLogger().kinfo("[下载文件]", "文件下载成功", localpath);
                                return DOWNLOAD_DEFAULT;
                            }
                        }
                        catch (Exception ec)
                        {
                            // A pass that throws waits 2 s, 4 s and then 6 s before the next pass;
                            // a pass that fails without throwing retries at once.
                            Thread.Sleep((n + 1) * 2000);
                            GetLogger().kerror(ec);
                        }
                        n++;
                    }
                    //最终判断
                    if (KFileTools.isFile(tmppath))
                    {
                        KFileTools.deleteFile(tmppath);
                    }
                    throw new Exception(commons.KLanguage.getValue("e.1001") + ":" + filename + "(" + KFileTools.getFileSize(tmppath) + "/" + datasize + ")");

                }
                else
                {
                    // No attempt threw but the size never matched datasize, so the partial temp
                    // file is discarded.
                    if (KFileTools.isFile(tmppath))
                    {
                        KFileTools.deleteFile(tmppath);
                    }
                    throw new Exception(commons.KLanguage.getValue("e.downloaderr") + ":" + filename + "(" + KFileTools.getFileSize(tmppath) + "/" + datasize + ")");
                }
            }
        }
    }
}
