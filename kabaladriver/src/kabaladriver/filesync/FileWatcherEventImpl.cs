/*
 * Each watcher event becomes one FileSyncDocument passed through add, except a delete, which
 * builds nothing, and a folder move, which expands into one document per folder and file. Rename
 * and move documents keep the old paths in local and space and the new ones in dest and destspace.
 * Files are queued as uploads whose kind follows the pair's sync type.
 */
using com.zalsalio.kabala.commons;
using System;

namespace kabaladriver.filesync
{
    /// <summary>
    /// Turns the watcher's events into sync documents and hands them to FileWatcherProcess, which
    /// queues them for the transfer engine. A local delete is only logged: the engine has no job
    /// that deletes on the server.
    /// </summary>
    public class FileWatcherEventImpl : FileWatcherEventInterface
    {
        /// <summary>
        /// Every document is logged with its type and both paths before it is queued, so the
        /// watcher log shows each queued job.
        /// </summary>
        private static void add(FileSyncDocument doc)
        {
            KGlobal.getWatcherLogger().kinfo("[FileWatcher] " + doc.type, doc.local, doc.space);
            FileWatcherProcess.AddFileWatcher(doc);
        }

        private static ConsumerType uploadType(FileSyncType syncType)
        {
            // Only OnlyUpload pairs get OnlyUploadFile; every other sync type, two-way included,
            // gets a plain UploadFile.
            return syncType == FileSyncType.OnlyUpload ? ConsumerType.OnlyUploadFile : ConsumerType.UploadFile;
        }

        public void Event_CreateFile(string spacepath, string localpath, FileSyncType syncType)
        {
            add(new FileSyncDocument(localpath, spacepath, uploadType(syncType)));
        }

        public void Event_ChangeFile(string spacepath, string localpath, FileSyncType syncType)
        {
            // A changed file is queued exactly like a new one, as an upload of the whole file.
            add(new FileSyncDocument(localpath, spacepath, uploadType(syncType)));
        }

        public void Event_CreateDir(string spacepath, string localpath)
        {
            add(new FileSyncDocument(localpath, spacepath, ConsumerType.CreateDir));
        }

        public void Event_RenameFile(string local, string space, string dest, string destspace, FileSyncType syncType)
        {
            FileSyncDocument doc = new FileSyncDocument(local, space, ConsumerType.RenameFile);
            doc.dest = dest;
            doc.destspace = destspace;
            add(doc);
        }

        public void Event_RenameDir(string local, string space, string dest, string destspace)
        {
            FileSyncDocument doc = new FileSyncDocument(local, space, ConsumerType.RenameDir);
            doc.dest = dest;
            doc.destspace = destspace;
            add(doc);
        }

        public void Event_Delete(string spacepath, string localpath)
        {
            KGlobal.getWatcherLogger().kinfo("[FileWatcher] 本地删除", localpath, spacepath);
        }

        public void Event_MoveFile(string spacepath, string spacedestpath, string localsourcepath, string localdestpath)
        {
            // The parameters list server paths first, but the document takes the local source
            // first, then the server source.
            FileSyncDocument doc = new FileSyncDocument(localsourcepath, spacepath, ConsumerType.MoveFile);
            doc.dest = localdestpath;
            doc.destspace = spacedestpath;
            add(doc);
        }

        /// <summary>
        /// The engine moves files only, so a moved folder and its subfolders are created at their
        /// new place and each file is moved into them.
        /// </summary>
        public void Event_MoveDir(string spacepath, string spacedestpath, string localsourcepath, string localdestpath)
        {
            // The destination folder is queued first, ahead of its subfolders and files.
            add(new FileSyncDocument(localdestpath, spacedestpath, ConsumerType.CreateDir));
            // The listing is read from the destination, because locally the folder has already
            // moved there.
            foreach (string dir in System.IO.Directory.GetDirectories(localdestpath, "*", System.IO.SearchOption.AllDirectories))
            {
                // E.g. localdestpath "D:/sync/new" and dir "D:/sync/new/a/b" give "/a/b", which is
                // appended to spacedestpath.
                string relative = KFileTools.parsePath(dir).Substring(KFileTools.parsePath(localdestpath).Length);
                add(new FileSyncDocument(KFileTools.parsePath(dir), KFileTools.parsePath(spacedestpath + relative), ConsumerType.CreateDir));
            }
            foreach (string file in System.IO.Directory.GetFiles(localdestpath, "*", System.IO.SearchOption.AllDirectories))
            {
                string relative = KFileTools.parsePath(file).Substring(KFileTools.parsePath(localdestpath).Length);
                // Each file's old local and server paths are rebuilt from the source roots plus
                // the same relative part.
                Event_MoveFile(KFileTools.parsePath(spacepath + relative), KFileTools.parsePath(spacedestpath + relative), KFileTools.parsePath(localsourcepath + relative), KFileTools.parsePath(file));
            }
        }
    }
}
