/*
 * Pushes transfer progress and debug text into the main window's page by building script calls for
 * KGlobal.mainWindow.invokeJS. Free text goes through EscapeJsString before it is placed in a
 * quoted literal. Adding, moving and finishing a transfer wait for their scripts and hold
 * TransferLock, so those steps reach the page one at a time. Progress refreshes neither wait nor
 * lock. Every method logs exceptions and does not rethrow them.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Text;

namespace kabaladriver
{
    class MainWindowInvoke
    {
        /// <summary>
        /// Held by AddTransfer, MoveToTransferring and FinishTransfer. Combined with their waiting
        /// invokeJS calls, one script finishes before the next of these begins.
        /// </summary>
        private static object TransferLock = new object();

        private static string EscapeJsString(string value)
        {
            if (null == value)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        public static void FreshTransCount()
        {
        }
        public static void FreshTransConfiltCount(Int64 count)
        {
        }
        public static void FreshTransErrorCount(Int64 count)
        {
            try
            {
                // Only these two methods check mainWindow for null; the others rely on the catch
                // to log the failure.
                if (null != KGlobal.mainWindow)
                {
                    // count is appended as a bare number literal, so no escaping is needed.
                    string jsScript = "freshTransErrorCount(" + count.ToString() + ")";
                    KGlobal.mainWindow.invokeJS(jsScript, false);
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        public static void CSharpCallback_Debug(string msg)
        {
            try
            {
                if (null != KGlobal.mainWindow)
                {
                    string jsScript = "CSharpCallback_Debug(\"" + EscapeJsString(msg) + "\")";
                    KGlobal.mainWindow.invokeJS(jsScript, false);
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        public static void AddTransfer(string logid, Int64 total, string local, string space, string type)
        {
            lock (TransferLock)
            {
                try
                {
                    Dictionary<string, Object> paramMap = new Dictionary<string, object>();
                    paramMap.Add("logid", logid);
                    // Only total is formatted for display. The entry starts at 0 percent, an empty
                    // speed and "0 KB" transferred.
                    paramMap.Add("total", KStringTools.formatSize(total));
                    paramMap.Add("local", local);
                    paramMap.Add("space", space);
                    paramMap.Add("type", type);
                    paramMap.Add("percent", 0);
                    paramMap.Add("speed", "");
                    paramMap.Add("transfer", "0 KB");
                    string param = KJsonTools.Map2Json(paramMap);

                    // The JSON is escaped and passed inside single quotes, so the page receives a
                    // string it must parse, not an object.
                    string jsScript = "addTransfer('" + EscapeJsString(param) + "')";
                    KGlobal.mainWindow.invokeJS(jsScript, true);
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }
        }

        public static void MoveToTransferring(string logid)
        {
            lock (TransferLock)
            {
                try
                {
                    string jsScript = "moveToTransferring(\"" + EscapeJsString(logid) + "\")";
                    KGlobal.mainWindow.invokeJS(jsScript, true);
                }
                catch (Exception ex)
                {
                    KLogs.error(ex);
                }
            }
        }

        public static void RefreshThransferData(string logid, Int64 transfer, int percent, string speed)
        {
            try
            {
                string transSize = KStringTools.formatSize(transfer);
                // Three quoted strings and a bare number are built, for example
                // refreshThransferData("a1","12 KB","3 KB/s",42) for logid a1 and percent 42.
                string jsScript = "\"" + EscapeJsString(logid) + "\"";
                jsScript = jsScript + ",\"" + EscapeJsString(transSize) + "\"";
                jsScript = jsScript + ",\"" + EscapeJsString(speed) + "\"";
                jsScript = jsScript + "," + percent;
                string fullScript = "refreshThransferData(" + jsScript + ")";
                KGlobal.mainWindow.invokeJS(fullScript, false);

            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        internal static void FinishTransfer(string logid)
        {
            try
            {
                // A null or empty logid returns without calling the page or taking the lock.
                if (null == logid || logid.Length == 0)
                {
                    return;
                }

                lock (TransferLock)
                {
                    string jsScript = "\"" + EscapeJsString(logid) + "\"";                    
                    string fullScript = "finishTransfer(" + jsScript + ")";
                    KGlobal.mainWindow.invokeJS(fullScript, true);
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }
    }
}
