/*
 * Callbacks for file-watcher events, each carrying both space and local paths. File create, change
 * and rename events also pass a FileSyncType; directory and delete events do not. Renames list the
 * local source before the space source, while moves list both space paths before both local paths.
 */
namespace kabaladriver
{
    public interface FileWatcherEventInterface
    {
        void Event_CreateFile(string spacepath, string localpath, FileSyncType syncType);
        void Event_ChangeFile(string spacepath, string localpath, FileSyncType syncType);
        void Event_CreateDir(string spacepath, string localpath);
        void Event_RenameFile(string local, string space, string dest, string destspace, FileSyncType syncType);
        void Event_RenameDir(string local, string space, string dest, string destspace);
        void Event_Delete(string spacepath, string localpath);
        void Event_MoveFile(string spacepath, string spacedestpath, string localsourcepath, string localdestpath);
        void Event_MoveDir(string spacepath, string spacedestpath, string localsourcepath, string localdestpath);
    }

}
