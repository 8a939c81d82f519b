using System;

namespace commons
{
    /// <summary>
    /// An event channel's handler, registered with KEvent.subscribe under its tag.
    /// </summary>
    public interface KEventInterface
    {
        string eventtag();

        string callback(string eventdatas);
    }
}
