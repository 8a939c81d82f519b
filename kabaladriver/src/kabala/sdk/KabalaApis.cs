/*
 * Wraps the server's operations as static calls. Each method fills a payload whose "op" entry
 * names the operation, posts it with KHttpSignture.DoPost to the URL from
 * KabalaSession.getBaseApi, and converts the reply through ResponseJSON. Every method passes true
 * as DoPost's last argument except queryServer, which passes false and posts to the endpoint it is
 * given, because it runs before a session exists. An empty or null reply body becomes null, or
 * false for globalFilecopy. The user list is the only result kept in KCacheTools, and getUidName
 * reads through that cache.
 */
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using Newtonsoft.Json;
using System;

namespace kabala.sdk
{
    public class KabalaApis
    {
        /// <summary>
        /// Returns the cached user list when present; otherwise fetches it and stores it under the
        /// same key with a lifetime of 180 in KCacheTools' units. A failed fetch is cached as an
        /// empty list, so lookups see no users until that entry lapses, rather than posting again
        /// on every call.
        /// </summary>
        public static List<Uid> alluserdatas_cache()
        {
            if (KCacheTools.containsCache("kabala.alluserdatas"))
            {
                return (List<Uid>)KCacheTools.getCache("kabala.alluserdatas");
            }
            List<Uid> resUids = KabalaApis.alluserdatas();
            if (resUids == null)
            {
                resUids = new List<Uid>();
            }
            KCacheTools.setCache("kabala.alluserdatas", resUids, 180);
            return resUids;
        }
        public static List<Uid> alluserdatas()
        {
            // Asks for the full user list with the hasuser, hasorg and hasrole switches all set;
            // the reply data is read as a list of Uid.
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "alluserdatas");
            payload.Add("hasuser", "true");
            payload.Add("hasorg", "true");
            payload.Add("hasrole", "true");
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(),payload, true);
            if(resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<List<Uid>>(resStr);
        }
        public static Uid getUidData(string uid)
        {
            // Sends getuiddata for one uid; the reply data is read as a single Uid.
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "getuiddata");
            payload.Add("uid", uid);
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(),payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Uid>(resStr);
        }
        /// <summary>
        /// Scans the cached list by uid, and the first match's name wins. An unknown uid, a null
        /// argument or any exception during the lookup, such as an entry whose uid is null, all
        /// give an empty string.
        /// </summary>
        public static string getUidName(string uid)
        {
            try {
                List<Uid> uids = KabalaApis.alluserdatas_cache();
                for (int i = 0; i < uids.Count; i++) {
                    Uid iuid = uids[i];
                    if (iuid.uid.Equals(uid)) {
                        return iuid.name;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
        public static string allusertrees()
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "allusertrees");
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(),payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(resStr);
        }
        public static string askonceloginurl()
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "askoncelogin");
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(resStr);
        }
        public static string globalNewFile(string dirpath, string newname, string filetype)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "globalnewfile");
            // Only dirpath is percent-escaped here. The signer unescapes payload values before
            // signing, so the signature covers the plain path while the request carries the
            // escaped text.
            payload.Add("dirpath", Uri.EscapeDataString(dirpath));
            payload.Add("newname", newname);
            payload.Add("filetype", filetype);
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(resStr);
        }
        public static bool globalFilecopy(string[] paths, string dirpath, bool versionable)
        {
            // The paths go as one JSON array string, for example ["@1/a.txt","@1/b.txt"], and are
            // then escaped like dirpath.
            string ps = JsonConvert.SerializeObject(paths);
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "globalfilecopy");
            payload.Add("dirpath", Uri.EscapeDataString(dirpath));
            payload.Add("paths", Uri.EscapeDataString(ps));
            // This value is a bool, not a string; it is sent and signed as its text, "True" or
            // "False".
            payload.Add("versionable", versionable);
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return false;
            }
            // An error reply throws here with the server's message.
            ResponseJSON.toDataString(resStr);
            return true;
        }
        public static string getKabalaExplorerUrl()
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "kabalaexplorer");
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(resStr);
        }
        public static string getBrowserUrl()
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "getbrowserurl");
            string resStr = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(resStr);
        }
        /// <summary>
        /// Asks the server, before login, for the endpoint to log in at and the RSA public key
        /// that the password is encrypted with ("endpoint", "rsakey"); unsigned. Returns null when
        /// the reply body is empty.
        /// </summary>
        public static Dictionary<string, object> queryServer(string endpoint)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("op", "queryserver");
            // Built from the given endpoint rather than from getBaseApi, because no session, and
            // so no stored endpoint or baseapi, exists yet.
            string resStr = KHttpSignture.DoPost(endpoint + "/kabala", payload, false);
            if (resStr == null || resStr.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Dictionary<string, object>>(resStr);
        }
    }
}
