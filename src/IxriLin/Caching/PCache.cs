/*
 * Keeps keyed values with optional absolute or sliding expiration, in one dictionary of PBox
 * entries per instance. Each instance registers itself under a generated id in one of a fixed set
 * of static partition dictionaries, chosen round-robin. A single one-shot timer walks every
 * partition, registered cache and key, removing entries whose deadline has passed. Reads either
 * refresh a sliding entry or leave it untouched, and removals raise the OnItemRemoved callbacks
 * asynchronously. Entries can also be written to and reloaded from a byte array. Locks are taken
 * on the partition list, a partition dictionary, the item dictionary or a single PBox, and none of
 * these methods holds two of them at once.
 */
using Caching.Engine;
using Comet.Runtime;
using Licensing2;
using Scripting;
using Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Caching;

namespace IxriLin.Caching
{
    public class PCache : IDisposable
    {
        /// <summary>
        /// Sentinels copied from System.Web.Caching.Cache; an entry whose field equals one of them
        /// has no expiration of that kind.
        /// </summary>
        public static readonly TimeSpan NoSlidingExpiration;
        public static readonly DateTime NoAbsoluteExpiration;

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (cacheId == null)
            {
                return;
            }
            Dictionary<string, PCache> dictionary;
            // Locks the partition dictionary itself, the same object the constructor and TimerTick
            // lock, so this removal cannot interleave with a copy of its ids.
            Monitor.Enter(dictionary = partitions[partitionIndex]);
            try
            {
                partitions[partitionIndex].Remove(cacheId);
                if (partitions.Count == 0)
                {
                    CometRuntime.CleanupTimer.Dispose();
                    timerStarted = false;
                }
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
        }
        public static int TimerInterval
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return timerPeriod;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                // Values under 6000 ms are ignored, so setting 5000 keeps the current period (7000
                // by default). A new value takes effect when TimerTick next re-arms the timer, not
                // for a tick already scheduled.
                if (value < 6000)
                {
                    return;
                }
                timerPeriod = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static void OnDomainUnload(object sender, EventArgs e)
        {
            try
            {
                // Raising the suspend flag first makes a running TimerTick pass stop at its next
                // check and dispose the timer instead of re-arming it.
                ClientScriptSender.IsSuspended = true;
                List<Dictionary<string, PCache>> list;
                Monitor.Enter(list = partitions);
                try
                {
                    timerStarted = false;
                    // Errors from disposing the timer, and from the whole handler, are swallowed
                    // so that domain unload is not interrupted.
                    try
                    {
                        CometRuntime.CleanupTimer.Dispose();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    Monitor.Exit(list);
                }
            }
            catch
            {
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public PCache()
        {
            items = new Dictionary<string, PBox>();
            // Interlocked.Add returns the incremented counter, so with 4 shards the first cache
            // gets index 1, then 2, 3, 0, 1 and so on.
            partitionIndex = (int)(Interlocked.Add(ref partitionCounter, 1L) % CacheManager.GetScaledShardCount());
            List<Dictionary<string, PCache>> list;
            Monitor.Enter(list = partitions);
            try
            {
                // The list is filled only by a constructor that finds it empty, with one
                // dictionary per shard; TimerTick indexes partitions using the same shard count.
                if (partitions.Count == 0)
                {
                    for (int i = 0; i < CacheManager.GetScaledShardCount(); i++)
                    {
                        partitions.Add(new Dictionary<string, PCache>());
                    }
                }
            }
            finally
            {
                Monitor.Exit(list);
            }
            Dictionary<string, PCache> dictionary;
            Monitor.Enter(dictionary = partitions[partitionIndex]);
            try
            {
                // The id is a new GUID, a separator and the partition index, so it is distinct
                // across all partitions.
                cacheId = Guid.NewGuid() + NativeHelper.DecryptString(29396) + partitionIndex.ToString();
                partitions[partitionIndex].Add(cacheId, this);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        static PCache()
        {
            NoSlidingExpiration = System.Web.Caching.Cache.NoSlidingExpiration;
            NoAbsoluteExpiration = System.Web.Caching.Cache.NoAbsoluteExpiration;
            partitions = new List<Dictionary<string, PCache>>();
            timerStarted = false;
            timerPeriod = 7000;
            partitionCounter = 0L;
            // The unload handler is registered before the timer is created.
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
            if (!timerStarted)
            {
                timerStarted = true;
                // One-shot timer: it fires once after timerPeriod ms, because the period is -1,
                // and TimerTick must re-arm it.
                CometRuntime.CleanupTimer = new Timer(new TimerCallback(TimerTick), null, timerPeriod, -1);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void TimerTick(object state)
        {
            Thread.Sleep(1);
            for (int i = 0; i < CacheManager.GetScaledShardCount(); i++)
            {
                string[] cacheIds;
                Dictionary<string, PCache> keysPartition;
                // The ids are copied under the partition lock and the lock is released before any
                // work, so constructors and Dispose on this partition are blocked only for the
                // copy.
                Monitor.Enter(keysPartition = partitions[i]);
                try
                {
                    cacheIds = new string[partitions[i].Keys.Count];
                    partitions[i].Keys.CopyTo(cacheIds, 0);
                }
                finally
                {
                    Monitor.Exit(keysPartition);
                }
                for (int j = 0; j < cacheIds.Length; j++)
                {
                    // Checked before each cache and each key; once suspended, the timer is
                    // disposed and the method returns without re-arming, which ends all cleanup.
                    if (ClientScriptSender.IsSuspended)
                    {
                        try
                        {
                            CometRuntime.CleanupTimer.Dispose();
                        }
                        catch
                        {
                        }
                        return;
                    }
                    PCache pCache;
                    Dictionary<string, PCache> lookupPartition;
                    // Looked up again by id because the cache may have been disposed since the
                    // copy; a missing id yields null and is skipped.
                    Monitor.Enter(lookupPartition = partitions[i]);
                    try
                    {
                        partitions[i].TryGetValue(cacheIds[j], out pCache);
                    }
                    finally
                    {
                        Monitor.Exit(lookupPartition);
                    }
                    if (pCache != null)
                    {
                        // GetKeys copies this cache's keys, and each key's box is fetched again
                        // because it may have been removed in the meantime.
                        string[] keys = pCache.GetKeys();
                        for (int k = 0; k < keys.Length; k++)
                        {
                            string key = keys[k];
                            if (ClientScriptSender.IsSuspended)
                            {
                                try
                                {
                                    CometRuntime.CleanupTimer.Dispose();
                                }
                                catch
                                {
                                }
                                return;
                            }
                            PBox pBox;
                            Dictionary<string, PBox> cacheItems;
                            Monitor.Enter(cacheItems = pCache.items);
                            try
                            {
                                pCache.items.TryGetValue(key, out pBox);
                            }
                            finally
                            {
                                Monitor.Exit(cacheItems);
                            }
                            // ExpireItem is called without refresh, so the walk never extends a
                            // sliding entry; the 1 ms sleep follows each actual removal.
                            if (pBox != null && pCache.ExpireItem(key, ref pBox, false))
                            {
                                Thread.Sleep(1);
                            }
                        }
                    }
                }
            }
            // Re-armed only after the whole pass, so the timer never starts a pass while one is
            // running, and each pass begins timerPeriod after the previous one ended.
            CometRuntime.CleanupTimer.Change(timerPeriod, -1);
        }

        /// <summary>
        /// Tests expiry under the box's lock, then removes under the items lock, never holding
        /// both. A sliding entry keeps its deadline in AbsoluteExpiration, so one test, a deadline
        /// at or before now, covers both kinds. With refresh set, a sliding deadline moves to now
        /// plus its window, but only after the test, so an already expired entry is still removed.
        /// Example: with a 5 minute window and a deadline of T+5, a Get at T+3 moves the deadline
        /// to T+8.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal bool ExpireItem(string key, ref PBox box, bool refresh)
        {
            bool expired = false;
            object expiredValue = null;
            PBox lockedBox;
            Monitor.Enter(lockedBox = box);
            try
            {
                if (box.AbsoluteExpiration != PCache.NoAbsoluteExpiration && box.AbsoluteExpiration <= DateTime.Now)
                {
                    expiredValue = box.StoredObject;
                    expired = true;
                }
                if (refresh && box.SlidingExpiration != PCache.NoSlidingExpiration)
                {
                    box.AbsoluteExpiration = DateTime.Now.Add(box.SlidingExpiration);
                }
            }
            finally
            {
                Monitor.Exit(lockedBox);
            }
            if (!expired)
            {
                return false;
            }
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.Remove(key);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            // Each subscriber is started separately with BeginInvoke, so callbacks run on pool
            // threads after this method returns; each gets the key, the value read under the box
            // lock and reason Expired.
            if (OnItemRemoved != null)
            {
                foreach (CachedItemRemovedCallback callback in OnItemRemoved.GetInvocationList())
                {
                    callback.BeginInvoke(key, expiredValue, CachedItemRemovedReason.Expired, null, null);
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the entry out under the items lock and raises callbacks with reason Removed
        /// outside it. Returns the removed value, or null both for a missing key and for a stored
        /// null; a missing key raises no callbacks.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public object Remove(string key)
        {
            PBox pBox;
            object removedValue = null;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.TryGetValue(key, out pBox);
                if (pBox != null)
                {
                    removedValue = pBox.StoredObject;
                    items.Remove(key);
                }
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            if (pBox == null)
            {
                return null;
            }
            if (OnItemRemoved != null)
            {
                foreach (CachedItemRemovedCallback callback in OnItemRemoved.GetInvocationList())
                {
                    callback.BeginInvoke(key, pBox.StoredObject, CachedItemRemovedReason.Removed, null, null);
                }
            }
            return removedValue;
        }

        /// <summary>
        /// Same removal as Remove but raises no callbacks; value is null when the key is missing.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RemoveNoEvent(string key, out object value)
        {
            PBox pBox;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.TryGetValue(key, out pBox);
                if (pBox != null)
                {
                    value = pBox.StoredObject;
                    items.Remove(key);
                }
                else
                {
                    value = null;
                }
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
        }

        /// <summary>
        /// Stores an entry with no expiration of either kind.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Insert(string key, object value)
        {
            Insert(key, value, PCache.NoAbsoluteExpiration, PCache.NoSlidingExpiration);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Insert(string key, object value, TimeSpan slidingExpiration)
        {
            Insert(key, value, PCache.NoAbsoluteExpiration, slidingExpiration);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Insert(string key, object value, DateTime absoluteExpiration)
        {
            Insert(key, value, absoluteExpiration, PCache.NoSlidingExpiration);
        }

        /// <summary>
        /// Keys containing a reserved string are rejected with an exception. An existing key also
        /// throws instead of being replaced; the indexer setter overwrites. A sliding window
        /// replaces any absolute time given: a 10 minute window at time T stores a deadline of T+10
        /// minutes.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Insert(string key, object value, DateTime absoluteExpiration, TimeSpan slidingExpiration)
        {
            if (key.Contains(NativeHelper.DecryptString(29402)))
            {
                throw new Exception(NativeHelper.DecryptString(29408));
            }
            PBox pBox;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                if (items.ContainsKey(key))
                {
                    throw new Exception(NativeHelper.DecryptString(29506));
                }
                PBox newBox = new PBox();
                newBox.SlidingExpiration = slidingExpiration;
                newBox.AbsoluteExpiration = absoluteExpiration;
                pBox = newBox;
                if (slidingExpiration != PCache.NoSlidingExpiration)
                {
                    pBox.AbsoluteExpiration = DateTime.Now.Add(slidingExpiration);
                }
                pBox.StoredObject = value;
                items.Add(key, pBox);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
        }

        /// <summary>
        /// Serializes each live entry into a Backup, keyed by the cache key, a separator and the
        /// value type's assembly-qualified name, then serializes the Backup wrapped in a PBox.
        /// Missing and expired entries and null values are left out. With encrypted set, every byte
        /// from index 12 on is XORed with its index modulo 10 plus the length modulo 5;
        /// RestoreCache applies the same transform, which undoes it.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void BackupCache(out byte[] backupData, bool encrypted)
        {
            Backup backup = new Backup();
            foreach (string key in GetKeys())
            {
                // One look-up under the store's lock gives the value and its expiration from the
                // same entry; an expired item is dropped without refreshing the sliding ones.
                PBox pBox;
                Dictionary<string, PBox> dictionary;
                Monitor.Enter(dictionary = items);
                try
                {
                    items.TryGetValue(key, out pBox);
                }
                finally
                {
                    Monitor.Exit(dictionary);
                }
                if (pBox == null || ExpireItem(key, ref pBox, false))
                {
                    continue;
                }
                object value = pBox.StoredObject;
                if (value == null)
                {
                    continue;
                }
                // PType is a static shared by all PBox instances; it is set to the value's type
                // before the entry box is built and serialized.
                PBox.PType = value.GetType();
                PBox entryBox = new PBox(value, pBox);
                byte[] entryData;
                BinarySerializer.Serialize(out entryData, entryBox);
                backup.Caches.Add(key + NativeHelper.DecryptString(29588) + PBox.PType.AssemblyQualifiedName, entryData);
            }
            long fileTime;
            // Adds one entry keyed by the current UTC file time, holding a byte array of 2 to 41
            // bytes: the file time modulo 40, plus 2.
            backup.Caches.Add((fileTime = DateTime.Now.ToFileTimeUtc()).ToString(), new byte[fileTime % 40L + 2L]);
            PBox<Backup> backupBox = new PBox<Backup>(backup);
            BinarySerializer.Serialize(out backupData, backupBox);
            if (encrypted)
            {
                // Example: a 103-byte result gives offset 3, so byte 12 is XORed with 5 and byte
                // 19 with 12; the first 12 bytes are left unchanged.
                int xorOffset = backupData.Length % 5;
                for (int i = 12; i < backupData.Length; i++)
                {
                    backupData[i] = (byte)(backupData[i] ^ i % 10 + xorOffset);
                }
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RestoreCache(byte[] backupData, bool isEncrypted)
        {
            byte[] data;
            if (isEncrypted)
            {
                data = new byte[backupData.Length];
                // data has the same length as backupData, so the offset matches the one used by
                // BackupCache, and XOR with the same values restores the bytes.
                int xorOffset = data.Length % 5;
                for (int i = 0; i < backupData.Length; i++)
                {
                    if (i >= 12)
                    {
                        data[i] = (byte)(backupData[i] ^ i % 10 + xorOffset);
                    }
                    else
                    {
                        data[i] = backupData[i];
                    }
                }
            }
            else
            {
                data = backupData;
            }
            object deserialized = BinarySerializer.Deserialize(ref data);
            PBox<Backup> backupBox = (PBox<Backup>)deserialized;
            Backup backup = (Backup)backupBox.StoredObject;
            foreach (string entryKey in backup.Caches.Keys)
            {
                // Splits once at the separator into cache key and type name; a key that does not
                // split into two parts is skipped.
                string[] keyParts = entryKey.Split(new string[]
                {
                    NativeHelper.DecryptString(29588)
                }, 2, StringSplitOptions.None);
                if (keyParts.Length > 1)
                {
                    // The static PBox.PType is set from the stored type name before each entry is
                    // deserialized; Type.GetType returns null for a type it cannot find.
                    PBox.PType = Type.GetType(keyParts[1]);
                    data = backup.Caches[entryKey];
                    deserialized = BinarySerializer.Deserialize(ref data);
                    PBox pBox;
                    Dictionary<string, PBox> dictionary;
                    Monitor.Enter(dictionary = items);
                    try
                    {
                        items.TryGetValue(keyParts[0], out pBox);
                    }
                    finally
                    {
                        Monitor.Exit(dictionary);
                    }
                    // A key not in the cache is inserted with its saved expirations, and a sliding
                    // entry gets a new deadline of now plus its window. A key already present
                    // keeps its own expiration; only its value is replaced, and no callbacks are
                    // raised.
                    if (pBox == null)
                    {
                        Insert(keyParts[0], ((PBox)deserialized).StoredObject, ((PBox)deserialized).AbsoluteExpiration, ((PBox)deserialized).SlidingExpiration);
                    }
                    else
                    {
                        PBox lockedBox;
                        Monitor.Enter(lockedBox = pBox);
                        try
                        {
                            pBox.StoredObject = ((PBox)deserialized).StoredObject;
                        }
                        finally
                        {
                            Monitor.Exit(lockedBox);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a missing or expired key, so a stored null looks the same as a miss. A
        /// hit on a sliding entry pushes its deadline to now plus the window, because ExpireItem is
        /// called with refresh.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public object Get(string key)
        {
            PBox pBox;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.TryGetValue(key, out pBox);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            if (pBox == null)
            {
                return null;
            }
            if (ExpireItem(key, ref pBox, true))
            {
                return null;
            }
            return pBox.StoredObject;
        }

        /// <summary>
        /// Extends a sliding deadline without testing expiry first, so an overdue entry that the
        /// timer has not yet removed gets a new deadline.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal void RefreshSliding(string key)
        {
            PBox pBox;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.TryGetValue(key, out pBox);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            if (pBox == null)
            {
                return;
            }
            PBox lockedBox;
            Monitor.Enter(lockedBox = pBox);
            try
            {
                if (pBox.SlidingExpiration != PCache.NoSlidingExpiration)
                {
                    pBox.AbsoluteExpiration = DateTime.Now.Add(pBox.SlidingExpiration);
                }
            }
            finally
            {
                Monitor.Exit(lockedBox);
            }
        }

        /// <summary>
        /// Does not test expiry, so it can return true for an entry that Get would report as
        /// missing and remove.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool ContainsKey(string key)
        {
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            bool result;
            try
            {
                result = items.ContainsKey(key);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            return result;
        }

        /// <summary>
        /// Like Get, but a sliding deadline is left unchanged; an expired entry is still removed
        /// and reported as null.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public object GetNoRefresh(string key)
        {
            PBox pBox;
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            try
            {
                items.TryGetValue(key, out pBox);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            if (pBox == null)
            {
                return null;
            }
            if (ExpireItem(key, ref pBox, false))
            {
                return null;
            }
            return pBox.StoredObject;
        }
        public object this[string key]
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return Get(key);
            }
            // For a new key, Insert runs while the items lock is still held; Monitor locks are
            // re-entrant, so Insert takes it again without blocking. An existing entry keeps its
            // expirations and gets the new value; a sliding entry also gets a new deadline. No
            // removal callbacks are raised.
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                PBox pBox;
                Dictionary<string, PBox> dictionary;
                Monitor.Enter(dictionary = items);
                try
                {
                    items.TryGetValue(key, out pBox);
                    if (pBox == null)
                    {
                        Insert(key, value);
                        return;
                    }
                }
                finally
                {
                    Monitor.Exit(dictionary);
                }
                PBox lockedBox;
                Monitor.Enter(lockedBox = pBox);
                try
                {
                    pBox.StoredObject = value;
                    if (pBox.SlidingExpiration != PCache.NoSlidingExpiration)
                    {
                        pBox.AbsoluteExpiration = DateTime.Now.Add(pBox.SlidingExpiration);
                    }
                }
                finally
                {
                    Monitor.Exit(lockedBox);
                }
            }
        }
        /// <summary>
        /// Counts stored entries, including expired ones the timer has not yet removed.
        /// </summary>
        public int Count
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                Dictionary<string, PBox> dictionary;
                Monitor.Enter(dictionary = items);
                int count;
                try
                {
                    count = items.Count;
                }
                finally
                {
                    Monitor.Exit(dictionary);
                }
                return count;
            }
        }

        /// <summary>
        /// Returns a copy of the keys taken under the lock, so callers can iterate over it while
        /// the cache changes.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string[] GetKeys()
        {
            Dictionary<string, PBox> dictionary;
            Monitor.Enter(dictionary = items);
            string[] result;
            try
            {
                result = new string[items.Keys.Count];
                items.Keys.CopyTo(result, 0);
            }
            finally
            {
                Monitor.Exit(dictionary);
            }
            return result;
        }

        /// <summary>
        /// Serializable holder for a backup: each key maps to one serialized entry.
        /// </summary>
        [Serializable]
        public class Backup
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            public Backup()
            {
                Caches = new Dictionary<string, byte[]>();
            }

            public Dictionary<string, byte[]> Caches;
        }

        /// <summary>
        /// GUID, separator and partition index; the key under which this cache is registered in its
        /// partition.
        /// </summary>
        internal string cacheId;

        internal int partitionIndex;

        /// <summary>
        /// One dictionary per shard, each keyed by cache id; the list and each dictionary also
        /// serve as lock objects.
        /// </summary>
        internal static List<Dictionary<string, PCache>> partitions;

        internal static bool timerStarted;

        /// <summary>
        /// Milliseconds until the next cleanup pass; 7000 by default.
        /// </summary>
        internal static int timerPeriod;

        internal Dictionary<string, PBox> items;

        /// <summary>
        /// Incremented for each constructed cache to spread caches across partitions.
        /// </summary>
        internal static long partitionCounter;

        /// <summary>
        /// Called asynchronously on each removal by Remove or by expiry, with the key, the value
        /// and the reason; RemoveNoEvent, RestoreCache and the indexer raise nothing.
        /// </summary>
        public CachedItemRemovedCallback OnItemRemoved;
    }
}
