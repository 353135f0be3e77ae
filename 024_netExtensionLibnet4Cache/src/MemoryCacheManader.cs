/*
 * Wraps a System.Runtime.Caching MemoryCache, named by a fresh GUID per instance, with lazy
 * get-or-add lookups that run a factory only on a miss. The synchronous lookups share one lock, so
 * the check and the store happen as a single step. Entries use a sliding expiration, and any
 * IDisposable value is disposed when it leaves the cache. Flush discards the whole cache and
 * builds a new one with the settings that were kept from the constructor.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace netExtensionLib.net4.Cache
{
    public class MemoryCacheManader : IDisposable
    {
        private MemoryCache _cache;
        private readonly object _lock = new object();
        public string Name { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// These limits are stored so Flush can rebuild the cache with the same settings.
        /// </summary>
        private int _magabytes = 128;
        private int _physicalMemoryLimitPercentage = 20;
        private int _pollingInterval = 30;
        public MemoryCacheManader(int magabytes = 128, int physicalMemoryLimitPercentage = 20, int pollingInterval = 30)
        {
            _pollingInterval = pollingInterval;
            _magabytes = magabytes;
            _physicalMemoryLimitPercentage = physicalMemoryLimitPercentage;
            CreateNew(_magabytes, _physicalMemoryLimitPercentage, _pollingInterval);
        }

        private void CreateNew(int magabytes, int physicalMemoryLimitPercentage, int pollingInterval)
        {
            try
            {
                // PollingInterval expects a TimeSpan string, so 30 seconds becomes "00:00:30".
                _cache = new MemoryCache(Name ,new NameValueCollection()
                {
                    { "CacheMemoryLimitMegabytes", magabytes.ToString() },
                    { "PhysicalMemoryLimitPercentage", physicalMemoryLimitPercentage.ToString() },
                    { "PollingInterval", TimeSpan.FromSeconds(pollingInterval).ToString() }
                });
            }
            catch
            {
                // If the configured limits are rejected, the cache falls back to default settings
                // under the same name.
                _cache = new MemoryCache(Name);
            }
        }

        /// <summary>
        /// The factory is awaited outside the lock. The second locked call stores the new value
        /// only if no other caller stored one first; otherwise the earlier stored value is
        /// returned.
        /// </summary>
        public async Task<T> GetOrAddGetAsync<T>(string key, TimeSpan lifeSpan,
            bool increaseLifespan,
            Func<Task<T>> getItemDelegate) where T : class
        {
            var result = GetOrAddGetClass<T>(key, lifeSpan, increaseLifespan, null); // get old value
            if (result == null)
            {
                result = await getItemDelegate();
                var newValue = result; // hacky, but iam lazy
                result = GetOrAddGetClass(key, lifeSpan, increaseLifespan, () => newValue);
            }

            return result;
        }

        public T GetOrAddGetClass<T>(
            string key,
            TimeSpan lifeSpan,
            bool increaseLifespan,
            Func<T> getItemDelegate) where T : class
        {
            // The factory runs while the lock is held, so a slow factory blocks every other locked
            // lookup.
            lock (_lock)
            {
                try
                {
                    var item = Get(key);
                    if (item != null)
                        return (T)item;

                    var result = getItemDelegate?.Invoke();
                    if (result == null)
                        return null;

                    Set(key, lifeSpan, result);
                    return result;
                }
                catch
                {
                    // Any exception, including a failed cast of a stored value to T, yields null.
                    return default(T);
                }
            }
        }

        public T GetOrAddGet<T>(string key, TimeSpan lifeSpan, bool increaseLifespan, Func<T> getItemDelegate)
        {
            lock (_lock)
            {
                try
                {
                    var item = Get(key);
                    if (item != null)
                        return (T)item;

                    // Unlike GetOrAddGetClass, the delegate is invoked without a null check. A
                    // null delegate throws, and the catch returns default(T).
                    var result = getItemDelegate();
                    if (result == null)
                        return default(T);

                    Set(key, lifeSpan, result);
                    return result;
                }
                catch
                {
                    return default(T);
                }
            }
        }

        public void Set(string key, TimeSpan lifeSpan, object value)
        {
            // With sliding expiration, each read resets the timer, so a 5-minute lifespan expires
            // only after 5 minutes without access. NotRemovable keeps memory pressure from
            // evicting the entry.
            _cache.Set(key, value, new CacheItemPolicy()
            {
                SlidingExpiration = lifeSpan,
                Priority = CacheItemPriority.NotRemovable,
                RemovedCallback = CacheRemovedCallback,
            });
        }

        public void CacheRemovedCallback(CacheEntryRemovedArguments args)
        {
            try
            {
                // Disposal swallows any exception so the cache's removal path is not interrupted.
                if (args.CacheItem.Value is IDisposable disposable)
                    disposable.Dispose();
            }
            catch
            {

            }
        }

        public void Clear()
        {
            Flush();
        }

        public object Get(string key)
        {
            return _cache.Get(key);
        }

        public void RemoveItem(string key)
        {
            if (_cache.Contains(key))
                _cache.Remove(key);
        }

        public void Flush()
        {
            try
            {
                // Disposing the old cache fires removal callbacks for its entries. Any error is
                // swallowed, so the cache may not be rebuilt.
                _cache?.Dispose();
                CreateNew(_magabytes, _physicalMemoryLimitPercentage, _pollingInterval);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Unlike Flush, no new cache is created, so later calls use the disposed instance.
            _cache?.Dispose();
        }

    }

}
