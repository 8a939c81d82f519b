/*
 * Static helpers that wrap Windows process, file-attribute and network queries for the rest of the
 * program. Most methods catch their own exceptions. They then log them, return a fallback such as
 * "", null or "unknown", or both, instead of throwing. Process lookups go through
 * System.Diagnostics, while owner names, executable paths and MAC addresses come from WMI queries
 * in System.Management. killUserProcess relies on GetProcessUserName, and getFormIcon reads the
 * one piece of shared state, defaultIcon.
 */
namespace com.zalsalio.kabala.commons
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;


    public class KCommonTools
    {


        /// <summary>
        /// When not null, getFormIcon returns this icon instead of reading the file it is given.
        /// </summary>
        private static Icon defaultIcon = null;


        public static string getExePath()
        {
            // Path of the running process's main executable, which is the host program's file when
            // this class is loaded into another process.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        public static string getExeParentPath()
        {
            // Directory of the assembly that contains KCommonTools, taken from its Location; it
            // can differ from the folder of getExePath's result.
            return (new FileInfo(typeof(KCommonTools).Assembly.Location)).DirectoryName;
        }

        public static void startBat(string bat, string param)
        {
            try
            {
                string dir = KFileTools.getParentPath(bat);
                string file = KFileTools.getName(bat);
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                // The batch runs in its own folder, so relative paths inside it resolve there.
                process.StartInfo.WorkingDirectory = dir;
                process.StartInfo.FileName = bat;
                process.StartInfo.Arguments = param;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;///设置窗口的表现样式
                process.Start();
                // Blocks the caller until the batch finishes, with no timeout.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                if (e != null) { }
            }
        }

        public static String startCmd(String cmd)
        {
             
            try
            {
                /// 以下是后台运行cmd
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd.exe";
                // Redirection lets the command be typed into the shell and its output be read
                // back, and it needs UseShellExecute to be false.
                p.StartInfo.UseShellExecute = false; p.StartInfo.RedirectStandardInput = true; p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true; p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.BeginErrorReadLine();
                // "&exit" makes cmd.exe quit after the command, so ReadToEnd reaches end of stream
                // and WaitForExit returns; without it the shell would keep waiting for input.
                p.StandardInput.WriteLine(cmd + "&exit");
                p.StandardInput.AutoFlush = true;
               // Standard output is drained before WaitForExit, and standard error in the
               // background since the start, so that a full pipe cannot block the child.
               string output= p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
                // The result is everything cmd.exe wrote to standard output, not only the
                // command's own output; error text is not included.
                return output;
            }
            catch (Exception e)
            {
                KLogs.error(e);

            }
            // Reached only after a logged exception.
            return "";
        }


        /// <summary>
        /// 设置文件只读和能读
        /// </summary>
        /// <param name="localpath"></param>
        public static void setFileRead(string localpath)
        {
            // Only the read-only flag is cleared and other attributes stay; unlike its neighbours,
            // this method lets exceptions reach the caller.
            FileInfo fi = new FileInfo(localpath);
            if (fi.IsReadOnly)
            {
                fi.IsReadOnly = false;
            }
        }
        /// <summary>
        /// 设置文件只读
        /// </summary>
        /// <param name="localpath"></param>
        public static void setFileOnlyRead(string localpath)
        {
            try
            {
                FileInfo fi = new FileInfo(localpath);
                // ReadOnly is ORed into the current attributes, so hidden, archive and other flags
                // are kept.
                File.SetAttributes(localpath, fi.Attributes | FileAttributes.ReadOnly);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        public static void setFileNormal(string localpath)
        {
            try
            {
                // Normal is valid only alone: it clears read-only, hidden and the others.
                File.SetAttributes(localpath, FileAttributes.Normal);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        public static void openfile(string path)
        {
            try
            {
                // With shell execution, a file opens in its associated program and a folder opens
                // in a shell window; a path that is neither is skipped without a log entry.
                if (KFileTools.isFile(path) || KFileTools.isDir(path))
                {
                    Process.Start(path);
                }
                else
                {//文件不存在,或者没有权限打开
                }

            }
            catch (Exception e)
            {
                KLogs.error(e);
            }

        }

        /// <summary>
        /// 获取MAC地址
        /// </summary>
        /// <returns></returns>
        public static string[] GetMacAddress()
        {
            string[] result = null;
            List<string> macList = new List<string>();
            try
            {
                System.Management.ManagementClass mClass = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                System.Management.ManagementObjectCollection moc = mClass.GetInstances();
                foreach (System.Management.ManagementObject mo in moc)
                {
                    // Only adapter configurations with IP enabled contribute an address.
                    if ((bool)mo["IPEnabled"])
                    {
                        string macaddress = mo["MacAddress"].ToString();
                        macList.Add(macaddress);
                    }
                }
            }
            catch
            {
                //错误
            }

            // Callers get null, not an empty array, when WMI fails or no adapter qualifies;
            // Distinct drops an address reported by more than one configuration.
            if (macList.Count > 0)
            {
                result = macList.Distinct().ToArray();
            }

            return result;
        }

        /// <summary>
        /// 获取本地IP
        /// </summary>
        /// <returns></returns>
        public static string GetClientLocalIPv4Address()
        {
            string ClientIPAddress = string.Empty;
            try
            {
                System.Net.IPHostEntry localIPs = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                // The first IPv4 address returned by DNS for the host name, which may still be a
                // virtual adapter's address.
                System.Net.IPAddress _IPAddress = localIPs.AddressList.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                ClientIPAddress = _IPAddress.ToString();
                return ClientIPAddress;
            }
            catch
            {
                // "unknown" covers both a DNS failure and a host with no IPv4 address, where First
                // throws.
                return "unknown";
            }
        }







        /// <summary>
        /// 彻底的退出程序
        /// </summary>
        public static void exit()
        {
            // Kill ends the process at once, so finally blocks, Dispose calls and exit handlers
            // don't run.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }



        public static void killProcess(string processName)
        {
            try
            {
                // GetProcessesByName takes the name without ".exe", for example "notepad".
                Process[] ps = Process.GetProcessesByName(processName);
                foreach (Process p in ps)
                {
                    // If one Kill throws, for a process that already exited or can't be touched,
                    // the loop stops and the rest stay running; the error is logged.
                    p.Kill();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// 杀死进程终止进程
        /// </summary>
        /// <param name="pid"></param>
        /// 
        public static void killProcessById(int pid)
        {
            try
            {
                // GetProcessById throws for an unknown pid, so that case ends in the log rather
                // than in the null check.
                Process p = Process.GetProcessById(pid);
                if (p != null)
                {
                    p.Kill();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }


        public static void killUserProcess(string processName)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(processName);
                foreach (Process p in ps)
                {
                    string psUserName = GetProcessUserName(p.Id);
                    // Only the user part of the owner is compared, with case-sensitive Equals, so
                    // a same-named user of another domain also matches. Owners that can't be read
                    // come back as "SYSTEM" and are kept unless the current user has that name.
                    if (System.Environment.UserName.Equals(psUserName))
                    {
                        p.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        } 
      

        public static String getPidName(int pid)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                if (p != null)
                {
                    return p.ProcessName;
                }
            }
            catch (Exception e)
            {
                if (e != null) { }
            }
            // "" for a pid that doesn't exist or can't be read.
            return "";
        }

        public static List<int> getPidByName(string pidName)
        {
            List<int> pids = new List<int>();
            try
            {
                Process[] ps = Process.GetProcesses();
                foreach (Process pso in ps)
                {
                    // Exact, case-sensitive match against ProcessName, which has no ".exe" suffix;
                    // an empty list means either no match or a failed scan.
                    if (pso.ProcessName.Equals(pidName))
                    {
                        pids.Add(pso.Id);
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
                if (e != null) { }
            }
            return pids;
        }

        public static string getPidPath(int pid)
        {
            try
            {
                string wmiQuery = "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + pid;
                using (var searcher = new System.Management.ManagementObjectSearcher(wmiQuery))                
                using (var results = searcher.Get())
                {
                    System.Management.ManagementObject mo = results.Cast<System.Management.ManagementObject>().FirstOrDefault();
                    if (mo != null)
                    {
                        // The cast yields null when WMI has no ExecutablePath for the process; ""
                        // below means no such process or a failed query.
                        return (string)mo["ExecutablePath"];
                    }
                }
            }
            catch (Exception e)
            {
                if (e != null) { }
            }
            return "";
        }

        private static string GetProcessUserName(int pID)
        {
            string USERNAME = string.Empty;
            try
            {
                // Only the first matching process is used. GetOwner returns the owner in an
                // out-parameters object whose "User" entry is read, which gives "" when no process
                // has that id; any exception maps to "SYSTEM".
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("Select * from Win32_Process WHERE processID=" + Convert.ToString(pID));
                foreach (System.Management.ManagementObject mobj in searcher.Get())
                {
                    System.Management.ManagementBaseObject getOwnerInParam = null;
                    System.Management.ManagementBaseObject getOwnerOutParam = null;

                    getOwnerInParam = mobj.GetMethodParameters("GetOwner");
                    getOwnerOutParam = mobj.InvokeMethod("GetOwner", getOwnerInParam, null);
                    USERNAME = Convert.ToString(getOwnerOutParam["User"]);
                    break;
                }
            }
            catch
            {
                USERNAME = "SYSTEM";
            }
            return USERNAME;
        }

        /// <summary>
        /// 获取运行exe应用程序的Icon
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static System.Drawing.Icon getFormIcon(string filepath)
        {
            if (defaultIcon != null)
            {
                return defaultIcon;
            }
            // Otherwise a new Icon is read from the file on every call and not stored, so the
            // caller owns and disposes it.
            return new Icon(filepath);
        }
    }

}
