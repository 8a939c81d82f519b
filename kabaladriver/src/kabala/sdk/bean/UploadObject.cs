using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean
{
    public class UploadObject
    {
        public string uptoken { get; set; }

        public string upmethod { get; set; }

        public string httpurl { get; set; }

        public Dictionary<string, string> httpheaders { get; set; }

        public Dictionary<string, string> httpmultiforms { get; set; }

        /// <summary>
        /// Part number and size limits are strings and are not parsed in this class.
        /// </summary>
        public string partnumber { get; set; }

        public string partminsize { get; set; }

        public string partmaxsize { get; set; }

        public string datasrv { get; set; }

        public string expiredtime { get; set; }

        /// <summary>
        /// Key names are fixed in this method, not taken from the properties. A new property
        /// appears in the output only if it is added here as well.
        /// </summary>
        public override string ToString()
        {
            Dictionary<string, object> hashMap = new Dictionary<string, object>();
            hashMap.Add("uptoken", uptoken);
            hashMap.Add("upmethod", upmethod);
            hashMap.Add("httpurl", httpurl);
            hashMap.Add("httpmultiforms", httpmultiforms);
            hashMap.Add("httpheaders", httpheaders);
            hashMap.Add("partmaxsize", partmaxsize);
            hashMap.Add("partminsize", partminsize);
            hashMap.Add("partnumber", partnumber);
            hashMap.Add("expiredtime", expiredtime);
            hashMap.Add("datasrv", datasrv);
            return KJsonTools.Map2Json(hashMap);
        }
    }
}
