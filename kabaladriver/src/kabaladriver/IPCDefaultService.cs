/*
 * Exposes shared operations to other processes through .NET remoting: activating a window, opening
 * the drive, exiting, mapping virtual paths to space paths, and opening URLs. Most methods catch
 * and log their own exceptions and return an empty string or nothing, so callers get no error
 * detail.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Remoting;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.components;
using kabaladriver.filesync;
using kabaladriver.dokan;
using commons;

namespace kabaladriver
{
    /**
     * 对外服务接口,供其他进程调用，服务比较公共，在kabaladriver进程提供
     */
    public class IPCDefaultService : MarshalByRefObject
    {
        /**
         * 激活主窗口，如果不存在激活登录窗口
         */
        public void activeWindow()
        {
            try
            {
                // When the main window does not exist yet, the login window is brought forward and
                // made topmost instead.
                if (KGlobal.mainWindow != null)
                {
                    KGlobal.mainWindow.activeTopLevel();
                }
                else
                {
                    KGlobal.loginWindow.BringToFront();
                    KGlobal.loginWindow.TopMost = true;
                }
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
        }

        public void doOpenYunpan()
        {
            try
            {
                Util.openDriver();
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// Kills the helper processes and shuts down the IPC channel. Because KCommonTools.exit is
        /// in finally, the process exits even if a kill or the shutdown throws.
        /// </summary>
        public void doExit()
        {
            try
            {
                //退出
                KCommonTools.killUserProcess("kabalaexplorer");
                KCommonTools.killUserProcess("kabalabrowser");
                // Releasing the channel from inside this call may abort the calling thread, so
                // the exit is in finally.
                Program.shutdownIPC();
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            finally
            {
                KCommonTools.exit();
            }
        }
        /// <summary>
        /// 无界面打开文件夹
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string openExplorer(string id)
        {
            try
            {
                Dictionary<string, object> filenode = null;
                if (filenode == null)
                {
                    KDialogTools.message(KLanguage.getValue("e.1036"));
                    return "";
                }
                kabala.sdk.bean.Spacenode n = KabalaSpace.getnode(KJsonTools.getValue(filenode, "spacepath"));
                if (n == null)
                {
                    //是否为文件/目录
                    KDialogTools.message(KLanguage.getValue("e.serverfilenotexit"));
                    return "";
                }
                //本地访问
                string localpath = KJsonTools.getValue(filenode, "localpath");
                if (localpath.Length > 0)
                {
                     return localpath;
                }
                KDialogTools.message(KLanguage.getValue("e.1036"));
                return "";
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
            return "";
        }

        /// <summary>
        /// 获取空间打开地址
        /// </summary>
        /// <param name="spacepath"></param>
        /// <returns></returns>
        public string getOpenSpacepath(string spacepath)
        {
            return "";
        }

        /// <summary>
        /// Takes a JSON array of paths and returns a JSON object mapping each virtual-drive path to
        /// its space path. Example: ["X:\\a\\b.txt", "C"] has "C" skipped by the length check, and
        /// it yields {"X:\\a\\b.txt": &lt;space path&gt;} only if ParseSpaceFromVirtual maps it.
        /// Paths that are not mapped are left out, not set to empty. Duplicate input paths collapse
        /// to one key. A failure returns "" instead of JSON.
        /// </summary>
        public string getSpacePaths(string pathArray)
        {
            try
            {
                string[] paths = KJsonTools.Json2Array(pathArray);
                Dictionary<string, object> map = new Dictionary<string, object>();
                if (paths != null)
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        if (paths[i].Length >= 2)
                        {
                            string spacePah = DokanPath.ParseSpaceFromVirtual(paths[i]);
                            if (spacePah != null && spacePah.Length > 0)
                            {
                                map[paths[i]] = spacePah;
                            }
                        }
                    }
                }
                return KJsonTools.Map2Json(map);
            }catch(Exception e)
            {
                KLogs.error(e);
            }
            return "";
        }

        /// <summary>
        /// 窗口打开url
        /// </summary>
        /// <param name="url"></param>
        public void openUrl(string url)
        {
            // Opens the URL in the application's own browser view; errors are logged only.
            try
            {
                Util.doBrowserView(url, ""); 
            }
            catch(Exception e)
            {
                KLogs.error(e);
            }
        }
    }
}
