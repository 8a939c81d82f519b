using com.zalsalio.kabala.commons;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace kabaladriver.driversystem.hook
{
    /// <summary>
    /// Starts the program that the explorer hook was about to start, in the shape of the Win32
    /// CreateProcess call, but through System.Diagnostics.Process so that the start needs no P/Invoke.
    /// </summary>
    public class ProcessUtil
    {
        /// <summary>
        /// Kept for the CreateProcess call form; nothing of it is read.
        /// </summary>
        public struct STARTUPINFO
        {
        }

        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public int dwProcessId;
        }

        /// <summary>
        /// As with Win32 CreateProcess, the command line begins with the program itself, quoted or
        /// not, followed by the arguments: that first part is taken off so that only the arguments
        /// reach the program, which is app, or the command line's first part when app is empty.
        /// Returns false when the program cannot be started; the reason is logged.
        /// </summary>
        public static bool CreateProcess(StringBuilder app, StringBuilder cmdLine, object processAttributes, object threadAttributes, bool inheritHandles, int creationFlags, object environment, StringBuilder currentDir, ref STARTUPINFO startupInfo, ref PROCESS_INFORMATION processInformation)
        {
            try
            {
                string args;
                string first = splitFirst(cmdLine.ToString().Trim(), out args);
                string file = app.Length > 0 ? app.ToString() : first;
                ProcessStartInfo info = new ProcessStartInfo(file, args);
                info.UseShellExecute = false;
                info.WorkingDirectory = currentDir.ToString();
                KLogs.info("ProcessUtil.CreateProcess", file, args, info.WorkingDirectory);

                Process process = Process.Start(info);
                processInformation.dwProcessId = process.Id;
                processInformation.hProcess = process.Handle;
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e, "ProcessUtil.CreateProcess", app, cmdLine);
                return false;
            }
        }

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool User32SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Brings the window to the front with user32's SetForegroundWindow. Where that call is not
        /// there (Mono), its exception is logged and nothing happens.
        /// </summary>
        public static void SetForegroundWindow(IntPtr hwnd)
        {
            try
            {
                User32SetForegroundWindow(hwnd);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        /// <summary>
        /// The first part of a command line as Windows reads it: up to the closing quote when it
        /// begins with one, else up to the first blank. rest is what follows, without leading blanks.
        /// </summary>
        private static string splitFirst(string cmdLine, out string rest)
        {
            int end;
            string first;
            if (cmdLine.StartsWith("\""))
            {
                end = cmdLine.IndexOf('"', 1);
                if (end < 0)
                {
                    end = cmdLine.Length;
                }
                first = cmdLine.Substring(1, end - 1);
                end = Math.Min(end + 1, cmdLine.Length);
            }
            else
            {
                end = 0;
                while (end < cmdLine.Length && !char.IsWhiteSpace(cmdLine[end]))
                {
                    end++;
                }
                first = cmdLine.Substring(0, end);
            }
            rest = cmdLine.Substring(end).TrimStart();
            return first;
        }
    }
}
