using com.zalsalio.kabala.commons;
using System;
using System.IO;

namespace kabaladriver.filesync
{
    /// <summary>
    /// Watches a sync pair's local folder and its subfolders and turns each change into the
    /// matching FileWatcherEventInterface call, with the server path that the local path maps to.
    /// </summary>
    public class FileWatcher
    {
        private FileSyncObject syncObject;
        private FileWatcherEventInterface watcherEvent;
        private FileSystemWatcher watcher;

        public FileWatcher(FileSyncObject syncObject, FileWatcherEventImpl watcherEvent)
        {
            this.syncObject = syncObject;
            this.watcherEvent = watcherEvent;
            watcher = new FileSystemWatcher(syncObject.local);
            watcher.IncludeSubdirectories = true;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.Created += new FileSystemEventHandler(watcher_Created);
            watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);
            watcher.Renamed += new RenamedEventHandler(watcher_Renamed);
            watcher.EnableRaisingEvents = true;
            KGlobal.getWatcherLogger().kinfo("[FileWatcher] 开始监听", syncObject.local, syncObject.space);
        }

        public void stop()
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            KGlobal.getWatcherLogger().kinfo("[FileWatcher] 停止监听", syncObject.local);
        }

        /// <summary>
        /// The server path of a local path inside the pair, e.g. local "D:/sync/a/b.txt" of the
        /// pair D:/sync ↔ @home/docs gives "@home/docs/a/b.txt".
        /// </summary>
        private string toSpace(string localpath)
        {
            string local = KFileTools.parsePath(localpath);
            string root = KFileTools.parsePath(syncObject.local);
            return KFileTools.parsePath(syncObject.space + "/" + local.Substring(Math.Min(root.Length, local.Length)));
        }

        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            if (Directory.Exists(local))
            {
                watcherEvent.Event_CreateDir(toSpace(local), local);
            }
            else
            {
                watcherEvent.Event_CreateFile(toSpace(local), local, syncObject.syncType);
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            if (File.Exists(local))
            {
                watcherEvent.Event_ChangeFile(toSpace(local), local, syncObject.syncType);
            }
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            watcherEvent.Event_Delete(toSpace(local), local);
        }

        /// <summary>
        /// A name change within one folder is a rename; a change of folder is a move.
        /// </summary>
        private void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            string local = KFileTools.parsePath(e.OldFullPath);
            string dest = KFileTools.parsePath(e.FullPath);
            bool isDir = Directory.Exists(dest);
            if (KFileTools.getParentPath(local).Equals(KFileTools.getParentPath(dest)))
            {
                if (isDir)
                {
                    watcherEvent.Event_RenameDir(local, toSpace(local), dest, toSpace(dest));
                }
                else
                {
                    watcherEvent.Event_RenameFile(local, toSpace(local), dest, toSpace(dest), syncObject.syncType);
                }
            }
            else if (isDir)
            {
                watcherEvent.Event_MoveDir(toSpace(local), toSpace(dest), local, dest);
            }
            else
            {
                watcherEvent.Event_MoveFile(toSpace(local), toSpace(dest), local, dest);
            }
        }
    }
}
