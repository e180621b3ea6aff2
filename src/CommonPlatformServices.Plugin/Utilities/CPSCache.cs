using System;
using System.Collections.Concurrent;

using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public static class CpsCache
    {
        private static readonly ConcurrentDictionary<(string, int, FanState?), object> _cacheMapFan = new();
        private static readonly ConcurrentDictionary<(string, uint), object> _cacheMapBattery = new();

        /// <summary>
        /// Fan entries have no expiry. They stay until one of the Clear methods runs.
        /// </summary>
        internal static T CacheGetOrAdd<T>(this IFan f, (string, int, FanState?) key, Func<(string name, int index, FanState? state), object> valueFactory)
        {
            if (_cacheMapFan.TryGetValue(key, out object value))
            {
                return (T)value;
            }

            T v = (T)valueFactory(key);
            // Null results are never cached, so the factory runs again on the next call.
            if (v != null)
            {
                // If two callers race on the same key, TryAdd keeps the first value, but each
                // caller still returns its own.
                _cacheMapFan.TryAdd(key, v);
            }
            return v;
        }

        /// <summary>
        /// Retrieves a value from the battery cache if it exists and is not expired.
        /// If the value is not found or expired, it invokes the provided factory to get a new value,
        /// updates the cache, and returns the new value. Battery data retrieval time is also updated.
        /// </summary>
        /// <typeparam name="T">The expected type of the cached value.</typeparam>
        /// <param name="b">The battery instance the cache update is made for.</param>
        /// <param name="key">The cache key, a tuple of (string, uint).</param>
        /// <param name="valueFactory">
        /// A factory function that produces a new value when needed, receives the key.
        /// </param>
        /// <param name="expiryInterval">Expiry interval in milliseconds (default: BatteryDataExpiryInterval).</param>
        /// <returns>The cached or newly created value of type T.</returns>
        internal static T CacheGetOrUpdate<T>(IBattery b, (string, uint) key, Func<(string deviceName, uint designCapacity), object> valueFactory, int expiryInterval = BatteryDataExpiryInterval)
        {
            // Try to return the cached value if it exists and is not expired
            if (!IsCacheExpired(key, expiryInterval) && _cacheMapBattery.TryGetValue(key, out object value))
            {
                return (T)value;
            }

            // Generate a new value using the factory function and cache as needed
            T v = (T)valueFactory(key);
            if (v != null)
            {
                CacheUpdate(b, key, v);
            }

            return v;
        }

        private static bool IsCacheExpired((string, uint) key, int expiryInterval)
        {
            // A key with no recorded tick counts as expired. Otherwise the age is the tick
            // difference: stored 5000, now 5999, interval 1000 gives 999, still fresh; at 6000 it
            // expires.
            return !_lastBatteryDataRetrievalTick.TryGetValue(key, out int tick) || (Environment.TickCount - tick) >= expiryInterval;
        }

        internal static void CacheUpdate(IBattery b, (string, uint) key, object value)
        {
            _cacheMapBattery.AddOrUpdate(key, value, (k, v) => value);
            // Each write restarts the expiry window for this key.
            _lastBatteryDataRetrievalTick[key] = Environment.TickCount;
        }

        public static void Clear(Type ProviderType)
        {
            // IFan is checked first, so a type implementing both interfaces clears only the fan
            // cache.
            if (typeof(IFan).IsAssignableFrom(ProviderType))
            {
                _cacheMapFan.Clear();
            }
            else if (typeof(IBattery).IsAssignableFrom(ProviderType))
            {
                _cacheMapBattery.Clear();
            }
            else
            {
                // Other provider types leave both caches untouched.
                return;
            }
        }

        public static void Clear()
        {
            _cacheMapFan.Clear();
            _cacheMapBattery.Clear();
        }

        public const int BatteryDataExpiryInterval = 1000; // Indicates a maximum 1-second (expired) lifetime of battery data (i.e. current/ERate)
        private static readonly ConcurrentDictionary<(string, uint), int> _lastBatteryDataRetrievalTick = new();
    }
}
