/*
 * Checks StoryDecryptor.Decrypt, which reads an encrypted stream and asks a key provider for the
 * key covering each position. It XORs every byte with that key, indexed from the start of the
 * key's span. TwoSpans serves one key for positions below 101, another below 250, and null after
 * that. Trickle caps the size of each read. Weak records each written buffer weakly, so the test
 * can see whether any buffer survives garbage collection.
 */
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
            /// <summary>
            /// Both overloads ignore their extra argument and forward to the position-only lookup.
            /// </summary>
            public Task<IKeyInfo> GetKeyInfo(uint pos) => GetKeyInfo(pos, CancellationToken.None);
            public Task<IKeyInfo> GetKeyInfo(uint pos, string resId) => GetKeyInfo(pos);
        }

        // Hands out at most perRead bytes a read, as a network stream would.
        class Trickle(byte[] data, int perRead) : MemoryStream(data)
        {
            /// <summary>
            /// Asks the base stream for no more than perRead bytes, however large count is.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
                base.ReadAsync(buffer, offset, Math.Min(count, perRead), cancellationToken);
        }

        // Short reads, and the whole input in one read that runs past the first key's span.
        [Theory]
        [InlineData(50)]
        [InlineData(40960)]
        public async Task EachSpanIsXoredWithItsKeyFromTheSpanStart(int perRead)
        {
            var plain = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
            // The key index restarts at 101: p=100 uses {1,2,3}[100%3]=2, p=101 uses {5,6}[0]=5,
            // and p=102 uses 6.
            var encrypted = plain.Select((b, p) => (byte)(b ^ (p < 101 ? new byte[] { 1, 2, 3 }[p % 3] : new byte[] { 5, 6 }[(p - 101) % 2]))).ToArray();
            var output = new MemoryStream();

            // With 50-byte reads, the read covering 100–149 straddles the span boundary; with
            // 40960 one read covers both spans.
            await new StoryDecryptor().Decrypt(new Trickle(encrypted, perRead), new TwoSpans(), output, CancellationToken.None);

            Assert.Equal(plain, output.ToArray());
        }

        // Keeps only weak references to the chunks written to it.
        class Weak : MemoryStream
        {
            public readonly List<WeakReference> Chunks = new List<WeakReference>();
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Chunks.Add(new WeakReference(buffer));
                return base.WriteAsync(buffer, offset, count, cancellationToken);
            }
        }

        [Fact]
        public async Task ACancellableTokenKeepsNoDecryptedChunkAlive()
        {
            using var cts = new CancellationTokenSource();
            var output = new Weak();

            await new StoryDecryptor().Decrypt(new Trickle(new byte[250], 50), new TwoSpans(), output, cts.Token);
            // The second collection reclaims objects that only became unreachable once finalizers
            // had run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // 250 zero bytes read 50 at a time yield several chunks, so the next assertion is not
            // vacuously true.
            Assert.True(output.Chunks.Count > 3);
            Assert.DoesNotContain(output.Chunks, c => c.IsAlive);
        }
    }
}
