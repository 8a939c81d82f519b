/*
 * Wraps log4net with one file logger per tag, created on first request and cached for the process.
 * getLogger and newLogger return the cached KLogger or build one. The private constructor picks a
 * log directory, configures a size-rolling UTF-8 file appender in a log4net repository named after
 * the tag, and keeps the resulting ILog. kinfo, kwarn and kerror write a title and then each extra
 * argument as its own entry. The static info, warn and error forward to the default "commons"
 * logger, and print writes the same shape to the console.
 */
using com.zalsalio.kabala.commons;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace commons
{
    public class KLogger
    {
         

        /// <summary>
        /// Serves both as the default tag and as the lock object guarding the loggers cache.
        /// </summary>
        private static string log4tag = "commons";
        private static Dictionary<string, KLogger> loggers = new Dictionary<string, KLogger>();
        private ILog myLogger;


        public static KLogger newLogger(string tagname)
        {
            return newLogger(null, tagname);
        }
        public static KLogger newLogger(string loghome, string logtag)
        {
            lock (log4tag)
            {
                // A logger is built at most once per tag under the lock; this matters because
                // log4net's CreateRepository rejects a repository name that is already in use.
                if (loggers.ContainsKey(logtag) == false || loggers[logtag] == null)
                {
                    loggers[logtag] = new KLogger(loghome, logtag);
                }
                return loggers[logtag];
            }
        }
        public static KLogger getLogger()
        {
            return getLogger(log4tag);
        }
        public static KLogger getLogger(string tagname)
        {
            // This lookup is outside the lock; a miss falls through to newLogger, which checks
            // again under the lock before creating.
            if (loggers != null && loggers.ContainsKey(tagname))
            {
                return loggers[tagname];
            }
            return newLogger(null, tagname);
        }
        private KLogger(string loghome, string logtag)
        {
            // The directory is chosen in this order: the argument, then the log4net.homedir
            // environment variable, then a logs folder beside the executable; the chosen folder is
            // created if absent.
            if (loghome == null || loghome.Length == 0)
            {
                loghome = Environment.GetEnvironmentVariable("log4net.homedir");
            }
            if (loghome == null || loghome.Length == 0)
            {
                loghome = KCommonTools.getExeParentPath() + "/logs";
            }
            if (KFileTools.isDir(loghome) == false)
            {
                KFileTools.createDirs(loghome);
            }

            log4net.Filter.LevelRangeFilter levelFilter = new log4net.Filter.LevelRangeFilter();
            levelFilter.LevelMax = log4net.Core.Level.Info;
            levelFilter.LevelMin = log4net.Core.Level.Error;
            levelFilter.ActivateOptions();

            int currentSessionId = Process.GetCurrentProcess().SessionId;
            int currentProcessId = Process.GetCurrentProcess().Id;

            string nameOflog = "Session" + currentSessionId.ToString() + "[" + currentProcessId.ToString() + "]";
            // The session id separates processes in different Windows sessions; e.g. tag statlogs
            // in session 1 writes <loghome>/statlogs/statlogs_1.log.
            string filenameOflog = logtag + "_" + currentSessionId.ToString() + ".log";

            log4net.Layout.PatternLayout layout = new log4net.Layout.PatternLayout("[%date] [%-5level] %logger -- %message%newline");
            layout.Header = "------------------------------ [" + currentSessionId.ToString() + "][" + currentProcessId.ToString() + "]新的日志会话开始 ------------------------------" + Environment.NewLine;
            layout.Footer = "------------------------------ [" + currentSessionId.ToString() + "][" + currentProcessId.ToString() + "]本次日志会话结束 ------------------------------" + Environment.NewLine;

            log4net.Appender.RollingFileAppender fileFppender = new log4net.Appender.RollingFileAppender();
            fileFppender.AppendToFile = true;
            fileFppender.Encoding = Encoding.UTF8;
            fileFppender.MaxFileSize = 10L * 1024L * 1024L * 1024L;
            fileFppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            fileFppender.MaxSizeRollBackups = 100;
            fileFppender.MaximumFileSize = "10MB";
            fileFppender.StaticLogFileName = true;
            fileFppender.File = loghome + "/" + logtag + "/" + filenameOflog;
            fileFppender.ImmediateFlush = true;
            // MinimalLock holds the file open only while writing, so several processes in one
            // session can append to the same file, and ImmediateFlush writes each entry at once.
            fileFppender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            fileFppender.Name = nameOflog;

            fileFppender.Layout = layout;
            fileFppender.ActivateOptions();

            var repo = log4net.LogManager.CreateRepository(logtag);
            log4net.Config.BasicConfigurator.Configure(repo, fileFppender);
            // The logger name carries the session and process id, so each entry's %logger field
            // shows which process wrote it.
            myLogger = log4net.LogManager.GetLogger(repo.Name, nameOflog);

        }

        public static void printCallStack()
        {
            string source = null;
            StackTrace st = new StackTrace(true);
            StackFrame[] sfs = st.GetFrames();
            for (int i = 0; i < sfs.Length; i++)
            {
                // Each frame adds its file, declaring type, method and line; file name and line
                // are filled only when debug symbols are available.
                source += "\r\n FileName=" + sfs[i].GetFileName() + " fullname=" + sfs[i].GetMethod().DeclaringType.FullName + " function=" + sfs[i].GetMethod().Name + " FileLineNumber=" + sfs[i].GetFileLineNumber();
            }
            Console.WriteLine(source);
        }

        public static void info(string title, params object[] info)
        {
            getLogger().kinfo(title, info);
        }

        public static void warn(string title, params object[] info)
        {
            getLogger().kwarn(title, info);
        }

        public static void error(Exception e, params object[] info)
        {
            getLogger().kerror(e, info);
        }

        public void kinfo(string title, params object[] info)
        {
            if (myLogger == null)
            {
                return;
            }
            // e.g. kinfo("t", a, b) writes three entries: "t", "P_0:a" and "P_1:b".
            myLogger.Info(title);
            if (info != null)
            {
                for (int i = 0; i < info.Length; i++)
                {
                    myLogger.Info("P_" + i + ":" + info[i]);
                }
            }
        }
        public void kwarn(string title, params object[] info)
        {
            if (myLogger == null)
            {
                return;
            }
            myLogger.Warn(title);
            if (info != null)
            {
                for (int i = 0; i < info.Length; i++)
                {
                    myLogger.Warn("P_" + i + ":" + info[i]);
                }
            }
        }
        public void kerror(Exception e, params object[] info)
        {
            if (myLogger == null)
            {
                return;
            }
            // The extra arguments are written before the exception, and no title entry is written.
            if (info != null)
            {
                for (int i = 0; i < info.Length; i++)
                {
                    myLogger.Error("P_" + i + ":" + info[i]);
                }
            }
            myLogger.Error(e);
        }

        public static void print(string title, params object[] info)
        {
            Console.WriteLine(title);
            if (info != null)
            {
                for (int i = 0; i < info.Length; i++)
                {
                    Console.WriteLine("P_" + i + ":" + info[i]);
                }
            }
        }
    }
}
