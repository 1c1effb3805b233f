/*
 * Keeps a process-wide string-keyed cache and a list of strings in static fields with no locking.
 * The LogManage timer replaces both with empty instances in its early-morning window.
 */
using System;
using System.Collections.Generic;

namespace DorbeBex
{
    class CacheHelper
    {
        /// <summary>
        /// 使用Dictionary<string, object>缓存队列
        /// </summary>
        public static Dictionary<string, object> CacheDictionary = new Dictionary<string, object>();
        public static List<string> CacheComID = new List<string>();

        public static void Add(string key, string value)
        {
            if (CacheDictionary.ContainsKey(key))
            {
                // Adding an existing key overwrites its value instead of throwing.
                CacheDictionary[key] = value;
            }
            else
            {
                CacheDictionary.Add(key, value);
            }
        }

        public static string Get(string key)
        {
            // Throws KeyNotFoundException for a missing key, so callers check Exsits first. A
            // stored null comes back as an empty string.
            return Convert.ToString(CacheDictionary[key]);
        }

        public static bool Exsits(string key)
        {
            return CacheDictionary.ContainsKey(key);
        }
    }

}
