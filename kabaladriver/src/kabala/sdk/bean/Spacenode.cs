using System;
using System.Collections.Generic;
using System.Linq;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.bean
{
    public class Spacenode
    {
        /// <summary>
        /// 文件电子档的路径 
        /// </summary>
        public string path { get; set; }
        /// <summary>
        /// 显示文件的路径
        /// </summary>
        public string showpath { get; set; }
        /// <summary>
        /// 显示的URL
        /// </summary>
        public string showurl { get; set; }

        /// <summary>
        /// The setter discards its input, so a deserialized value is ignored. The value always
        /// comes from versions[0], or is "" when there are no versions.
        /// </summary>
        public string datahash
        {
            get
            {
                return null == this.versions || this.versions.Count <= 0 ? "" : this.versions[0].datahash;
            }
            set
            {

            }
        }
        /// <summary>
        /// -1 when there are no versions. The setter discards its input, as for datahash.
        /// </summary>
        public long datasize
        {
            get
            {
                return null == this.versions || this.versions.Count <= 0 ? -1 : this.versions[0].datasize;
            }
            set
            { }
        }

        /// <summary>
        /// 上传人
        /// </summary>
        public string cuser { get; set; }

        /// <summary>
        /// 锁定的用户
        /// </summary>
        public string lockuser { get; set; }

        /// <summary>
        /// 锁定时间 
        /// </summary>
        public string locktime { get; set; }

        /// <summary>
        /// 版本列表 
        /// </summary>

        public List<Version> versions { get; set; }

        /// <summary>
        /// 是否是文件
        /// </summary>
        public bool isfile { get; set; }

        /// <summary>
        /// 第一次创建的时间 
        /// </summary>
        public long ctime { get; set; }

        public long cnum { get; set; }

        public List<Meta> metas { get; set; }

        /// <summary>
        /// Uses the name from showpath and falls back to path when showpath is null or empty.
        /// </summary>
        public string getShowName()
        {
            if (null == this.showpath || this.showpath.Length == 0)
            {
                return KFileTools.getName(this.path);
            }
            return KFileTools.getName(this.showpath);
        }

        public string getShowPath()
        {
            if (null == this.showpath || this.showpath.Length == 0)
            {
                return this.path;
            }
            return this.showpath;
        }

        /// <summary>
        /// Takes versions[0].vtime when positive, otherwise ctime. For example, a vtime of 0
        /// returns ctime.
        /// </summary>
        public long getVtime()
        {
            if (null == versions || versions.Count == 0)
            {
                return ctime;
            }
            if (versions[0].vtime > 0)
            {
                return versions[0].vtime;
            }
            return this.ctime;
        }

        /// <summary>
        /// First matching key wins. Returns "" both when nothing matches and when metas is null.
        /// </summary>
        public string getMetaValue(string metaKey)
        {
            if (null != metas)
            {
                foreach (var item in metas)
                {
                    if (metaKey.Equals(item.key))
                    {
                        return item.value;
                    }
                }
            }
            return "";
        }

        public Spacenode()
        {
        }

        /// <summary>
        /// Creates a single version numbered 1, which datahash and datasize then read as
        /// versions[0].
        /// </summary>
        public Spacenode(string path, string datahash, long size)
        {
            this.path = path;
            var firstVersion = new Version();
            firstVersion.version = 1;
            firstVersion.datasize = size;
            firstVersion.datahash = datahash;
            this.versions = new List<Version>();
            versions.Add(firstVersion);
        }

        /// <summary>
        /// The JSON also carries datahash and datasize computed from versions[0].
        /// </summary>
        public string toJson()
        {
            return KJsonTools.ObjectToJson(this);
        }
    }
}
