using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace kabaladriver.Tests
{
    /// <summary>
    /// One stand-in server for the test run, on a free port, with the users alice and bob.
    /// </summary>
    static class TestServer
    {
        public const string Password = "secret";
        private static KabalaServer.Server server;
        private static string data;

        public static string Address
        {
            get { return "127.0.0.1:" + Start().Port; }
        }

        public static string Endpoint
        {
            get { return "http://" + Address; }
        }

        public static KabalaServer.Server Start()
        {
            if (server == null)
            {
                KLanguage.initLanguage("zh_cn");
                data = Path.Combine(Path.GetTempPath(), "kabalatest", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(data);
                File.WriteAllText(Path.Combine(data, "users.txt"), "alice " + Password + " Alice\nbob " + Password + " Bob\n");
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                server = new KabalaServer.Server(port, data);
                server.Start();
            }
            return server;
        }

        /// <summary>
        /// Logs in through the SDK and makes it the client's session.
        /// </summary>
        public static void Login(string user)
        {
            KabalaSession.session(Endpoint, Session(Endpoint, user));
        }

        /// <summary>
        /// A login with the password encrypted by the server's key, as LoginControl.doLogin sends it.
        /// </summary>
        public static Session Session(string endpoint, string user)
        {
            string submitEndpoint, submitPassword;
            LoginControl.wrapperLogin(endpoint, Password, out submitEndpoint, out submitPassword);
            return KabalaLogin.loginbypasswd(endpoint, user, submitPassword, null);
        }

        /// <summary>
        /// Publishes the app's versions ("latest [minimum]") and package on the server; null versions unpublish.
        /// </summary>
        public static void Publish(string appname, string versions, string package)
        {
            Start();
            string dir = Path.Combine(data, "upgrade", appname);
            if (versions == null)
            {
                Directory.Delete(dir, true);
                return;
            }
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "version.txt"), versions);
            File.Copy(package, Path.Combine(dir, "package.exe"), true);
        }

        /// <summary>
        /// The user's own space root, e.g. "@ualice".
        /// </summary>
        public static string Home(string user)
        {
            return "@u" + user;
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kabalatest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    
        /// <summary>
        /// Uploads the text as the file's content, a new version when the file exists.
        /// </summary>
        public static void Put(string space, string text)
        {
            string path = Path.Combine(NewDir(), "f");
            File.WriteAllText(path, text);
            new KabalaUploader().upload(path, KFileTools.getMD5(path), space, KabalaSpace.getnode(space, true), null);
        }

        public static string Md5(string text)
        {
            string path = Path.Combine(NewDir(), "f");
            File.WriteAllText(path, text);
            return KFileTools.getMD5(path);
        }

        /// <summary>
        /// The server file's content hash, null when there is no such file.
        /// </summary>
        public static string Hash(string space)
        {
            Spacenode node = KabalaSpace.getnode(space);
            return node == null ? null : node.datahash;
        }
    }
}
