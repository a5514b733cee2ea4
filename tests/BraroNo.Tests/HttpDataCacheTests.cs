/*
 * Checks DataCacheManager's block cache. Blocks written to a cache made by Create are read back
 * from a fresh manager's Open. A block never stored reads as null. Four threads calling GetBlock
 * at once each get their own block's bytes.
 */
using StoryPlayer.Core;
using Xunit;

namespace BraroNo.Tests
{
    public class HttpDataCacheTests
    {
        [Fact]
        public void BlocksAreKeptAndOnlyTheLastMayBeShort()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // Two full 81920-byte blocks plus a 100-byte tail make three blocks, indices 0 to 2,
            // and only index 2 is short.
            const uint size = 81920 * 2 + 100;
            var cache = new DataCacheManager(dir, dir, 30L * 1024 * 1024).Create("f1", size, "audio/x-enc");
            var full = Enumerable.Repeat((byte)1, 81920).ToArray();
            var last = Enumerable.Repeat((byte)3, 100).ToArray();

            // Block 1 is not the last block, so a 100-byte buffer for it is rejected.
            Assert.Throws<IllegalBlockException>(() => cache.StoreBlock(1, last));
            cache.StoreBlock(0, full);
            cache.StoreBlock(2, last);
            cache.Close();

            var reopened = new DataCacheManager(dir, dir, 30L * 1024 * 1024).Open("f1");
            Assert.Equal(full, reopened.GetBlock(0));
            // Block 1 was never stored, so the reopened cache has nothing for it.
            Assert.Null(reopened.GetBlock(1));
            Assert.Equal(last, reopened.GetBlock(2));
            // The last byte sits at 163939, and 163939 / 81920 is 2 with a remainder, so it falls
            // in the short tail block.
            Assert.Equal(2u, reopened.CovertPositionToBlockIdx(size - 1));
        }

        // Reads of two blocks on four threads at once: each gives its own block's bytes.
        [Fact]
        public async Task BlocksReadOnSeveralThreadsAtOnceComeFromTheirOwnPlace()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var cache = new DataCacheManager(dir, dir, 30L * 1024 * 1024).Create("f2", 81920 * 2, "audio/mpeg");
            var blocks = new[] { Enumerable.Repeat((byte)1, 81920).ToArray(), Enumerable.Repeat((byte)2, 81920).ToArray() };
            cache.StoreBlock(0, blocks[0]);
            cache.StoreBlock(1, blocks[1]);

            // Threads 0 and 2 read block 0, and threads 1 and 3 read block 1, each 10000 times.
            // All stops at the first mismatch and gives false for that thread.
            var reads = Enumerable.Range(0, 4).Select(i =>
                Task.Run(() => Enumerable.Range(0, 10000).All(_ => blocks[i % 2].AsSpan().SequenceEqual(cache.GetBlock((uint)i % 2)))));
            Assert.All(await Task.WhenAll(reads), Assert.True);
        }
    }
}
