/*
 * Maps strings to bucket indexes by taking a number modulo CacheManager.GetScaledShardCount().
 */
using System;
using Caching.Engine;

namespace Hashing {
    /// <summary>
    /// Maps keys and client IDs to cache buckets.
    /// </summary>
    internal static class KeyHashing {
        internal static int HashKey(string key) {
            if (string.IsNullOrEmpty(key))
                return (0);
            int length = key.Length;
            // E.g. "abc" sums 97+99+98 = 294 before the modulo, "ab" uses only 97+98, and "a"
            // counts its one character twice.
            int hash = key[0] + key[length - 1];
            if (length > 2)
                hash += key[1];
            return (hash % CacheManager.GetScaledShardCount());
        }

        internal static int GetBucketIndex(string id) {
            int index = 0;
            // Reads characters 3 to 5 as a number, e.g. "abc042x" gives 42; a null, short or
            // non-numeric id falls back to 0.
            try {
                index = Convert.ToInt16(id.Substring(3, 3));
            } catch (Exception) { }
            return (index % CacheManager.GetScaledShardCount());
        }
    }
}
