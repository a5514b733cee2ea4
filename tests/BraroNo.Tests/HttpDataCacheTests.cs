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
            const uint size = 81920 * 2 + 100;
            var cache = new DataCacheManager(dir, dir, 30L * 1024 * 1024).Create("f1", size, "audio/x-enc");
            var full = Enumerable.Repeat((byte)1, 81920).ToArray();
            var last = Enumerable.Repeat((byte)3, 100).ToArray();

            Assert.Throws<IllegalBlockException>(() => cache.StoreBlock(1, last));
            cache.StoreBlock(0, full);
            cache.StoreBlock(2, last);
            cache.Close();

            var reopened = new DataCacheManager(dir, dir, 30L * 1024 * 1024).Open("f1");
            Assert.Equal(full, reopened.GetBlock(0));
            Assert.Null(reopened.GetBlock(1));
            Assert.Equal(last, reopened.GetBlock(2));
            Assert.Equal(2u, reopened.CovertPositionToBlockIdx(size - 1));
        }
    }
}
