/*
 * Wraps another distributed cache so that get, put and remove do nothing unless caching is
 * switched on. The on/off decision is made once, in the constructor, and each operation checks it
 * before forwarding to the wrapped provider.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Cache;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.CacheProvider
{
    public sealed class DistributedCacheProviderDecorator : IDistributedCacheProvider
    {
        private readonly IDistributedCacheProvider _cacheProvider;
        private readonly bool _useCache;

        public DistributedCacheProviderDecorator()
        {
            _useCache = false;
            _cacheProvider = null;
        }

        public DistributedCacheProviderDecorator(IScanArgumentsProvider scanArgumentsProvider, IDistributedCacheProvider cacheProvider)
        {
            // Read only once, so a later change to EnableCache in the scan arguments does not
            // reach an existing instance. A null inner provider forces the cache off.
            _useCache = scanArgumentsProvider.GetScanArguments().EnableCache && cacheProvider != null;
            _cacheProvider = cacheProvider;
        }

        public Task<T> GetValue<T>(string key)
        {
            if (!_useCache || _cacheProvider == null)
            {
                // With caching off, a read looks like a miss: default(T), which is null for
                // reference types and 0 for an int.
                return Task.FromResult(default(T));
            }

            return _cacheProvider.GetValue<T>(key);
        }

        public Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
        {
            if (!_useCache || _cacheProvider == null)
            {
                return Task.FromResult(false);
            }

            return _cacheProvider.PutValue(key, value, keyExpirationTime);
        }

        public Task<bool> RemoveKey(string key)
        {
            if (!_useCache || _cacheProvider == null)
            {
                return Task.FromResult(false);
            }

            return _cacheProvider.RemoveKey(key);
        }
    }
}
