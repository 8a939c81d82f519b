using System;

namespace kabala.driver
{
    /// <summary>
    /// The remoting service that FileSync.Startup registers for the shell's overlay icons
    /// (iconService, iconServiceUploaded, iconServiceConflict, iconServiceLock). The shell
    /// extension that would call it is not part of this code, so it has no members of its own.
    /// </summary>
    public class IconService : MarshalByRefObject
    {
    }
}
