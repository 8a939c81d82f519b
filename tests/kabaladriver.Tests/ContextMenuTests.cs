/*
 * Sends the explorer context-menu commands through a remoting proxy over a local IPC channel and
 * checks their effects in the server space, the drive cache, the sync configuration or the
 * helper-programs log. The proxy is made once, in the static initializer, after the main window
 * has started. Folder, Space, Cache and Pair build the fixtures: a randomly named folder in
 * alice's space, the mapping of its K: path to server and cache paths, and a sync pair. Most
 * commands return before their work is done, so the tests answer dialogs with TestUi and then poll
 * with TestUi.Until. Where nothing is meant to change, they sleep for a fixed time instead.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabaladriver.dokan;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The explorer context menu's commands, sent over IPC as the shell extension would, to the
    /// services that Program and FileSync.Startup register, against the stand-in server.
    /// </summary>
    public class ContextMenuTests
    {
        /// <summary>
        /// The host "kabaladrivertest" must match the IPC port name registered below; service names
        /// such as "contextmenuService" and "defaultService" are appended to it.
        /// </summary>
        const string Url = "ipc://kabaladrivertest/";
        /// <summary>
        /// A static readonly field is set once per test run, so every test in the class shares this
        /// one proxy and the set-up in Connect runs only once.
        /// </summary>
        static readonly IPCContextMenu menu = Connect();

        static IPCContextMenu Connect()
        {
            // Runs before any request goes out, so that the main window's start-up is complete
            // when the first command arrives.
            TestProgram.Window();
            // Opens an IPC channel under the port name used in Url; false turns off channel
            // security for this registration.
            ChannelServices.RegisterChannel(new IpcChannel("kabaladrivertest"), false);
            // The test process itself serves IPCDefaultService under "defaultService"; SingleCall
            // means each remote call is handled by a fresh object.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPCDefaultService), "defaultService", WellKnownObjectMode.SingleCall);
            // GetObject only builds a transparent proxy; nothing is sent until the first method
            // call.
            return (IPCContextMenu)Activator.GetObject(typeof(IPCContextMenu), Url + "contextmenuService");
        }

        /// <summary>
        /// A new folder in alice's space with the files given (name, text), and its drive path.
        /// </summary>
        static string Folder(params string[] files)
        {
            // Logs in as alice first, because mkdir and Put below act as the current user.
            TestServer.Login("alice");
            // Eight hex characters of a new GUID make a folder name that other tests and earlier
            // runs on the same server will not reuse.
            string name = Guid.NewGuid().ToString("N").Substring(0, 8);
            KabalaSpace.mkdir("@ualice/" + name, null);
            // The arguments are read in name/text pairs; an odd count makes files[i + 1] throw on
            // the last name.
            for (int i = 0; i < files.Length; i += 2)
            {
                TestServer.Put("@ualice/" + name + "/" + files[i], files[i + 1]);
            }
            // "My Files" on the drive is alice's space, so for the name "1a2b3c4d" this returns
            // "K:/My Files/1a2b3c4d", which stands for "@ualice/1a2b3c4d".
            return "K:/My Files/" + name;
        }

        /// <summary>
        /// Space turns a K: path into its server path, and Cache turns it into the path of its copy
        /// in the local drive cache.
        /// </summary>
        static string Space(string drivepath) { return DokanPath.ParseSpaceFromVirtual(drivepath); }
        static string Cache(string drivepath) { return DokanPath.ParseLocalFromVirtual(drivepath); }

        /// <summary>
        /// A sync pair (two-way) of a new local folder and a new server folder, with a file on
        /// both sides; returns the local folder.
        /// </summary>
        static string Pair(out string space)
        {
            space = Space(Folder("both.txt", "both"));
            string local = TestServer.NewDir();
            // The local copy gets the same text as the server copy, so the pair starts with no
            // differences.
            File.WriteAllText(Path.Combine(local, "both.txt"), "both");
            // A reply whose "code" is 0 is taken as success; any other code fails the test here,
            // before the pair is used.
            JObject r = JObject.Parse(new UIControl().UpsetSyncConfig("", local, space, 1, "", "0"));
            Assert.Equal(0, (int)r["code"]);
            // The tests append "/name" to the returned path and compare it with stored configs, so
            // they need this parsed form and not the raw temp path.
            return KFileTools.parsePath(local);
        }

        static string HelperLog()
        {
            string log = Path.Combine(KCommonTools.getExeParentPath(), "helper-programs.log");
            // Returns "" when the log does not exist yet, so a Contains check inside Until keeps
            // polling instead of throwing.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        /// <summary>
        /// Picks the first node of the cloud folder tree (a space's root) and presses OK.
        /// </summary>
        static void PickFirstSpace()
        {
            Form dialog = TestUi.Shown("KabalaBrowserDialog");
            // The tree and the button belong to the dialog's UI thread, so they are used through
            // Invoke on that thread.
            dialog.Invoke((MethodInvoker)(() =>
            {
                TreeView tree = FindTree(dialog);
                // The node whose Tag is "@ualice" is alice's space; First throws if the tree does
                // not list it.
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => (string)n.Tag == "@ualice");
                // The OK button is found only among the dialog's grandchildren, by its localized
                // "k.ok" text.
                dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().First(b => b.Text == commons.KLanguage.getValue("k.ok")).PerformClick();
            }));
        }

        /// <summary>
        /// Searches depth-first and returns the first TreeView found, or null when the control
        /// holds none.
        /// </summary>
        static TreeView FindTree(Control control)
        {
            foreach (Control child in control.Controls)
            {
                TreeView tree = child as TreeView ?? FindTree(child);
                if (tree != null)
                {
                    return tree;
                }
            }
            return null;
        }

        [Fact]
        public void ShowTypeTellsDriveSyncAndPlainPaths()
        {
            string space;
            string local = Pair(out space);
            string plain = TestServer.NewDir();
            // Any path under "K:/My Files" counts as on the drive (inpan), even one for a file
            // that does not exist.
            Assert.True((bool)menu.getPathsShowType(new[] { "K:/My Files/x.txt" })["inpan"]);
            Dictionary<string, object> sync = menu.getPathsShowType(new[] { local + "/both.txt" });
            // A file inside a sync pair's local folder is reported as in a space but not as a
            // plain local path, and a single path gives single = true.
            Assert.True((bool)sync["inspace"] && !(bool)sync["inlocal"] && (bool)sync["single"]);
            Dictionary<string, object> other = menu.getPathsShowType(new[] { plain, local });
            // Two paths, one of them a plain folder and one a pair folder, set both location flags
            // and includedir, and single becomes false.
            Assert.True((bool)other["inlocal"] && (bool)other["inspace"] && (bool)other["includedir"] && !(bool)other["single"]);
        }

        [Fact]
        public void LockAndUnlockADriveFile()
        {
            string file = Folder("a.txt", "a") + "/a.txt";
            menu.handleRequest("cm_kabala_pan_lock", new[] { file });
            // Lock and unlock run after handleRequest returns, so the server node is polled until
            // its lockuser changes.
            TestUi.Until(() => KabalaSpace.getnode(Space(file), true).lockuser == "alice");
            menu.handleRequest("cm_kabala_pan_unlock", new[] { file });
            TestUi.Until(() => string.IsNullOrEmpty(KabalaSpace.getnode(Space(file), true).lockuser));
        }

        [Fact]
        public void PreviewOpensTheViewUrlInTheBrowser()
        {
            string file = Folder("a.txt", "a") + "/a.txt";
            menu.handleRequest("cm_kabala_pan_preview", new[] { file });
            // The preview opens the browser through a helper program, whose log holds the URL with
            // its view token.
            TestUi.Until(() => HelperLog().Contains("/web/view?token="));
        }

        /// <summary>
        /// Cache downloads the files; asked again, skip (Yes) keeps a changed local copy and
        /// overwrite (No) replaces it. Clear then moves the copy out of the cache, but keeps one
        /// changed on both sides.
        /// </summary>
        [Fact]
        public void CacheSkipOverwriteAndClear()
        {
            string file = Folder("a.txt", "server") + "/a.txt";
            menu.handleRequest("cm_kabala_pan_cache", new[] { file });
            TestUi.Click("Form", "btn_yes");
            // The first cache run downloads the server text "server" into the cache copy.
            TestUi.Until(() => File.Exists(Cache(file)) && File.ReadAllText(Cache(file)) == "server");

            File.WriteAllText(Cache(file), "local");
            menu.handleRequest("cm_kabala_pan_cache", new[] { file });
            TestUi.Click("Form", "btn_yes");
            // A skip leaves nothing to wait for, so a fixed pause gives the job time to finish
            // before the check.
            Thread.Sleep(3000);
            Assert.Equal("local", File.ReadAllText(Cache(file)));
            menu.handleRequest("cm_kabala_pan_cache", new[] { file });
            TestUi.Click("Form", "btn_no");
            TestUi.Until(() => File.ReadAllText(Cache(file)) == "server");

            menu.handleRequest("cm_kabala_pan_clear", new[] { file });
            Form confirm = TestUi.Shown("Form");
            Assert.Equal(commons.KLanguage.getValue("k.confirnmsg"), confirm.Text);
            // The confirmation has exactly one label; Single throws if there is none or more than
            // one.
            Assert.Equal(commons.KLanguage.getValue("k.1030"), confirm.Controls.OfType<Label>().Single().Text);
            TestUi.Click("Form", "btn_ok");
            TestUi.Until(() => !File.Exists(Cache(file)));

            // Clearing a folder keeps a subfolder's file changed both here and on the server.
            string sub = Folder() + "/sub";
            KabalaSpace.mkdir(Space(sub), null);
            TestServer.Put(Space(sub) + "/c.txt", "v1");
            TestServer.Put(Space(sub) + "/d.txt", "d");
            // Substring(2) drops "K:" and the slashes are flipped into the driver's form, e.g.
            // "K:/My Files/ab/sub" becomes "\My Files\ab\sub\c.txt"; reading through the drive
            // puts v1 in the cache.
            DriveTests.Read(sub.Substring(2).Replace('/', '\\') + "\\c.txt");
            DriveTests.Read(sub.Substring(2).Replace('/', '\\') + "\\d.txt");
            // After this the server holds v2 while the cache copy was downloaded at v1; the local
            // edit below makes c.txt changed on both sides.
            TestServer.Put(Space(sub) + "/c.txt", "v2");
            DokanFile.GetSpaceNode(Space(sub) + "/c.txt", true);
            File.WriteAllText(Cache(sub + "/c.txt"), "mine");
            // Clears the parent of "sub", so the clear walks down into the subfolder.
            menu.handleRequest("cm_kabala_pan_clear", new[] { KFileTools.getParentPath(sub) });
            TestUi.Click("Form", "btn_ok");
            TestUi.Until(() => !File.Exists(Cache(sub + "/d.txt")));
            // d.txt's removal shows the clear has run; the pause lets it reach c.txt before the
            // check.
            Thread.Sleep(1000);
            Assert.Equal("mine", File.ReadAllText(Cache(sub + "/c.txt")));
        }

        /// <summary>
        /// Compare on a drive folder counts an unchanged copy of a changed server file as a
        /// download and a copy of a file deleted on the server as a local delete.
        /// </summary>
        [Fact]
        public void CompareADriveFolder()
        {
            string dir = Folder("changed.txt", "v1", "deleted.txt", "d");
            menu.handleRequest("cm_kabala_pan_cache", new[] { dir });
            TestUi.Click("Form", "btn_yes");
            TestUi.Until(() => File.Exists(Cache(dir + "/changed.txt")) && File.Exists(Cache(dir + "/deleted.txt")));
            Thread.Sleep(1000);
            TestServer.Put(Space(dir + "/changed.txt"), "v2");
            // After this the cached changed.txt is behind the server, and deleted.txt exists only
            // in the cache.
            KabalaSpace.deletes(new List<string> { Space(dir + "/deleted.txt") });

            menu.handleRequest("cm_kabala_pan_conflict", new[] { dir });
            TestUi.Shown("CommonForm");
            TestProgram.Page("diffclient.asyncDiffCompare()");
            // The page's callback text looks like "CSharpCallback_AfterDiffCompare({...})"; the
            // prefix is cut and trailing ')' are trimmed to leave the JSON object.
            JObject result = JObject.Parse(TestProgram.Script("CSharpCallback_AfterDiffCompare(").Substring("CSharpCallback_AfterDiffCompare(".Length).TrimEnd(')'));
            Assert.Equal(1, (int)result["downloadCount"]);
            Assert.Equal(1, (int)result["deleteCount"]);
            TestProgram.Page("diffclient.closeWindow()");
        }

        [Fact]
        public void SyncUploadAndDownloadOfPairItems()
        {
            string space;
            string local = Pair(out space);
            File.WriteAllText(local + "/up.txt", "up");
            // new.txt-style uploads of a single pair file are checked by polling for the server
            // node.
            menu.handleRequest("cm_kabala_cloud_update", new[] { local + "/up.txt" });
            TestUi.Until(() => KabalaSpace.getnode(space + "/up.txt") != null);

            TestServer.Put(space + "/down.txt", "down");
            // Download is asked for the whole pair folder, so down.txt, which exists only on the
            // server, is fetched into it.
            menu.handleRequest("cm_kabala_cloud_download", new[] { local });
            TestUi.Until(() => File.Exists(local + "/down.txt"));
        }

        [Fact]
        public void CompareAPairFile()
        {
            string space;
            string local = Pair(out space);
            File.WriteAllText(local + "/new.txt", "new");
            menu.handleRequest("cm_kabala_cloud_diff", new[] { local + "/new.txt" });
            Form first = TestUi.Shown("CommonForm");
            TestProgram.Page("diffclient.asyncDiffCompare()");
            // new.txt exists only locally, so the comparison plans an upload.
            Assert.Contains("\"execute\":\"UploadFile\"", TestProgram.Script("CSharpCallback_AfterDiffCompare("));
            TestProgram.Page("diffclient.closeWindow()");

            // A pair whose folder's name begins with the first one's: its file is compared with its own cloud copy.
            string space2 = Space(Folder("both.txt", "both"));
            Directory.CreateDirectory(local + "2");
            File.WriteAllText(local + "2/both.txt", "both");
            Assert.Equal(0, (int)JObject.Parse(new UIControl().UpsetSyncConfig("", local + "2", space2, 1, "", "0"))["code"]);
            menu.handleRequest("cm_kabala_cloud_diff", new[] { local + "2/both.txt" });
            TestUi.Shown("CommonForm", first);
            TestProgram.Page("diffclient.asyncDiffCompare()");
            // both.txt has the same text on both sides, so nothing is to be done for it.
            Assert.Contains("\"execute\":\"Continue\"", TestProgram.Script("CSharpCallback_AfterDiffCompare("));
            TestProgram.Page("diffclient.closeWindow()");
        }

        [Fact]
        public void DeleteAPairFileOnTheServer()
        {
            string space;
            string local = Pair(out space);
            menu.handleRequest("cm_kabala_sync_delete", new[] { local + "/both.txt" });
            TestUi.Click("Form", "btn_ok");
            // Deleting a pair file on the server also removes the local copy; both are polled.
            TestUi.Until(() => KabalaSpace.getnode(space + "/both.txt") == null && !File.Exists(local + "/both.txt"));

            // bob holds the file locked, so the server refuses and the local copy stays.
            string shared = "@share/" + DriveTests.Root("@share"), dir = KFileTools.parsePath(TestServer.NewDir());
            TestServer.Put(shared + "/l.txt", "l");
            File.WriteAllText(dir + "/l.txt", "l");
            Assert.Equal(0, (int)JObject.Parse(new UIControl().UpsetSyncConfig("", dir, shared, 1, "", "0"))["code"]);
            TestServer.Login("bob");
            KabalaSpace.lockfile(shared + "/l.txt");
            TestServer.Login("alice");
            menu.handleRequest("cm_kabala_sync_delete", new[] { dir + "/l.txt" });
            TestUi.Click("Form", "btn_ok");
            // The refused delete changes nothing to wait for, so the local file is checked after a
            // fixed pause.
            Thread.Sleep(3000);
            Assert.True(File.Exists(dir + "/l.txt"));
        }

        [Fact]
        public void AddAFolderAsAPair()
        {
            string local = KFileTools.parsePath(TestServer.NewDir());
            menu.handleRequest("cm_kabala_sync_add", new[] { local });
            PickFirstSpace();
            // The new config must pair this exact local path with alice's whole space, the root
            // picked in the dialog.
            TestUi.Until(() => ConfigManager.ListSyncConfigs().Any(c => (string)c["localPath"] == local && (string)c["spacePath"] == "@ualice"));
            TestProgram.Script("CSharpCallback_ReloadSync()");
            // The pair of alice's whole space is removed so later tests do not run with it in
            // place.
            new UIControl().DeleteSyncConfig((string)ConfigManager.ListSyncConfigs().First(c => (string)c["localPath"] == local)["id"]);
        }

        [Fact]
        public void UploadPlainFilesToAChosenFolder()
        {
            // A GUID file name keeps the upload at the space root from meeting an earlier file of
            // the same name.
            string local = Path.Combine(TestServer.NewDir(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(local, "plain");
            menu.handleRequest("cm_kabala_local_upload", new[] { local });
            PickFirstSpace();
            // Answers the confirmation the upload asks after the folder is chosen.
            TestUi.Click("Form", "btn_yes");
            TestUi.Until(() => KabalaSpace.getnode("@ualice/" + Path.GetFileName(local)) != null);
        }

        [Fact]
        public void DefaultServiceMapsDrivePathsAndOpensUrls()
        {
            IPCDefaultService service = (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), Url + "defaultService");
            string dir = Folder();
            // getSpacePaths takes a JSON array of K: paths and answers a JSON object keyed by each
            // path, e.g. {"K:/My Files/ab": "@ualice/ab"}.
            Assert.Equal(Space(dir), JObject.Parse(service.getSpacePaths("[\"" + dir + "\"]"))[dir].ToString());
            service.openUrl("http://127.0.0.1/page");
            // openUrl hands the URL to a helper program, whose log records it.
            TestUi.Until(() => HelperLog().Contains("http://127.0.0.1/page"));
        }
    }
}
