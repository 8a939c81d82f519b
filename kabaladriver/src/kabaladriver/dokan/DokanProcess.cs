/*
 * Decides how the drive treats a request from the process behind it. The process ID is first
 * turned into a name through a 60-second cache. The name is then looked up in a comma-separated
 * list from KParam, and each list is lowercased before splitting. The methods answer an unknown
 * process, one whose name is empty, in different ways. IsAcceptListFile and IsDelayUploadProcess
 * answer false for it, while both IsForbidRead checks answer true.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using kabala.sdk;
using kabala.sdk.bean;
using System;

namespace kabaladriver.dokan
{
    /**
     * 进程控制
     * **/
    class DokanProcess
    {
        /**
      * 检查进程processId是否应该进列表，进入列表返回true
      * 返回false表示进程不应该列出相应列表
      * 数据库库进程中，读取arpData时，不应该返回数据
      * ** /
      */
        public static bool IsAcceptListFile(int ProcesId)
        {
            // Processes named in Driver_IgnoreProcessListDir are refused directory listings, and
            // everything else with a known name is accepted.
            String processName = GetProcessName(ProcesId).ToLower();

            if (null == processName || processName.Length == 0)
            {
                return false;
            }
            String[] nameList = KParam.Driver_IgnoreProcessListDir.ToLower().Split(new char[] { ',' });
            if (null == nameList || nameList.Length == 0)
            {
                return true;
            }
            if (KStringTools.stringExit(nameList, processName) )
            {

                return false;
            }
            return true;
        }
        /**
        * 检查进程processId是否禁止访问服务器上数据文件
        * 禁用访问数据库进程，禁止访问数据库文件后，字符可以通过数据库来读取相应的记录
        * 返回True 表示禁止访问。返回false表示允许访问
        * 某些杀毒软件，文件类型检测会进入隔离，终止进程。
        * ** /
        */
        public static  bool IsForbidReadServerFile(int ProcesId)
        {
            String processName = GetProcessName(ProcesId).ToLower();
            if (null == processName || processName.Length == 0)
            {
                return true;
            }

            // A process named in Driver_IgnoreSeverProcessName may not read files held on the
            // server. An unknown process is refused as well.
            String[] nameList = KParam.Driver_IgnoreSeverProcessName.ToLower().Split(new char[] { ',' });
            if (null == nameList || nameList.Length == 0)
            {
                return false;
            }
            if (KStringTools.stringExit(nameList, processName) )
            {

                return true;
            }

            return false;
        }

        public static  bool IsForbidReadFile(int ProcesId)
        {
            String processName = GetProcessName(ProcesId).ToLower();
            if (null == processName || processName.Length == 0)
            {
                return true;
            }

            // Same rule as IsForbidReadServerFile, but checked against
            // Driver_IgnoreLocalProcessName.
            String[] nameList = KParam.Driver_IgnoreLocalProcessName.ToLower().Split(new char[] { ',' });
            if (null == nameList || nameList.Length == 0)
            {
                return false;
            }
            if (KStringTools.stringExit(nameList, processName))
            {
                return true;
            }

            return false;
        }
        public static bool IsDelayUploadProcess(int ProcesId)
        {
            String processName = GetProcessName(ProcesId).ToLower();
            if (null == processName || processName.Length == 0)
            {
                return false;
            }

            // For example, Driver_DelayUpload "WINWORD.EXE,excel.exe" becomes ["winword.exe",
            // "excel.exe"], and the lowercased process name must equal one of them.
            String[] nameList = KParam.Driver_DelayUpload.ToLower().Split(new char[] { ',' });
            if (null == nameList || nameList.Length == 0)
            {
                return false;
            }
            if (KStringTools.stringExit(nameList, processName))
            {
                return true;
            }

            return false;
        }
        public static bool IsDelayUploadProcessByName(string processName)
        {
            if (null == processName || processName.Length == 0)
            {
                return false;
            }

            // Only the list is lowercased here, so the caller's name must already be lowercase to
            // match.
            String[] nameList = KParam.Driver_DelayUpload.ToLower().Split(new char[] { ',' });
            if (null == nameList || nameList.Length == 0)
            {
                return false;
            }
            if (KStringTools.stringExit(nameList, processName))
            {
                return true;
            }

            return false;
        }

        public static bool IsWindowsExplorer(int ProcessId)
        {

            string processName = GetProcessName(ProcessId);
            // Both the bare and the ".exe" forms are accepted, in any case, whichever form
            // getPidName returns.
            return processName.Equals("explorer",StringComparison.CurrentCultureIgnoreCase) || processName.Equals("explorer.exe",StringComparison.CurrentCultureIgnoreCase);
        }


        public static bool IsWindowsCMD(int ProcessId)
        {
            string pName = GetProcessName(ProcessId);
            return KStringTools.eq("cmd", pName) || KStringTools.eq("cmd.exe", pName);
           
        }

        /**
         * 进程Id查其对应的进程名称
         * ** /
         */
        public  static string GetProcessName(int ProcessId)
        {

            // A cache hit is used only when it holds a non-empty name. Otherwise the name is
            // looked up again.
            String cacheKey = "CPN_" + ProcessId;
            if (KCacheTools.containsCache(cacheKey))
            {
                Object cachedName = KCacheTools.getCache(cacheKey);
                if (null != cachedName)
                {
                    String name = cachedName.ToString();
                    if (null != name && name.Length > 0)
                    {
                        return name;
                    }
                }
            }

            String pidName = KCommonTools.getPidName(ProcessId);
           
            // A failed lookup removes any cache entry and returns "", so the next call queries the
            // process again instead of reusing an empty value.
            if (null == pidName || pidName.Length == 0)
            {
                KCacheTools.removeCache(cacheKey);//移出缓存
                return "";
            }
            //缓存进程名-60sec
            KCacheTools.setCache(cacheKey, pidName, 60);
            return pidName;

        }

    }
}
