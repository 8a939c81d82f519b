/*
 * Sends the explorer hook's JSON messages over TCP to DokanHookSocket and answers the dialogs each
 * job shows, then checks hashes and versions on the server and copies in the drive cache. Start
 * runs once, in the static initializer: it makes sure DriveTests' file system and the main window
 * exist, starts the socket and links K: to the cache folder. Each message gets an immediate code 0
 * while the job goes on in the background. TestUi clicks the buttons it waits for, and Settle then
 * waits until no modal dialog is left.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabaladriver.dokan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The explorer hook's jobs: the test sends the hook's JSON lines to DokanHookSocket, started
    /// as DokanCtrl starts it once the drive is mounted, and answers the dialogs. The drive is the
    /// one DriveTests mounts and the main window is TestProgram's. K: is the mounted drive: here a link
    /// in the working folder to the drive's cache, where the test makes the folders explorer shows.
    /// </summary>
    public class HookTests
    {
        /// <summary>
        /// Port is computed once, together with all of the class's set-up.
        /// </summary>
        static readonly int Port = Start();

        static int Start()
        {
            // Reading DriveTests.Fs runs DriveTests' static initializer, so the file system exists
            // before the socket starts.
            GC.KeepAlive(DriveTests.Fs);
            TestProgram.Window();
            DokanHookSocket.StartServer();
            string drive = Path.GetFullPath(DokanPath.GetDokanDriver());
            if (!Directory.Exists(drive))
            {
                // Only made when nothing is at the drive path yet; -n replaces an existing link to
                // a folder instead of following it.
                Process.Start("ln", "-sfn \"" + DokanPath.GetDokanWorkDirectory() + "\" \"" + drive + "\"").WaitForExit();
            }
            // The socket's port for this session, computed by the same call the tests use to
            // connect.
            return KWinSession.generateSessionPort(333, 2, 33313);
        }

        static string Esc(string path) { return string.Concat(path.Select(c => "\\u" + ((int)c).ToString("x4"))); }

        /// <summary>
        /// One hook message: op, reserve1 the JSON array of the \u-escaped paths (or the program
        /// to start), reserve4 the escaped destination or file; the socket answers code 0 at once.
        /// </summary>
        static void Hook(string op, string[] reserve1, string reserve4 = "")
        {
            // reserve1 is itself a JSON array in a string, nested inside the message; each entry
            // and reserve4 are escaped.
            Dictionary<string, object> msg = new Dictionary<string, object> { { "op", op }, { "reserve1", KJsonTools.ObjectToJson(reserve1.Select(Esc).ToArray()) }, { "reserve4", Esc(reserve4) } };
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                byte[] data = Encoding.UTF8.GetBytes(KJsonTools.Map2Json(msg));
                client.GetStream().Write(data, 0, data.Length);
                byte[] reply = new byte[1024];
                // One Read of up to 1024 bytes; the reply is expected to come in a single read.
                int read = client.GetStream().Read(reply, 0, reply.Length);
                Assert.Equal("0", KJsonTools.getValue(KJsonTools.Json2Map(Encoding.UTF8.GetString(reply, 0, read)), "code"));
            }
        }

        static string V(params string[] parts) { return "K:/" + string.Join("/", parts); }
        /// <summary>
        /// My("ab", "sub") gives "K:/My Files/ab/sub".
        /// </summary>
        static string My(string root, params string[] parts) { return V(new[] { "My Files", root }.Concat(parts).ToArray()); }
        static string Local(string virtualpath) { return DokanPath.ParseLocalFromVirtual(virtualpath); }

        static string Dir(string virtualpath)
        {
            // The folder is made in the cache, which K: links to, so it exists as a destination;
            // the K: path is returned unchanged.
            Directory.CreateDirectory(Local(virtualpath));
            return virtualpath;
        }

        /// <summary>
        /// Only visible modal forms count, by type name, so tray balloons are left out.
        /// </summary>
        static string Dialogs() { return string.Join(", ", Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Visible && f.Modal).Select(f => f.GetType().Name)); }

        /// <summary>
        /// Waits until no dialog (tray balloons are forms too, but not modal) has been shown for
        /// half a second, so that the job has ended without asking anything more. Dialogs still
        /// shown are closed, so that the next test does not run inside them.
        /// </summary>
        static void Settle()
        {
            // Checks every 100 ms for up to 300 rounds, about 30 s; quiet counts checks in a row
            // with no dialog, any dialog resets it to 0, and 5 are needed.
            for (int i = 0, quiet = 0; i < 300 && quiet < 5; i++, quiet = Dialogs() == "" ? quiet + 1 : 0)
            {
                Thread.Sleep(100);
            }
            // Taken before the forms are closed, so a failure names the dialogs that were still
            // open.
            string left = Dialogs();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Visible && f.Modal))
            {
                // BeginInvoke closes each form on its own thread without waiting for it.
                form.BeginInvoke((MethodInvoker)form.Close);
            }
            Assert.Equal("", left);
        }

        /// <summary>
        /// Explorer opening the file: the hook sends the program it was about to start, here the
        /// helper-programs stand-in, which logs the arguments it is started with, and the command
        /// line, here of an association that leaves the file unquoted.
        /// </summary>
        static void Open(string file)
        {
            string app = Path.Combine(KCommonTools.getExeParentPath(), "kabaladiff.exe");
            // reserve1 holds the program, its command line with the file left unquoted, "" and
            // "0"; reserve4 holds the file.
            Hook("openfile", new[] { app, "\"" + app + "\" " + file, "", "0" }, file);
        }

        static void Started(string file)
        {
            string log = Path.Combine(KCommonTools.getExeParentPath(), "helper-programs.log");
            // The log line has the program name, a tab, then the file, showing the program was
            // started on that file.
            TestUi.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("kabaladiff.exe\t" + file));
        }

        [Fact]
        public void DeleteAsksThenDeletesAllButTheLockedFileAndShowsWhyItFailed()
        {
            string root = DriveTests.Root("@share"), sp = "@share/" + root;
            TestServer.Put(sp + "/a.txt", "a");
            TestServer.Put(sp + "/b.txt", "b");
            // Reading a.txt puts it in the cache, so its removal from the cache can be checked at
            // the end.
            DriveTests.Read("\\Shared\\" + root + "\\a.txt");
            TestServer.Login("bob");
            KabalaSpace.lockfile(sp + "/b.txt");
            TestServer.Login("alice");

            Hook("delete", new[] { V("Shared", root, "a.txt"), V("Shared", root, "b.txt") });
            TestUi.Click("DeleteMsgForm", "btn_ok");
            Form conflict = TestUi.Click("ProcessConflictForm", "btn_detail");
            TestUi.Shown("CommonForm", null, f => f.Text == KLanguage.getValue(commons.Message.k_errorinfo));
            TestProgram.Page("dataclient.listErrorDatas()");
            // Only b.txt fails; the message has the "e.filelocked" text and the lock holder's name
            // as the server gives it.
            Assert.Contains("[{\"src\":\"" + sp + "/b.txt\",\"message\":\"" + KLanguage.getValue("e.filelocked") + ": Bob\"", TestProgram.Script("CSharpCallback_ListErrorDatas("));
            TestProgram.Page("dataclient.closeWindow()");
            // Retry runs the job's handleError: the locked file fails again and the window comes back.
            Form retried = TestUi.Click("ProcessConflictForm", "btn_retry", conflict);
            TestUi.Click("ProcessConflictForm", "btn_close", retried);
            Settle();

            Assert.Null(TestServer.Hash(sp + "/a.txt"));
            Assert.NotNull(TestServer.Hash(sp + "/b.txt"));
            // The cache copy goes in the background, so it is polled after the server check.
            TestUi.Until(() => !File.Exists(Local(V("Shared", root, "a.txt"))));
        }

        [Fact]
        public void CopyInsideTheDriveMakesNewVersionsOfTakenNamesAsChosenOnce()
        {
            string root = DriveTests.Root(), sp = "@ualice/" + root;
            KabalaSpace.mkdir(sp + "/src", null);
            KabalaSpace.mkdir(sp + "/dest", null);
            foreach (string name in new[] { "x", "y", "z" })
            {
                TestServer.Put(sp + "/src/" + name + ".txt", name);
            }
            TestServer.Put(sp + "/dest/x.txt", "old x");
            TestServer.Put(sp + "/dest/y.txt", "old y");

            Hook("copy", new[] { My(root, "src", "x.txt"), My(root, "src", "y.txt"), My(root, "src", "z.txt") }, Dir(My(root, "dest")));
            Form progress = TestUi.Shown("ProcessShellForm");
            // Replace is chosen with "remember" ticked, so y.txt gets the same answer without a
            // second dialog.
            TestUi.Click("ProcessMsgForm", "btn_replace", null, "chk_remember");
            Settle();
            // The progress bar reached its end, so all three files were handled.
            Assert.Equal(100, progress.Controls.OfType<ProgressBar>().Single().Value);

            foreach (string name in new[] { "x", "y", "z" })
            {
                Assert.Equal(TestServer.Md5(name), TestServer.Hash(sp + "/dest/" + name + ".txt"));
            }
            // y.txt has two versions, "old y" and the copy, so replace added a new version and not
            // a new file.
            Assert.Equal(2, KabalaSpace.getnode(sp + "/dest/y.txt").versions.Count);
        }

        [Fact]
        public void MoveInsideTheDriveTakesTheCachedCopyAlongAndSkipsATakenName()
        {
            string root = DriveTests.Root(), sp = "@ualice/" + root;
            KabalaSpace.mkdir(sp + "/sub", null);
            TestServer.Put(sp + "/a.txt", "a");
            TestServer.Put(sp + "/b.txt", "b");
            TestServer.Put(sp + "/sub/b.txt", "old b");
            TestServer.Put(sp + "/c.txt", "c");
            TestServer.Put(sp + "/sub/c.txt", "old c");
            DriveTests.Read("\\My Files\\" + root + "\\a.txt");

            Hook("move", new[] { My(root, "a.txt"), My(root, "b.txt"), My(root, "c.txt") }, Dir(My(root, "sub")));
            // The dialogs come in list order: b.txt is skipped, then c.txt is replaced.
            Form skipped = TestUi.Click("ProcessMsgForm", "btn_skip");
            TestUi.Click("ProcessMsgForm", "btn_replace", skipped);
            Settle();

            Assert.Null(TestServer.Hash(sp + "/a.txt"));
            Assert.Equal(TestServer.Md5("a"), TestServer.Hash(sp + "/sub/a.txt"));
            Assert.Equal(TestServer.Md5("b"), TestServer.Hash(sp + "/b.txt"));
            Assert.Equal(TestServer.Md5("old b"), TestServer.Hash(sp + "/sub/b.txt"));
            Assert.Null(TestServer.Hash(sp + "/c.txt"));
            Assert.Equal(TestServer.Md5("c"), TestServer.Hash(sp + "/sub/c.txt"));
            TestUi.Until(() => !File.Exists(DriveTests.Local(root, "a.txt")));
            Assert.Equal("a", File.ReadAllText(DriveTests.Local(root, "sub", "a.txt")));
            // The cache's record of the server version moved with a.txt; the old path no longer
            // has one.
            Assert.Equal(TestServer.Md5("a"), DokanIO.GetLocalSwapInfo(DriveTests.Local(root, "sub", "a.txt")).datahash);
            Assert.Null(DokanIO.GetLocalSwapInfo(DriveTests.Local(root, "a.txt")));
        }

        [Fact]
        public void PastingLocalFilesUploadsThemWithANewVersionOfATakenName()
        {
            string root = DriveTests.Root(), sp = "@ualice/" + root, dir = TestServer.NewDir();
            File.WriteAllText(Path.Combine(dir, "n.txt"), "new");
            File.WriteAllText(Path.Combine(dir, "e.txt"), "mine");
            TestServer.Put(sp + "/e.txt", "theirs");

            Hook("copy", new[] { Path.Combine(dir, "n.txt"), Path.Combine(dir, "e.txt") }, Dir(My(root)));
            // n.txt is new and uploads without a question; only the taken e.txt asks, and replace
            // makes the local text the new version.
            TestUi.Click("ProcessMsgForm", "btn_replace");
            Settle();

            Assert.Equal(TestServer.Md5("new"), TestServer.Hash(sp + "/n.txt"));
            Assert.Equal(TestServer.Md5("mine"), TestServer.Hash(sp + "/e.txt"));
        }

        [Fact]
        public void CopyingDriveFilesToALocalFolderDownloadsThemOverwritingAsChosen()
        {
            string root = DriveTests.Root(), sp = "@ualice/" + root, dir = TestServer.NewDir();
            KabalaSpace.mkdir(sp + "/d", null);
            TestServer.Put(sp + "/d/f.txt", "f");
            TestServer.Put(sp + "/d/g.txt", "g");
            Directory.CreateDirectory(Path.Combine(dir, "d"));
            File.WriteAllText(Path.Combine(dir, "d", "f.txt"), "local f");

            Hook("copy", new[] { My(root, "d") }, dir);
            // f.txt already exists in the local folder and is overwritten; g.txt is new there.
            TestUi.Click("ProcessMsgForm", "btn_replace");
            Settle();

            Assert.Equal("f", File.ReadAllText(Path.Combine(dir, "d", "f.txt")));
            Assert.Equal("g", File.ReadAllText(Path.Combine(dir, "d", "g.txt")));
        }

        [Fact]
        public void OpeningAFileLockedByAnotherUserDownloadsItReadOnlyOnceAgreed()
        {
            string root = DriveTests.Root("@share"), sp = "@share/" + root, file = V("Shared", root, "l.txt");
            TestServer.Put(sp + "/l.txt", "locked");
            TestServer.Login("bob");
            KabalaSpace.lockfile(sp + "/l.txt");
            TestServer.Login("alice");

            Open(file);
            // Read-only lets the file download while bob keeps his lock.
            TestUi.Click("ProcessLockWindow", "btn_readonly");
            Started(file);

            Assert.Equal("locked", File.ReadAllText(Local(file)));
            // The downloaded copy is marked read-only, and the server lock is still bob's.
            Assert.True(new FileInfo(Local(file)).IsReadOnly);
            Assert.Equal("bob", KabalaSpace.getnode(sp + "/l.txt").lockuser);
        }

        [Fact]
        public void OpeningAFileChangedOnBothSidesUploadsTheLocalCopyWhenChosenAndLocksIt()
        {
            string root = DriveTests.Root(), sp = "@ualice/" + root, file = My(root, "c.txt");
            TestServer.Put(sp + "/c.txt", "v1");
            DriveTests.Read("\\My Files\\" + root + "\\c.txt");
            TestServer.Put(sp + "/c.txt", "v2");
            // After this the cache copy was downloaded at v1, the server has v2 and the local text
            // differs from both, so opening finds a conflict.
            File.WriteAllText(Local(file), "mine");

            Open(file);
            TestUi.Click("OpenConflictDialog", "btn_upload");
            Started(file);

            // Uploading the local copy also locks the file for alice; the lock is polled because
            // it comes after the program starts.
            TestUi.Until(() => KabalaSpace.getnode(sp + "/c.txt").lockuser == "alice");
            Assert.Equal(TestServer.Md5("mine"), TestServer.Hash(sp + "/c.txt"));
        }
    }
}
