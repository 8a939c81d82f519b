/*
 * Defines the three outcomes a file-sync job can report, and callbacks on a FileSyncDocument. The
 * callbacks run when a job is created, before it runs, before an upload or download (these also
 * return a data hash and a Spacenode), and when it finishes.
 */
using kabala.sdk.bean;
using System;

namespace kabaladriver
{
    public enum FileJobResult
    {
        Skip = 0, Ok = 1, Fail = 2
    }

    public interface FileJobExecuteEvent
    {
        //新建任务触发
        bool OnNewJobBefore(kabaladriver.filesync.FileSyncDocument document);

        bool OnDoJobBefore(kabaladriver.filesync.FileSyncDocument document);

        void OnJobFinish(kabaladriver.filesync.FileSyncDocument document, FileJobResult result, object sender);

        bool OnExecuteUploadBefore(kabaladriver.filesync.FileSyncDocument document, bool strict, out String datahash, out Spacenode snode);

        bool OnExecuteDownloadBefore(kabaladriver.filesync.FileSyncDocument document, out String datahash, out Spacenode snode);
    }
}
