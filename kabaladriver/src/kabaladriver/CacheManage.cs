/*
 * Runs a polling thread that checks the process's private memory every ten seconds and forces a
 * full garbage collection once usage passes 150 MB. Each call to init starts one more such loop.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace kabaladriver
{
    /// <summary>
    /// 缓存管理类
    /// </summary>
    public class CacheManage
    {
        /// <summary>
        /// 启动线程
        /// </summary>
        public static void init()
        {
            KLogs.info("内存监听线程启动");
            new Thread(new ThreadStart(delegate ()
            {
                // The loop has no exit. An exception from the check is logged, and the next
                // ten-second wait begins.
                while (true)
                {
                    try
                    {
                        Thread.Sleep(1000 * 10);
                        ClearMemory();
                    }
                    catch(Exception e)
                    {
                        KLogs.error(e);
                    }
                    
                }
            })).Start();
        }
        public static void ClearMemory()
        {
            // Reads the process's private bytes. Above 150 MB, that is 157,286,400 bytes, it logs
            // the size, forces a full collection and waits for pending finalizers. At or below
            // that, nothing happens.
            long beforeSize = Process.GetCurrentProcess().PrivateMemorySize64;
            //150M
            if (beforeSize > 1024 * 1024 * 150 )
            {
                KLogs.info("注意 内存已经超过150M了", KStringTools.formatSize(beforeSize));
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        [DllImportAttribute("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);
    }
}
