using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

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

        /// <summary>
        /// Mono reports a file's rename or move as a Created of the new path and a Deleted of the
        /// old one, in either order and on different threads (Windows does the same for a move
        /// between folders). Both are held here until no event has come for a moment.
        /// </summary>
        private List<string> createdFiles = new List<string>();
        private List<string> deletedFiles = new List<string>();
        private Timer heldTimer;

        public FileWatcher(FileSyncObject syncObject, FileWatcherEventImpl watcherEvent)
        {
            this.syncObject = syncObject;
            this.watcherEvent = watcherEvent;
            heldTimer = new Timer(new TimerCallback(sendHeld));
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
            lock (createdFiles)
            {
                heldTimer.Dispose();
                heldTimer = null;
            }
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

        /// <summary>
        /// A folder that comes with its contents (copied in, or made with its subfolders at once) is
        /// reported alone: what was put in it before the watch reached it is sent as created too.
        /// </summary>
        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            if (Directory.Exists(local))
            {
                watcherEvent.Event_CreateDir(toSpace(local), local);
                foreach (string dir in Directory.GetDirectories(local, "*", SearchOption.AllDirectories))
                {
                    watcherEvent.Event_CreateDir(toSpace(dir), KFileTools.parsePath(dir));
                }
                foreach (string file in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
                {
                    hold(createdFiles, KFileTools.parsePath(file));
                }
            }
            else
            {
                hold(createdFiles, local);
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            if (File.Exists(local) && !Util.IsIgnorePath(local))
            {
                watcherEvent.Event_ChangeFile(toSpace(local), local, syncObject.syncType);
            }
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            string local = KFileTools.parsePath(e.FullPath);
            hold(deletedFiles, local);
        }

        private void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            string local = KFileTools.parsePath(e.OldFullPath);
            string dest = KFileTools.parsePath(e.FullPath);
            if (Directory.Exists(dest))
            {
                moved(local, dest, true);
            }
            else
            {
                hold(deletedFiles, local);
                hold(createdFiles, dest);
            }
        }

        /// <summary>
        /// Ignored paths (a download's temporary and backup names) are left out, as the compare
        /// leaves them out.
        /// </summary>
        private void hold(List<string> files, string local)
        {
            if (Util.IsIgnorePath(local))
            {
                return;
            }
            lock (createdFiles)
            {
                // An event still on its way when the watcher was stopped is dropped.
                if (heldTimer == null)
                {
                    return;
                }
                files.Add(local);
                heldTimer.Change(500, Timeout.Infinite);
            }
        }

        /// <summary>
        /// A deleted path and a new file that has the content last synced at that path are one file
        /// renamed or moved. What is left goes on as a new file or a delete.
        /// </summary>
        private void sendHeld(object state)
        {
            List<string> created, deleted;
            lock (createdFiles)
            {
                created = new List<string>(createdFiles);
                deleted = new List<string>(deletedFiles);
                createdFiles.Clear();
                deletedFiles.Clear();
            }
            try
            {
                foreach (string local in deleted)
                {
                    string datahash = FileExecLogs.GetLastSwapDatahash(local);
                    string dest = created.Find(c => datahash != null && datahash.Length > 0 && !File.Exists(local) && datahash.Equals(FileSyncInfo.getMd5ForDatabaseOrFile(c), StringComparison.CurrentCultureIgnoreCase));
                    if (dest == null)
                    {
                        watcherEvent.Event_Delete(toSpace(local), local);
                        continue;
                    }
                    created.Remove(dest);
                    moved(local, dest, false);
                }
                foreach (string local in created)
                {
                    if (File.Exists(local))
                    {
                        watcherEvent.Event_CreateFile(toSpace(local), local, syncObject.syncType);
                    }
                }
            }
            catch (Exception e)
            {
                KGlobal.getWatcherLogger().kerror(e);
            }
        }

        /// <summary>
        /// A name change within one folder is a rename; a change of folder is a move.
        /// </summary>
        private void moved(string local, string dest, bool isDir)
        {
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
