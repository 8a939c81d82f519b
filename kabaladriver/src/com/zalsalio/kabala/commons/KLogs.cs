/*
 * Static logging front end: info and error forward to the "applogs" KLogger, and printCallStack
 * writes the current stack to the console.
 */
using commons;

namespace com.zalsalio.kabala.commons
{
    using System;
    using System.Diagnostics;

    public class KLogs
    {
        public static void printCallStack()
        {
            string stackstr = null;
            // true asks for file names and line numbers, which appear only when symbol files are
            // present; the first frame is printCallStack itself.
            StackTrace stackTrace = new StackTrace(true);
            StackFrame[] stackArray = stackTrace.GetFrames();
            for (int i = 0; i < stackArray.Length; i++)
            {
                stackstr += "\r\n FileName=" + stackArray[i].GetFileName() + " fullname=" + stackArray[i].GetMethod().DeclaringType.FullName + " function=" + stackArray[i].GetMethod().Name + " FileLineNumber=" + stackArray[i].GetFileLineNumber();
            }
            Console.WriteLine(stackstr);
        }




        /// <summary>
        ///     kinfo
        /// </summary>
        /// <param name="info"></param>
        public static void info(string title, params object[] info)
        {
            KLogger.getLogger("applogs").kinfo(title, info);
        }

        public static void error(Exception e, params object[] info)
        {
            KLogger.getLogger("applogs").kerror(e,info);
        }
    }
}
