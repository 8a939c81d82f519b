namespace kabala.sdk.bean
{
    /// <summary>
    /// Unlike Version.datasize, the size and expiry here are held as strings.
    /// </summary>
    public class Download
    {
        public string datahash { set; get; }

        public string downname { set; get; }

        public string datasrv { set; get; }

        public string datasize { set; get; }
        
        public string url { set; get; }

        public string expiredtime { set; get; }
    }
}
