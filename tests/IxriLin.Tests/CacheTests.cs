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
            Assert.Equal(TimeSpan.FromMinutes(5), restored.items["sliding"].SlidingExpiration);
            Assert.Equal(until, restored.items["absolute"].AbsoluteExpiration);
        }

        [Fact]
        public void RestoreOfBytesThatAreNoBackupThrows()
        {
            Assert.ThrowsAny<Exception>(() => new PCache().RestoreCache(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 }, false));
        }
    }
}
