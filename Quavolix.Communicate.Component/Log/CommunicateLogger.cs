/*
 * Buffers packet traffic per device, keeping one PackageCache for each MN and server identity
 * pair, and only when the CachePackage log setting is on. That flag is read once into a static
 * field, so later config changes are not seen. Write creates a device's cache on first use and
 * pushes the batch into it. Dispose stops the timers of every cache created so far.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Quavolix.Communicate.Component.Log
{
    public  class CommunicateLogger
    {
        private static bool _IsCachePackage = ConfigManager.GetServerConfig().LogInfos.CachePackage;
        private static ConcurrentDictionary<string, PackageCache> _MNPackageCacheDic = new ConcurrentDictionary<string, PackageCache>();

        public static void Write(string serverIdentity, string Mn, string packageType, StringBuffer package)
        {
            if (!_IsCachePackage)
            {
                return;
            }
            // Null or empty batches are dropped before any cache is created, so a device first
            // appears only with real data.
            if (package == null || package.Count == 0)
                return;
            try
            {
                // The key is Mn followed by serverIdentity. If another thread adds the same key
                // first, TryAdd returns false and the indexer below still returns that thread's
                // cache.
                if (!_MNPackageCacheDic.ContainsKey(Mn + serverIdentity))
                {
                    _MNPackageCacheDic.TryAdd(Mn + serverIdentity, new PackageCache() { MN = Mn, ServerIdentity = serverIdentity });
                }

                // Any exception from a cache, including a failed flush inside Push, is swallowed
                // here.
                _MNPackageCacheDic[Mn + serverIdentity].Push(package);
            }
            catch { }
        }

        public static void Dispose()
        {
            try
            {
                foreach(PackageCache cache in _MNPackageCacheDic.Values)
                {
                    cache.Dispose();
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
    }
}
