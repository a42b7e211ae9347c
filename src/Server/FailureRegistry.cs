using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Caching.Engine;
using IxriLin.Caching;

namespace Server
{
    /// <summary>
    /// The server objects of each client, kept in CacheManager under clientId + DecryptString(19352) + key.
    /// </summary>
    internal static class FailureRegistry
    {
        /// <summary>
        /// Client keys whose objects UnregisterClient removes on its next run.
        /// </summary>
        internal static List<string> PendingRemovals = new List<string>();

        /// <summary>
        /// Client keys whose objects threw while being disposed.
        /// </summary>
        internal static List<string> disposeNeeded = new List<string>();

        /// <summary>
        /// Drops (and disposes) the objects stored earlier under a client id that is being
        /// connected, so the objects stored next start from an empty set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveObjects(string clientId)
        {
            CacheManager.RemoveKey(clientId);
        }

        /// <summary>
        /// Stores a server object the client may call, under its key; with overwrite unset an
        /// object already stored under that key is kept. The objects go with the client when it
        /// is unregistered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StoreObject(string key, ref object value, string clientId, bool overwrite)
        {
            if (!overwrite && CacheManager.caches[Hashing.KeyHashing.GetBucketIndex(clientId)].ContainsKey(clientId + Licensing2.NativeHelper.DecryptString(19352) + key))
            {
                return;
            }
            CacheManager.InsertSliding(clientId, key, value, PCache.NoSlidingExpiration);
        }
    }
}
