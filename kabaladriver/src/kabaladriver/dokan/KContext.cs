/*
 * Carries a process id plus an optional set of named values. add creates the dictionary on first
 * use and overwrites an existing key. get returns the value's ToString(), or an empty string when
 * the key or the dictionary is absent.
 */
using System;
using System.Collections.Generic;

namespace kabaladriver.dokan
{
    public class KContext
    {
        /// <summary>
        /// 执行应用
        /// </summary>
        public int processId { get; set; }

        public Dictionary<string, object> param;
        public KContext(int processId)
        {
            this.processId = processId;
        }

        public void add(String key, object value)
        {
            if (param == null)
            {
                param = new Dictionary<string, object>();
            }
            param[key] = value;
        }
        public String get(String key)
        {
            if (param != null && param.ContainsKey(key))
            {
                return param[key].ToString();
            }
            return "";
        }
    }

}
