/*
 * Calls the SDK directly against TestServer as user alice: KabalaSpace folder operations,
 * KabalaApis copy, signed HTTP, session time, upload and download. Root logs in and makes a folder
 * named by eight hex digits of a new GUID so tests do not share server paths; LocalFile writes
 * random bytes seeded by the size, so equal sizes give equal content. The test that lowers
 * KParam.PartSize restores it in finally.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The SDK's own calls against the stand-in server.
    /// </summary>
    public class SdkTests
    {
        static string Root()
        {
            TestServer.Login("alice");
            string root = TestServer.Home("alice") + "/" + Guid.NewGuid().ToString("N").Substring(0, 8);
            KabalaSpace.mkdir(root, null);
            return root;
        }

        static string LocalFile(string name, int size)
        {
            string path = Path.Combine(TestServer.NewDir(), name);
            byte[] data = new byte[size];
            // Seeding with size makes the data repeatable: two files of 10 bytes hold the same
            // bytes.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void ListAndQueryPageByPath()
        {
            string root = Root();
            KabalaSpace.mkdir(root + "/a/b", null);
            KabalaSpace.mkdir(root + "/c", null);
            // listdir returns only direct children, so a/b is absent, and the test expects them in
            // name order.
            Assert.Equal(new[] { "a", "c" }, KabalaSpace.listdir(root, true, true, true).Select(n => KFileTools.getName(n.path)).ToArray());
            List<string> dirs = new List<string>();
            // The callback collects every batch of nodes it is passed; the paths gathered cover
            // all depths, in the order a, a/b, c.
            KabalaSpace.querySubFiles(root, true, false, nodes => { dirs.AddRange(nodes.Select(n => n.path)); return true; });
            Assert.Equal(new[] { root + "/a", root + "/a/b", root + "/c" }, dirs.ToArray());
            // With root + "/a" given as the position and 2 as the page size, the page the test
            // expects begins after a: a/b then c.
            List<Spacenode> page = KabalaSpace.querydirs(root, "", 0, 2, root + "/a", "", true, true);
            Assert.Equal(new[] { root + "/a/b", root + "/c" }, page.Select(n => n.path).ToArray());
        }

        [Fact]
        public void MkdirRenameMoveDelete()
        {
            string root = Root();
            KabalaSpace.mkdir(root + "/docs", null);
            KabalaSpace.mkdir(root + "/old", null);
            // Both LocalFile calls use size 10 and so write the same bytes, so the second file's
            // MD5 is the uploaded file's MD5.
            new KabalaUploader().upload(LocalFile("r.txt", 10), KFileTools.getMD5(LocalFile("r.txt", 10)), root + "/docs/r.txt", null, null);

            // rename takes only the new name, moves takes full source and target paths, and
            // deleting new also removes the file inside it.
            KabalaSpace.rename(root + "/old", "new", null);
            Assert.Null(KabalaSpace.getnode(root + "/old"));
            KabalaSpace.moves(root + "/docs/r.txt", root + "/new/r.txt");
            Assert.Null(KabalaSpace.getnode(root + "/docs/r.txt"));
            KabalaSpace.deletes(new List<string> { root + "/new" });
            Assert.Null(KabalaSpace.getnode(root + "/new/r.txt"));
        }

        [Fact]
        public void GlobalCopyCopiesAndThrowsWhenTheServerRefuses()
        {
            string root = Root();
            KabalaSpace.mkdir(root + "/d", null);
            TestServer.Put(root + "/f.txt", "f");
            // globalFilecopy returns true and the copy's hash matches the source content; a
            // missing source makes it throw rather than return false.
            Assert.True(KabalaApis.globalFilecopy(new[] { root + "/f.txt" }, root + "/d", true));
            Assert.Equal(TestServer.Md5("f"), TestServer.Hash(root + "/d/f.txt"));
            Assert.ThrowsAny<Exception>(() => KabalaApis.globalFilecopy(new[] { root + "/gone.txt" }, root + "/d", true));
        }

        [Fact]
        public void SignedRequestTakesAQueryNameGivenTwice()
        {
            TestServer.Login("alice");
            // The URL repeats the query name v; the signed POST is still accepted, shown by a
            // non-empty user list decoded from the reply.
            string reply = KHttpSignture.DoPost(TestServer.Endpoint + "/kabala?v=1&v=2", new Dictionary<string, object> { { "op", "alluserdatas" } }, true);
            Assert.NotEmpty(ResponseJSON.toData<List<Uid>>(reply));
        }

        /// <summary>
        /// A server clock an hour behind: the signed requests' time follows the server's.
        /// </summary>
        [Fact]
        public void SignInKeepsTheServerClockDifference()
        {
            Session session = TestServer.Session(TestServer.Endpoint, "alice");
            // Moving the access key time back 3600 seconds models a server clock an hour behind;
            // getCurrentTime then trails local Unix time by about 3600, with two seconds of slack
            // either way.
            session.accesskey.accesskeytime -= 3600;
            KabalaSession.session(TestServer.Endpoint, session);
            Assert.InRange(KabalaSession.getCurrentTime() - KTimeTools.GetUnixTimeSeconds(), -3602, -3598);
            // Logs in again so later tests get a session with the server's real time.
            TestServer.Login("alice");
        }

        [Fact]
        public void UploadThenDownloadTheSameBytes()
        {
            string root = Root();
            int partSize = KParam.PartSize;
            // Lowered so the large file is sent in parts; KParam is shared, so finally restores
            // it.
            KParam.PartSize = 1;
            try
            {
                string local = LocalFile("big.bin", 2500000);
                string md5 = KFileTools.getMD5(local);
                new KabalaUploader().upload(local, md5, root + "/big.bin", null, null);
                Spacenode node = KabalaSpace.getnode(root + "/big.bin");
                // The server's datahash equals the local MD5, and the download below passes the
                // node's datasize as the length.
                Assert.Equal(md5, node.datahash);

                string back = Path.Combine(TestServer.NewDir(), "big.bin");
                Download download = KabalaSpace.askdownload(root + "/big.bin", node.datahash, "", "", "", null);
                new KabalaDownload().download(back, download.url, node.datasize, null, 3, true, TestServer.NewDir());
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            }
            finally
            {
                KParam.PartSize = partSize;
            }
        }

        /// <summary>
        /// A proxy in front of the server cuts the first download short; the download's retry asks
        /// for the rest with Range and the file comes out whole.
        /// </summary>
        [Fact]
        public void DownloadResumesWithRange()
        {
            string root = Root();
            string local = LocalFile("resume.bin", 300000);
            new KabalaUploader().upload(local, KFileTools.getMD5(local), root + "/resume.bin", null, null);
            Download download = KabalaSpace.askdownload(root + "/resume.bin", "", "", "", "", null);

            // Port 0 lets the system pick a free port, read back from LocalEndpoint when the URL
            // is built.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            List<string> requests = new List<string>();
            new Thread(() =>
            {
                // Serves exactly two connections: the first passes on only 100000 of the 300000
                // bytes and then closes, the second passes on everything.
                for (int i = 0; i < 2; i++)
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    using (TcpClient upstream = new TcpClient("127.0.0.1", TestServer.Start().Port))
                    {
                        NetworkStream cs = client.GetStream(), us = upstream.GetStream();
                        byte[] buf = new byte[65536];
                        // The first read is kept as the request text so the headers can be checked
                        // after the download.
                        int n = cs.Read(buf, 0, buf.Length);
                        requests.Add(Encoding.ASCII.GetString(buf, 0, n));
                        us.Write(buf, 0, n);
                        // Math.Min keeps each read inside the limit, so the first connection stops
                        // at exactly 100000 bytes; disposing both clients then closes the socket
                        // mid-body.
                        int limit = i == 0 ? 100000 : int.MaxValue, sent = 0;
                        while (sent < limit && (n = us.Read(buf, 0, Math.Min(buf.Length, limit - sent))) > 0)
                        {
                            cs.Write(buf, 0, n);
                            sent += n;
                        }
                    }
                }
            }) { IsBackground = true }.Start();

            // Only host and port are replaced, so the proxy forwards the same path to the server.
            string url = download.url.Replace(TestServer.Address, "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            string back = Path.Combine(TestServer.NewDir(), "resume.bin");
            new KabalaDownload().download(back, url, 300000, null, 3, true, TestServer.NewDir());
            proxy.Stop();
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            // The second request carries a Range header asking for the bytes after those already
            // received.
            Assert.Contains("Range: bytes=", requests[1]);
        }
    }
}
