using System;
using System.Collections.Generic;

internal sealed class EntryCache
{
    /// <summary>
    /// Created on first use; keys match through CacheConfig's own equality and hash code.
    /// </summary>
    private Dictionary<CacheConfig, BlockCache> entries;

    private object syncRoot = new object();

    internal BlockCache GetOrCreateEntry(CacheConfig config)
    {
        if (config == null)
        {
            throw new ArgumentNullException();
        }
        // The lock makes creation and the check-then-add one step, so concurrent callers with
        // equal configs share one BlockCache.
        lock (syncRoot)
        {
            if (entries == null)
            {
                entries = new Dictionary<CacheConfig, BlockCache>();
            }
            // On a miss, the new cache is stored before returning.
            if (!entries.TryGetValue(config, out var cache))
            {
                cache = new BlockCache(config);
                entries[config] = cache;
            }
            return cache;
        }
    }
}
