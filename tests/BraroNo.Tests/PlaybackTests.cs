using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Android.Media;
using StoryDecrypt;
using StoryPlayer.Core;
using Xunit;
using PlayState = StoryPlayer.Core.PlayState;

namespace BraroNo.Tests
{
    [CollectionDefinition("Playback", DisableParallelization = true)]
    public class PlaybackCollection
    {
    }

    // A story served over HTTP plays through NetDataStream, Mp3Player and Mp3Decoder into the AudioTrack stand-in.
    [Collection("Playback")]
    public class PlaybackTests
    {
        /// <summary>
        /// Found relative to this source file through DataFile, not the working directory.
        /// </summary>
        static readonly byte[] Mp3 = File.ReadAllBytes(DataFile("story3.mp3"));
        /// <summary>
        /// The encrypted copy's byte i is Mp3[i] ^ Key[i % 4].
        /// </summary>
        static readonly byte[] Key = { 0x5a, 0x13, 0xc7, 0x81 };
        /// <summary>
        /// Lazy plays the plain file once, and both tests that need its result share it. The
        /// default Lazy mode lets only one thread run the factory.
        /// </summary>
        static readonly Lazy<Task<(byte[] Pcm, List<PlayState> States)>> Plain =
            new Lazy<Task<(byte[], List<PlayState>)>>(() => Play(Mp3, "audio/mpeg"));

        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path.
        /// </summary>
        static string DataFile(string name, [CallerFilePath] string source = "") =>
            Path.Combine(Path.GetDirectoryName(source), "../../stubs/Backend/data", name);

        /// <summary>
        /// Returns the same key info whatever the position: offset 0, the whole file's length, and
        /// Key. ResId, ChannelId and SrcType only store what is set.
        /// </summary>
        class XorKey : IKeyProvider
        {
            public string ResId { get; set; }
            public ulong ChannelId { get; set; }
            public SourceType SrcType { get; set; }

            public Task<IKeyInfo> GetKeyInfo(uint pos, CancellationToken cancellationToken) =>
                Task.FromResult<IKeyInfo>(new StoryDecrypt.KeyInfo(0, (uint)Mp3.Length, 0, uint.MaxValue, 0, Key));
            public Task<IKeyInfo> GetKeyInfo(uint pos) => GetKeyInfo(pos, CancellationToken.None);
            public Task<IKeyInfo> GetKeyInfo(uint pos, string resId) => GetKeyInfo(pos);
        }

        // HEAD gives type and length; a GET with Range gets 206 and the bytes asked for.
        static string FreeUrl()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so HttpListener can
            // take the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/story";
            free.Stop();
            return url;
        }

        static HttpListener Serve(byte[] file, string type, string url, Action<string> ranges = null)
        {
            var listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    ctx.Response.ContentType = type;
                    if (ctx.Request.HttpMethod == "HEAD")
                        ctx.Response.ContentLength64 = file.Length;
                    else
                    {
                        ranges?.Invoke(ctx.Request.Headers["Range"]);
                        // Substring(6) drops "bytes=", so "bytes=81920-163839" becomes 81920 and
                        // 163839.
                        var range = ctx.Request.Headers["Range"].Substring(6).Split('-').Select(long.Parse).ToArray();
                        // The end is clamped to the last byte, so a 1000-byte file asked for
                        // 0-81919 sends 0-999.
                        var to = Math.Min(range[1], file.Length - 1);
                        ctx.Response.StatusCode = 206;
                        ctx.Response.Headers["Content-Range"] = $"bytes {range[0]}-{to}/{file.Length}";
                        // Range ends are inclusive, hence the +1: 0-999 is 1000 bytes.
                        ctx.Response.ContentLength64 = to + 1 - range[0];
                        await ctx.Response.OutputStream.WriteAsync(file, (int)range[0], (int)(to + 1 - range[0]));
                    }
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        static async Task<(byte[], List<PlayState>)> Play(byte[] file, string type)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            AudioTrack.AudioOut = Path.Combine(dir, "pcm");
            // A fresh temp directory means the static cache finds no blocks from earlier runs.
            NetDataStream.Init(new DataCacheManager(dir, dir, 30L << 20));
            var states = new List<PlayState>();
            IMp3Player player = new Mp3Player();
            // Records every PlayState change in order, for the first and last state checks.
            player.PropertyChanged += (s, e) => { if (e.PropertyName == "PlayState") states.Add(player.PlayState); };
            var url = FreeUrl();
            using (Serve(file, type, url))
            using (var stream = new NetDataStream(url, "story3"))
            {
                // The served type picks the route. Only audio/mpeg goes straight to the player.
                // Any other type is decrypted into a BlockingStream that the player reads at the
                // same time, both under one 30-second limit.
                if (await stream.GetMediaType() == "audio/mpeg")
                    await player.Start(stream, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
                else
                    using (var pipe = new BlockingStream(2))
                        await Task.WhenAll(new StoryDecryptor().Decrypt(stream, new XorKey(), pipe, CancellationToken.None),
                            player.Start(pipe, CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(30));
            }
            player.Dispose();
            return (File.ReadAllBytes(AudioTrack.AudioOut), states);
        }

        [Fact]
        public async Task MpegStoryPlaysToItsEnd()
        {
            var (pcm, states) = await Plain.Value;

            Assert.Equal(PlayState.Playing, states.First());
            Assert.NotEqual(PlayState.Playing, states.Last());
            // 32 kbit/s mono at 22050 Hz: 16-bit samples for the file's duration, give or take a few frames.
            Assert.InRange(pcm.Length / 2 / 22050.0, Mp3.Length * 8 / 32000.0 - 0.1, Mp3.Length * 8 / 32000.0 + 0.1);
        }

        // A second of a story whose download then stalls: disposed while the feed loop writes to the track, or
        // cancelled through the caller's token once it waits for more sound, playback ends cancelled and the track
        // is left stopped, not playing.
        [Theory]
        [InlineData(true, 300)]
        [InlineData(false, 1800)]
        public async Task PlaybackStoppedMidwayEndsCancelledWithItsTrackStopped(bool dispose, int afterMs)
        {
            AudioTrack.AudioOut = null;
            var playing = new TaskCompletionSource();
            var cts = new CancellationTokenSource();
            IMp3Player player = new Mp3Player();
            // Completes on the first change that leaves the player Playing.
            player.PropertyChanged += (s, e) => { if (player.PlayState == PlayState.Playing) playing.TrySetResult(); };
            using (var stalled = new BlockingStream(2))
            {
                // Only 4000 bytes are written and the stream gets no more. At 32 kbit/s that is
                // one second of sound, after which the player waits.
                await stalled.WriteAsync(Mp3, 0, 4000);
                var start = player.Start(stalled, cts.Token);
                await playing.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // 300 ms falls inside that second, while the track is still fed. 1800 ms falls
                // after it, once the player is waiting for data.
                await Task.Delay(afterMs);
                if (dispose)
                    player.Dispose();
                else
                    cts.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start.WaitAsync(TimeSpan.FromSeconds(30)));
                // Disposing leaves the player Idle, while cancelling through the token leaves it
                // Stopped.
                Assert.Equal(dispose ? PlayState.Idle : PlayState.Stopped, player.PlayState);
            }
            // Only the cancelled case still holds an undisposed player.
            if (!dispose)
                player.Dispose();
        }

        [Fact]
        public async Task EncryptedStoryPlaysTheSameSound()
        {
            var encrypted = Mp3.Select((b, i) => (byte)(b ^ Key[i % Key.Length])).ToArray();

            var (pcm, _) = await Play(encrypted, "application/octet-stream");

            // The decrypted story must give the plain story's PCM byte for byte.
            Assert.Equal((await Plain.Value).Pcm, pcm);
        }

        // The server is not up yet when the stream is made; the read that follows gets the whole file once it is.
        [Fact]
        public async Task AStreamWhoseFirstMetadataRequestFailedIsCopiedWholeOnceTheServerAnswers()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            NetDataStream.Init(new DataCacheManager(dir, dir, 30L << 20));
            var url = FreeUrl();
            using var stream = new NetDataStream(url, "late");

            // With no server, the length is still unknown and reads as 0.
            Assert.Equal(0, stream.Length);
            await Assert.ThrowsAsync<HttpRequestException>(stream.GetMediaType);
            using (Serve(Mp3, "audio/mpeg", url))
            {
                var copy = new MemoryStream();
                // The read retries the metadata request, now answered, and copies the whole file.
                await stream.CopyToAsync(copy).WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(Mp3, copy.ToArray());
                Assert.Equal(Mp3.Length, stream.Length);
            }
        }

        // A read of the first block fetches the second before it is read.
        [Fact]
        public async Task AReadPrefetchesTheNextBlock()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            NetDataStream.Init(new DataCacheManager(dir, dir, 30L << 20));
            var url = FreeUrl();
            var ranges = new List<string>();
            // Three zero-filled blocks. Serve's loop runs on another thread, so the recorded
            // ranges are guarded by a lock.
            using (Serve(new byte[3 * 81920], "audio/mpeg", url, r => { lock (ranges) ranges.Add(r); }))
            using (var stream = new NetDataStream(url, "prefetch"))
            {
                // These 100 bytes lie in block 0, which spans 0 to 81919.
                Assert.Equal(100, await stream.ReadAsync(new byte[100], 0, 100));
                // Block 1 spans 81920 to 2 * 81920 - 1 = 163839. Its request shows up without any
                // read of it.
                await RunningApp.Until(() => { lock (ranges) return ranges.Contains("bytes=81920-163839"); }, 10);
            }
        }
    }
}
