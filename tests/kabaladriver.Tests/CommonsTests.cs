/*
 * Each test sets up its own state first. The database and LevelDB tests point their data-home
 * environment variables at a folder from TestServer.NewDir before the first call. The server tests
 * log in as alice through TestServer and work under a random eight-character name in her home. The
 * thread-pool test counts runs through static fields that every CountJob instance shares.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace kabaladriver.Tests
{
    public class CommonsTests
    {
        [Fact]
        public void DatabaseParameterisedWriteIsReadBack()
        {
            // The variable is set before initDb, so the "commonstest" database is created in this
            // folder.
            Environment.SetEnvironmentVariable("sqlite.data.home", TestServer.NewDir());
            KDatabase.initDb(new string[] { "commonstest" });
            KDatabase.execute("commonstest", "create table t (id text primary key, name text, size integer)");
            // The values are bound to @1..@3 rather than pasted into the SQL, so the quotes in the
            // name reach the table unchanged, as the read-back checks.
            KDatabase.execute("commonstest", "insert into t values (@1, @2, @3)", "a1", "it's \"quoted\"", 42);

            string[][] rows = KDatabase.execuQuery("commonstest", "select name, size from t where id = @1", "a1");
            Assert.Single(rows);
            // The integer 42 comes back as the string "42", because execuQuery returns rows of
            // strings.
            Assert.Equal(new[] { "it's \"quoted\"", "42" }, rows[0]);

            List<Dictionary<string, object>> json = KDatabase.execuQueryJSON("commonstest", "select * from t where size > @1", 40);
            Assert.Equal("a1", json.Single()["id"]);
            // A query that matches no row gives null, not an empty array.
            Assert.Null(KDatabase.execuQuery("commonstest", "select * from t where id = @1", "none"));

            // A batch whose second row fails is rolled back, and later writes are committed.
            KDatabase.execute("commonstest", "insert into t values (@1, @2, @3)", new object[][] { new object[] { "c1", "x", 1 }, new object[] { "a1", "y", 1 } });
            KDatabase.execute("commonstest", "insert into t values (@1, @2, @3)", "c2", "z", 7);
            // The pattern "c%" would match both c1 and c2, so a lone "c2" shows that the batch row
            // c1 was undone when the duplicate key "a1" failed.
            Assert.Equal(new[] { "c2" }, KDatabase.execuQuery("commonstest", "select id from t where id like @1", "c%").Select(r => r[0]));
        }

        [Fact]
        public void LeveldbSetGetDelete()
        {
            // The key "/a/文件.txt" is not ASCII, so the get below checks that such keys round-trip.
            Environment.SetEnvironmentVariable("leveldb.data.home", TestServer.NewDir());
            KLeveldb.set("hashes", "/a/文件.txt", "d41d8cd9");
            KLeveldb.set("hashes", "/b", "x");
            Assert.Equal("d41d8cd9", KLeveldb.get("hashes", "/a/文件.txt"));
            // The count is exactly 2 because the folder is new and the table held nothing before
            // these two sets.
            Assert.Equal(2, KLeveldb.alldatas("hashes").Count());
            KLeveldb.del("hashes", "/a/文件.txt");
            Assert.Null(KLeveldb.get("hashes", "/a/文件.txt"));
            // gets returns only the keys it finds, so the deleted key is left out rather than
            // given with a null value.
            Assert.Equal("x", KLeveldb.gets("hashes", new List<string> { "/a/文件.txt", "/b" }).Single().Value);
            // alldatas reads the table when called, under its lock, not when enumerated later.
            IEnumerable<KeyValuePair<string, string>> all = KLeveldb.alldatas("hashes");
            KLeveldb.set("hashes", "/c", "y");
            // "/c" was set after the call, so Single sees only "/b".
            Assert.Equal("/b", all.Single().Key);
        }

        [Fact]
        public void DeleteDirsRemovesATreeWithSubdirectories()
        {
            string tree = Path.Combine(TestServer.NewDir(), "tree");
            Directory.CreateDirectory(tree + "/sub");
            File.WriteAllText(tree + "/sub/a.txt", "a");
            // The tree holds a file inside a subfolder, so a plain non-recursive delete would fail
            // here.
            Assert.True(KFileTools.deleteDirs(tree));
            Assert.False(Directory.Exists(tree));
        }

        [Fact]
        public void GetnodesSendsPathsLongerThanOneEscapePiece()
        {
            TestServer.Login("alice");
            // The random folder keeps runs apart on the shared server. The emoji is two UTF-16
            // characters, a surrogate pair.
            string dir = TestServer.Home("alice") + "/" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/\U0001F600";
            KabalaSpace.mkdir(dir, null);
            // The paths' JSON is escaped in pieces of 2048 characters; the emoji straddles the first end.
            List<string> paths = new List<string> { dir + "/", dir };
            // Appended a's need no JSON escaping, so each one adds exactly one character, and the
            // serialized list becomes 2051 characters long. It ends with the emoji's two halves,
            // then a quote and "]". So the emoji's halves are characters 2048 and 2049, one on
            // each side of the first 2048-character piece.
            paths[0] += new string('a', 2051 - JsonConvert.SerializeObject(paths).Length);
            // The padded first path names a child that does not exist, so only the folder itself
            // is returned.
            Assert.Equal(dir, KabalaSpace.getnodes(paths, true).Single().path);
        }

        [Fact]
        public void MultipartPartUploadIsAnswered()
        {
            TestServer.Login("alice");
            string path = TestServer.Home("alice") + "/" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
            // The md5 and the size 4 describe the four ASCII bytes "part" sent below.
            UploadObject up = KabalaSpace.askupload(path, TestServer.Md5("part"), 4, 1024, 0, "", true, true, "");
            UploadObject part = KabalaSpace.exchangeupload(path, up.uptoken, 1, "");
            // The part is posted as a multipart form to the address, headers and form fields that
            // exchangeupload returned.
            KHttpResponse response = KHttpClient.doUploadMutilform(part.httpurl, "post", part.httpheaders, part.httpmultiforms, new MemoryStream(System.Text.Encoding.ASCII.GetBytes("part")), KParam.Http_ConnectionTimeout, KParam.Http_ReadTimeout);
            Assert.Equal(200, response.getStatusCode());
        }

        [Fact]
        public void SignatureMatchesTheServerVector()
        {
            var payload = new Dictionary<string, object>();
            payload.Add("op", "kgetnodes");
            // This value is percent-escaped, but the expected resource shows it decoded. The
            // expected resource also drops the scheme, host and port, and orders the parameters by
            // name.
            payload.Add("paths", Uri.EscapeDataString("[\"@home/a b.txt\"]"));
            payload.Add("simplifynode", "True");
            payload.Add("hasmeta", "False");
            string resource = KabalaSignture.getCanonicalizedResource("http://127.0.0.1:8080/kabala", payload);
            Assert.Equal("/kabala?hasmeta=False&op=kgetnodes&paths=[\"@home/a b.txt\"]&simplifynode=True", resource);
            // The date is fixed, so the expected signature stays constant. A change to the method,
            // date, resource or secret changes it.
            Assert.Equal("UVcuY8n9FHRGhE4u3C/r/h9nnZw=", KabalaSignture.hashSignture("post", "Mon, 01 Jan 2024 00:00:00 GMT", resource, "s3cr3t"));
        }

        class CountJob : KJob
        {
            /// <summary>
            /// These counters are static and never reset, so they count the jobs of every test run
            /// in the process.
            /// </summary>
            public static int done;
            public static int running, maxRunning;
            public void execute()
            {
                int now = Interlocked.Increment(ref running);
                // The lock makes the read, compare and write of maxRunning one step, so two jobs
                // cannot overwrite each other's maximum.
                lock (typeof(CountJob)) { maxRunning = Math.Max(maxRunning, now); }
                // Each job runs for 50 ms, so queued jobs overlap and the pool's limit actually
                // comes into play.
                Thread.Sleep(50);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref done);
            }
        }

        [Fact]
        public void ThreadPoolRunsEveryJobWithinItsLimit()
        {
            KThreadPool.create("commonstest", 2);
            for (int i = 0; i < 6; i++)
            {
                KThreadPool.newJob("commonstest", new CountJob());
            }
            // The loop waits at most 100 × 50 ms = 5 s for all six jobs to finish.
            for (int i = 0; i < 100 && CountJob.done < 6; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(6, CountJob.done);
            // With a limit of 2, at most two executes overlap.
            Assert.True(CountJob.maxRunning <= 2);
            // Assert.Throws demands exactly Exception, so a subclass thrown for the unknown pool
            // would fail the test.
            Assert.Throws<Exception>(() => KThreadPool.newJob("nopool", new CountJob()));
        }
    }
}
