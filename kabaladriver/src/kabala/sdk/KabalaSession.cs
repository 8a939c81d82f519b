/*
 * Holds the signed-in session for the whole process in static fields and answers questions about
 * it. session(endpoint, session) must run first: it stores both values, records the local clock,
 * starts a one-minute keep-alive timer and points the per-account data folders at the new user.
 * Until then the getters read a default-constructed Session. The other methods read the stored
 * session: access-key fields for signing, the server clock estimate, the base API URL, and the
 * list of spaces that maps space paths of the form "@spaceid/..." to display paths and API URLs
 * and back.
 */
using com.zalsalio.kabala.commons;
using System.Globalization;
using System.Collections.Generic;
using System;
using System.Timers;
using kabala.sdk.bean;

namespace kabala.sdk
{
    public class KabalaSession
    {
        /// <summary>
        /// Base URL that relative API paths in getBaseApi and parseSpaceApiOfSpath are appended to.
        /// </summary>
        public static string kabalaEndpoint="";
        private static Session hostSession = new Session();

        /// <summary>
        /// Created on the first session call and never replaced, so later sign-ins reuse it and it
        /// always probes whichever session is current.
        /// </summary>
        private static System.Timers.Timer sessionKeepliveTimer = null;

        //session保持测试
        public static void sessionKeeplive(Object source, ElapsedEventArgs e)
        {
            // Lists the spaces and fetches their root nodes one by one, stopping at the first that
            // comes back. Every error is logged and swallowed so the timer keeps firing.
            try
            {
                KLogs.info("会话保持....");
                List<SessionSpace> spaces = listspaces();
                if (spaces != null)
                {
                    for (int i = 0; i < spaces.Count; i++)
                    {
                        Spacenode test_root = KabalaSpace.getnode(spaces[i].spaceroot);
                        if (test_root != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                KLogs.error(err, "会话保持测试异常", hostSession.ToString());
            }
        }
        public static void session(string endpoint, Session session)
        {
            kabalaEndpoint = endpoint;
            hostSession = session;
            // When the server sent no local time, the local clock at sign-in is used, so
            // getCurrentTime starts at the server time and keeps the clocks' difference.
            if (session.accesskey.localtime <= 0)
            {
                session.accesskey.localtime = KTimeTools.GetUnixTimeSeconds();
            }
            if (KabalaSession.sessionKeepliveTimer == null)
            {
                sessionKeepliveTimer = new System.Timers.Timer();
                sessionKeepliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(sessionKeeplive);
                sessionKeepliveTimer.Enabled = true;  //是否执行System.Timers.Timer.Elapsed事件；
                sessionKeepliveTimer.Interval = 60000;   //执行间隔时间,单位为毫秒; 
            }
            commons.KUserProfile.SetRunDataHome(KCommonTools.getExeParentPath()+"/datas");
            // Runs after hostSession is replaced, because getAccesskeyUserId reads the new
            // session's userid.
            commons.KUserProfile.SetUserAccount(getAccesskeyUserId());
            System.Environment.SetEnvironmentVariable("leveldb.data.home", commons.KUserProfile.GetAccountLevelDbHome());
            System.Environment.SetEnvironmentVariable("sqlite.data.home", commons.KUserProfile.GetAccountSQLiteHome());
        }
        public static Session session()
        {
            return hostSession;
        }
        /// <summary>
        /// Throws if the session has no spaces; otherwise lists the first space's root, so any
        /// failure of that call reaches the caller.
        /// </summary>
        public static void testSession()
        {
            //1. 获取server端服务节点
            List<SessionSpace> spaces = listspaces();
            if (spaces == null || spaces.Count == 0)
            {
                throw new Exception("spaces is null");
            }
            KabalaSpace.listdir(spaces[0].spaceroot, false, false, true);
        }
        public static object getAccessExt(string key)
        {
            // Returns null both for a missing key and for an absent ext dictionary.
            Dictionary<string, object> extDict = session().ext;
            if (extDict != null)
            {
                if (extDict.ContainsKey(key))
                {
                    return extDict[key];
                }
            }
            return null;
        }
        public static string getEndpoint()
        {
            return kabalaEndpoint;
        }

        public static string getAccesskeyid()
        {
            return hostSession.accesskey.accesskeyid;
        }

        public static string getAccesskeyUserId()
        {
            return hostSession.userid;
        }
        public static string getAccesskeyUserName()
        {
            return hostSession.username;
        }


        public static long getAccesskeyTime()
        {
            return hostSession.accesskey.accesskeytime;
        }

        public static string getAccesskeydomain()
        {
            return hostSession.accesskey.accessdomain;
        }

        public static string getAccesskeysecret()
        {
            return hostSession.accesskey.accesskeysecret;
        }

        public static long getAccesskeyExpiredTime()
        {
            return hostSession.accesskey.expiredtime;
        }
        public static long getAccesskeyLocalTime()
        {
            return hostSession.accesskey.localtime;
        }

        public static long getCurrentTime()
        {
            // Estimates the server clock in seconds as the key time plus the local seconds elapsed
            // since sign-in. For example, key time 1000, local time 900 and a local now of 960
            // give 1060.
            return hostSession.accesskey.accesskeytime + (KTimeTools.GetUnixTimeSeconds() - hostSession.accesskey.localtime);
        }
        /// <summary>
        /// 获取登录用户有权限操作的空间资源
        /// </summary>
        /// <returns></returns>
        public static List<SessionSpace> listspaces()
        {
            return hostSession.spaces;
        }
        /// <summary>
        /// 获取所有系统预置资源（非业务目录）
        /// </summary>
        /// <returns></returns>
        public static List<SessionSpace> listspaces(KabalaSpaceflag spaceflag)
        {
            List<SessionSpace> flaggedSpaces = new List<SessionSpace>();
            List<SessionSpace> spaces = hostSession.spaces;
            for (int i = 0; i < spaces.Count;i++)
            {
                // A flag of zero keeps every space. Otherwise a space is kept only when all bits
                // of the flag are set in its spaceflags, so flag 6 keeps flags 7 (7 & 6 = 6) and
                // drops flags 5 (5 & 6 = 4).
                Int64 spaceflagVal = Convert.ToInt64(spaceflag);
                if (spaceflagVal > 0)
                {
                    //带参数查询，检查目录flag的合法性
                    Int64 spaceObjFlags = KStringTools.toLong(spaces[i].spaceflags);
                    if((spaceObjFlags & spaceflagVal) != spaceflagVal)
                    {
                        continue;
                    }
                }
                flaggedSpaces.Add(spaces[i]);
            }
            return flaggedSpaces;
        }
        public static SessionSpace parseSpaceOfSpaceType(string spacetype)
        {
            // Exact, case-sensitive match on spacetype; the first space in list order wins, and
            // null is returned when none matches.
            List<SessionSpace> spaces = hostSession.spaces;
            for (int i = 0; i < spaces.Count; i++)
            {
                if (spaces[i].spacetype == spacetype)
                {
                    return spaces[i];
                }
            }
            return null;
        }
        public static SessionSpace parseSpaceOfSpath(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            List<SessionSpace> spaces = hostSession.spaces;
            for (int i = 0; i < spaces.Count; i++)
            {
                // Matches either "@id" itself or "@id/" followed by more, so "@12/x" does not
                // match a space with id 1.
                if (spacepath.StartsWith("@" + spaces[i].spaceid + "/") || spacepath.Equals("@" + spaces[i].spaceid))
                {
                    return spaces[i];
                }
            }
            return null;
        }
        public static string parseSpaceApiOfSpath(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            SessionSpace space = parseSpaceOfSpath(spacepath);
            if (space == null)
            {
                return "";
            }
            // An absolute spaceapi is used as it is; a relative one is appended to kabalaEndpoint.
            // Empty input gives null, and an unknown space gives an empty string.
            if (space.spaceapi.StartsWith("http"))
            {
                return space.spaceapi;
            }
            return kabalaEndpoint + space.spaceapi;
        }
        public static string parseShowPathOfSpath(string spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            SessionSpace space = parseSpaceOfSpath(spacepath);
            if (space == null)
            {
                return "";
            }
            string spacename = space.spacename;
            // Replace swaps every occurrence of the root, not only the leading one. With root "@3"
            // and name "Docs", "@3/a" becomes "Docs/a".
            return spacepath.Replace(space.spaceroot, spacename);
        }

        public static string parseSpathOfShowPath(string showpath)
        {
            if (showpath == null || showpath.Length == 0)
            {
                return null;
            }
            List<SessionSpace> spaces = hostSession.spaces;
            for (int i = 0; i < spaces.Count; i++)
            {
                // This is a plain prefix test, so the first space in list order whose name
                // prefixes the path wins, even when a longer name would also match. Only that
                // prefix is swapped for the root.
                if (showpath.StartsWith(spaces[i].spacename))
                {
                    return spaces[i].spaceroot + showpath.Substring(spaces[i].spacename.Length);
                }
            }
            return "";
        }
        /// <summary>
        /// 获取业务节点所在空间(业务节点非@space开头的节点)spaceroot
        /// </summary>
        /// <param name="space"></param>
        /// <returns></returns>
        public static string findSpaceroot(string space)
        {
            // The first root that prefixes the input wins, checked in list order; space must not
            // be null.
            List<SessionSpace> spaces = listspaces();
            for (int i = 0; i < spaces.Count; i++)
            {
                if (space.StartsWith(spaces[i].spaceroot))
                {
                    return spaces[i].spaceroot;
                }
            }
            return "";
        }

        public static string getBaseApi()
        {
            string baseapi = "/kabala";
            string restApi = baseapi;
            // A non-empty ext entry named baseapi overrides the default /kabala. An absolute value
            // is returned as it is; otherwise it is appended to the endpoint, so endpoint E with
            // the default gives E followed by /kabala.
            if (hostSession.ext != null &&
               hostSession.ext.ContainsKey("baseapi") && hostSession.ext["baseapi"] != null && hostSession.ext["baseapi"].ToString().Length > 0)
            {
                restApi =  hostSession.ext["baseapi"].ToString();
                if (restApi == null || restApi.Length == 0)
                {
                    restApi = baseapi;
                }
            }
            if (restApi.StartsWith("http"))
            {
                return restApi;
            }
            return kabalaEndpoint + restApi;
        }

        /// <summary>
        /// 将服务器端返回的UTC时间按会话时区(默认东八区)偏移后格式化显示
        /// </summary>
        /// <param name="timeval"></param>
        /// <returns></returns>
        public static string formatShowTime(string timeval)
        {
            // Strings of eight characters or fewer give an empty string before any parsing.
            if (timeval == null || timeval.Length <= 8)
            {
                return "";
            }
            // The zone is a number of hours read with double.Parse, so it may be fractional or
            // negative; an unparsable zone throws and falls into the catch below.
            string zone = session().timezone;
            if (zone == null || zone.Length == 0)
            {
                zone = "8";
            }
            try
            {
                DateTimeFormatInfo format = new DateTimeFormatInfo();
                format.ShortDatePattern = "yyyyMMddHHmmss";

                // Read as UTC and then shifted: hour 12 with the default zone 8 shows hour 20, and
                // the date carries over when the sum passes midnight.
                DateTime time = DateTime.ParseExact(timeval, "yyyyMMddHHmmss", format);
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return time.AddHours(double.Parse(zone)).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception e)
            {
                try
                {
                    // When the fixed pattern fails, a positive number is handed to
                    // javaLongTime2DateTime and formatted. Zero or a negative number returns the
                    // input unchanged, and an exception here returns an empty string.
                    long ltime = KStringTools.toLong(timeval);
                    if(ltime > 0)
                    {
                        return KTimeTools.formatDateTime(KTimeTools.javaLongTime2DateTime(ltime));
                    }
                    return timeval;
                }
                catch (Exception e1)
                {

                }
            }
            return "";
        }
    }
}
