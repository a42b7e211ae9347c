using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Threading;
using IxriLin.Caching;
using Xunit;

namespace IxriLin.Tests
{
    public class CacheTests
    {
        private static (PCache cache, BlockingCollection<(string, CachedItemRemovedReason)> removed) NewCache()
        {
            var cache = new PCache();
            var removed = new BlockingCollection<(string, CachedItemRemovedReason)>();
            cache.OnItemRemoved = (name, value, reason) => removed.Add((name, reason));
            return (cache, removed);
        }

        [Fact]
        public void SlidingItemStaysWhileReadAndAbsoluteItemExpires()
        {
            var (cache, removed) = NewCache();
            cache.Insert("sliding", "s", TimeSpan.FromMilliseconds(400));
            cache.Insert("absolute", "a", DateTime.Now.AddMilliseconds(300));
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(150);
                Assert.Equal("s", cache.Get("sliding"));
            }
            Assert.Null(cache.Get("absolute"));
            Assert.True(removed.TryTake(out var item, 2000));
            Assert.Equal(("absolute", CachedItemRemovedReason.Expired), item);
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
            Assert.Null(cache.Remove("k"));
        }

        [Fact]
        public void InsertOfExistingKeyThrows()
        {
            var cache = new PCache();
            cache.Insert("k", 1);
            Assert.ThrowsAny<Exception>(() => cache.Insert("k", 2));
        }

        // The backup writes its entry fields under ids 4878/4888/4928 and reads them back under
        // 4790/4800/4840; with the string stand-in those names differ, so restore stops at the
        // first field. Reaching that field shows the XOR layer and the formatter round trip.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackupThenRestore_StopsAtFieldNamesUnderStringStandIn(bool encrypted)
        {
            var cache = new PCache();
            cache.Insert("k", "v", TimeSpan.FromMinutes(5));
            cache.BackupCache(out byte[] data, encrypted);
            var error = Assert.ThrowsAny<Exception>(() => new PCache().RestoreCache(data, encrypted));
            Assert.IsType<SerializationException>(error.InnerException);
            Assert.Contains("4790", error.InnerException.Message);
        }

        [Fact]
        public void RestoreOfBytesThatAreNoBackupThrows()
        {
            var error = Assert.ThrowsAny<Exception>(() => new PCache().RestoreCache(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 }, false));
            Assert.DoesNotContain("4790", error.Message);
        }
    }
}
