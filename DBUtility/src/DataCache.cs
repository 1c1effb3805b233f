/*
 * Wraps the process-wide MemoryCache.Default: SetCache stores an object under a key with a
 * per-item expiry, and GetCache reads it back, or gets null once the entry has expired or was
 * never stored.
 */
using System;
using System.Runtime.Caching;

namespace LTP.Common
{
    /// <summary>
    /// 缓存相关的操作类
    /// </summary>
    public class DataCache
    {
        /// <summary>
        /// 获取当前应用程序指定CacheKey的Cache值，没有或已过期时为null
        /// </summary>
        public static object GetCache(string CacheKey)
        {
            return MemoryCache.Default.Get(CacheKey);
        }

        /// <summary>
        /// 设置当前应用程序指定CacheKey的Cache值：slidingExpiration 为零时到 absoluteExpiration 过期，否则闲置该时长后过期
        /// </summary>
        public static void SetCache(string CacheKey, object objObject, DateTime absoluteExpiration, TimeSpan slidingExpiration)
        {
            CacheItemPolicy policy = new CacheItemPolicy();
            // A positive sliding span takes priority; MemoryCache rejects a policy that sets both
            // expiries, so only one of them is set.
            if (slidingExpiration > TimeSpan.Zero)
            {
                policy.SlidingExpiration = slidingExpiration;
            }
            else
            {
                policy.AbsoluteExpiration = absoluteExpiration;
            }
            MemoryCache.Default.Set(CacheKey, objObject, policy);
        }
    }
}
