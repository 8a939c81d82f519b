using System;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Progress of one queued sync document, kept in FileJob's progress cache and shown in the
    /// main page's queue list.
    /// </summary>
    public class Progress
    {
        public const int STATUS_WAIT = 0;
        public const int STATUS_TRANSFER = 1;

        public string local { get; set; }
        public string space { get; set; }
        public string speed { get; set; }
        public long readsize { get; set; }
        public long totalsize { get; set; }
        public long time { get; set; }
        public int percent { get; set; }
        public int status { get; set; }
    }
}
