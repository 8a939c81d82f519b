/*
 * Normalizes path strings into one of three forms chosen by prefix. Drive-letter and plain paths
 * get forward slashes, with repeated slashes and a trailing slash removed. UNC paths keep a
 * leading pair of backslashes and single backslashes after that. file: paths lose the scheme and
 * leading separators before the forward-slash cleanup. getName and getParentPath call formatPath
 * first, then split on backslash for UNC paths and on slash otherwise.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace com.zalsalio.kabala.commons
{
    class KPath
    {
        private static bool isDrivrePath(string path)
        {
            if (path == null || !(path.Length > 0))
            {
                return false;
            }
            Regex rx = new Regex(@"^[a-zA-Z]:", RegexOptions.IgnoreCase);
            Match match = rx.Match(path);
            return match.Success;
        }
        /// <summary>
        /// C:\dir\\sub\ becomes C:/dir/sub: backslashes turn into slashes, runs of slashes shrink
        /// to one, and a trailing slash is dropped unless the result is just "/".
        /// </summary>
        public static string parseDriverPath(string path)
        {
            if (path == null || !(path.Length > 0))
            {
                return "";
            }
            while (path.IndexOf("\\") >= 0)
            {
                path = path.Replace("\\", "/");
            }
            // Replace works on non-overlapping pairs, so "///" only becomes "//" in one pass; the
            // loop repeats until no pair is left.
            while (path.IndexOf("//") >= 0)
            {
                path = path.Replace("//", "/");
            }
            if (path.EndsWith("/") && !path.Equals("/"))
            {
                return path.Substring(0, path.Length - 1);
            }
            return path;
        }
        private static bool isUncPath(string path)
        {
            if (path == null || !(path.Length > 0))
                return false;
            Regex rx = new Regex(@"^\\\\", RegexOptions.IgnoreCase);
            Match match = rx.Match(path);
            return match.Success;
        }
        /// <summary>
        /// \\host\share\ collapses to \host\share, loses the trailing separator, and gets its
        /// second leading backslash back as \\host\share.
        /// </summary>
        private static string parseUncPath(string path)
        {
            if (path == null || !(path.Length > 0))
            {
                return path;
            }
            string tpath = path;
            tpath = tpath.Replace("/", @"\");
            while (tpath.IndexOf(@"\\") >= 0)
            {
                tpath = tpath.Replace(@"\\", @"\");
            }
            while ((tpath.EndsWith(@"\") || tpath.EndsWith(@"/")) && tpath.Length > 0)
            {
                tpath = tpath.Substring(0, tpath.Length - 1);
            }
            return "\\" + tpath;
        }
        private static bool isWindowsFilePath(string path)
        {
            if (path == null || !(path.Length > 0))
            {
                return false;
            }
            Regex rx = new Regex(@"^file\:", RegexOptions.IgnoreCase);
            Match match = rx.Match(path);
            return match.Success;
        }
        private static string parseWindowsFilePath(string path)
        {
            if (path == null || !(path.Length > 0))
            {
                return "";
            }
            string tpath = path.Substring(5);
            while (tpath.StartsWith(@"\") && tpath.Length > 0)
            {
                tpath = tpath.Substring(1, tpath.Length - 1);
            }
            while (tpath.StartsWith(@"/") && tpath.Length > 0)
            {
                tpath = tpath.Substring(1, tpath.Length - 1);
            }
            return parseDriverPath(tpath);
        }


        public static string formatPath(string path)
        {
            //路径标志类型：
            //驱动器：/dir  c:\dw
            //网络路径：file://ip/dir
            //网络内共享路径： \\ip\dir
            if (isDrivrePath(path))
            {
                return parseDriverPath(path);
            }
            else if (isUncPath(path))
            {
                return parseUncPath(path);
            }
            else if (isWindowsFilePath(path))
            {
                return parseWindowsFilePath(path);
            }
            else
            {
                return parseDriverPath(path);
            }
        }
        public static string getName(string path)
        {
            if (isUncPath(path))
            {
                string mpath = formatPath(path);
                if(mpath.LastIndexOf("\\") >= 0)
                {
                    return mpath.Substring(mpath.LastIndexOf("\\") + 1);
                }
                else
                {
                    return "";
                }
            }
            else
            {
                string mpath = formatPath(path);
                if (mpath.LastIndexOf("/") >= 0)
                {
                    return mpath.Substring(mpath.LastIndexOf("/") + 1);
                }
                else
                {
                    return mpath;
                }
            }
        }
        public static string getParentPath(string path)
        {
            if(isUncPath(path))
            {
                string mpath = formatPath(path);
                // Index 1 is the second of the two leading backslashes, so \\host has no parent
                // and gives "", while \\host\share gives \\host.
                if (mpath.LastIndexOf("\\") > 1)
                {
                    return mpath.Substring(0, mpath.LastIndexOf("\\"));
                }
                else
                {
                    return "";
                }
            }
            else
            {
                string mpath = formatPath(path);
                // C:/a gives C:, /x gives "" because its slash is at index 0, and a path without
                // any slash also gives "".
                if (mpath.LastIndexOf("/") >= 0)
                {
                    return mpath.Substring(0, mpath.LastIndexOf("/"));
                }
                else
                {
                    return "";
                }
            }
        }
    }
}
