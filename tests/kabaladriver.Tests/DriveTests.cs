/*
 * Plays the Dokan driver against the virtual drive: the tests call DokanFileSystem's callbacks in
 * the driver's order (CreateFile, then ReadFile, WriteFile, MoveFile or a delete, then Cleanup and
 * CloseFile) with a hand-made IDokanFileInfo. Its ProcessId tells the file system which process is
 * calling. Fs is built once and is also used by HookTests and ContextMenuTests through Read and
 * Root. Effects are checked on the server through KabalaSpace, in the local cache under
 * DokanPath's work directory, and in FindFiles listings. Uploads and unlocks happen in the
 * background after a close, so WaitFor polls the server node.
 */
using com.zalsalio.kabala.commons;
using commons;
using DokanNet;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabaladriver.dokan;
using kabaladriver.filesync;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Xunit;
using FileAccess = DokanNet.FileAccess;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The virtual drive against the stand-in server. The tests play the Dokan driver, calling the
    /// DokanFileSystem that DokanCtrl builds in the driver's order. A process the code tells by
    /// name (explorer, a delay-upload program, a writer) is a copy of sleep under that name.
    /// </summary>
    public class DriveTests
    {
        const string Home = "@ualice";
        /// <summary>
        /// Meta is the access an open for delete or rename asks for; RW is the access of an open
        /// that reads and writes.
        /// </summary>
        const FileAccess Meta = FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize, RW = FileAccess.GenericRead | FileAccess.GenericWrite;
        /// <summary>
        /// The test host's own process id, used for opens where no particular program name is
        /// meant.
        /// </summary>
        static readonly int Me = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Internal so that HookTests can touch it; its first use runs Mount, and the drive's state
        /// is shared by all test classes.
        /// </summary>
        internal static readonly DokanFileSystem Fs = Mount();

        /// <summary>
        /// The file system built as DokanCtrl builds it for the mount, after the main window's
        /// start-up.
        /// </summary>
        static DokanFileSystem Mount()
        {
            // The main window starts before the file system is built over a RemoteFileSystem.
            TestProgram.Start();
            return new DokanFileSystem(new RemoteFileSystem());
        }

        /// <summary>
        /// The file system keeps its per-open state in Context between CreateFile and CloseFile, so
        /// each open uses one Info for all of its calls; the cache and I/O flags are fixed to
        /// false.
        /// </summary>
        class Info : IDokanFileInfo
        {
            public object Context { get; set; }
            public bool DeletePending { get; set; }
            public bool IsDirectory { get; set; }
            public int ProcessId { get; set; }
            public bool NoCache => false;
            public bool PagingIo => false;
            public bool SynchronousIo => false;
            public bool WriteToEndOfFile => false;
            public WindowsIdentity GetRequestor() => null;
            public bool TryResetTimeout(int milliseconds) => true;
        }

        /// <summary>
        /// A renamed copy of /bin/sleep, so the process's name is exactly the program name the code
        /// checks; Dispose kills it and waits for its exit.
        /// </summary>
        class Proc : IDisposable
        {
            readonly Process process;
            public Proc(string name)
            {
                string exe = Path.Combine(TestServer.NewDir(), name);
                File.Copy("/bin/sleep", exe);
                // Sleeps 300 seconds, longer than any test keeps it.
                process = Process.Start(exe, "300");
                // Until the child has exec'd, it still carries the test host's name.
                while (Process.GetProcessById(process.Id).ProcessName != name)
                {
                    Thread.Sleep(20);
                }
            }
            public int Id => process.Id;
            public void Dispose() { process.Kill(); process.WaitForExit(); }
        }

        /// <summary>
        /// Returns only the new folder's name, not its path; tests join it with D, S or a space
        /// prefix.
        /// </summary>
        internal static string Root(string space = Home)
        {
            TestServer.Login("alice");
            string name = Guid.NewGuid().ToString("N").Substring(0, 8);
            KabalaSpace.mkdir(space + "/" + name, null);
            return name;
        }

        static string D(params string[] parts) { return "\\My Files\\" + string.Join("\\", parts); }
        static string S(params string[] parts) { return Home + "/" + string.Join("/", parts); }
        /// <summary>
        /// The cache path of a My Files entry, e.g. Local("ab", "f.txt") is "&lt;work dir&gt;/My
        /// Files/ab/f.txt".
        /// </summary>
        internal static string Local(params string[] parts) { return Path.Combine(DokanPath.GetDokanWorkDirectory(), "My Files", Path.Combine(parts)); }

        static Info Open(string path, FileAccess access, FileMode mode, int pid, bool dir = false)
        {
            Info info = new Info { ProcessId = pid, IsDirectory = dir };
            // Sharing is fully open so that several opens of the same file at once are not
            // refused; any result but Success fails the test.
            Assert.Equal(DokanResult.Success, Fs.CreateFile(path, access, FileShare.ReadWrite | FileShare.Delete, mode, FileOptions.None, FileAttributes.Normal, info));
            return info;
        }

        /// <summary>
        /// Cleanup comes before CloseFile, as the driver sends them.
        /// </summary>
        static void Close(string path, Info info) { Fs.Cleanup(path, info); Fs.CloseFile(path, info); }

        internal static string Read(string path)
        {
            Info info = Open(path, FileAccess.GenericRead, FileMode.Open, Me);
            // One ReadFile at offset 0 into 4096 bytes, so only the first 4096 bytes of a file are
            // returned; the tests read short texts only.
            byte[] buffer = new byte[4096];
            int read;
            Assert.Equal(DokanResult.Success, Fs.ReadFile(path, buffer, out read, 0, info));
            Close(path, info);
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        static void Write(string path, string text, Info info)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            int written;
            Assert.Equal(DokanResult.Success, Fs.WriteFile(path, data, out written, 0, info));
            // Setting the end of file to the byte count trims an older, longer content: writing
            // "ab" over "old" leaves "ab", not "abd".
            Assert.Equal(DokanResult.Success, Fs.SetEndOfFile(path, data.Length, info));
        }

        static IList<FileInformation> Find(string path)
        {
            IList<FileInformation> files;
            Assert.Equal(DokanResult.Success, Fs.FindFiles(path, out files, new Info { ProcessId = Me }));
            // Sorted by name so that assertions do not depend on the order the listing comes back
            // in.
            return files.OrderBy(f => f.FileName).ToList();
        }

        static string[] List(string path) { return Find(path).Select(f => f.FileName).ToArray(); }

        static NtStatus Move(string path, string newpath, int pid)
        {
            Info info = Open(path, Meta, FileMode.Open, pid);
            // Replace is false, so a move onto an existing name is not allowed to overwrite it.
            NtStatus status = Fs.MoveFile(path, newpath, false, info);
            // The open is closed under the new path, where the entry now is.
            Close(newpath, info);
            return status;
        }

        static void Delete(string path, int pid, bool dir)
        {
            Info info = Open(path, Meta, FileMode.Open, pid, dir);
            Assert.Equal(DokanResult.Success, dir ? Fs.DeleteDirectory(path, info) : Fs.DeleteFile(path, info));
            Close(path, info);
        }

        static void WaitFor(string spacepath, Func<Spacenode, bool> done)
        {
            Spacenode node = null;
            // Polls at most 80 times every 0.5 s, about 40 s; the first look-up happens after the
            // first sleep.
            for (int i = 0; i < 80 && (node == null || !done(node)); i++)
            {
                Thread.Sleep(500);
                node = KabalaSpace.getnode(spacepath);
            }
            // The path is the assertion message, so a timeout names the file it waited for.
            Assert.True(node != null && done(node), spacepath);
        }

        [Fact]
        public void ListsOneFolderPerSpaceAtTheRootAndAFoldersEntries()
        {
            TestServer.Login("alice");
            // The drive root lists one folder per space and nothing else.
            Assert.Equal(new[] { "My Files", "Shared" }, List("\\"));
            string root = Root();
            KabalaSpace.mkdir(S(root, "sub"), null);
            TestServer.Put(S(root, "f.txt"), "12345");
            IList<FileInformation> files = Find(D(root));
            Assert.Equal(new[] { "f.txt", "sub" }, files.Select(f => f.FileName).ToArray());
            // Length 5 is the byte count of "12345"; sorting puts f.txt before sub.
            Assert.Equal(5, files[0].Length);
            Assert.Equal(FileAttributes.Directory, files[1].Attributes);
        }

        [Fact]
        public void ReadingAServerFileDownloadsItIntoTheCache()
        {
            string root = Root();
            TestServer.Put(S(root, "r.txt"), "read me");
            Assert.Equal("read me", Read(D(root, "r.txt")));
            // The read left a copy with the same text in the cache.
            Assert.Equal("read me", File.ReadAllText(Local(root, "r.txt")));
        }

        /// <summary>
        /// Explorer's New > Text Document creates a file and closes it without a write: the replay
        /// that follows its creator's exit (the exit watcher's call; WMI is not here) uploads it.
        /// </summary>
        [Fact]
        public void ANewFileClosedWithoutAWriteIsUploadedByTheReplay()
        {
            string root = Root(), path = D(root, "new.txt");
            int pid;
            using (Proc explorer = new Proc("explorer"))
            {
                pid = explorer.Id;
                // CreateNew followed by a close with no WriteFile, from a process named explorer.
                Close(path, Open(path, RW, FileMode.CreateNew, pid));
            }
            // The exit watcher's replay is called directly with the creator's pid as text, after
            // that process has been killed.
            DokanWritelog.ParseWritelogRedo(pid.ToString());
            // An empty file's MD5 shows the upload sent the empty content.
            WaitFor(S(root, "new.txt"), n => n.datahash == TestServer.Md5(""));
            // The folder's listing is cached for 30 s from the create's look-up.
            TestUi.Until(() => List(D(root)).SequenceEqual(new[] { "new.txt" }));
        }

        /// <summary>
        /// The first file a process writes is locked on the server while it writes; once all its
        /// write streams are closed (+5 s) the write log uploads what it wrote and unlocks.
        /// </summary>
        [Fact]
        public void WrittenFilesAreUploadedAndUnlockedOnceTheWriterHasClosedThem()
        {
            string root = Root();
            TestServer.Put(S(root, "a.txt"), "old");
            using (Proc notepad = new Proc("notepad"))
            using (Proc wordpad = new Proc("wordpad"))
            {
                string a = D(root, "a.txt"), b = D(root, "b.txt");
                Info ia = Open(a, RW, FileMode.Open, notepad.Id);
                Write(a, "new text", ia);
                // The lock is already taken while notepad still holds the file open.
                Assert.Equal("alice", KabalaSpace.getnode(S(root, "a.txt")).lockuser);
                // b.txt is created new by a second process, so its write does not wait on
                // notepad's streams.
                Info ib = Open(b, RW, FileMode.CreateNew, wordpad.Id);
                Write(b, "a new file", ib);
                Close(a, ia);
                Close(b, ib);
                WaitFor(S(root, "b.txt"), n => n.datahash == TestServer.Md5("a new file"));
                // a.txt gets the new text and loses its lock only after the upload; lockuser is
                // null once unlocked.
                WaitFor(S(root, "a.txt"), n => n.datahash == TestServer.Md5("new text") && n.lockuser == null);
            }
        }

        [Fact]
        public void CreatingAFolderMakesItOnTheServerOrOnlyInTheCacheForADelayUploadProcess()
        {
            string root = Root();
            using (Proc word = new Proc("winword"))
            {
                // CreateNew with IsDirectory set makes a folder; it is closed at once.
                Close(D(root, "made"), Open(D(root, "made"), FileAccess.GenericRead, FileMode.CreateNew, word.Id, true));
                Assert.False(KabalaSpace.getnode(S(root, "made")).isfile);
                Assert.Equal(new[] { "made" }, List(D(root)));
                // Driver_DelayUpload is global, so it names winword only for this one create and
                // is cleared in finally even if the create fails.
                KParam.Driver_DelayUpload = "winword";
                try
                {
                    Close(D(root, "later"), Open(D(root, "later"), FileAccess.GenericRead, FileMode.CreateNew, word.Id, true));
                }
                finally
                {
                    KParam.Driver_DelayUpload = "";
                }
                Assert.True(Directory.Exists(Local(root, "later")));
                // The delayed folder exists in the cache but not on the server.
                Assert.Null(KabalaSpace.getnode(S(root, "later")));
            }
        }

        [Fact]
        public void DeletingAFileAndAFolderDeletesThemOnTheServerAndRecyclesTheCacheCopies()
        {
            string root = Root();
            KabalaSpace.mkdir(S(root, "d"), null);
            TestServer.Put(S(root, "d", "in.txt"), "in");
            TestServer.Put(S(root, "f.txt"), "f");
            // Reading both files first puts them in the cache, so the delete has cache copies to
            // recycle.
            Read(D(root, "d", "in.txt"));
            Read(D(root, "f.txt"));
            using (Proc explorer = new Proc("explorer"))
            {
                Delete(D(root, "f.txt"), explorer.Id, false);
                Delete(D(root, "d"), explorer.Id, true);
            }
            Assert.Null(KabalaSpace.getnode(S(root, "f.txt")));
            Assert.Null(KabalaSpace.getnode(S(root, "d")));
            Assert.Empty(List(D(root)));
            Assert.False(File.Exists(Local(root, "f.txt")) || Directory.Exists(Local(root, "d")));
            string[] recycled = Directory.GetFiles(DokanPath.GetDokanRecycledDirectory(), "*", SearchOption.AllDirectories);
            // A recycled entry's name ends with "]" and the original name; a folder keeps its
            // files inside it.
            Assert.Contains(recycled, p => p.EndsWith("]f.txt"));
            Assert.Contains(recycled, p => p.EndsWith("]d" + Path.DirectorySeparatorChar + "in.txt"));
        }

        [Fact]
        public void RenamingAndMovingInsideASpaceChangeTheServerAndTheCache()
        {
            string root = Root();
            KabalaSpace.mkdir(S(root, "sub"), null);
            KabalaSpace.mkdir(S(root, "top"), null);
            TestServer.Put(S(root, "a.txt"), "a");
            Read(D(root, "a.txt"));
            using (Proc explorer = new Proc("explorer"))
            {
                Assert.Equal(DokanResult.Success, Move(D(root, "a.txt"), D(root, "b.txt"), explorer.Id));
                Assert.Equal(new[] { "b.txt", "sub", "top" }, List(D(root)));
                // Moving b.txt into sub takes its cached copy along, so the text "a" is found
                // under the new path.
                Assert.Equal(DokanResult.Success, Move(D(root, "b.txt"), D(root, "sub", "b.txt"), explorer.Id));
                Assert.Equal(new[] { "sub", "top" }, List(D(root)));
                Assert.NotNull(KabalaSpace.getnode(S(root, "sub", "b.txt")));
                Assert.Equal("a", File.ReadAllText(Local(root, "sub", "b.txt")));
                Assert.Equal(DokanResult.Success, Move(D(root, "sub"), D(root, "s"), explorer.Id));
                // Renaming sub to s and then moving s into top carries b.txt with it.
                Assert.Equal(DokanResult.Success, Move(D(root, "s"), D(root, "top", "s"), explorer.Id));
                // The cached copy kept its record of the server version, so deleting it deletes it
                // on the server too.
                Delete(D(root, "top", "s", "b.txt"), explorer.Id, false);
            }
            Assert.Null(KabalaSpace.getnode(S(root, "top", "s", "b.txt")));
        }

        /// <summary>
        /// bob holds a lock inside the folder, so the server refuses alice's rename and move; the
        /// folder the cache already renamed or moved is put back.
        /// </summary>
        [Fact]
        public void AServerRefusalPutsTheCachedFolderBack()
        {
            string root = Root("@share"), sp = "@share/" + root, d = "\\Shared\\" + root + "\\d";
            KabalaSpace.mkdir(sp + "/d", null);
            TestServer.Put(sp + "/d/f.txt", "f");
            Read(d + "\\f.txt");
            // bob locks a file inside d, and the session goes back to alice for the moves.
            TestServer.Login("bob");
            KabalaSpace.lockfile(sp + "/d/f.txt");
            TestServer.Login("alice");
            string local = Path.Combine(DokanPath.GetDokanWorkDirectory(), "Shared", root, "d");
            using (Proc explorer = new Proc("explorer"))
            {
                Assert.Equal(DokanResult.AccessDenied, Move(d, "\\Shared\\" + root + "\\e", explorer.Id));
                Assert.True(Directory.Exists(local));
                // The target is a sibling of the root folder, e.g. root "ab12cd34" gives
                // "\Shared\ab12cd34m", so this is a move out of the folder, not a rename in place.
                Assert.Equal(DokanResult.AccessDenied, Move(d, "\\Shared\\" + root + "m", explorer.Id));
                Assert.True(Directory.Exists(local));
            }
        }

        [Fact]
        public void CreatingDeletingAndRenamingAtTheTopLevelAreRefused()
        {
            TestServer.Login("alice");
            Info folder = new Info { ProcessId = Me, IsDirectory = true };
            // New entries directly under the drive root are refused, whether a folder or a file.
            Assert.Equal(DokanResult.AccessDenied, Fs.CreateFile("\\New", FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, folder));
            Assert.Equal(DokanResult.AccessDenied, Fs.CreateFile("\\New.txt", RW, FileShare.ReadWrite, FileMode.Create, FileOptions.None, FileAttributes.Normal, new Info { ProcessId = Me }));
            // Opening a space's top folder succeeds; only deleting and renaming it are refused.
            Info mine = Open("\\My Files", Meta, FileMode.Open, Me, true);
            Assert.Equal(DokanResult.AccessDenied, Fs.DeleteDirectory("\\My Files", mine));
            Assert.Equal(DokanResult.AccessDenied, Fs.MoveFile("\\My Files", "\\Mine", false, mine));
            Close("\\My Files", mine);
            // The refused calls leave the root listing as it was.
            Assert.Equal(new[] { "My Files", "Shared" }, List("\\"));
        }

        [Fact]
        public void VolumeInformationAndFreeSpace()
        {
            Info info = new Info { ProcessId = Me };
            string label, name;
            FileSystemFeatures features;
            uint length;
            Assert.Equal(DokanResult.Success, Fs.GetVolumeInformation(out label, out features, out name, out length, info));
            // The volume label is the localized drive name, and the file system reports itself as
            // NTFS.
            Assert.Equal(new[] { KLanguage.getValue("k.drivername"), "NTFS" }, new[] { label, name });
            long free, total, totalFree;
            Assert.Equal(DokanResult.Success, Fs.GetDiskFreeSpace(out free, out total, out totalFree, info));
            // Free space must be positive and ordered: free ≤ total free ≤ total.
            Assert.True(free > 0 && free <= totalFree && totalFree <= total);
        }
    }
}
