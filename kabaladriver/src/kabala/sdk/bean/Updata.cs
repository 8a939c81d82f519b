using System;

namespace kabala.sdk.bean
{
    public class Updata
    {
        /// <summary>
        /// Here partnumber and partsize are long, whereas UploadObject keeps its part fields as
        /// strings.
        /// </summary>
        public string uptoken { get; set; }

        public long partnumber { get; set; }

        public String partmd5 { get; set; }

        public long partsize { get; set; }
    }
}
