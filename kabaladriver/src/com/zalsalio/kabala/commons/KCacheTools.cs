/*
 * Three static dictionaries share one lock: caches holds the plain entries, mycaches holds one
 * dictionary per cache name, and registered holds each name's lifetime. Every public method takes
 * lockObj, and the private helpers find and mycache rely on the caller already holding it. Reads
 * go through find, which removes an expired entry only when it is read. An expired entry therefore
 * stays in memory until it is read, overwritten or removed. A lifetime of zero or less means the
 * entry never expires.
 */
using System;
using System.Collections.Generic;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// In-memory caches whose entries expire. The plain cache gives each entry its own lifetime in
    /// seconds; a named cache (registerCache) gives all its entries the lifetime it was registered
    /// with. An expired entry reads as absent.
    /// </summary>
    public class KCacheTools
    {
        private class Entry
        {
            public object value;
            /// <summary>
            /// Absolute local time at which find starts treating the entry as gone;
            /// DateTime.MaxValue marks an entry that never expires.
            /// </summary>
            public DateTime expires;
        }

        private static Object lockObj = new Object();
        private static Dictionary<string, Entry> caches = new Dictionary<string, Entry>();
        private static Dictionary<string, int> registered = new Dictionary<string, int>();
        private static Dictionary<string, Dictionary<string, Entry>> mycaches = new Dictionary<string, Dictionary<string, Entry>>();

        /// <summary>
        /// A null cache or key returns null, so an unregistered name or a null key reads as absent
        /// instead of throwing. An entry whose expiry is now or earlier is removed from the
        /// dictionary and also reads as absent.
        /// </summary>
        private static Entry find(Dictionary<string, Entry> cache, string key)
        {
            Entry entry;
            if (cache == null || key == null || !cache.TryGetValue(key, out entry))
            {
                return null;
            }
            if (entry.expires <= DateTime.Now)
            {
                cache.Remove(key);
                return null;
            }
            return entry;
        }

        /// <summary>
        /// Example: seconds 60 at 12:00:00 gives an expiry of 12:01:00; seconds 0 or negative gives
        /// DateTime.MaxValue, which find never reaches.
        /// </summary>
        private static Entry newEntry(object value, int seconds)
        {
            return new Entry() { value = value, expires = seconds > 0 ? DateTime.Now.AddSeconds(seconds) : DateTime.MaxValue };
        }

        public static void registerCache(string name, int seconds)
        {
            lock (lockObj)
            {
                // Registering a name again changes only the lifetime of entries set afterwards.
                // Stored entries keep their expiry, and the existing dictionary is kept.
                registered[name] = seconds;
                if (!mycaches.ContainsKey(name))
                {
                    mycaches[name] = new Dictionary<string, Entry>();
                }
            }
        }

        public static bool containsCache(string key)
        {
            lock (lockObj)
            {
                return find(caches, key) != null;
            }
        }

        public static object getCache(string key)
        {
            lock (lockObj)
            {
                Entry entry = find(caches, key);
                return entry == null ? null : entry.value;
            }
        }

        public static void setCache(string key, object value, int seconds)
        {
            lock (lockObj)
            {
                caches[key] = newEntry(value, seconds);
            }
        }

        public static void removeCache(string key)
        {
            lock (lockObj)
            {
                caches.Remove(key);
            }
        }

        private static Dictionary<string, Entry> mycache(string name)
        {
            Dictionary<string, Entry> cache;
            mycaches.TryGetValue(name, out cache);
            return cache;
        }

        public static bool containsMyCache(string name, string key)
        {
            lock (lockObj)
            {
                return find(mycache(name), key) != null;
            }
        }

        public static object getMyCache(string name, string key)
        {
            lock (lockObj)
            {
                Entry entry = find(mycache(name), key);
                return entry == null ? null : entry.value;
            }
        }

        /// <summary>
        /// Entries of a name that was never registered do not expire.
        /// </summary>
        public static void setMyCache(string name, string key, object value)
        {
            lock (lockObj)
            {
                if (!mycaches.ContainsKey(name))
                {
                    mycaches[name] = new Dictionary<string, Entry>();
                }
                int seconds;
                // For a name that was never registered, TryGetValue leaves seconds at 0, which
                // newEntry turns into no expiry.
                registered.TryGetValue(name, out seconds);
                mycaches[name][key] = newEntry(value, seconds);
            }
        }

        public static void removeMyCache(string name, string key)
        {
            lock (lockObj)
            {
                Dictionary<string, Entry> cache = mycache(name);
                if (cache != null)
                {
                    cache.Remove(key);
                }
            }
        }
    }
}
