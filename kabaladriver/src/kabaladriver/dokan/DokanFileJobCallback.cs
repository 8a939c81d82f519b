using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using kabaladriver.filesync;
using System;

namespace kabaladriver.dokan
{
    /**
     * 处理虚拟盘缓存文件的传输任务
     * 与同步文件夹不同，没有同步对的状态和日志
     */
    class DokanFileJobCallback : FileJobExecuteEvent
    {
        public bool OnNewJobBefore(FileSyncDocument document)
        {
            return document != null;
        }

        public bool OnDoJobBefore(FileSyncDocument document)
        {
            return true;
        }

        /// <summary>
        /// After a finished upload or download the cache copy equals the server's current version,
        /// so that node is recorded as the copy's swap info, which the conflict checks and the
        /// Explorer delete compare against.
        /// </summary>
        public void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender)
        {
            if (!result.Equals(FileJobResult.Ok))
            {
                return;
            }
            if (document.type.Equals(ConsumerType.UploadFile) || document.type.Equals(ConsumerType.DownloadFile) || document.type.Equals(ConsumerType.OnlyDownloadFile) || document.type.Equals(ConsumerType.OnlyUploadFile))
            {
                try
                {
                    DokanIO.SetLocalSwapInfo(document.local, DokanFile.GetSpaceNode(document.space, true));
                }
                catch (Exception e)
                {
                    KLogs.error(e, document.ToString());
                }
            }
        }

        /// <summary>
        /// The hash of the cache copy and the server node as it is now; ignored paths are skipped.
        /// </summary>
        public bool OnExecuteUploadBefore(FileSyncDocument document, bool strict, out string datahash, out Spacenode snode)
        {
            if (Util.IsIgnorePath(document.local))
            {
                datahash = "";
                snode = null;
                return false;
            }
            snode = DokanFile.GetSpaceNode(document.space, true);
            datahash = DokanIO.GetFileDatahash(document.local);
            return true;
        }

        public bool OnExecuteDownloadBefore(FileSyncDocument document, out string datahash, out Spacenode snode)
        {
            snode = DokanFile.GetSpaceNode(document.space, true);
            datahash = DokanIO.GetFileDatahash(document.local);
            return true;
        }
    }
}
