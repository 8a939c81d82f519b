// Stand-in for the kabala cloud server, which can't be had; written from the client's calls.
// This file keeps what the server stores on disk under the data folder:
//   users.txt                 one user a line: userid password [display name]
//   spaces/<spaceid>.json     the folder/file tree of a space, each file with its versions
//   blobs/<md5>               file contents, addressed by their md5
//   uploads/<token>/          an upload in progress: info.json and its parts <n>.part
// All tree work happens under Store.Gate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace KabalaServer
{
    /// <summary>An error that goes back to the client as {"code":Code,"errtip":Message}.</summary>
    public class ApiError : Exception
    {
        public readonly int Code;
        public ApiError(int code, string message) : base(message) { Code = code; }
    }

    public class Ver
    {
        public string datahash;
        public long datasize;
        public string vuser;
        public long vtime;
        public long version;
    }

    public class Node
    {
        public string path;
        public bool isfile;
        public long ctime;
        public long cnum;
        public string cuser;
        public string lockuser;
        public string locktime;
        public List<Ver> versions = new List<Ver>();
        public Dictionary<string, string> metas = new Dictionary<string, string>();

        [JsonIgnore]
        public string Name { get { return path.Substring(path.LastIndexOf('/') + 1); } }
    }

    public class Space
    {
        public string id;
        // Keyed by path, ignoring case; the node keeps the case it was created with.
        [JsonIgnore]
        public Dictionary<string, Node> nodes = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        public List<Node> list;
        [JsonIgnore]
        public string Root { get { return "@" + id; } }
    }

    public class PartRec
    {
        public int partnumber;
        public string partmd5;
        public long partsize;
    }

    public class UpInfo
    {
        public string uptoken;
        public string uid;
        public string filepath;
        public string filemd5;
        public long filesize;
        public long chunksize;
        public long expiredtime;
        public bool hit;
        public Dictionary<int, PartRec> parts = new Dictionary<int, PartRec>();
    }

    public class User
    {
        public string id;
        public string password;
        public string name;
    }

    public class Store
    {
        public const string EmptyMd5 = "d41d8cd98f00b204e9800998ecf8427e";
        public readonly object Gate = new object();
        readonly string dataDir;
        readonly Dictionary<string, Space> spaces = new Dictionary<string, Space>(StringComparer.OrdinalIgnoreCase);
        long lastCnum = 99999;
        static readonly char[] BadChars = "\\/:*?\"<>|".ToCharArray();
        static readonly Regex UserIdForm = new Regex("^[A-Za-z0-9_][A-Za-z0-9._-]*$");
        static readonly Regex TokenForm = new Regex("^[0-9a-f]{32}$");

        public Store(string dataDir)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(this.dataDir, "spaces"));
            Directory.CreateDirectory(Path.Combine(this.dataDir, "blobs"));
            Directory.CreateDirectory(Path.Combine(this.dataDir, "uploads"));
            foreach (string f in Directory.GetFiles(Path.Combine(this.dataDir, "spaces"), "*.json"))
            {
                Space sp = JsonConvert.DeserializeObject<Space>(File.ReadAllText(f, Encoding.UTF8));
                foreach (Node n in sp.list)
                {
                    sp.nodes[n.path] = n;
                    lastCnum = Math.Max(lastCnum, n.cnum);
                }
                sp.list = null;
                spaces[sp.id] = sp;
            }
            UsersFile();
        }

        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        public static string NewToken()
        {
            byte[] b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        // ---------------------------------------------------------------- users

        public string UsersFile()
        {
            string f = Path.Combine(dataDir, "users.txt");
            if (!File.Exists(f))
            {
                File.WriteAllText(f, "# Users of the stand-in kabala server, one a line: userid password [display name]\n"
                    + "# userid: letters, digits, '.', '_', '-'; the password has no spaces; '#' starts a comment line.\n"
                    + "# The file is read again at each login, so a line added here is a new user at once.\n", new UTF8Encoding(false));
            }
            return f;
        }

        public List<User> Users()
        {
            var users = new List<User>();
            foreach (string raw in File.ReadAllLines(UsersFile(), Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !UserIdForm.IsMatch(parts[0])
                    || users.Any(u => string.Equals(u.id, parts[0], StringComparison.OrdinalIgnoreCase)))
                {
                    Console.Error.WriteLine("users.txt: line skipped: " + line);
                    continue;
                }
                users.Add(new User { id = parts[0], password = parts[1], name = parts.Length > 2 ? parts[2].Trim() : parts[0] });
            }
            return users;
        }

        // ---------------------------------------------------------------- spaces and paths

        public static string PersonalSpaceId(string uid) { return "u" + uid; }

        /// <summary>The space with this id, made with its root folder when first used. Caller holds Gate.</summary>
        public Space GetSpace(string spaceid, string uid)
        {
            bool allowed = spaceid.Equals("share", StringComparison.OrdinalIgnoreCase)
                || spaceid.Equals(PersonalSpaceId(uid), StringComparison.OrdinalIgnoreCase);
            if (!allowed) throw new ApiError(403, "no access to space @" + spaceid);
            Space sp;
            if (!spaces.TryGetValue(spaceid, out sp))
            {
                string id = spaceid.Equals("share", StringComparison.OrdinalIgnoreCase) ? "share" : PersonalSpaceId(uid);
                sp = new Space { id = id };
                Node root = NewNode(sp.Root, false, uid);
                sp.nodes[root.path] = root;
                spaces[id] = sp;
                Save(sp);
            }
            return sp;
        }

        /// <summary>Checks a path "@space/a/b", returns its space and its segments after the root.</summary>
        public Space Resolve(string uid, string path, out string[] segs)
        {
            if (path == null) throw new ApiError(400, "missing path");
            while (path.Length > 1 && path.EndsWith("/")) path = path.Substring(0, path.Length - 1);
            if (!path.StartsWith("@") || path.Length < 2) throw new ApiError(400, "invalid path: " + path);
            string[] all = path.Substring(1).Split('/');
            foreach (string s in all)
            {
                if (!ValidName(s)) throw new ApiError(400, "invalid path: " + path);
            }
            segs = all.Skip(1).ToArray();
            return GetSpace(all[0], uid);
        }

        public static bool ValidName(string s)
        {
            return s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(BadChars) < 0 && !s.Any(c => c < ' ');
        }

        public static string Key(Space sp, string[] segs)
        {
            return segs.Length == 0 ? sp.Root : sp.Root + "/" + string.Join("/", segs);
        }

        /// <summary>The node at a path, or null when it is missing. Caller holds Gate.</summary>
        public Node Find(string uid, string path, out Space sp)
        {
            string[] segs;
            sp = Resolve(uid, path, out segs);
            Node n;
            return sp.nodes.TryGetValue(Key(sp, segs), out n) ? n : null;
        }

        public Node Find(string uid, string path)
        {
            Space sp;
            return Find(uid, path, out sp);
        }

        public Node MustFind(string uid, string path)
        {
            Space sp;
            return MustFind(uid, path, out sp);
        }

        public Node MustFind(string uid, string path, out Space sp)
        {
            Node n = Find(uid, path, out sp);
            if (n == null) throw new ApiError(404, "not found: " + path);
            return n;
        }

        public static string Parent(string path)
        {
            int i = path.LastIndexOf('/');
            return i < 0 ? null : path.Substring(0, i);
        }

        public static bool IsBelow(string path, string dir)
        {
            return path.Length > dir.Length + 1 && path.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The node and everything below it.</summary>
        public static List<Node> Subtree(Space sp, Node n)
        {
            var list = new List<Node> { n };
            if (!n.isfile) list.AddRange(sp.nodes.Values.Where(x => IsBelow(x.path, n.path)));
            return list;
        }

        public static List<Node> Children(Space sp, Node dir)
        {
            return sp.nodes.Values.Where(x => IsBelow(x.path, dir.path) && x.path.IndexOf('/', dir.path.Length + 1) < 0).ToList();
        }

        public static void CheckNotLockedByOther(IEnumerable<Node> nodes, string uid)
        {
            foreach (Node n in nodes)
            {
                if (!string.IsNullOrEmpty(n.lockuser) && n.lockuser != uid)
                    throw new ApiError(423, n.path + " is locked by " + n.lockuser);
            }
        }

        public Node NewNode(string path, bool isfile, string uid)
        {
            return new Node { path = path, isfile = isfile, ctime = NowMs(), cnum = ++lastCnum, cuser = uid, locktime = "" };
        }

        /// <summary>mkdir -p; an existing folder is fine. Caller holds Gate.</summary>
        public Node Mkdirs(string uid, string path)
        {
            string[] segs;
            Space sp = Resolve(uid, path, out segs);
            Node cur = sp.nodes[sp.Root];
            bool changed = false;
            foreach (string s in segs)
            {
                Node next;
                if (sp.nodes.TryGetValue(cur.path + "/" + s, out next))
                {
                    if (next.isfile) throw new ApiError(409, "a file has this name: " + next.path);
                }
                else
                {
                    next = NewNode(cur.path + "/" + s, false, uid);
                    sp.nodes[next.path] = next;
                    changed = true;
                }
                cur = next;
            }
            if (changed) Save(sp);
            return cur;
        }

        /// <summary>Moves a node and what is below it to a new full path (parent must exist). Caller holds Gate.</summary>
        public void MoveTo(Space from, Node n, Space to, string newPath)
        {
            List<Node> tree = Subtree(from, n);
            string old = n.path;
            foreach (Node x in tree) from.nodes.Remove(x.path);
            foreach (Node x in tree)
            {
                x.path = newPath + x.path.Substring(old.Length);
                to.nodes[x.path] = x;
            }
            Save(from);
            if (to != from) Save(to);
        }

        public void Save(Space sp)
        {
            sp.list = sp.nodes.Values.OrderBy(n => n.path, StringComparer.OrdinalIgnoreCase).ToList();
            WriteAtomic(Path.Combine(dataDir, "spaces", sp.id.ToLowerInvariant() + ".json"),
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sp)));
            sp.list = null;
        }

        static void WriteAtomic(string file, byte[] bytes)
        {
            string tmp = file + "." + NewToken() + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        // ---------------------------------------------------------------- blobs

        public string BlobPath(string md5) { return Path.Combine(dataDir, "blobs", md5.ToLowerInvariant()); }

        public bool HasBlob(string md5, long size)
        {
            if (size == 0 && md5 == EmptyMd5) { EnsureEmptyBlob(); return true; }
            var f = new FileInfo(BlobPath(md5));
            return f.Exists && f.Length == size;
        }

        void EnsureEmptyBlob()
        {
            if (!File.Exists(BlobPath(EmptyMd5))) WriteAtomic(BlobPath(EmptyMd5), new byte[0]);
        }

        /// <summary>Writes the parts one after the other into the blob store; returns the md5 and size found.</summary>
        public string AssembleBlob(UpInfo info, out long size)
        {
            string tmp = Path.Combine(dataDir, "blobs", info.uptoken + ".tmp");
            size = 0;
            using (var md5 = MD5.Create())
            {
                using (var outf = File.Create(tmp))
                {
                    byte[] buf = new byte[65536];
                    foreach (PartRec p in info.parts.Values.OrderBy(p => p.partnumber))
                    {
                        using (var inf = File.OpenRead(PartPath(info.uptoken, p.partnumber)))
                        {
                            int n;
                            while ((n = inf.Read(buf, 0, buf.Length)) > 0)
                            {
                                md5.TransformBlock(buf, 0, n, null, 0);
                                outf.Write(buf, 0, n);
                                size += n;
                            }
                        }
                    }
                    md5.TransformFinalBlock(buf, 0, 0);
                }
                string hash = string.Concat(md5.Hash.Select(x => x.ToString("x2")));
                if (hash == info.filemd5 && size == info.filesize && !HasBlob(hash, size))
                {
                    if (File.Exists(BlobPath(hash))) File.Delete(BlobPath(hash));
                    File.Move(tmp, BlobPath(hash));
                }
                else File.Delete(tmp);
                return hash;
            }
        }

        // ---------------------------------------------------------------- uploads

        string UploadDir(string token)
        {
            if (token == null || !TokenForm.IsMatch(token)) throw new ApiError(404, "unknown uptoken");
            return Path.Combine(dataDir, "uploads", token);
        }

        public string PartPath(string token, int partnumber)
        {
            return Path.Combine(UploadDir(token), partnumber + ".part");
        }

        /// <summary>Reads an upload; it must exist, be unexpired and belong to uid when uid is given. Caller holds Gate.</summary>
        public UpInfo LoadUpload(string token, string uid)
        {
            string f = Path.Combine(UploadDir(token), "info.json");
            if (!File.Exists(f)) throw new ApiError(404, "unknown uptoken");
            UpInfo info = JsonConvert.DeserializeObject<UpInfo>(File.ReadAllText(f, Encoding.UTF8));
            if (info.expiredtime < NowMs()) throw new ApiError(410, "uptoken expired");
            if (uid != null && info.uid != uid) throw new ApiError(403, "uptoken belongs to another user");
            return info;
        }

        public void SaveUpload(UpInfo info)
        {
            Directory.CreateDirectory(UploadDir(info.uptoken));
            WriteAtomic(Path.Combine(UploadDir(info.uptoken), "info.json"), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info)));
        }

        /// <summary>Stores one part's bytes and returns its record (the record is not yet saved in info).</summary>
        public PartRec WritePart(string token, int partnumber, byte[] data, int offset, int count)
        {
            string f = PartPath(token, partnumber);
            string tmp = f + "." + NewToken() + ".tmp";
            using (var outf = File.Create(tmp)) outf.Write(data, offset, count);
            if (File.Exists(f)) File.Replace(tmp, f, null);
            else File.Move(tmp, f);
            using (var md5 = MD5.Create())
            {
                string hash = string.Concat(md5.ComputeHash(data, offset, count).Select(x => x.ToString("x2")));
                return new PartRec { partnumber = partnumber, partmd5 = hash, partsize = count };
            }
        }

        public void DeleteUpload(string token)
        {
            try { Directory.Delete(UploadDir(token), true); } catch (IOException) { }
        }
    }
}
