using galvora.sdk.bean;
using System;

namespace selrefen
{
    public enum FileJobResult
    {
        Skip = 0, Ok = 1, Fail = 2
    }

    public interface FileJobExecuteEvent
    {
        //新建任务触发
        bool OnNewJobBefore(selrefen.filesync.FileSyncDocument document);

        bool OnDoJobBefore(selrefen.filesync.FileSyncDocument document);

        void OnJobFinish(selrefen.filesync.FileSyncDocument document, FileJobResult result, object sender);

        bool OnExecuteUploadBefore(selrefen.filesync.FileSyncDocument document, bool strict, out String datahash, out Spacenode snode);

        bool OnExecuteDownloadBefore(selrefen.filesync.FileSyncDocument document, out String datahash, out Spacenode snode);
    }
}
