/*
 * Builds HMAC-SHA1 authorization headers for requests made with the session's access key.
 * buildSigntureHeader takes the server-adjusted clock from KabalaSession.getCurrentTime and
 * formats it as an RFC 1123 date. getCanonicalizedResource reduces the URL and payload to a
 * canonical resource string, and hashSignture signs method, resource and date with the key secret.
 * The verifier must rebuild the same string exactly, so any change to unescaping, skipping of
 * empty values, key order or separators makes every signature fail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using com.zalsalio.kabala.commons;

namespace kabala.sdk
{
    public class KabalaSignture
    {
        /// <summary>
        /// 生成鉴权头
        /// </summary>
        /// <returns></returns>
        internal static Dictionary<string, string> buildSigntureHeader(string method, string url, Dictionary<string, object> payload)
        {

            // All three key values come from the stored session, so signing before
            // KabalaSession.session has been called uses a default Session's fields.
            string accesskeyid = KabalaSession.getAccesskeyid();
            string accesskeysecret = KabalaSession.getAccesskeysecret();
            string accesskeydomain = KabalaSession.getAccesskeydomain();

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The session clock is in seconds and is multiplied by 1000 for javaLongTime2GMT. The
            // date string that is signed is also the one sent as x-date, so the two must stay one
            // value.
            string GMT = KTimeTools.javaLongTime2GMT(KabalaSession.getCurrentTime() * 1000).ToString("r"); //格林尼治时间
            string resURI = getCanonicalizedResource(url,payload); //资源统一定位格式 URI?param1=vlaue1&param2=value2&param3=value3

            string signture = hashSignture(method, GMT, resURI, accesskeysecret);            //生成header签名串

            //构造新的http头
            headers.Add("x-date", GMT);
            headers.Add("x-authorization", accesskeydomain + " " + accesskeyid + ":" + signture);
            return headers;

        }
        /// <summary>
        /// hash签名值
        /// </summary>
        /// <param name="verb">METHOD</param>
        /// <param name="date">GMT格式时间</param>
        /// <param name="canonicalizedResource">URI资源描述</param>
        /// <param name="accesskeysecret">用户secret</param>
        /// <returns></returns>
        public static string hashSignture(string verb, string date, string canonicalizedResource, string accesskeysecret)
        {
            //组织签名串
            string signStr = verb.ToUpper() + "\n" + canonicalizedResource + "\n" + date;
            //hash密钥
            HMACSHA1 hmacsha1 = new HMACSHA1(Encoding.UTF8.GetBytes(accesskeysecret));
            //签名字节序列
            byte[] signStrBytes = Encoding.UTF8.GetBytes(signStr);
            //hash计算
            byte[] sigBytes = hmacsha1.ComputeHash(signStrBytes);
            //转Base64
            return Convert.ToBase64String(sigBytes);
        }
        /// <summary>
        /// 解析URL中的URI部分用于生成签名resource
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string parseURI(String url)
        {
            string uri = "";
            try
            {
                // Only the path and query are kept, fully unescaped, so a URL ending in
                // /kabala?a=%41 gives /kabala?a=A. A relative or malformed URL makes the Uri
                // constructor throw, and the result is then an empty string.
                System.Uri testUri = new System.Uri(url);
                string pathAndQuery = testUri.PathAndQuery;
                uri = Uri.UnescapeDataString(pathAndQuery);
            }catch(Exception e)
            {

            }
            return uri;
        }
        /// <summary>
        /// 生成URI资源描述Resource
        /// </summary>
        /// <param name="URI">请求uri命名(path部分1)</param>
        /// <param name="queryParams">queryparam查询参数串?param1=vlaue1&param2=value2&param3=value3</param>
        /// <returns></returns>
        public static string getCanonicalizedResource(string url, Dictionary<string, object> payload)
        {
            // An empty URL gives null instead of a resource string.
            if(url == null|| url.Length == 0)
            {
                return null;
            }
            string URI = "";
            string queryParams = null;
            //先从uri中解析URI部分，拆分?前后的路径与查询参数
            string parseUri = parseURI(url);
            // The first ? splits the unescaped text into path and query; text without one is used
            // whole as the path, with no query.
            if (parseUri.IndexOf('?') > 0)
            {
                URI = parseUri.Substring(0, parseUri.IndexOf('?'));
                queryParams = parseUri.Substring(parseUri.IndexOf('?') + 1);
            }else
            {
                URI = parseUri;
            }






            string result = URI;
            Dictionary<string, string> queryParamMap = new Dictionary<string, string>();
            List<string> keyList = new System.Collections.Generic.List<string>();
            // Pairs are cut at each &. A pair with no =, one that starts with =, or one with an
            // empty value is dropped and never signed.
            while (queryParams != null && queryParams.Length > 0)
            {
                string paramPair = "";
                int pairsplit = queryParams.IndexOf('&');
                if (pairsplit > 0)
                {
                    paramPair = queryParams.Substring(0, pairsplit);
                    queryParams = queryParams.Substring(pairsplit + 1);
                }
                else
                {
                    paramPair = queryParams;
                    queryParams = "";
                }

                int itemsplit = paramPair.IndexOf('=');
                if (itemsplit > 0)
                {
                    string paramName = paramPair.Substring(0, itemsplit);
                    string paramValue = paramPair.Substring(itemsplit + 1, paramPair.Length - itemsplit - 1);
                    if (paramValue == null || paramValue.Length == 0)
                    {
                        continue;
                    }
                    //查询参数值要经过二次解码
                    // A name given twice is signed once, with its last value.
                    if (!queryParamMap.ContainsKey(paramName))
                    {
                        keyList.Add(paramName);
                    }
                    queryParamMap[paramName] = Uri.UnescapeDataString(paramValue);
                }
            }
            // Payload values are taken as the text the request sends, numbers and flags included,
            // unescaped to match how the server sees them, and empty values are skipped. A key that
            // also appears in the query string makes Add throw.
            if (payload != null && payload.Count > 0)
            {
                foreach (string key in payload.Keys)
                {
                    object jsonObjVal = payload[key];
                    string paramValue="";
                    if (jsonObjVal != null)
                    {
                        paramValue = Uri.UnescapeDataString(jsonObjVal.ToString());
                    }
                    if (paramValue == null || paramValue.Length == 0)
                    {
                        continue;
                    }
                    queryParamMap.Add(key, paramValue);
                    keyList.Add(key);
                }
            }
            if (keyList.Count > 0)
            {
                // Keys from the query and the payload are sorted together with the default string
                // comparer, which follows the current culture, and values are joined without
                // escaping them again. A payload of op=getuiddata and uid=u1 on /kabala gives
                // /kabala?op=getuiddata&uid=u1.
                keyList.Sort();
                for (int i = 0; i < keyList.Count; i++)
                {
                    if (i == 0)
                    {
                        result += "?";
                    }
                    else
                    {
                        result += "&";
                    }
                    result += keyList[i] + "=" + queryParamMap[keyList[i]];
                }
            }

            // With no usable parameters the result is the bare path, such as /kabala.
            return result;
        }
    }
}
