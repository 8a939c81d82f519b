using kabaladriver.dokan;
using kabaladriver.filesync;
using System;

namespace kabaladriver.Tests
{
    /// <summary>
    /// The main window's start-up after a login as alice, once per process, on databases of its
    /// own: the sync engine (FileSync, FileJob), then DokanCtrl.DokanInit, whose failure is logged
    /// and passed over (under Mono it stops at DokanWritelog.Init's WMI watcher, elsewhere at the
    /// mount for want of the driver). The minute timer's full compare is held off, as it would run
    /// in the middle of a test; the tests start compares themselves.
    /// </summary>
    static class TestProgram
    {
        public static string Database { get; private set; }

        public static void Start()
        {
            TestServer.Login("alice");
            if (Database != null)
            {
                return;
            }
            Database = TestServer.NewDir();
            Environment.SetEnvironmentVariable("sqlite.data.home", Database);
            Environment.SetEnvironmentVariable("leveldb.data.home", Database + "/leveldb");
            FileSync.Startup();
            FileSync.syncTaskRunning = true;
            FileJob.Startup();
            try
            {
                DokanCtrl.DokanInit();
            }
            catch (Exception)
            {
            }
        }
    }
}
