/*
 * Enumerations used by the sync code: the operations a consumer carries out, cache-directory and
 * file upload states, sync direction, entry kind, and ordering levels spaced by ten. Every value
 * is set explicitly, and ConsumerType has no member with value 5.
 */
namespace kabaladriver
{
    public enum ConsumerType
    {
        RenameFile = 1,
        RenameDir = 2,
        MoveFile = 3,
        CreateDir = 4,
        DeleteLocalFile = 6, // 删除文件

        DownloadFile = 7,

        UploadFile = 8,

        OnlyDownloadFile = 9,

        OnlyUploadFile = 10,

        Continue = 11,
        Conflict = 12,
    };

    public enum CacheDirStatus { None = 0, CacheDir = 1, UnderCache = 2 }

    public enum FileStatus { uploaded = 1, conflict = 2, waitupload = 3, uploading = 4 };

    public enum FileSyncType { UploadAndDownload = 0, OnlyUpload = 1, OnlyDownload = 2, Cache = 3 };

    public enum IsFile { File = 0, Folder = 1, Unknow = 2 };

    public enum ConsumerOrder
    {
        DefaultOrder = 0,
        WatcherOrder = 10,
        TryErrorOrder = 20
    }
}
