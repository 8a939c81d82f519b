// STAND-IN: HookWatcher installs the explorer hook into the running explorer processes. The hook
// is not in this code, so nothing is installed here; the call is only logged. The hook socket's
// jobs are reached by a client that sends the hook's JSON lines to DokanHookSocket.
using com.zalsalio.kabala.commons;

namespace kabaladriver.dokan
{
    class HookWatcher
    {
        public static void insatllexplorers()
        {
            KLogs.info("HookWatcher 资源管理器HOOK不在本代码中,未安装");
        }
    }
}
