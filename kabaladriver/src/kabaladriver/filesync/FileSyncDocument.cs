/*
 * Describes one sync job: the local path and space, the consumer type, an optional destination and
 * destination space, a queue order, two flags, a time and a map of extra parameters. ToString
 * serializes the job to JSON, and the constructor that takes a map reads the same keys back. The
 * task and error tables store documents this way and rebuild them from it. The map constructor
 * does not read time from the map; it takes time as a separate string argument.
 */
using com.zalsalio.kabala.commons;
using System.Collections.Generic;

namespace kabaladriver.filesync
{
    /**
     * 同步对象
     */
    public class FileSyncDocument
    {

        public string id { get; set; }
        public string space { get; set; }
        public string local { get; set; }
        public ConsumerType type { get; set; }
        public string dest { get; set; }
        public string destspace { get; set; }
        public ConsumerOrder order { get; set; }

        public bool flag { get; set; }

        public bool showTray { get; set; }

        public long time { get; set; }

        /// <summary>
        /// Extra parameters that ToString nests as a JSON string under the "param" key.
        /// </summary>
        public Dictionary<string, object> param = new Dictionary<string, object>();

        /// <summary>
        /// New documents get a random id and the default queue order.
        /// </summary>
        public FileSyncDocument() {
            id = KStringTools.randomId();
            order = ConsumerOrder.DefaultOrder;
         }
        public FileSyncDocument(string local,string space,ConsumerType type) {
            this.id = KStringTools.randomId();
            this.local = local;
            this.space = space;
            this.type = type;
            this.order = ConsumerOrder.DefaultOrder;
        }

        /// <summary>
        /// Rebuilds a document from the map that ToString produces, with time supplied by the
        /// caller; getSyncTask passes the row's l_time. With a null map every property keeps its
        /// default, including a null id. flag and showTray compare against "true" ignoring case,
        /// which matches bool.ToString's "True".
        /// </summary>
        public FileSyncDocument(Dictionary<string, object> map, string time)
        {
            if (map != null)
            {
                this.id = KJsonTools.getValue(map, "id");
                this.space = KJsonTools.getValue(map, "space");
                this.local = KJsonTools.getValue(map, "local");
                this.type = (ConsumerType)KStringTools.toInt(KJsonTools.getValue(map, "type"));
                this.dest = KJsonTools.getValue(map, "dest");
                this.destspace = KJsonTools.getValue(map, "destspace");
                this.order = (ConsumerOrder)KStringTools.toInt(KJsonTools.getValue(map, "order"));
                this.flag = KJsonTools.getValue(map, "flag").Equals("true", System.StringComparison.CurrentCultureIgnoreCase);
                this.showTray = KJsonTools.getValue(map, "showTray").Equals("true", System.StringComparison.CurrentCultureIgnoreCase);
                this.time = KStringTools.toLong(time);
            }
        }



        public void addParam(string key,string value) {
            // Dictionary.Add throws when the key already exists.
            param.Add(key,value);
        }

        public string getParam(string key) {
            return KJsonTools.getValue(param,key);
        }

        public override string ToString()
        {
            return KJsonTools.Map2Json(new Dictionary<string, object>
            {
                { "id", id },
                { "space", space },
                { "local", local },
                { "type", (int)type },
                { "dest", dest },
                { "destspace", destspace },
                { "order", (int)order},
                { "flag", flag.ToString()},
                { "showTray",showTray.ToString()},
                { "time",KTimeTools.formatLongTime(time)},
                { "param", KJsonTools.Map2Json(param)}
                
            });
        }

    }

}
