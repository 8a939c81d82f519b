using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean
{
    public class Version
    {
        public string datahash { get; set; }
        public long datasize { get; set; }
        public string vuser { get; set; }
        public string showversion { get; set; }
        public long vtime { get; set; }
        public long version { get; set; }
        public Dictionary<string, string> vmeta { get; set; }

        /// <summary>
        /// Falls back to the numeric version when showversion is null or empty. For example,
        /// version 3 gives "3".
        /// </summary>
        public string getShowVersion()
        {
            if (null == this.showversion || this.showversion.Length == 0)
            {
                return this.version.ToString();
            }
            return showversion;
        }

        /// <summary>
        /// Lower-case toString does not override object.ToString. String concatenation and
        /// ToString() still give the type name, so this must be called by name.
        /// </summary>
        public String toString()
        {
            Dictionary<string, object> hashMap = new Dictionary<string, object>();
            hashMap.Add("version", version);
            hashMap.Add("vuser", vuser);
            hashMap.Add("vtime", vtime);
            hashMap.Add("datahash", datahash);
            hashMap.Add("showversion", showversion);
            hashMap.Add("datasize", datasize);
            hashMap.Add("vmeta", vmeta);
            return KJsonTools.Map2Json(hashMap);
        }
    }
}
