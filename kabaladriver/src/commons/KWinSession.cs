/*
 * Derives values per Windows session, so processes in different logon sessions get distinct ports
 * and IPC names.
 */
using System;
using System.Diagnostics;

namespace commons
{
    public class KWinSession
    {
        public static int GetCurrentProcessSessionId()
        {
            Process currentProcess = Process.GetCurrentProcess();
            return currentProcess.SessionId;
        }
        public static int generateSessionPort(int portPrefix, int sessionIdSuffix, int defaultPort)
        {
            int sessionId = GetCurrentProcessSessionId();
            if (sessionId < 0)
            {
                return defaultPort;
            }
            else
            {
                // The port is the prefix's digits followed by the session id left-padded with
                // zeros; e.g. prefix 80, width 3, session 1 gives 80001. A session id longer than
                // the width is not cut.
                return int.Parse(portPrefix.ToString() + sessionId.ToString().PadLeft(sessionIdSuffix, '0'));
            }
        }
        public static string ParseSessionIpcUrl(string ipcUrl)
        {
            if (ipcUrl == null || ipcUrl.Length == 0)
            {
                return ipcUrl;
            }

            if (ipcUrl.StartsWith("ipc://") == false)
            {
                return ipcUrl;
            }

            String portString = ipcUrl.Substring("ipc://".Length);
            String memoryName = portString.Substring(0, portString.IndexOf("/"));
            String memoryPath = portString.Substring(portString.IndexOf("/"));
            memoryName = ParseSessionIpcPort(memoryName);
            return "ipc://" + memoryName + memoryPath;
        }
        public static string ParseSessionIpcPort(string portname)
        {
            return portname + GetCurrentProcessSessionId().ToString();
        }
    }
}
