/*
 * Tests PCache's sliding and absolute expiry, its removal callbacks, duplicate inserts, and backup
 * and restore with and without encryption, then its use from two threads at once. It also tests
 * CacheLogger export while lines are being appended, and a settings load failure seen through
 * CacheManager. Removal callbacks are gathered in a blocking collection, so a test can wait for
 * one that arrives after the call that caused it. Together and LongKey make the concurrent steps
 * overlap.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CacheLogging;
using IxriLin.Caching;
using Xunit;

namespace IxriLin.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// NewCache records each removal's name and reason. TryTake can then block, up to its
        /// timeout, until a callback has arrived.
        /// </summary>
        private static (PCache cache, BlockingCollection<(string, CachedItemRemovedReason)> removed) NewCache()
        {
            var cache = new PCache();
            var removed = new BlockingCollection<(string, CachedItemRemovedReason)>();
            // The handler is assigned with = so it is the only one.
            // ExpiryReachesEveryAttachedHandler adds a second one with +=.
            cache.OnItemRemoved = (name, value, reason) => removed.Add((name, reason));
            return (cache, removed);
        }

        [Fact]
        public void SlidingItemStaysWhileReadAndAbsoluteItemExpires()
        {
            var (cache, removed) = NewCache();
            cache.Insert("sliding", "s", TimeSpan.FromMilliseconds(400));
            cache.Insert("absolute", "a", DateTime.Now.AddMilliseconds(300));
            // The loop takes about 600 ms in all. Each read comes 150 ms after the last one,
            // inside the 400 ms sliding window, so "sliding" stays. The 300 ms absolute time has
            // passed by the end, so "absolute" reads as null.
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(150);
                Assert.Equal("s", cache.Get("sliding"));
            }
            Assert.Null(cache.Get("absolute"));
            // The expiry callback can come after Get has returned, hence the wait of up to 2000
            // ms.
            Assert.True(removed.TryTake(out var item, 2000));
            Assert.Equal(("absolute", CachedItemRemovedReason.Expired), item);
            // 500 ms without a read is longer than the 400 ms window, so the item is gone from the
            // cache, not just hidden from Get.
            Thread.Sleep(500);
            Assert.Null(cache.Get("sliding"));
            Assert.False(cache.ContainsKey("sliding"));
        }

        [Fact]
        public void RemoveReturnsValueAndReportsRemoved()
        {
            var (cache, removed) = NewCache();
            cache.Insert("k", 5);
            Assert.Equal(5, cache.Remove("k"));
            Assert.True(removed.TryTake(out var item, 2000));
            Assert.Equal(("k", CachedItemRemovedReason.Removed), item);
            // A second Remove of a key that is already gone returns null rather than throwing.
            Assert.Null(cache.Remove("k"));
        }

        [Fact]
        public void InsertOfExistingKeyThrows()
        {
            var cache = new PCache();
            cache.Insert("k", 1);
            Assert.ThrowsAny<Exception>(() => cache.Insert("k", 2));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackupThenRestoreGivesBackValuesAndExpirations(bool encrypted)
        {
            var cache = new PCache();
            var until = DateTime.Now.AddMinutes(3);
            cache.Insert("sliding", "v", TimeSpan.FromMinutes(5));
            cache.Insert("absolute", 7, until);
            cache.BackupCache(out byte[] data, encrypted);
            var restored = new PCache();
            restored.RestoreCache(data, encrypted);
            Assert.Equal("v", restored.Get("sliding"));
            Assert.Equal(7, restored.Get("absolute"));
            // The test reads the restored entries directly, so the expiration settings are checked
            // as well as the values. The absolute time must match the original DateTime exactly.
            Assert.Equal(TimeSpan.FromMinutes(5), restored.items["sliding"].SlidingExpiration);
            Assert.Equal(until, restored.items["absolute"].AbsoluteExpiration);
        }

        [Fact]
        public void RestoreOfBytesThatAreNoBackupThrows()
        {
            // These 14 bytes were not made by BackupCache. The test requires restore to throw on
            // them instead of giving back a cache.
            Assert.ThrowsAny<Exception>(() => new PCache().RestoreCache(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 }, false));
        }

        [Fact]
        public void ExpiryReachesEveryAttachedHandler()
        {
            var (cache, removed) = NewCache();
            cache.OnItemRemoved += (name, value, reason) => removed.Add((name + "2", reason));
            // The absolute time is already 1 ms in the past, so the first Get finds the item
            // expired. The two takes then check that both handlers ran, in either order.
            cache.Insert("k", 1, DateTime.Now.AddMilliseconds(-1));
            Assert.Null(cache.Get("k"));
            Assert.True(removed.TryTake(out _, 2000));
            Assert.True(removed.TryTake(out _, 2000));
        }

        // Two threads run side by side: each round both start their step at the same time. Busy
        // threads of the tests are their own, so the pool stays free for the cache's callbacks.
        private static void Together(Action<int> first, Action<int> second, int rounds)
        {
            var barrier = new Barrier(2);
            // Both threads meet at the barrier before each step. RemoveParticipant in finally lets
            // one thread keep going if the other throws, instead of it waiting at the barrier for
            // ever.
            Action<Action<int>> run = step => { try { for (int i = 0; i < rounds; i++) { barrier.SignalAndWait(); step(i); } } finally { barrier.RemoveParticipant(); } };
            var other = Task.Factory.StartNew(() => run(second), TaskCreationOptions.LongRunning);
            run(first);
            other.Wait();
        }

        // A long key makes each step on it take a while, so the threads' steps overlap.
        private static string LongKey(int i) => new string('k', 100000) + i;

        [Fact]
        public void TwoThreadsSetTheSameNewKeyThroughTheIndexer()
        {
            var cache = new PCache();
            // In each round both threads set the same new key. 100 rounds make 100 distinct keys,
            // so Count is 100 only if no race added a duplicate or lost a key.
            Together(i => cache[LongKey(i)] = 1, i => cache[LongKey(i)] = 2, 100);
            Assert.Equal(100, cache.Count);
        }

        [Fact]
        public void BackupWhileItemsAreRemovedAndAddedAgain()
        {
            var cache = new PCache();
            for (int j = 0; j < 10; j++) cache.Insert(LongKey(j), j);
            bool done = false;
            // The other thread removes and re-adds the ten keys while 100 backups run. The test
            // passes if no backup throws. Volatile.Read makes sure the loop sees done set in
            // finally.
            var other = Task.Factory.StartNew(() => { while (!Volatile.Read(ref done)) for (int j = 0; j < 10; j++) { cache.Remove(LongKey(j)); cache.Insert(LongKey(j), j); } }, TaskCreationOptions.LongRunning);
            try { for (int i = 0; i < 100; i++) cache.BackupCache(out _, false); }
            finally { done = true; other.Wait(); }
        }

        [Fact]
        public void ExportWhileLinesAreAppendedWritesTheLog()
        {
            string file = Path.GetTempFileName();
            try
            {
                // In each of 200 rounds one thread exports the whole log while the other appends
                // 20 lines for the same id. The exported file must still hold that id's header
                // line.
                Together(i => CacheLogger.ExportLog(file, false), i => { for (int j = 0; j < 20; j++) CacheLogger.AppendLog("9990001", "s" + i + "-" + j, "line"); }, 200);
                Assert.Contains("Code generated for cuid (client unique id): 9990001", File.ReadAllText(file));
            }
            finally
            {
                CacheLogger.ClearLog("9990001", true);
                File.Delete(file);
            }
        }

        // A settings value that stops loading (a negative reconnect timeout) reaches the caller
        // instead of making the cache manager start over and over. The domain stays loaded:
        // unloading it crashes Mono.
        [Fact]
        public void FailedSettingsLoadSurfacesFromTheCacheManager()
        {
            string config = Path.GetTempFileName();
            // The temporary file holds one app setting set to -1, with its key from the library's
            // own call. The new domain uses this file as its configuration.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"" + Licensing2.NativeHelper.DecryptString(4166) + "\" value=\"-1\"/></appSettings></configuration>");
            var domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The exception from inside the domain comes back wrapped, so GetBaseException is
                // used to compare the innermost message.
                var e = Assert.ThrowsAny<Exception>(() => domain.DoCallBack(ReadShardCount));
                Assert.Equal(Licensing2.NativeHelper.DecryptString(4442), e.GetBaseException().Message);
            }
            finally
            {
                File.Delete(config);
            }
        }

        /// <summary>
        /// The method is static, so the delegate handed to DoCallBack carries no target object into
        /// the other domain.
        /// </summary>
        private static void ReadShardCount() => global::Caching.Engine.CacheManager.GetScaledShardCount();
    }
}
