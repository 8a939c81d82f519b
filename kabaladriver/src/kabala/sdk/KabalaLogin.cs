/*
 * Signs a user in with a password and returns the Session the server builds from the reply. login
 * first posts the credentials to /klogin. If that throws or the reply does not parse into a map,
 * it posts them again to /web/open/loginpasswd. If the /klogin reply carries a redirect, it posts
 * them once more to that URL. loginbyurl forms the single unsigned post that every attempt uses.
 */
using System.Collections.Generic;
using System.Linq;
using com.zalsalio.kabala.commons;
using Newtonsoft.Json;
using System;

namespace kabala.sdk
{
    public class KabalaLogin
    {
        //使用服务器端口访问 http://localhost:8080  PC端测试使用
        public static Session login(string serverBase,string userid,string passwd, string[] macs)
        {
            //先使用内置的login方式(会话保持)验证账号和密码
            Dictionary<string, object> resMap = null;
            string logRes = "";
            try
            {
                logRes = loginbyurl(serverBase + "/klogin", userid, passwd, macs);
                resMap = ResponseJSON.Json2Map(logRes);

            }
            catch (Exception e)
            {
                KLogs.error(e, serverBase, userid);
            }
            // The Session is read from whichever reply was fetched last; a failure in the fallback
            // post is not caught here and reaches the caller.
            if (resMap == null)
            {
                //再使用之前的login方式质量账号和密码
                logRes = loginbyurl(serverBase + "/web/open/loginpasswd", userid, passwd, macs);
                resMap = ResponseJSON.Json2Map(logRes);
            }
            else
            {
                Dictionary<string, object> logResMap = ResponseJSON.toData<Dictionary<string, object>>(logRes);
                if (logResMap.ContainsKey("redirect"))
                {
                    string redireUrl = logResMap["redirect"].ToString();
                    // A relative redirect such as /x/login is joined to serverBase; one starting
                    // with http is used as it stands.
                    if (!redireUrl.StartsWith("http"))
                    {
                        redireUrl = serverBase + redireUrl;
                    }
                    logRes = loginbyurl(redireUrl, userid, passwd, macs);
                }
            }
            return ResponseJSON.toData<Session>(logRes);
        }

        //使用指定的serverbase进行login 例如 http://192.168.253.142:1681
        public static Session loginbypasswd(string serverBase, string userid, string passwd, string[] macs)
        {
            return KabalaLogin.login(serverBase, userid, passwd, macs);
        }
        //使用指定的loginurl进行login 例如 http://localhost:8080/klogin  开发测试使用
        public static string loginbyurl(string loginurl,string userid,string passwd,string[] macs)
        {
            string cmdMacs = "";
            // MAC addresses go as a JSON array string; a null or empty array leaves the mac field
            // empty.
            if (macs != null && macs.Count() > 0)
            {
                cmdMacs = JsonConvert.SerializeObject(macs);
            }
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("userid", Uri.EscapeDataString(userid));
            payload.Add("password", Uri.EscapeDataString(passwd));
            payload.Add("logintype", "windriver");
            payload.Add("mac", Uri.EscapeDataString(cmdMacs));
            return KHttpSignture.DoPost(loginurl,payload,false);
        }
    }
}
