/*
 * Plain data holders for a logged-in session. They carry user and tenant identity, the timezone,
 * an access key with its timing values, and the list of spaces with their API endpoints and roots.
 * Only the ToString overrides add behavior, for logging.
 */
using System;
using System.Collections.Generic;

namespace kabala.sdk
{
    public class Session
    {
        public Dictionary<string, Object> ext { get; set; }

        public string userid { get; set; }

        public string username { get; set; }

        public string tenantid { get; set; }

        public string timezone { get; set; }

        public SessionAccesskey accesskey { get; set; }

        public List<SessionSpace> spaces { get; set; }

        public string baseapi { get; set; }

        public override string ToString()
        {
            // A null accesskey or a null spaces list adds an empty segment instead of throwing,
            // because the null-conditional result concatenates as an empty string.
            return "accesskey:" + accesskey?.ToString() + ";tenantid:" + tenantid + ";userid:" + userid + ";username:" + username +";spaces:"+spaces?.ToString();
        }
    }

    public class SessionAccesskey
    {
        public string accesskeyid { get; set; }

        public string accesskeysecret { get; set; }

        public string accessdomain { get; set; }

        public long accesskeytime { get; set; }

        public long localtime { get; set; }

        public long expiredtime { get; set; }
    }

    public class SessionSpace
    {
        public string spaceid { get; set; }

        public string spacename { get; set; }

        public string spaceapi { get; set; }

        public string spaceroot { get; set; }

        public string spacetype { get; set; }

        public string spaceflags { get; set; }

        public override string ToString()
        {
            // Serializes the six space fields as one JSON object through ResponseJSON.Map2Json;
            // null fields appear as JSON null.
            var dic = new Dictionary<string, object>();

            dic.Add("spaceid", spaceid);
            dic.Add("spacename", spacename);
            dic.Add("spaceapi", spaceapi);
            dic.Add("spaceroot", spaceroot);
            dic.Add("spacetype", spacetype);
            dic.Add("spaceflags", spaceflags);
            return ResponseJSON.Map2Json(dic);
        }
    }
}
