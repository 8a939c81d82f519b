/*
 * Exercises login, the upgrade check and download, saved settings, log export from the tray menu
 * and tray logout against the TestServer helpers and the files the program writes beside its exe.
 * Several tests change shared state, such as the published package, the saved config or an
 * environment variable, and put it back in finally blocks so later tests see the defaults. The
 * upgrade and logout tests start kabaladriver.Tests.exe under mono with a job name as argument, so
 * a path that ends its process runs outside the test runner.
 */
using com.zalsalio.kabala.commons;
using commons;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The login window's jobs, the settings and the tray menu.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// Finds the tray menu entry whose text is the current language's value for key; Single
        /// throws when no entry or more than one entry carries that text, so a key shared by two
        /// items fails the test here.
        /// </summary>
        static ToolStripItem TrayItem(string key)
        {
            TestProgram.Window();
            return com.zalsalio.kabala.commons.Tray.getNotifyIcon().ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == KLanguage.getValue(key));
        }

        [Fact]
        public void LoginSavesTheLoginOrAnswersTheServersMessage()
        {
            // With a wrong password the reply is JSON whose code field parses to 1 and whose text
            // carries the server's message.
            string wrong = LoginControl.doLogin("http://", TestServer.Address, "bob", "nope");
            Assert.Equal(1, int.Parse(KJsonTools.getValue(KJsonTools.Json2Map(wrong), "code")));
            Assert.Contains("invalid user or password", wrong);

            // With the right password the code is the string "0", the session holds the user id,
            // and the login data read back through ConfigManager has the server and the plain
            // password.
            string right = LoginControl.doLogin("http://", TestServer.Address, "bob", TestServer.Password);
            Assert.Equal("0", KJsonTools.getValue(KJsonTools.Json2Map(right), "code"));
            Assert.Equal("bob", kabala.sdk.KabalaSession.session().userid);
            var saved = KJsonTools.Json2Map(new ConfigManager().getLoginData());
            Assert.Equal(TestServer.Address, KJsonTools.getValue(saved, "server"));
            Assert.Equal(TestServer.Password, KJsonTools.getValue(saved, "password"));
            // The password stored in the user XML file differs from the plain one, so the file
            // holds it in another form while getLoginData still returns it readable.
            Assert.NotEqual(TestServer.Password, KXmlTools.getElement(ConfigManager.getKUserPath(), "/kabala/login/password"));
        }

        [Fact]
        public void UpgradeDownloadsTheNewerPackageAndStartsItsInstaller()
        {
            string exeDir = KCommonTools.getExeParentPath();
            string version = new ConfigManager().getKabalaVersion();
            string package = Path.Combine(exeDir, "kabaladiff.exe");
            // Publishing version + ".1" puts one version part above the running version, so the
            // check sees a newer release.
            TestServer.Publish("kabaladriver", version + ".1", package);
            try
            {
                Assert.Equal(KUpgrade.UpgradeModel_Optional, KUpgrade.checkUpgrade(TestServer.Endpoint, "kabaladriver", version));
                string saveFile = KUpgrade.doUpgrade(TestServer.Endpoint, "kabaladriver", version);
                Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(saveFile));
                // The installer log is deleted first so the wait below only ends on a line written
                // by this run's installer start.
                string log = Path.Combine(Path.GetDirectoryName(saveFile), "helper-programs.log");
                File.Delete(log);
                KUpgrade.startUpgradeForInnosetup(saveFile, exeDir);
                TestUi.Until(() => File.Exists(log));
                // The expected line is tab-separated: the started package's file name, then
                // /silent, /suppressmsgboxes and /dir= followed by the install folder passed to
                // startUpgradeForInnosetup.
                Assert.Equal(Path.GetFileName(saveFile) + "\t/silent\t/suppressmsgboxes\t/dir=" + exeDir + Environment.NewLine, File.ReadAllText(log));

                // A forced upgrade at login: on Yes the client starts the installer and ends.
                TestServer.Publish("kabaladriver", version + ".1 " + version + ".1", package);
                File.Delete(log);
                // The version is published twice, so "v.1 v.1" reads as newest v.1 and lowest
                // allowed v.1; the running v is below the lowest, so the login in the child finds
                // a forced upgrade.
                Process child = Process.Start(new ProcessStartInfo("mono", "kabaladriver.Tests.exe LoginControl.asyncLogin " + TestServer.Address) { WorkingDirectory = exeDir, UseShellExecute = false });
                Assert.True(child.WaitForExit(15000));
                // The child must end within 15 seconds without exit code 2, and the installer log
                // must then appear, showing the installer was started before the client ended.
                Assert.NotEqual(2, child.ExitCode);
                TestUi.Until(() => File.Exists(log));
            }
            finally
            {
                // Publishing null removes the package so other tests see no upgrade.
                TestServer.Publish("kabaladriver", null, null);
            }
        }

        [Fact]
        public void CheckUpgradeComparesVersionsPartByPartAsNumbers()
        {
            string package = Path.Combine(KCommonTools.getExeParentPath(), "kabaladiff.exe");
            // With nothing published any version gets UpgradeModel_NO.
            Assert.Equal(KUpgrade.UpgradeModel_NO, KUpgrade.checkUpgrade(TestServer.Endpoint, "kabaladriver", "2.9.1"));
            // "2.10 2.9" reads as the newest then the lowest allowed version: 2.10.0 is current
            // (NO), 2.9.1 is below 2.10 but not below 2.9 (Optional), 2.8.12 is below 2.9 (Force);
            // compared as numbers 10 is above 9, whereas as text "10" would sort before "9".
            TestServer.Publish("kabaladriver", "2.10 2.9", package);
            try
            {
                Assert.Equal(KUpgrade.UpgradeModel_NO, KUpgrade.checkUpgrade(TestServer.Endpoint, "kabaladriver", "2.10.0"));
                Assert.Equal(KUpgrade.UpgradeModel_Optional, KUpgrade.checkUpgrade(TestServer.Endpoint, "kabaladriver", "2.9.1"));
                Assert.Equal(KUpgrade.UpgradeModel_Force, KUpgrade.checkUpgrade(TestServer.Endpoint, "kabaladriver", "2.8.12"));
            }
            finally
            {
                TestServer.Publish("kabaladriver", null, null);
            }
        }

        [Fact]
        public void SettingsAreKeptAndReadAtTheNextStart()
        {
            TestServer.Login("alice");
            ConfigManager config = new ConfigManager();
            // Both settings are JSON strings whose values are all strings, flags included as
            // "true" and "false".
            config.saveConfig("{\"loginafter\":\"2\",\"openexplorer\":\"false\",\"bootstart\":\"true\",\"cachedir\":\"/tmp/kcache\"}");
            config.saveFirstConfig("{\"language\":\"zh_cn\",\"useproxy\":\"false\",\"address\":\"\",\"username\":\"\",\"password\":\"\"}");
            try
            {
                var saved = KJsonTools.Json2Map(config.getConfig());
                Assert.Equal("2", KJsonTools.getValue(saved, "loginafter"));
                Assert.Equal("false", KJsonTools.getValue(saved, "openexplorer"));
                Assert.True(config.isBootstart());
                Assert.Equal("zh_cn", config.getFirstConfig()["language"]);
                // initParam loads the saved settings into KGlobal: cachedir becomes DriverCacheDir
                // and openexplorer "false" clears enableExplorer.
                ConfigManager.initParam();
                Assert.Equal("/tmp/kcache", KGlobal.DriverCacheDir);
                Assert.False(KGlobal.enableExplorer);
            }
            finally
            {
                // Saves the defaults back and reloads them so the globals match for later tests.
                config.saveConfig("{\"loginafter\":\"0\",\"openexplorer\":\"true\",\"bootstart\":\"false\",\"cachedir\":\"\"}");
                ConfigManager.initParam();
            }
        }

        [Fact]
        public void ExportLogsZipsTheLogFiles()
        {
            // As Program.Main sets it before the first log line.
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
            // Writes one log line so a log file exists under the logs folder before the export.
            KLogs.info("export logs test");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The desktop folder is created in case the environment has none, and any old zip is
            // deleted so the open below reads this run's export.
            Directory.CreateDirectory(desktop);
            string zip = Path.Combine(desktop, "KLog.zip");
            File.Delete(zip);
            TrayItem("k.exportlog").PerformClick();
            // The export shows a form that is confirmed through its btn_ok button.
            TestUi.Click("Form", "btn_ok");
            using (ZipFile file = new ZipFile(zip))
            {
                // The zip must hold an entry ending in applogs_ followed by the current process's
                // SessionId and .log.
                Assert.Contains(file.Cast<ZipEntry>(), e => e.Name.EndsWith("applogs_" + Process.GetCurrentProcess().SessionId + ".log"));
            }
        }

        [Fact]
        public void TrayLogoutClearsTheSavedLoginAndStartsANewCopy()
        {
            // Saves a full login for alice, then the child runs the tray's destroy job.
            ConfigManager.saveLoginData("http://", TestServer.Address, "alice", TestServer.Password, "{}");
            Process child = Process.Start(new ProcessStartInfo("mono", "kabaladriver.Tests.exe k.tray.destroy") { WorkingDirectory = KCommonTools.getExeParentPath(), UseShellExecute = false });
            Assert.True(child.WaitForExit(30000));
            try
            {
                // After logout the password is empty while the username stays, and a newly started
                // copy answers on the IPC service.
                Assert.Equal("", ConfigManager.GetLoginPassword());
                Assert.Equal("alice", ConfigManager.GetLoginUsername());
                Assert.True(ProgramTests.ServiceAnswers());
            }
            finally
            {
                // Stops that new copy with doExit, then polls up to 50 rounds, each a single
                // ServiceAnswers try plus a 200 ms sleep, until the service stops answering, so
                // later tests start with no running copy.
                ProgramTests.Run("doExit").WaitForExit(30000);
                for (int i = 0; i < 50 && ProgramTests.ServiceAnswers(1); i++)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
