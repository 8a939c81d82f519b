/*
 * Holds process-wide settings as public static fields with built-in defaults. initParam overwrites
 * them from config/config.xml under the install folder, by default the executable's parent folder.
 * Each setting is read from its own XPath under /kabala, and each kind of value follows its own
 * rule. Most numbers replace the default only when positive, two timeouts only when larger than
 * their current value, strings are taken always or only when non-empty, and switches only move
 * away from their default. isNoModifyFileType then checks a file type against the comma list
 * loaded into NoModifyFileType.
 */
using System;

namespace com.zalsalio.kabala.commons
{
    public class KParam
    {
        public static int MaxClearDay = 30;
        public static String DefaultProtocol = "";
        public static String DefaultServer = "";
        public static int PartSize = 5;
        public static int TransforTryTimes = 5;//文件传输失败尝试次数
        public static int PartTryTimes = 10;//文件块传输失败尝试次数
        /// <summary>
        /// In milliseconds, as the trailing comment says.
        /// </summary>
        public static int ErrorSleepTime = 3000;//出现错误等待时间/毫秒

        public static int Http_ConnectionTimeout = 10000;//http超时时间
        public static int Http_ReadTimeout = 10000;//http超时时间
        public static bool UseLocalBrowser = true;

        public static bool OpenLockFile = true;
        public static int LockTimeOut = 30;//分钟
        public static int WaitTimeOut = 180;//分钟

        public static Boolean IsMultiUser = false;//是否多用户模式

        public static String USERAGENT_CLIENT = "Mozilla/5.0 (Windows;) kabaladriver/5.0";
        public static String USERAGENT_HTTP = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) kabaladriver/5.0 (HTTP) Chrome/49.0.2883.87 Safari/537.36";

        public static bool UseProxy = false;
        public static String ProxyUrl = "";
        public static String ProxyUsername = "";
        public static String ProxyPassword = "";

        public static String NoModifyFileType = "";

        public static Boolean UseKabalaExplorer = false;

        /// <summary>
        /// 状态刷新时间
        /// </summary>
		public static int SyncInterval = 60;

        /// <summary>
        /// 程序语言
        /// </summary>
		public static string DefaultLanguage = "zh-cn";

        /// <summary>
        /// 在线配置的任务线程处理数
        /// </summary>
        public static int JobThreadCount = 5;

        /// <summary>
        /// 单个进程
        /// </summary>
        public static String Driver_IgnoreSeverProcessName = "";


        /// <summary>
        /// 多个进程
        /// </summary>
        public static String Driver_IgnoreLocalProcessName = "";

        public static String Driver_IgnoreProcessListDir = "";


        public static String Driver_DelayUpload = "";

        public static String LoginAfter = "0";

        /// <summary>
        /// 初始化xml参数
        /// </summary>
        public static void initParam()
        {
            // This overload resolves the install folder from the running executable and then
            // delegates.
            String exePath = KCommonTools.getExeParentPath();
            initParam(exePath);
        }

        /// <summary>
        /// 初始化xml参数
        /// </summary>
        /// <param name="installdir"></param>
        public static void initParam(String installdir)
        {

            try
            {
                // Every setting below is read from this one file.
                String kabalaXmlPath = installdir + "/config/config.xml";

                String keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/maxclearday");
                // toInt must return more than 0, so a value that converts to 0 or less keeps the
                // default 30, while "7" sets 7. toInt runs twice, once to test the value and once
                // to store it.
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.MaxClearDay = KStringTools.toInt(keyValue);
                }

                // Assigned with no check, so these fields take whatever getElement returns and
                // replace their empty defaults.
                KParam.DefaultProtocol = KXmlTools.getElement(kabalaXmlPath, "/kabala/protocol");
                KParam.DefaultServer = KXmlTools.getElement(kabalaXmlPath, "/kabala/server");

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/partsize");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.PartSize = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/transfortrytimes");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.TransforTryTimes = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/parttrytimes");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.PartTryTimes = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/errorsleeptime");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.ErrorSleepTime = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/connectiontimeout");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.Http_ConnectionTimeout = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/readtimeout");
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.Http_ReadTimeout = KStringTools.toInt(keyValue);
                }

                // Only the exact lowercase "false" turns this off; "False" or a missing element
                // leaves it true. Equals is called directly on the returned value, so a null
                // return throws into the catch below and ends initParam.
                if (KXmlTools.getElement(kabalaXmlPath, "/kabala/uselocalbrowser").Equals("false"))
                {
                    KParam.UseLocalBrowser = false;
                }

                if (KXmlTools.getElement(kabalaXmlPath, "/kabala/openlockfile").Equals("false"))
                {
                    OpenLockFile = false;
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/locktimeout");
                // The bar is the current value, not zero. With the default 30, "20" is ignored and
                // "45" sets 45, so the config file can only raise these timeouts, and a later call
                // raises the bar further.
                if (null != keyValue && 0 < keyValue.Length && LockTimeOut < KStringTools.toInt(keyValue))
                {
                    LockTimeOut = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/waittimeout");
                if (null != keyValue && 0 < keyValue.Length && WaitTimeOut < KStringTools.toInt(keyValue))
                {
                    WaitTimeOut = KStringTools.toInt(keyValue);
                }

                // These switches are only ever set to true here. Calling initParam again with
                // "false" does not turn them back off.
                if (KXmlTools.getElement(kabalaXmlPath, "/kabala/ismultiuser").Equals("true"))
                {
                    KParam.IsMultiUser = true;
                }

                //代理
                if (KXmlTools.getElement(kabalaXmlPath, "/kabala/useproxy").Equals("true"))
                {
                    KParam.UseProxy = true;
                }

                // Proxy credentials and the file-type list are taken unchecked, the same as
                // protocol and server.
                ProxyUrl = KXmlTools.getElement(kabalaXmlPath, "/kabala/proxyurl");
                ProxyUsername = KXmlTools.getElement(kabalaXmlPath, "/kabala/proxyusername");
                ProxyPassword = KXmlTools.getElement(kabalaXmlPath, "/kabala/proxypassword");
                NoModifyFileType = KXmlTools.getElement(kabalaXmlPath, "/kabala/nomodifyfiletype");

                if (KXmlTools.getElement(kabalaXmlPath, "/kabala/usekabalaexplorer").Equals("true"))
                {
                    KParam.UseKabalaExplorer = true;//文件夹浏览器
                }


                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/syncinterval");
                // Unlike the other numbers, any non-empty value is taken, so a value that toInt
                // turns into 0 or less is stored as it is.
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.SyncInterval = KStringTools.toInt(keyValue);
                }

                // The XPath is used exactly as spelled; an element with a differently spelled name
                // is not read.
                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/lauguage");
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.DefaultLanguage = keyValue;
                }

                //线程池个数
                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/jobthreadcount");
                // Like the other counts, a value must convert to more than 0 to replace the
                // default of 5.
                if (null != keyValue && 0 < keyValue.Length && 0 < KStringTools.toInt(keyValue))
                {
                    KParam.JobThreadCount = KStringTools.toInt(keyValue);
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/driverignoreserverprocessname");
                // These strings replace their empty defaults only when the element has text.
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.Driver_IgnoreSeverProcessName = keyValue;
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/driverignorelocalprocessname");
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.Driver_IgnoreLocalProcessName = keyValue;
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/driverignoreprocesslistdir");
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.Driver_IgnoreProcessListDir = keyValue;
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/driverdelayupload");
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.Driver_DelayUpload = keyValue;
                }

                keyValue = KXmlTools.getElement(kabalaXmlPath, "/kabala/loginafter");
                if (null != keyValue && 0 < keyValue.Length)
                {
                    KParam.LoginAfter = keyValue;
                }
            }
            catch (Exception ex)
            {
                // One exception stops all remaining reads. Fields set before it keep their new
                // values, and the rest keep their earlier ones.
                KLogs.error(ex, "初始化xml出现异常");
            }
        }

        /// <summary>
        /// 是否不需要修改的文件类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool isNoModifyFileType(String type)
        {
            // The type is lowercased but the list entries are compared as stored, so entries must
            // be lowercase and have no spaces. With "doc,xls", "XLS" matches, but a list written
            // as "doc, xls" would not match it. A null type throws, and with the empty default the
            // split gives one empty entry, so only an empty type matches.
            type = type.ToLower();
            String[] types = NoModifyFileType.Split(',');
            for (int i = 0; i < types.Length; i++)
            {
                if (type.Equals(types[i]))
                {
                    return true;
                }
            }
            return false;
        }

    }
}
