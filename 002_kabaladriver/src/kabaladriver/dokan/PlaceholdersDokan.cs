// PLACEHOLDER: declarations only, so that the tree compiles; replaced by the real classes.
using kabala.sdk.bean;
using kabaladriver.filesync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace kabaladriver.dokan
{
    public class DokanFile
    {
        public enum LockStatus { None, Othrer, Self }
        public static void Init() { throw new NotImplementedException(); }
        public static Spacenode GetSpaceNode(string spacepath) { throw new NotImplementedException(); }
        public static Spacenode GetSpaceNode(string spacepath, bool refresh) { throw new NotImplementedException(); }
        public static Spacenode GetSpacenodeFormCache(string spacepath) { throw new NotImplementedException(); }
        public static void CleanFileCache(string spacepath) { throw new NotImplementedException(); }
        public static void CleanDirCache(string spacepath) { throw new NotImplementedException(); }
        public static void CreateDirectory(string spacepath) { throw new NotImplementedException(); }
        public static void Delete(string spacepath) { throw new NotImplementedException(); }
        public static void Move(string src, string dest) { throw new NotImplementedException(); }
        public static void Rename(string src, string dest) { throw new NotImplementedException(); }
        public static void LockFile(string spacepath) { throw new NotImplementedException(); }
        public static void UnLockFile(string spacepath) { throw new NotImplementedException(); }
        public static LockStatus GetLockStatus(string spacepath, out Spacenode node) { throw new NotImplementedException(); }
        public static LockStatus GetLockStatus(string spacepath, bool refresh, out Spacenode node) { throw new NotImplementedException(); }
        public static bool IsSpaceRoot(string spacepath) { throw new NotImplementedException(); }
        public static List<Spacenode> ListChildren(string spacepath) { throw new NotImplementedException(); }
        public static List<Spacenode> ListChildrenFromSpace(string spacepath) { throw new NotImplementedException(); }
        public static IList<KFileInformation> ListFileInfoFromRoot() { throw new NotImplementedException(); }
        public static KFileInformation ParseFileInfoFromNode(Spacenode node) { throw new NotImplementedException(); }
        public static KFileInformation GetFileInfoFromLocal(string localpath) { throw new NotImplementedException(); }
        public static KFileInformation GetFileInfoFromSpace(string spacepath) { throw new NotImplementedException(); }
        public static void CreateLocalEmptyFile(string localpath, FileAttributes attr) { throw new NotImplementedException(); }
        public static FileSystemSecurity GetAttributes(string localpath) { throw new NotImplementedException(); }
        public static bool GetDiskFreeSpaceEx(string dir, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes) { throw new NotImplementedException(); }
    }

    public class DokanFileJobCallback : FileJobExecuteEvent
    {
        public bool OnNewJobBefore(FileSyncDocument document) { throw new NotImplementedException(); }
        public bool OnDoJobBefore(FileSyncDocument document) { throw new NotImplementedException(); }
        public void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender) { throw new NotImplementedException(); }
        public bool OnExecuteUploadBefore(FileSyncDocument document, bool strict, out String datahash, out Spacenode snode) { throw new NotImplementedException(); }
        public bool OnExecuteDownloadBefore(FileSyncDocument document, out String datahash, out Spacenode snode) { throw new NotImplementedException(); }
    }

    public class HookWatcher
    {
        public static void insatllexplorers() { throw new NotImplementedException(); }
    }
}
