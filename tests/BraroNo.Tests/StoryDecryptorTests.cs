using StoryDecrypt;
using Xunit;

namespace BraroNo.Tests
{
    public class StoryDecryptorTests
    {
        class TwoSpans : IKeyProvider
        {
            public string ResId { get; set; }
            public ulong ChannelId { get; set; }
            public SourceType SrcType { get; set; }

            public Task<IKeyInfo> GetKeyInfo(uint pos, CancellationToken cancellationToken) => Task.FromResult<IKeyInfo>(
                pos < 101 ? new KeyInfo(0, 101, 0, 0, 0, new byte[] { 1, 2, 3 })
                : pos < 250 ? new KeyInfo(101, 149, 0, uint.MaxValue, 0, new byte[] { 5, 6 }) : null);
            public Task<IKeyInfo> GetKeyInfo(uint pos) => GetKeyInfo(pos, CancellationToken.None);
            public Task<IKeyInfo> GetKeyInfo(uint pos, string resId) => GetKeyInfo(pos);
        }

        // Hands out at most 50 bytes a read, as a network stream would.
        class Trickle : MemoryStream
        {
            public Trickle(byte[] data) : base(data) { }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
                base.ReadAsync(buffer, offset, Math.Min(count, 50), cancellationToken);
        }

        [Fact]
        public async Task EachSpanIsXoredWithItsKeyFromTheSpanStart()
        {
            var plain = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
            var encrypted = plain.Select((b, p) => (byte)(b ^ (p < 101 ? new byte[] { 1, 2, 3 }[p % 3] : new byte[] { 5, 6 }[(p - 101) % 2]))).ToArray();
            var output = new MemoryStream();

            await new StoryDecryptor().Decrypt(new Trickle(encrypted), new TwoSpans(), output, CancellationToken.None);

            Assert.Equal(plain, output.ToArray());
        }
    }
}
