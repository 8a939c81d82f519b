/*
 * Drives folder sync through UIControl as the main page does: a pair of a local folder and a
 * server folder is added with UpsetSyncConfig, then files are written on either side and
 * TestUi.Until waits for server hashes or local contents to match. The sync type is "0" for
 * two-way, "1" for upload only and "2" for download only, as the tests show. One static UIControl
 * serves every test, and Engine starts the test program before returning it. Each test removes its
 * pair with DeleteSyncConfig so its folder stops being watched.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabaladriver.filesync;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// Folder sync: pairs added on the main page (UIControl), the engine the main window starts.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Shared by all tests in the class; its methods answer with JSON text that the helpers
        /// parse.
        /// </summary>
        static UIControl ui = new UIControl();

        static UIControl Engine()
        {
            TestProgram.Start();
            return ui;
        }

        static string Root()
        {
            Engine();
            string root = TestServer.Home("alice") + "/" + Guid.NewGuid().ToString("N").Substring(0, 8);
            KabalaSpace.mkdir(root, null);
            return root;
        }

        static string Read(string local)
        {
            return File.Exists(local) ? File.ReadAllText(local) : null;
        }

        static string AddPair(string local, string space, string syncType)
        {
            // An empty id adds a new pair and 1 marks it enabled, as the startup test passes 0 for
            // a disabled pair; code 0 means accepted and the new id is at data.id.
            JObject result = JObject.Parse(Engine().UpsetSyncConfig("", local, space, 1, "", syncType));
            Assert.Equal(0, (int)result["code"]);
            return (string)result["data"]["id"];
        }

        static List<JObject> Rows(string page, string local)
        {
            // A log page holds its rows as a JSON string under data; only rows whose local path
            // starts with this test's folder, in the form parsePath gives, are kept, so other
            // tests' rows are ignored.
            return JArray.Parse((string)JObject.Parse(page)["data"]).Cast<JObject>().Where(r => ((string)r["local"]).StartsWith(KFileTools.parsePath(local))).ToList();
        }

        [Fact]
        public void TwoWayPairSendsAndFetchesNewAndChangedFiles()
        {
            string root = Root(), dir = TestServer.NewDir();
            File.WriteAllText(dir + "/mine.txt", "local 1");
            TestServer.Put(root + "/theirs.txt", "server 1");
            string id = AddPair(dir, root, "0");
            // Waits for both first transfers: the local file uploaded and the server file
            // downloaded.
            TestUi.Until(() => TestServer.Hash(root + "/mine.txt") == TestServer.Md5("local 1") && Read(dir + "/theirs.txt") == "server 1");
            // The watcher's echo of the download (an upload the server skips) has passed.
            Thread.Sleep(4000);

            // The local change reaches the server through the watcher, while the server change
            // needs the pair to be compared again.
            File.WriteAllText(dir + "/mine.txt", "local 2");
            TestUi.Until(() => TestServer.Hash(root + "/mine.txt") == TestServer.Md5("local 2"));
            TestServer.Put(root + "/theirs.txt", "server 2");
            // Editing the pair compares it again.
            Assert.Equal(0, (int)JObject.Parse(ui.UpsetSyncConfig(id, dir, root, 1, "", "0"))["code"]);
            TestUi.Until(() => Read(dir + "/theirs.txt") == "server 2");
            // The watcher saw the download's temporary and backup names: no rename came of them.
            Thread.Sleep(4000);
            Assert.Equal(TestServer.Md5("server 2"), TestServer.Hash(root + "/theirs.txt"));

            // Once the pair is removed its folder is no longer watched: a file written there is
            // not on the server four seconds later.
            Assert.True(ui.DeleteSyncConfig(id));
            Assert.DoesNotContain(ConfigManager.ListSyncConfigs(), c => (string)c["id"] == id);
            File.WriteAllText(dir + "/after.txt", "not watched");
            Thread.Sleep(4000);
            Assert.Null(KabalaSpace.getnode(root + "/after.txt"));
        }

        [Fact]
        public void UploadOnlyPairSendsLocalFilesAndQueuesThem()
        {
            string root = Root(), dir = TestServer.NewDir();
            Directory.CreateDirectory(dir + "/sub");
            // Sixty files in a subfolder give enough queued transfers that a row with progress
            // shows in the task log before all are done.
            for (int i = 0; i < 60; i++)
            {
                File.WriteAllText(dir + "/sub/f" + i + ".txt", "file " + i);
            }
            TestServer.Put(root + "/cloud.txt", "server only");
            string id = AddPair(dir, root, "1");
            // Waits, with 20 as Until's limit, for a task row with a non-empty showpercent, then
            // for all 60 hashes; when all are sent the task log has no rows for this folder.
            TestUi.Until(() => Rows(ui.QueryPageFileSyncTaskLogs(0, 100), dir).Any(r => (string)r["showpercent"] != ""), 20);
            TestUi.Until(() => Enumerable.Range(0, 60).All(i => TestServer.Hash(root + "/sub/f" + i + ".txt") == TestServer.Md5("file " + i)));
            Assert.Empty(Rows(ui.QueryPageFileSyncTaskLogs(0, 100), dir));

            File.WriteAllText(dir + "/sub/f0.txt", "changed");
            Directory.CreateDirectory(dir + "/new/deep");
            File.WriteAllText(dir + "/new/deep/n.txt", "new");
            TestUi.Until(() => TestServer.Hash(root + "/sub/f0.txt") == TestServer.Md5("changed") && TestServer.Hash(root + "/new/deep/n.txt") == TestServer.Md5("new"));
            // An upload-only pair never brings cloud.txt down.
            Assert.False(File.Exists(dir + "/cloud.txt"));
            ui.DeleteSyncConfig(id);

            // The upload compare after a scan of the folder finds a file written since, not read.
            FileSyncCompare.DiffSubNodeOnlyUpload(dir, root).Clear();
            Thread.Sleep(100);
            File.WriteAllText(dir + "/sub/f1.txt", "changed again");
            Assert.Contains(KFileTools.parsePath(dir + "/sub/f1.txt"), FileSyncCompare.DiffSubNodeOnlyUpload(dir, root).BothFiles);
        }

        [Fact]
        public void DownloadOnlyPairFetchesEachServerFile()
        {
            string root = Root(), dir = TestServer.NewDir();
            KabalaSpace.mkdir(root + "/sub", null);
            TestServer.Put(root + "/sub/new.txt", "new on server");
            TestServer.Put(root + "/both.txt", "server copy");
            File.WriteAllText(dir + "/both.txt", "stale local copy");
            File.WriteAllText(dir + "/mine.txt", "local only");
            string id = AddPair(dir, root, "2");
            // The new file in a server subfolder arrives and the server copy replaces the stale
            // local both.txt, while mine.txt is never uploaded.
            TestUi.Until(() => Read(dir + "/sub/new.txt") == "new on server" && Read(dir + "/both.txt") == "server copy");
            Assert.Null(KabalaSpace.getnode(root + "/mine.txt"));
            ui.DeleteSyncConfig(id);
        }

        [Fact]
        public void RenameAndMoveInTheFolderReachTheServer()
        {
            string root = Root(), dir = TestServer.NewDir();
            Directory.CreateDirectory(dir + "/a");
            Directory.CreateDirectory(dir + "/b");
            File.WriteAllText(dir + "/a/moved.txt", "moved");
            File.WriteAllText(dir + "/old.txt", "renamed");
            string id = AddPair(dir, root, "0");
            // Waits until both files and the empty folder b exist on the server before moving
            // anything.
            TestUi.Until(() => TestServer.Hash(root + "/a/moved.txt") != null && TestServer.Hash(root + "/old.txt") != null && KabalaSpace.getnode(root + "/b") != null);

            File.Move(dir + "/old.txt", dir + "/new.txt");
            File.Move(dir + "/a/moved.txt", dir + "/b/moved.txt");
            // The local rename and move show on the server as the new paths with the same content,
            // and the old paths are gone.
            TestUi.Until(() => TestServer.Hash(root + "/new.txt") == TestServer.Md5("renamed") && TestServer.Hash(root + "/b/moved.txt") == TestServer.Md5("moved"));
            Assert.Null(KabalaSpace.getnode(root + "/old.txt"));
            Assert.Null(KabalaSpace.getnode(root + "/a/moved.txt"));
            ui.DeleteSyncConfig(id);
        }

        [Fact]
        public void FailedTransferIsListedAndItsRetrySucceeds()
        {
            string root = Root(), dir = TestServer.NewDir();
            string id = AddPair(dir, root, "1");
            int tries = KParam.TransforTryTimes;
            // With one try per transfer a failure reaches the error log at once.
            KParam.TransforTryTimes = 1;
            try
            {
                // Deleting the server folder makes the uploads fail with an error saying the
                // parent folder was not found.
                KabalaSpace.deletes(new List<string> { root });
                File.WriteAllText(dir + "/a.txt", "a");
                File.WriteAllText(dir + "/b.txt", "b");
                // The watcher and the pair's first compare may each queue a file, so a file can
                // be listed more than once.
                Func<List<JObject>> errors = () => Rows(ui.QueryPageFileSyncErrorLogs(0, 100), dir);
                TestUi.Until(() => errors().Select(r => Path.GetFileName((string)r["local"])).Distinct().Count() == 2);
                Thread.Sleep(1000);
                JObject a = errors().First(r => ((string)r["local"]).EndsWith("a.txt"));
                Assert.Contains("parent folder not found", (string)a["error"]);

                // Recreating the folder lets the retries succeed: retrying one row removes only
                // that row, then RetryAllErrorFileSyncLogs clears the rest.
                KabalaSpace.mkdir(root, null);
                ui.RetryErrorFileSyncLog((string)a["id"]);
                TestUi.Until(() => TestServer.Hash(root + "/a.txt") == TestServer.Md5("a"));
                Assert.DoesNotContain(errors(), r => (string)r["id"] == (string)a["id"]);
                ui.RetryAllErrorFileSyncLogs();
                TestUi.Until(() => TestServer.Hash(root + "/b.txt") == TestServer.Md5("b") && errors().Count == 0);
            }
            finally
            {
                KParam.TransforTryTimes = tries;
            }

            // Synced rows are paged per folder; deleting one removes only it, and after
            // DeleteAllFileSyncedLogs a query with an empty folder reports a count of 0.
            Func<List<JObject>> synced = () => Rows(ui.QueryPageFileSyncedLogs(dir, 0, 10), dir);
            TestUi.Until(() => synced().Select(r => Path.GetFileName((string)r["local"])).Distinct().Count() == 2);
            List<JObject> done = synced();
            ui.DeleteFileSyncedLog((string)done[0]["id"]);
            Assert.DoesNotContain(synced(), r => (string)r["id"] == (string)done[0]["id"]);
            ui.DeleteAllFileSyncedLogs();
            Assert.Equal(0, (int)JObject.Parse(ui.QueryPageFileSyncedLogs("", 0, 10))["count"]);
            ui.DeleteSyncConfig(id);
        }

        [Fact]
        public void ChangeOnBothSidesIsListedAsAConflictNotSent()
        {
            string root = Root(), dir = TestServer.NewDir();
            File.WriteAllText(dir + "/f.txt", "1");
            string id = AddPair(dir, root, "0");
            TestUi.Until(() => TestServer.Hash(root + "/f.txt") == TestServer.Md5("1"));
            // Both sides change after the first upload, so the pair lists an error whose text is
            // the conflict title and leaves the server content at "server 2".
            TestServer.Put(root + "/f.txt", "server 2");
            File.WriteAllText(dir + "/f.txt", "local 2");
            TestUi.Until(() => Rows(ui.QueryPageFileSyncErrorLogs(0, 100), dir).Any(r => (string)r["error"] == commons.KLanguage.getValue("k.conflict.title")));
            Assert.Equal(TestServer.Md5("server 2"), TestServer.Hash(root + "/f.txt"));
            ui.DeleteSyncConfig(id);
        }

        [Fact]
        public void StartupLoadsTheEnabledPairsWhoseFoldersExist()
        {
            string root = Root(), on = TestServer.NewDir(), off = TestServer.NewDir(), gone = TestServer.NewDir();
            // Three pairs: enabled, disabled (flag 0), and enabled with its folder deleted; the
            // child prints the ids it loaded comma-separated, and after intersecting with these
            // ids only the first remains.
            string[] ids = { AddPair(on, root, "1"), (string)JObject.Parse(ui.UpsetSyncConfig("", off, root, 0, "", "1"))["data"]["id"], AddPair(gone, root, "1") };
            Directory.Delete(gone);
            Process child = Process.Start(new ProcessStartInfo("mono", "kabaladriver.Tests.exe FileSync.Startup " + TestServer.Endpoint + " " + TestProgram.Database)
            { WorkingDirectory = KCommonTools.getExeParentPath(), UseShellExecute = false, RedirectStandardOutput = true });
            string[] loaded = child.StandardOutput.ReadToEnd().Trim().Split(',');
            Assert.Equal(new[] { ids[0] }, loaded.Intersect(ids).ToArray());
            foreach (string id in ids)
            {
                ui.DeleteSyncConfig(id);
            }
        }

        [Fact]
        public void PairIsRefusedForAFolderSyncedOrInsideOrAroundOne()
        {
            string root = Root(), dir = TestServer.NewDir();
            Directory.CreateDirectory(dir + "/sub");
            string id = AddPair(dir, root, "1");
            // The same folder, a folder inside it and its parent are each refused with code 1, and
            // one pair for dir remains.
            foreach (string local in new[] { dir, dir + "/sub", Path.GetDirectoryName(dir) })
            {
                Assert.Equal(1, (int)JObject.Parse(ui.UpsetSyncConfig("", local, root, 1, "", "1"))["code"]);
            }
            Assert.Single(ConfigManager.ListSyncConfigs(), c => (string)c["localPath"] == KFileTools.parsePath(dir));
            ui.DeleteSyncConfig(id);
        }
    }
}
