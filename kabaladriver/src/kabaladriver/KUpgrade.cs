/*
 * Drives the client upgrade flow against the server's /kabalaupgrade endpoint. checkUpgrade gets
 * the upgrade mode. doUpgrade gets the package URL through getUpgradeUrl and downloads the
 * installer to the user's temp folder, returning its path or "". startUpgradeForInnosetup then
 * runs that file silently into the install directory. The caller must pass doUpgrade's non-empty
 * result to startUpgradeForInnosetup; nothing here links the two.
 */
using System;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using commons;

namespace kabaladriver
{
    /**
     * 提供客户端升级
     * 升级过程
     * 1、调kabala/kabalaupgrade 接口：op=checkupgrade&appname=xx&clientversion=xx
     * 2、如果等于2（强制升级），调kabala/kabalaupgrade出接口：op=getupgradepackagedownloadurl&appname=xx&clientversion=xx 获取下载url
     * 3、下载upgrade url 到本地指定目录
     * 4、运行<upgradeexe> /silent  /suppressmsgboxes /dir=<installdir>
     */
    public class KUpgrade
    {
        /// <summary>
        /// These are the mode values that checkUpgrade returns. They are public static fields, not
        /// constants, so they can be reassigned.
        /// </summary>
        public static int UpgradeModel_NO = 0;
        public static int UpgradeModel_Optional = 1;
        public static int UpgradeModel_Force = 2;

        /**
         * 检查是否升级，返回0不升级，1选择性升级，2强制更新
         */ 
        public static int checkUpgrade(string server,string appname,string version)
        {
            // An empty server means no upgrade, while a missing client version forces one. An
            // empty response or any HTTP or parse error also means no upgrade. Any other integer
            // from the server is returned unchecked.
            if (server == null || server.Length == 0)
                return UpgradeModel_NO;
            if (version == null || version.Length == 0)
                return UpgradeModel_Force;
            string url = server + "/kabalaupgrade";
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["op"] = "checkupgrade";
            data["appname"] = appname;
            data["clientversion"] = version;
            try
            {
                string result = KHttpClient.doPost(url, data).getResponseString();
                if (result == null || result.Length == 0)
                    return UpgradeModel_NO;
                return ResponseJSON.toData<int>(result);
            }catch(Exception e)
            {
                KLogs.error(e, new object[] { server,version});
            }
            return UpgradeModel_NO;
        }

        /// <summary>
        /// Returns the package URL from the response data, or "" on an empty response or an error.
        /// </summary>
        public static string getUpgradeUrl(string server, string appname, string version)
        {
            string url = server + "/kabalaupgrade";
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["op"] = "getupgradepackagedownloadurl";
            data["appname"] = appname;
            data["clientversion"] = version;
            try
            {
                string result = KHttpClient.doPost(url, data).getResponseString();
                if (result == null || result.Length == 0)
                    return "";
                return ResponseJSON.toDataString(result);
            }
            catch (Exception e)
            {
                KLogs.error(e, new object[] { server});
            }
            return "";
        }

        /**
         * 升级操作
         */ 
        public static string doUpgrade(string server, string appname, string version)
        {
            string downurl = getUpgradeUrl(server, appname, version);
            if (downurl == null || downurl.Length == 0)
                return "";
            // A relative URL is joined to the server; for example, "/pkg/up.exe" becomes server +
            // "/pkg/up.exe". Anything starting with "http", including https, is used as is.
            if (!downurl.StartsWith("http"))
            {
                downurl = server + downurl;
            }
            //文件名称
            string upgradefilename = KTimeTools.getTimeString("MMddHHmmssffff")+ "_kabalaupgrade.exe";
            //本地文件临时目录
            string tmppath= KUserProfile.GetUserWorkTemp();
            string localupgradefilepath = KFileTools.parsePath(tmppath +"/"+ upgradefilename);
            //目录不存在创建
            if (!KFileTools.isDir(tmppath))
            {
                KFileTools.createDirs(tmppath);
            }
            //从服务器下载到本地目录
            for (int i = 0; i < 3; i++)
            {
                Stream stream = null;
                try
                {
                    if (KFileTools.isFile(localupgradefilepath))
                    {
                        KFileTools.deleteFile(localupgradefilepath);
                    }
                    KHttpResponse response = KHttpClient.doDownload(downurl);
                    stream = response.getResponseStream();
                    if (response.getStatusCode() == 200 && KFileTools.createFile(localupgradefilepath, stream))
                    {
                        return localupgradefilepath;
                    }
                }
                catch(Exception e)
                {
                    KLogs.error(e, new object[] { server });
                }
                finally
                {
                    // The response stream is closed after every attempt, whether it succeeded or
                    // not; a close error is logged with the attempt index and file path.
                    try
                    {
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                    catch(Exception e)
                    {
                        KLogs.error(e, new object[] { i,localupgradefilepath });
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Starts the installer hidden, with the silent flags and the install directory quoted. It
        /// waits at most 500 ms and then returns without waiting for the installation to finish. A
        /// start failure is logged and then rethrown after the process handle is released.
        /// </summary>
        public static void startUpgradeForInnosetup(string upgradeExePath, string installdir)
        {
            Exception error = null;
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                process.StartInfo.FileName = upgradeExePath;
                process.StartInfo.Arguments = " /silent  /suppressmsgboxes /dir=\"" + installdir + "\"";
                process.Start();
                process.WaitForExit(500);
                process.Close();
            }
            catch (Exception e)
            {
                error = e;
                KLogs.error(e);
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                }
            }
            if (error != null)
                throw error;
        }

    }
}
