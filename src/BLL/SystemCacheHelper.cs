/*
 * Wraps one process-wide MemoryCache: SetCache stores a value with absolute or sliding expiry, and
 * GetByCache reads it back as the requested type.
 */
using Microsoft.Extensions.Caching.Memory;
using System;

namespace MyHR.AlDd.Class
{
    /// <summary>
    /// 进程内缓存
    /// </summary>
    public class SystemCacheHelper
    {
        private static readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public static T GetByCache<T>(string key)
        {
            // A missing key and a value of another type both give default(T), for example null for
            // a string, so a caller cannot tell the two cases apart.
            return _cache.TryGetValue(key, out object value) && value is T ? (T)value : default(T);
        }

        /// <param name="isAbsolute">true：写入后 minutes 分钟过期；false：minutes 分钟未读取过期</param>
        public static void SetCache(string key, object value, bool isAbsolute, int minutes)
        {
            MemoryCacheEntryOptions options = new MemoryCacheEntryOptions();
            if (isAbsolute)
            {
                options.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(minutes);
            }
            else
            {
                options.SlidingExpiration = TimeSpan.FromMinutes(minutes);
            }
            _cache.Set(key, value, options);
        }
    }
}
