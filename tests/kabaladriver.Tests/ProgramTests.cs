/*
 * Starts kabaladriver.exe under mono from the exe folder and checks its command-line jobs, its
 * single running copy reached over IPC, the bootstart setting, config.xml loading and the shipped
 * language files. Run starts each process with redirected input and output, and ServiceAnswers
 * polls the IPC defaultService until a call returns; LoginTests also calls both. Tests that start
 * a copy end it in finally, by doExit or Kill, and tests that change KParam, bootstart or the
 * language restore them.
 */
using com.zalsalio.kabala.commons;
using commons;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The program's start and its command-line jobs, run as the user runs them: kabaladriver.exe
    /// under Mono, beside the tests.
    /// </summary>
    public class ProgramTests
    {
        internal static Process Run(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "kabaladriver.exe " + args);
            info.WorkingDirectory = KCommonTools.getExeParentPath();
            info.UseShellExecute = false;
            // Input and output are redirected so the child does not use the test runner's console.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        static IPCDefaultService Service()
        {
            // Builds a remoting proxy for the session-specific defaultService URL; getting the
            // proxy does not contact the program, only a call on it does.
            return (IPCDefaultService)Activator.GetObject(typeof(IPCDefaultService), KWinSession.ParseSessionIpcUrl("ipc://kabaladriver/defaultService"));
        }

        /// <summary>
        /// Returns true on the first activeWindow call that does not throw; each failure waits 200
        /// ms, so the default 100 tries wait up to about 20 seconds before returning false.
        /// </summary>
        internal static bool ServiceAnswers(int tries = 100)
        {
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    Service().activeWindow();
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(200);
                }
            }
            return false;
        }

        static void SetBootstart(string value)
        {
            // Writes the bootstart flag straight into the user XML file.
            KXmlTools.setElement(ConfigManager.getKUserPath(), "/kabala/driver/bootstart", value);
        }

        [Fact]
        public void CommandsReachTheRunningCopyOverIpc()
        {
            // With bootstart off only the copies started here run.
            SetBootstart("false");
            Process first = Run("");
            try
            {
                Assert.True(ServiceAnswers());
                // A start with openWindow exits 0 after the running copy answers, and a plain
                // second start also exits while the first keeps running.
                Process open = Run("openWindow");
                Assert.True(open.WaitForExit(30000));
                Assert.Equal(0, open.ExitCode);
                Process second = Run("");
                Assert.True(second.WaitForExit(30000));
                Assert.False(first.HasExited);

                // doExit sent from a new process ends the first copy.
                Assert.True(Run("doExit").WaitForExit(30000));
                Assert.True(first.WaitForExit(30000));
            }
            finally
            {
                // Kills the first copy if doExit did not end it, so no copy outlives the test.
                if (!first.HasExited)
                {
                    first.Kill();
                }
            }
        }

        [Fact]
        public void BootstartStartsOnlyWhenTurnedOn()
        {
            SetBootstart("false");
            // With the flag off the bootstart job exits by itself; with it on the process stays up
            // and serves IPC.
            Process off = Run("bootstart");
            Assert.True(off.WaitForExit(30000));
            SetBootstart("true");
            Process on = Run("bootstart");
            try
            {
                Assert.True(ServiceAnswers());
                Assert.False(on.HasExited);
            }
            finally
            {
                // The flag is reset before Kill so later bootstart runs start with it off.
                SetBootstart("false");
                on.Kill();
                on.WaitForExit(10000);
            }
        }

        [Fact]
        public void ConfigXmlSetsTheParams()
        {
            string dir = TestServer.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // The file sets server, jobthreadcount 7 and, under the tag spelled lauguage, the
            // language; partsize 0 leaves KParam.PartSize as it was.
            File.WriteAllText(Path.Combine(dir, "config", "config.xml"),
                "<kabala><protocol>http://</protocol><server>10.0.0.1:80</server><partsize>0</partsize><jobthreadcount>7</jobthreadcount><lauguage>en_us</lauguage></kabala>");
            // Kept so finally can put back the values held before, after initParam() reloads the
            // defaults.
            int partSize = KParam.PartSize, jobs = KParam.JobThreadCount;
            string language = KParam.DefaultLanguage;
            try
            {
                KParam.initParam(dir);
                Assert.Equal("10.0.0.1:80", KParam.DefaultServer);
                Assert.Equal(partSize, KParam.PartSize);
                Assert.Equal(7, KParam.JobThreadCount);
                Assert.Equal("en_us", KParam.DefaultLanguage);
            }
            finally
            {
                KParam.initParam();
                KParam.PartSize = partSize;
                KParam.JobThreadCount = jobs;
                KParam.DefaultLanguage = language;
            }
        }

        [Fact]
        public void EachShippedLanguageFileAnswersTheSameKeys()
        {
            KParam.initParam();
            KLanguage.initLanguage(KParam.DefaultLanguage);
            // The default is zh_cn, written with an underscore; the hyphenated "zh-cn" throws.
            Assert.Equal("zh_cn", KLanguage.getCurrentLanage());
            Assert.Equal("卡巴拉云盘", KLanguage.getValue("k.drivername"));
            // The k.1025 message carries the argument given with the key.
            Assert.Contains("KLog.zip", KLanguage.getValue("k.1025", "KLog.zip"));
            Assert.Throws<Exception>(() => KLanguage.initLanguage("zh-cn"));
            List<string> exits = new List<string>();
            try
            {
                foreach (string[] language in KLanguage.getLanguages())
                {
                    KLanguage.initLanguage(language[0]);
                    // Each language map must hold exactly the zh_cn keys, compared sorted so their
                    // order in the file does not matter.
                    Assert.Equal(KLanguage.LanguagesMap["zh_cn"].Keys.OrderBy(k => k), KLanguage.LanguagesMap[language[0]].Keys.OrderBy(k => k));
                    exits.Add(KLanguage.getValue("k.tray.exit"));
                }
                // The exit labels are checked in the order getLanguages returns the three
                // languages.
                Assert.Equal(new[] { "退出", "結束", "Exit" }, exits);
            }
            finally
            {
                KLanguage.initLanguage("zh_cn");
            }
        }
    }
}
