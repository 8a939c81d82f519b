// Stand-in for the kabala cloud server, which can't be had; written from the client's calls
// (kabaladriver/src/kabala/sdk, kabaladriver/.../KHttpClient.cs, kabaladriver/.../LoginControl.cs).
// HTTP side: routes, login and sessions, the request signature, and every op the client sends.
// Replies are HTTP 200 {"code":0,"data":...} or {"code":N,"errtip":"..."}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace KabalaServer
{
    public class Server
    {
        class Sess { public string uid; public string name; public string secret; }
        // A URL handed out by the server: a download, a view, or a one-time login.
        class Ticket { public string kind; public string uid; public string name; public string md5; public long size; public string filename; public long expires; }

        readonly int port;
        readonly string dataDir;
        Store store;
        HttpListener listener;
        AsymmetricCipherKeyPair rsa;
        string rsaPublicKey;
        readonly ConcurrentDictionary<string, Sess> sessions = new ConcurrentDictionary<string, Sess>();
        readonly ConcurrentDictionary<string, Ticket> tickets = new ConcurrentDictionary<string, Ticket>();

        public Server(int port, string dataDir)
        {
            this.port = port;
            this.dataDir = dataDir;
        }

        public int Port { get { return port; } }
        string Base { get { return "http://127.0.0.1:" + port; } }

        public void Start()
        {
            store = new Store(dataDir);
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            rsa = gen.GenerateKeyPair();
            rsaPublicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsa.Public).GetDerEncoded());
            listener = new HttpListener();
            listener.Prefixes.Add(Base + "/");
            listener.Start();
            var loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }

        public void Stop()
        {
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            listener = null;
        }

        // ================================================================ routing

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            try
            {
                string method = req.HttpMethod.ToUpperInvariant();
                string raw = req.RawUrl;
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
                Dictionary<string, string> query = ParseForm(q < 0 ? "" : raw.Substring(q + 1));
                Func<string, bool> at = p => string.Equals(path, p, StringComparison.OrdinalIgnoreCase);

                if (method == "POST" && at("/kabalaupgrade"))
                    Reply(res, Upgrade(ParseForm(ReadBody(req))));
                else if (method == "GET" && path.StartsWith("/kabalaupgrade/", StringComparison.OrdinalIgnoreCase) && path.EndsWith("/" + PackageFile))
                    ServePackage(res, Published(path.Substring("/kabalaupgrade/".Length, path.Length - "/kabalaupgrade/".Length - PackageFile.Length - 1)));
                else if (method == "POST" && (at("/klogin") || at("/web/open/loginpasswd")))
                    Reply(res, Login(ParseForm(ReadBody(req))));
                else if (method == "POST" && at("/kabala"))
                {
                    string body = ReadBody(req);
                    List<KeyValuePair<string, string>> fields = ParsePairs(body);
                    var form = ToDict(fields);
                    if (Get(form, "op") == "queryserver")
                        Reply(res, new JObject { ["endpoint"] = "", ["rsakey"] = rsaPublicKey });
                    else
                        Reply(res, Api(CheckSignature(req, fields), form));
                }
                else if ((method == "PUT" || method == "POST") && at("/kabala/upload"))
                    Reply(res, UploadPart(req, method, query));
                else if (method == "GET" && path.StartsWith("/kabala/data/", StringComparison.OrdinalIgnoreCase))
                    ServeData(req, res, path.Substring("/kabala/data/".Length));
                else if (method == "GET" && at("/web/once"))
                    ServeOnce(res, Get(query, "token"));
                else if (method == "GET" && at("/web/view"))
                    ServeView(req, res, Get(query, "token"));
                else
                    throw new ApiError(404, "not found: " + method + " " + path);
            }
            catch (ApiError e)
            {
                ReplyError(res, e.Code, e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                ReplyError(res, 500, e.Message);
            }
        }

        static string ReadBody(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>Form fields: split on '&' and the first '='; values percent-decoded only (a '+' stays a '+').</summary>
        static List<KeyValuePair<string, string>> ParsePairs(string body)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string piece in body.Split('&'))
            {
                if (piece.Length == 0) continue;
                int i = piece.IndexOf('=');
                string k = i < 0 ? piece : piece.Substring(0, i);
                string v = i < 0 ? "" : piece.Substring(i + 1);
                list.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(k), Uri.UnescapeDataString(v)));
            }
            return list;
        }

        static Dictionary<string, string> ToDict(List<KeyValuePair<string, string>> pairs)
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in pairs) if (!d.ContainsKey(kv.Key)) d[kv.Key] = kv.Value;
            return d;
        }

        static Dictionary<string, string> ParseForm(string body) { return ToDict(ParsePairs(body)); }

        static string Get(Dictionary<string, string> form, string key)
        {
            string v;
            return form.TryGetValue(key, out v) ? v : "";
        }

        static bool Bool(Dictionary<string, string> form, string key, bool def)
        {
            string v = Get(form, key);
            return v.Length == 0 ? def : v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        static long Long(Dictionary<string, string> form, string key, long def)
        {
            long v;
            return long.TryParse(Get(form, key), out v) ? v : def;
        }

        static List<string> JsonList(Dictionary<string, string> form, string key)
        {
            try { return JArray.Parse(Get(form, key)).Select(t => (string)t).ToList(); }
            catch (Exception) { throw new ApiError(400, key + " must be a JSON array of strings"); }
        }

        static void Reply(HttpListenerResponse res, JToken data)
        {
            WriteJson(res, new JObject { ["code"] = 0, ["data"] = data });
        }

        static void ReplyError(HttpListenerResponse res, int code, string message)
        {
            try { WriteJson(res, new JObject { ["code"] = code, ["errtip"] = message }); } catch (Exception) { }
        }

        static void WriteJson(HttpListenerResponse res, JObject o)
        {
            WriteBytes(res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(o.ToString(Formatting.None)));
        }

        static void WriteBytes(HttpListenerResponse res, int status, string contentType, byte[] bytes)
        {
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        static void WritePage(HttpListenerResponse res, int status, string html)
        {
            WriteBytes(res, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>kabala</title></head><body>" + html + "</body></html>"));
        }

        // ================================================================ upgrade

        // What is published for an app, in <data>/upgrade/<appname>/: version.txt, the latest version
        // and, after a space, the minimum one below which the upgrade is forced; and the package file.
        const string PackageFile = "package.exe";

        string Published(string appname)
        {
            if (appname.Length == 0 || appname.StartsWith(".") || appname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ApiError(400, "bad appname");
            return Path.Combine(dataDir, "upgrade", appname);
        }

        /// <summary>checkupgrade: 0 none, 1 optional, 2 forced; getupgradepackagedownloadurl: the package's URL.</summary>
        JToken Upgrade(Dictionary<string, string> form)
        {
            string appname = Get(form, "appname");
            string dir = Published(appname);
            string versionFile = Path.Combine(dir, "version.txt");
            string[] versions = File.Exists(versionFile) ? File.ReadAllText(versionFile).Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            string client = Get(form, "clientversion");
            if (Get(form, "op") == "checkupgrade")
            {
                if (versions.Length == 0 || CompareVersions(client, versions[0]) >= 0) return 0;
                return versions.Length > 1 && CompareVersions(client, versions[1]) < 0 ? 2 : 1;
            }
            if (Get(form, "op") == "getupgradepackagedownloadurl")
            {
                if (versions.Length == 0 || !File.Exists(Path.Combine(dir, PackageFile))) throw new ApiError(404, "nothing published for " + appname);
                return "/kabalaupgrade/" + Uri.EscapeDataString(appname) + "/" + PackageFile;
            }
            throw new ApiError(404, "unknown op");
        }

        /// <summary>Compares dotted versions part by part as numbers, a missing part counting as 0.</summary>
        static int CompareVersions(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p, q;
                long.TryParse(i < x.Length ? x[i] : "0", out p);
                long.TryParse(i < y.Length ? y[i] : "0", out q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        static void ServePackage(HttpListenerResponse res, string dir)
        {
            string file = Path.Combine(dir, PackageFile);
            if (!File.Exists(file)) throw new ApiError(404, "nothing published");
            WriteBytes(res, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        // ================================================================ login and signature

        JObject Login(Dictionary<string, string> form)
        {
            string userid = Get(form, "userid");
            string password = DecryptPassword(Get(form, "password"));
            User user = store.Users().FirstOrDefault(u => string.Equals(u.id, userid, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.password != password) throw new ApiError(1001, "invalid user or password");

            var s = new Sess { uid = user.id, name = user.name, secret = Store.NewToken() + Store.NewToken() };
            string keyid = "AK" + Store.NewToken();
            sessions[keyid] = s;
            lock (store.Gate)
            {
                store.GetSpace(Store.PersonalSpaceId(user.id), user.id);
                store.GetSpace("share", user.id);
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Func<string, string, string, JObject> space = (id, name, type) => new JObject
            {
                ["spaceid"] = id, ["spacename"] = name, ["spaceapi"] = "/kabala",
                ["spaceroot"] = "@" + id, ["spacetype"] = type, ["spaceflags"] = "-1"
            };
            return new JObject
            {
                ["userid"] = user.id,
                ["username"] = user.name,
                ["tenantid"] = "local",
                ["timezone"] = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["baseapi"] = "/kabala",
                ["accesskey"] = new JObject
                {
                    ["accesskeyid"] = keyid, ["accesskeysecret"] = s.secret, ["accessdomain"] = "KABALA",
                    ["accesskeytime"] = now, ["localtime"] = 0, ["expiredtime"] = now + 30 * 86400
                },
                ["spaces"] = new JArray(space(Store.PersonalSpaceId(user.id), "My Files", "person"), space("share", "Shared", "share")),
                ["ext"] = new JObject { ["baseapi"] = "/kabala", ["ignoretypes"] = "", ["showkabalaexplorer"] = "false" }
            };
        }

        /// <summary>
        /// The password's RSA PKCS#1 v1.5 decryption with the key that queryserver hands out (its answer
        /// always carries it), or null when the password was not encrypted with that key.
        /// </summary>
        string DecryptPassword(string sent)
        {
            try
            {
                byte[] ct = Convert.FromBase64String(sent);
                var engine = new Pkcs1Encoding(new RsaEngine());
                engine.Init(false, rsa.Private);
                if (ct.Length != engine.GetInputBlockSize()) return null;
                return new UTF8Encoding(false, true).GetString(engine.ProcessBlock(ct, 0, ct.Length));
            }
            catch (Exception) { return null; }
        }

        /// <summary>Checks x-date / x-authorization as the client makes them (KabalaSignture.cs).</summary>
        Sess CheckSignature(HttpListenerRequest req, List<KeyValuePair<string, string>> fields)
        {
            string date = req.Headers["x-date"];
            string auth = req.Headers["x-authorization"];
            if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(auth)) throw new ApiError(401, "not logged in (no signature)");
            int sp = auth.IndexOf(' ');
            string rest = sp < 0 ? auth : auth.Substring(sp + 1);
            int c = rest.LastIndexOf(':');
            if (c <= 0) throw new ApiError(401, "malformed x-authorization");
            Sess s;
            if (!sessions.TryGetValue(rest.Substring(0, c), out s)) throw new ApiError(401, "unknown access key, log in again");
            string toSign = req.HttpMethod.ToUpperInvariant() + "\n" + CanonicalResource(req.RawUrl, fields) + "\n" + date;
            string expected = Sign(s.secret, toSign);
            string got = rest.Substring(c + 1);
            int diff = expected.Length ^ got.Length;
            for (int i = 0; i < Math.Min(expected.Length, got.Length); i++) diff |= expected[i] ^ got[i];
            if (diff != 0) throw new ApiError(401, "bad signature");
            return s;
        }

        public static string Sign(string secret, string toSign)
        {
            using (var h = new HMACSHA1(Encoding.UTF8.GetBytes(secret)))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        }

        /// <summary>path?k=v&... with the decoded query and form values, empty values left out, keys sorted.</summary>
        public static string CanonicalResource(string rawPathAndQuery, List<KeyValuePair<string, string>> fields)
        {
            string p = Uri.UnescapeDataString(rawPathAndQuery);
            string uri = p, query = null;
            if (p.IndexOf('?') > 0)
            {
                uri = p.Substring(0, p.IndexOf('?'));
                query = p.Substring(p.IndexOf('?') + 1);
            }
            var map = new Dictionary<string, string>();
            while (query != null && query.Length > 0)
            {
                string pair;
                int amp = query.IndexOf('&');
                if (amp > 0) { pair = query.Substring(0, amp); query = query.Substring(amp + 1); }
                else { pair = query; query = ""; }
                int eq = pair.IndexOf('=');
                if (eq > 0 && eq < pair.Length - 1) map[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            foreach (var kv in fields)
            {
                if (kv.Value.Length > 0 && !map.ContainsKey(kv.Key)) map[kv.Key] = kv.Value;
            }
            var keys = map.Keys.ToList();
            keys.Sort(StringComparer.Ordinal);
            return keys.Count == 0 ? uri : uri + "?" + string.Join("&", keys.Select(k => k + "=" + map[k]));
        }

        // ================================================================ signed ops

        JToken Api(Sess s, Dictionary<string, string> f)
        {
            string uid = s.uid;
            string op = Get(f, "op");
            switch (op)
            {
                case "alluserdatas":
                    return new JArray(store.Users().Select(u => new JObject
                    { ["uid"] = u.id, ["name"] = u.name, ["loginid"] = u.id, ["props"] = JValue.CreateNull() }));
                case "askoncelogin":
                    {
                        string t = Store.NewToken();
                        tickets[t] = new Ticket { kind = "once", uid = uid, name = s.name, expires = Store.NowMs() + 300000 };
                        return Base + "/web/once?token=" + t;
                    }
                case "ksubmitupload":
                    return SubmitUpload(uid, f);
            }
            lock (store.Gate)
            {
                switch (op)
                {
                    case "kgetnodes": return GetNodes(uid, f);
                    case "klistdir": return ListDir(uid, f);
                    case "kqueryfiles": return Query(uid, f, true);
                    case "kquerydirs": return Query(uid, f, false);
                    case "domkdirs":
                        {
                            Node n = store.Mkdirs(uid, Get(f, "dirpath"));
                            SetMeta(uid, n, Get(f, "meta"));
                            return NodeJson(n, false);
                        }
                    case "dorename": return Rename(uid, f);
                    case "dodeletes": Deletes(uid, JsonList(f, "paths")); return "";
                    case "domoves": Moves(uid, JsonList(f, "srcpaths"), JsonList(f, "destpaths")); return "";
                    case "globalfilecopy": Copy(uid, JsonList(f, "paths"), Get(f, "dirpath")); return "";
                    case "lockfile": return Lock(uid, Get(f, "filepath"), true);
                    case "unlockfile": return Lock(uid, Get(f, "filepath"), false);
                    case "kaskviewurl": return AskView(uid, f);
                    case "kaskdownload": return AskDownload(uid, f);
                    case "kaskupload": return AskUpload(uid, f);
                    case "kexchangeupload": return ExchangeUpload(uid, f);
                    case "kqueryuploaded":
                        return new JArray(store.LoadUpload(Get(f, "uptoken"), uid).parts.Values
                            .OrderBy(p => p.partnumber).Select(p => PartJson(Get(f, "uptoken"), p)));
                }
            }
            throw new ApiError(404, "unknown op");
        }

        static JObject NodeJson(Node n, bool hasmeta)
        {
            var o = new JObject
            {
                ["path"] = n.path,
                ["showpath"] = JValue.CreateNull(),
                ["isfile"] = n.isfile,
                ["ctime"] = n.ctime,
                ["cnum"] = n.cnum,
                ["cuser"] = n.cuser,
                ["lockuser"] = string.IsNullOrEmpty(n.lockuser) ? JValue.CreateNull() : (JToken)n.lockuser,
                ["locktime"] = n.locktime ?? "",
                ["versions"] = new JArray(n.versions.Select(v => new JObject
                {
                    ["datahash"] = v.datahash, ["datasize"] = v.datasize, ["vuser"] = v.vuser,
                    ["showversion"] = "", ["vtime"] = v.vtime, ["version"] = v.version, ["vmeta"] = new JObject()
                }))
            };
            if (hasmeta)
            {
                o["metas"] = new JArray(n.metas.Select(m => new JObject
                { ["key"] = m.Key, ["value"] = m.Value, ["showkey"] = m.Key, ["showvalue"] = m.Value, ["showlinkable"] = false }));
            }
            return o;
        }

        /// <summary>A non-empty meta (a JSON object, or an array of {key,value}) replaces the node's metas.</summary>
        void SetMeta(string uid, Node n, string meta)
        {
            if (meta.Length == 0) return;
            var d = new Dictionary<string, string>();
            try
            {
                JToken t = JToken.Parse(meta);
                if (t is JObject) foreach (var p in (JObject)t) d[p.Key] = p.Value.ToString();
                else foreach (JObject m in (JArray)t) d[(string)m["key"]] = (string)m["value"];
            }
            catch (Exception) { throw new ApiError(400, "meta must be a JSON object or an array of {key,value}"); }
            n.metas = d;
            Space sp;
            store.Find(uid, n.path, out sp);
            store.Save(sp);
        }

        JArray GetNodes(string uid, Dictionary<string, string> f)
        {
            bool hasmeta = Bool(f, "hasmeta", false);
            var arr = new JArray();
            foreach (string p in JsonList(f, "paths"))
            {
                Node n;
                try { n = store.Find(uid, p); } catch (ApiError) { n = null; }
                if (n != null) arr.Add(NodeJson(n, hasmeta));
            }
            return arr;
        }

        JArray ListDir(string uid, Dictionary<string, string> f)
        {
            Space sp;
            Node dir = store.Find(uid, Get(f, "dirpath"), out sp);
            if (dir == null || dir.isfile) return new JArray();
            bool files = Bool(f, "hasfile", true), dirs = Bool(f, "hasdir", true), asc = Bool(f, "sortasc", true);
            string page = Get(f, "pagepath");
            long limit = Long(f, "limit", 0);
            // Children share the parent prefix, so the order by name is the order by path.
            IEnumerable<Node> list = Store.Children(sp, dir).Where(n => n.isfile ? files : dirs);
            list = asc ? list.OrderBy(n => n.path, StringComparer.OrdinalIgnoreCase) : list.OrderByDescending(n => n.path, StringComparer.OrdinalIgnoreCase);
            if (page.Length > 0) list = list.Where(n => StringComparer.OrdinalIgnoreCase.Compare(n.path, page) * (asc ? 1 : -1) > 0);
            if (limit > 0) list = list.Take((int)limit);
            bool hasmeta = Bool(f, "hasmeta", false);
            return new JArray(list.Select(n => NodeJson(n, hasmeta)));
        }

        JArray Query(string uid, Dictionary<string, string> f, bool wantFiles)
        {
            Space sp;
            Node dir = store.Find(uid, Get(f, "dirpath"), out sp);
            if (dir == null || dir.isfile) return new JArray();
            long depth = Long(f, "depth", 0), limit = Long(f, "limit", 0);
            string page = Get(f, "pagepath");
            IEnumerable<Node> list = Store.Subtree(sp, dir).Skip(1).Where(n => n.isfile == wantFiles);
            if (depth > 0) list = list.Where(n => n.path.Substring(dir.path.Length).Count(ch => ch == '/') <= depth);
            list = list.OrderBy(n => n.path, StringComparer.OrdinalIgnoreCase);
            if (page.Length > 0) list = list.Where(n => StringComparer.OrdinalIgnoreCase.Compare(n.path, page) > 0);
            if (limit > 0) list = list.Take((int)limit);
            return new JArray(list.Select(n => NodeJson(n, false)));
        }

        JObject Rename(string uid, Dictionary<string, string> f)
        {
            Space sp;
            Node n = store.MustFind(uid, Get(f, "path"), out sp);
            string name = Get(f, "rename");
            if (!Store.ValidName(name)) throw new ApiError(400, "invalid name: " + name);
            if (n.path == sp.Root) throw new ApiError(400, "the space root can't be renamed");
            string dest = Store.Parent(n.path) + "/" + name;
            Node other;
            if (sp.nodes.TryGetValue(dest, out other) && other != n) throw new ApiError(409, "name already taken: " + other.path);
            Store.CheckNotLockedByOther(Store.Subtree(sp, n), uid);
            store.MoveTo(sp, n, sp, dest);
            SetMeta(uid, n, Get(f, "meta"));
            return NodeJson(n, false);
        }

        void Deletes(string uid, List<string> paths)
        {
            var found = new List<Tuple<Space, Node>>();
            foreach (string p in paths)
            {
                Space sp;
                Node n = store.Find(uid, p, out sp);
                if (n == null) continue;
                if (n.path == sp.Root) throw new ApiError(400, "the space root can't be deleted");
                Store.CheckNotLockedByOther(Store.Subtree(sp, n), uid);
                found.Add(Tuple.Create(sp, n));
            }
            foreach (var t in found)
            {
                foreach (Node x in Store.Subtree(t.Item1, t.Item2)) t.Item1.nodes.Remove(x.path);
                store.Save(t.Item1);
            }
        }

        void Moves(string uid, List<string> srcs, List<string> dests)
        {
            if (srcs.Count != dests.Count) throw new ApiError(400, "srcpaths and destpaths differ in length");
            for (int i = 0; i < srcs.Count; i++)
            {
                Space from, to;
                Node n = store.MustFind(uid, srcs[i], out from);
                if (n.path == from.Root) throw new ApiError(400, "the space root can't be moved");
                string[] segs;
                to = store.Resolve(uid, dests[i], out segs);
                if (segs.Length == 0) throw new ApiError(400, "invalid destination: " + dests[i]);
                string destKey = Store.Key(to, segs);
                Node existing;
                if (to.nodes.TryGetValue(destKey, out existing) && existing != n) throw new ApiError(409, "destination exists: " + existing.path);
                Node parent;
                if (!to.nodes.TryGetValue(Store.Parent(destKey), out parent) || parent.isfile)
                    throw new ApiError(404, "destination folder not found: " + Store.Parent(dests[i]));
                if (to == from && (parent == n || Store.IsBelow(parent.path, n.path)))
                    throw new ApiError(400, "a folder can't be moved into itself");
                Store.CheckNotLockedByOther(Store.Subtree(from, n), uid);
                store.MoveTo(from, n, to, parent.path + "/" + segs[segs.Length - 1]);
            }
        }

        void Copy(string uid, List<string> srcs, string dirpath)
        {
            Space to;
            Node dir = store.MustFind(uid, dirpath, out to);
            if (dir.isfile) throw new ApiError(400, "not a folder: " + dirpath);
            foreach (string src in srcs)
            {
                Space from;
                Node n = store.MustFind(uid, src, out from);
                if (n.path == from.Root) throw new ApiError(400, "the space root can't be copied");
                if (from == to && (dir == n || Store.IsBelow(dir.path, n.path))) throw new ApiError(400, "a folder can't be copied into itself");
                string dest = FreeName(to, dir.path, n.Name);
                List<Node> tree = Store.Subtree(from, n);
                foreach (Node x in tree)
                {
                    Node c = store.NewNode(dest + x.path.Substring(n.path.Length), x.isfile, uid);
                    c.metas = new Dictionary<string, string>(x.metas);
                    if (x.isfile && x.versions.Count > 0)
                    {
                        Ver v = x.versions[0];
                        c.versions.Add(new Ver { datahash = v.datahash, datasize = v.datasize, vuser = uid, vtime = c.ctime, version = 1 });
                    }
                    to.nodes[c.path] = c;
                }
                store.Save(to);
            }
        }

        /// <summary>The name the client expects for a copy (CopyServerJobImpl): "n.ext", else "n - 副本.ext", then "n - 副本 (1).ext", ...</summary>
        static string FreeName(Space sp, string dir, string name)
        {
            if (!sp.nodes.ContainsKey(dir + "/" + name)) return dir + "/" + name;
            int dot = name.LastIndexOf('.');
            bool hasExt = dot >= 0 && dot < name.Length - 1;
            string pure = (hasExt ? name.Substring(0, dot) : name) + " - 副本";
            string ext = hasExt ? "." + name.Substring(dot + 1) : "";
            for (int j = 0; ; j++)
            {
                string p = dir + "/" + pure + (j > 0 ? " (" + j + ")" : "") + ext;
                if (!sp.nodes.ContainsKey(p)) return p;
            }
        }

        JObject Lock(string uid, string filepath, bool lockIt)
        {
            Space sp;
            Node n = store.MustFind(uid, filepath, out sp);
            if (!n.isfile) throw new ApiError(400, "not a file: " + filepath);
            if (!string.IsNullOrEmpty(n.lockuser) && n.lockuser != uid) throw new ApiError(423, n.path + " is locked by " + n.lockuser);
            if (lockIt && n.lockuser != uid)
            {
                n.lockuser = uid;
                n.locktime = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                store.Save(sp);
            }
            else if (!lockIt && !string.IsNullOrEmpty(n.lockuser))
            {
                n.lockuser = null;
                n.locktime = "";
                store.Save(sp);
            }
            return NodeJson(n, false);
        }

        static Ver PickVersion(Node n, string datahash)
        {
            if (!n.isfile || n.versions.Count == 0) throw new ApiError(400, "not a file: " + n.path);
            if (datahash.Length == 0) return n.versions[0];
            Ver v = n.versions.FirstOrDefault(x => x.datahash.Equals(datahash, StringComparison.OrdinalIgnoreCase));
            if (v == null) throw new ApiError(404, "no version with datahash " + datahash);
            return v;
        }

        JToken AskView(string uid, Dictionary<string, string> f)
        {
            Node n = store.MustFind(uid, Get(f, "filepath"));
            Ver v = PickVersion(n, Get(f, "datahash"));
            long secs = Long(f, "timeoutseconds", 0);
            string t = Store.NewToken();
            tickets[t] = new Ticket { kind = "view", uid = uid, md5 = v.datahash, size = v.datasize, filename = n.Name,
                expires = Store.NowMs() + (secs > 0 ? secs : 30) * 1000 };
            return Base + "/web/view?token=" + t;
        }

        JObject AskDownload(string uid, Dictionary<string, string> f)
        {
            Node n = store.MustFind(uid, Get(f, "filepath"));
            Ver v = PickVersion(n, Get(f, "datahash"));
            long secs = Long(f, "expiredsecond", 0);
            long expires = Store.NowMs() + (secs > 0 ? secs : 3600) * 1000;
            string name = Get(f, "downfilename").Length > 0 ? Get(f, "downfilename") : n.Name;
            string t = Store.NewToken();
            tickets[t] = new Ticket { kind = "data", uid = uid, md5 = v.datahash, size = v.datasize, filename = name, expires = expires };
            return new JObject
            {
                ["url"] = Base + "/kabala/data/" + t, ["datahash"] = v.datahash, ["downname"] = name,
                ["datasrv"] = "local", ["datasize"] = v.datasize.ToString(), ["expiredtime"] = expires.ToString()
            };
        }

        // ================================================================ upload

        /// <summary>Checks that uid may write content to filepath now; returns the node or null when it is new.</summary>
        Node CheckWritable(string uid, string filepath, bool iscreatefile, out Space sp)
        {
            string[] segs;
            sp = store.Resolve(uid, filepath, out segs);
            if (segs.Length == 0) throw new ApiError(400, "the space root is a folder");
            Node n;
            if (sp.nodes.TryGetValue(Store.Key(sp, segs), out n))
            {
                if (!n.isfile) throw new ApiError(409, "a folder has this name: " + n.path);
                Store.CheckNotLockedByOther(new[] { n }, uid);
                return n;
            }
            if (!iscreatefile) throw new ApiError(404, "file not found: " + filepath);
            Node parent;
            if (!sp.nodes.TryGetValue(Store.Parent(Store.Key(sp, segs)), out parent) || parent.isfile)
                throw new ApiError(404, "parent folder not found: " + Store.Parent(filepath));
            return null;
        }

        JObject AskUpload(string uid, Dictionary<string, string> f)
        {
            string filepath = Get(f, "filepath");
            Space sp;
            CheckWritable(uid, filepath, Bool(f, "iscreatefile", false), out sp);
            string md5 = Get(f, "filemd5").ToLowerInvariant();
            if (!Regex.IsMatch(md5, "^[0-9a-f]{32}$")) throw new ApiError(400, "filemd5 must be 32 hex digits");
            long size = Long(f, "filesize", -1);
            if (size < 0) throw new ApiError(400, "invalid filesize");
            long chunk = Long(f, "chunksize", 0);
            if (chunk <= 0) chunk = 5 * 1024 * 1024;
            long secs = Long(f, "expiredsecond", 0);
            var info = new UpInfo
            {
                uptoken = Store.NewToken(), uid = uid, filepath = filepath, filemd5 = md5, filesize = size, chunksize = chunk,
                expiredtime = Store.NowMs() + (secs > 0 ? secs : 86400) * 1000, hit = size == 0 || store.HasBlob(md5, size)
            };
            store.SaveUpload(info);
            var o = new JObject
            {
                ["upmethod"] = info.hit ? "HIT" : "PUT", ["uptoken"] = info.uptoken,
                ["datasrv"] = "local", ["expiredtime"] = info.expiredtime.ToString(),
                ["httpurl"] = "", ["httpheaders"] = new JObject(), ["httpmultiforms"] = new JObject()
            };
            if (!info.hit)
            {
                o["partminsize"] = chunk.ToString();
                o["partmaxsize"] = chunk.ToString();
                o["partnumber"] = ((size + chunk - 1) / chunk).ToString();
            }
            return o;
        }

        JObject ExchangeUpload(string uid, Dictionary<string, string> f)
        {
            UpInfo info = store.LoadUpload(Get(f, "uptoken"), uid);
            if (info.hit) throw new ApiError(400, "this upload needs no parts (HIT)");
            long n = Long(f, "partnumber", -1);
            if (n < 0 || n > int.MaxValue) throw new ApiError(400, "invalid partnumber");
            string url = Base + "/kabala/upload?uptoken=" + info.uptoken + "&partnumber=" + n;
            return new JObject
            {
                ["upmethod"] = "PUT", ["uptoken"] = info.uptoken, ["partnumber"] = n.ToString(), ["httpurl"] = url,
                ["httpheaders"] = new JObject(),
                ["httpmultiforms"] = new JObject { ["uptoken"] = info.uptoken, ["partnumber"] = n.ToString() }
            };
        }

        static JObject PartJson(string token, PartRec p)
        {
            return new JObject { ["uptoken"] = token, ["partnumber"] = p.partnumber, ["partmd5"] = p.partmd5, ["partsize"] = p.partsize };
        }

        /// <summary>The part transfer: PUT of the raw bytes, or a multipart POST with field "file".</summary>
        JObject UploadPart(HttpListenerRequest req, string method, Dictionary<string, string> query)
        {
            string token = Get(query, "uptoken"), number = Get(query, "partnumber");
            long limit = 64L * 1024 * 1024;
            if (token.Length > 0) lock (store.Gate) limit = store.LoadUpload(token, null).chunksize;
            bool multipart = method == "POST" && (req.ContentType ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase);
            byte[] body = ReadBytes(req.InputStream, limit + (multipart ? 65536 : 0));
            int offset = 0, count = body.Length;
            if (multipart)
            {
                var fields = new Dictionary<string, string>();
                if (!ParseMultipart(req.ContentType, body, fields, out offset, out count)) throw new ApiError(400, "no \"file\" part in the form");
                if (token.Length == 0) token = Get(fields, "uptoken");
                if (number.Length == 0) number = Get(fields, "partnumber");
            }
            int pn;
            if (!int.TryParse(number, out pn) || pn < 0) throw new ApiError(400, "invalid partnumber");
            UpInfo info;
            lock (store.Gate) info = store.LoadUpload(token, null);
            if (info.hit) throw new ApiError(400, "this upload needs no parts (HIT)");
            if (count > info.chunksize) throw new ApiError(413, "part larger than partmaxsize " + info.chunksize);
            PartRec rec = store.WritePart(token, pn, body, offset, count);
            lock (store.Gate)
            {
                info = store.LoadUpload(token, null);
                info.parts[pn] = rec;
                store.SaveUpload(info);
            }
            return PartJson(token, rec);
        }

        static byte[] ReadBytes(Stream s, long limit)
        {
            var ms = new MemoryStream();
            byte[] buf = new byte[65536];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > limit) throw new ApiError(413, "request body too large");
            }
            return ms.ToArray();
        }

        /// <summary>Finds the "file" part (its bytes at offset/count) and the text fields of a multipart body.</summary>
        static bool ParseMultipart(string contentType, byte[] body, Dictionary<string, string> fields, out int offset, out int count)
        {
            offset = count = 0;
            Match m = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (!m.Success) return false;
            byte[] delim = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            bool found = false;
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2; // CRLF after the delimiter
                int next = IndexOf(body, delim, start);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataEnd = next - 2; // CRLF before the next delimiter
                Match name = Regex.Match(head, "name=\"([^\"]*)\"");
                if (name.Success && dataEnd >= dataStart)
                {
                    if (name.Groups[1].Value == "file") { offset = dataStart; count = dataEnd - dataStart; found = true; }
                    else fields[name.Groups[1].Value] = Encoding.UTF8.GetString(body, dataStart, dataEnd - dataStart);
                }
                pos = next;
            }
            return found;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        JToken SubmitUpload(string uid, Dictionary<string, string> f)
        {
            string filepath = Get(f, "filepath"), token = Get(f, "uptoken");
            bool create = Bool(f, "iscreatefile", false), newVersion = Bool(f, "iscreateversion", true);
            UpInfo info;
            lock (store.Gate)
            {
                info = store.LoadUpload(token, uid);
                Space sp0;
                string[] a, b;
                Space s1 = store.Resolve(uid, filepath, out a), s2 = store.Resolve(uid, info.filepath, out b);
                if (s1 != s2 || !string.Equals(Store.Key(s1, a), Store.Key(s2, b), StringComparison.OrdinalIgnoreCase))
                    throw new ApiError(400, "uptoken was asked for " + info.filepath);
                CheckWritable(uid, filepath, create, out sp0);
            }
            if (!info.hit)
            {
                long size;
                string md5 = store.AssembleBlob(info, out size);
                if (size != info.filesize) throw new ApiError(400, "uploaded " + size + " bytes, expected " + info.filesize);
                if (md5 != info.filemd5) throw new ApiError(400, "uploaded content has md5 " + md5 + ", expected " + info.filemd5);
            }
            else if (!store.HasBlob(info.filemd5, info.filesize))
                throw new ApiError(400, "no stored content with md5 " + info.filemd5 + " and size " + info.filesize);
            lock (store.Gate)
            {
                Space sp;
                Node n = CheckWritable(uid, filepath, create, out sp);
                if (n == null)
                {
                    string[] segs;
                    store.Resolve(uid, filepath, out segs);
                    Node parent = sp.nodes[Store.Parent(Store.Key(sp, segs))];
                    n = store.NewNode(parent.path + "/" + segs[segs.Length - 1], true, uid);
                    sp.nodes[n.path] = n;
                }
                var v = new Ver { datahash = info.filemd5, datasize = info.filesize, vuser = uid, vtime = Store.NowMs() };
                if (n.versions.Count > 0 && !newVersion)
                {
                    v.version = n.versions[0].version;
                    n.versions[0] = v;
                }
                else
                {
                    v.version = n.versions.Count > 0 ? n.versions[0].version + 1 : 1;
                    n.versions.Insert(0, v);
                }
                store.Save(sp);
                store.DeleteUpload(token);
                return NodeJson(n, false);
            }
        }

        // ================================================================ GET urls

        Ticket TakeTicket(string token, string kind)
        {
            Ticket t;
            if (token == null || !tickets.TryGetValue(token, out t) || t.kind != kind) return null;
            if (t.expires < Store.NowMs()) { tickets.TryRemove(token, out t); return null; }
            return t;
        }

        void ServeOnce(HttpListenerResponse res, string token)
        {
            Ticket t = TakeTicket(token, "once");
            if (t == null || !tickets.TryRemove(token, out t)) { WritePage(res, 404, "<p>This link is not valid (it can be used once).</p>"); return; }
            WritePage(res, 200, "<p>Signed in as " + WebUtility.HtmlEncode(t.name) + " (" + WebUtility.HtmlEncode(t.uid) + ").</p>");
        }

        void ServeView(HttpListenerRequest req, HttpListenerResponse res, string token)
        {
            Ticket t = TakeTicket(token, "view");
            if (t == null) { WritePage(res, 404, "<p>This link is not valid or has expired.</p>"); return; }
            SendBlob(req, res, t, "inline");
        }

        void ServeData(HttpListenerRequest req, HttpListenerResponse res, string token)
        {
            Ticket t = TakeTicket(token, "data");
            if (t == null) { WritePage(res, 404, "<p>This link is not valid or has expired.</p>"); return; }
            SendBlob(req, res, t, "attachment");
        }

        /// <summary>200 with the whole content, or 206 with bytes N.. for "Range: bytes=N-" (or N-M).</summary>
        void SendBlob(HttpListenerRequest req, HttpListenerResponse res, Ticket t, string disposition)
        {
            string file = store.BlobPath(t.md5);
            if (t.size == 0 && !File.Exists(file)) store.HasBlob(t.md5, 0);
            using (var fs = File.OpenRead(file))
            {
                long len = fs.Length, from = 0, to = len - 1;
                Match m = Regex.Match(req.Headers["Range"] ?? "", @"^\s*bytes\s*=\s*(\d+)-(\d*)\s*$");
                res.AddHeader("Accept-Ranges", "bytes");
                res.AddHeader("Content-Disposition", disposition + "; filename*=UTF-8''" + Uri.EscapeDataString(t.filename));
                res.ContentType = disposition == "inline" ? ViewType(t.filename) : "application/octet-stream";
                if (m.Success)
                {
                    from = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                    if (from >= len || from > to)
                    {
                        res.StatusCode = 416;
                        res.AddHeader("Content-Range", "bytes */" + len);
                        res.ContentLength64 = 0;
                        res.Close();
                        return;
                    }
                    res.StatusCode = 206;
                    res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + len);
                }
                else res.StatusCode = 200;
                res.ContentLength64 = to - from + 1;
                fs.Seek(from, SeekOrigin.Begin);
                byte[] buf = new byte[65536];
                long left = to - from + 1;
                int n;
                while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                {
                    res.OutputStream.Write(buf, 0, n);
                    left -= n;
                }
            }
            res.Close();
        }

        static string ViewType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".txt": return "text/plain; charset=utf-8";
                case ".htm": case ".html": return "text/html; charset=utf-8";
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                default: return "application/octet-stream";
            }
        }
    }
}
