/*
 * Exposes a file served over HTTP as a read-only, non-seekable async stream backed by a block
 * cache from the static cache manager. Init must set that manager before any instance is built.
 * The constructor opens an existing cache entry or starts a background metadata request that
 * creates one, and reads wait for that request. ReadAsync asks GetData for bytes at Position;
 * GetData assembles them block by block through GetOrDownloadBlock (cache first, then ranged HTTP
 * requests) and then starts prefetching the block after the range.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin;

namespace StoryPlayer.Core
{
    public sealed class NetDataStream : Stream
    {
        private IHttpDataCache _cache;
        /// <summary>
        /// Static and shared by all instances.
        /// </summary>
        private static storyplayer.IDataCacheManager _cacheManager;
        private readonly HttpClient _httpClient;
        private bool _cacheInited;
        private Task _cacheInitTask;
        /// <summary>
        /// The pending prefetch: block index, download task, and the source that cancels it.
        /// </summary>
        private Tuple<uint, Task<byte[]>, CancellationTokenSource> _lastTask;

        public string FileIdent { get; private set; }

        public string Url { get; private set; }

        public string UserAgent { get; set; }

        public async Task<string> GetMediaType()
        {
            if (!_cacheInited)
            {
                // Awaiting also surfaces any error from the metadata request.
                await _cacheInitTask;
            }
            return _cache.MediaType;
        }

        /// <summary>
        /// 0 while the size is unknown: until the background init has created the cache entry, or
        /// when the server sent no Content-Length.
        /// </summary>
        public override long Length
        {
            get { return _cache?.FileSize ?? 0; }
        }

        public override long Position { get; set; }
        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public static void Init(storyplayer.IDataCacheManager manager)
        {
            if (manager == null) throw new ArgumentNullException("manager");
            _cacheManager = manager;
        }

        public NetDataStream(string url, string fileIdent)
        {
            _httpClient = new HttpClient(url);
            Url = url;
            FileIdent = fileIdent;
            try
            {
                // An entry already in the cache is used at once; FileNotFoundException means none
                // exists, so the metadata request starts in the background and its task is kept
                // for readers to await.
                _cache = _cacheManager.Open(FileIdent);
                _cacheInited = true;
            }
            catch (FileNotFoundException)
            {
                _cacheInited = false;
                _cacheInitTask = InitCache(CancellationToken.None);
            }
            Position = 0;
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        private async Task InitCache(CancellationToken cancellationToken)
        {
            if (_cacheInited) return;
            var httpResp = await _httpClient.GetMetaData(cancellationToken);
            // A missing Content-Length creates the entry with size 0, which GetData treats as
            // unknown and does not clamp against.
            _cache = _cache ?? _cacheManager.Create(FileIdent, (uint)(httpResp.ContentLength ?? 0), httpResp.MediaType);
        }

        public async override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0 || offset > buffer.Length)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            // Cancellation propagates, unexpected errors are reported and rethrown, and I/O, HTTP
            // and timeout failures wait 500 ms and try again.
            while (true)
            {
                try
                {
                    if (!_cacheInited)
                    {
                        await _cacheInitTask;
                    }
                    // At a known end of file GetData returns an empty array, so 0 signals end of
                    // stream; near the end fewer than count bytes may come back.
                    var block = await GetData((uint)Position, (uint)count, cancellationToken);
                    block.CopyTo(buffer, offset);
                    Position += block.Length;
                    return block.Length;
                }
                catch (Exception e)
                {
                    if (e is TaskCanceledException || e is OperationCanceledException) throw;
                    if (!(e is IOException) && !(e is HttpRequestException) &&
                        !(e is TimeoutException))
                    {
                        Insights.Report(e, Insights.Severity.Warning);
                        throw;
                    }
                }
                // A failed metadata request is made again, like a failed block request.
                if (_cacheInitTask?.IsFaulted == true)
                    _cacheInitTask = InitCache(CancellationToken.None);
                // The delay honours the token, so cancelling ends the retry loop.
                await Task.Delay(500, cancellationToken);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Also cancels any pending prefetch so its download stops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _httpClient.Dispose();
            _cache?.Close();
            _cache = null;
            _lastTask?.Item3.Cancel();
            _lastTask = null;
        }

        public async Task<byte[]> GetData(uint position, uint length, CancellationToken ctx)
        {
            // Zero length, or a start at or past a known size, gives an empty result; with size 0
            // the size is unknown and neither check applies.
            if (length == 0 || _cache.FileSize > 0 && position >= _cache.FileSize)
                return new byte[] { };
            var startBlockIdx = _cache.CovertPositionToBlockIdx(position);
            // Clamps to the file end: FileSize 5000, position 4800 and length 500 give length 200.
            if ((length + position) > _cache.FileSize && _cache.FileSize > 0)
                length = (uint)_cache.FileSize - position;
            var endPos = position + length - 1;
            var endBlockIdx = _cache.CovertPositionToBlockIdx(endPos);
            var buffer = new MemoryStream((int)length);
            var newStartSize = _cache.CovertBlockIdxToPosition(startBlockIdx);
            var nextBlockStart = (int)newStartSize;
            // Offset of position inside its first block; if that block starts at 3072, position
            // 3200 gives 128.
            var newStartPos = position - newStartSize;
            var lastTask = _lastTask;
            for (var idx = startBlockIdx; idx <= endBlockIdx; idx++)
            {
                //if last request is in the [startBlockIdx, endBlockIdx], reuse it
                byte[] block = null;
                try
                {
                    // A prefetch of the current block is awaited instead of downloading again,
                    // then cleared so it is used only once.
                    if (lastTask != null && lastTask.Item1 == idx)
                    {
                        block = await lastTask.Item2;
                        _lastTask = null;
                    }
                }
                catch (OperationCanceledException e)
                {
                    // A cancelled prefetch is dropped and the block is fetched below instead.
                    _lastTask = null;
                }
                block = block ?? await GetOrDownloadBlock(idx, ctx);
                //write to stream
                buffer.Write(block, (int)newStartPos,
                    (int)(Math.Min(block.Length, endPos + 1 - nextBlockStart) - newStartPos));
                // Only the first block starts mid-block; nextBlockStart moves to the next block's
                // start so the Min in the write stops the last block at endPos.
                newStartPos = 0;
                nextBlockStart += _cache.SizePerBlock;
                ctx.ThrowIfCancellationRequested();
                block = null;
            }
            //start a prefetch of the next block [endBlockIdx + 1], if the file has one, replacing a pending prefetch of another block
            if ((_lastTask == null || _lastTask.Item1 != endBlockIdx + 1) && (endBlockIdx + 1) * _cache.SizePerBlock < _cache.FileSize)
            {
                // A prefetch for a different block is cancelled; the new one runs unawaited, and
                // its outcome is seen only if a later GetData reuses it.
                _lastTask?.Item3.Cancel();
                var cancelSource = new CancellationTokenSource();
                var task = GetOrDownloadBlock(endBlockIdx + 1, cancelSource.Token);
                _lastTask = Tuple.Create(endBlockIdx + 1, task, cancelSource);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Serves a block from the cache, or downloads its inclusive byte range and stores it.
        /// </summary>
        private async Task<byte[]> GetOrDownloadBlock(uint idx, CancellationToken ctx)
        {
            var block = _cache.GetBlock(idx);
            if (block == null)
            {
                var sFrom = _cache.CovertBlockIdxToPosition(idx);
                var sTo = sFrom + _cache.SizePerBlock - 1;
                // The last block is cut at the file end: FileSize 5000, SizePerBlock 1024 and
                // sFrom 4096 give sTo 5119, cut to 4999.
                sTo = sTo > _cache.FileSize ? _cache.FileSize - 1 : sTo;
                while (true)
                {
                    try
                    {
                        block = await _httpClient.Request((int)sFrom, (int)sTo, ctx);
                        _cache.StoreBlock(idx, block);
                    }
                    catch (IllegalBlockException)
                    {
                        // This exception leads to another attempt every 500 ms until the token is
                        // cancelled.
                        ctx.ThrowIfCancellationRequested();
                        await Task.Delay(500, ctx);
                        continue;
                    }
                    catch (OperationCanceledException eTimeOut)
                    {
                        // Cancellation not caused by ctx becomes a TimeoutException, which
                        // ReadAsync retries.
                        if (eTimeOut.CancellationToken != ctx)
                        {
                            throw new TimeoutException(string.Format("Http request timeout: {0}", eTimeOut.Message));
                        }
                        throw;
                    }
                    catch (NotSupportRange e)
                    {
                        // The exception carries a stream of the whole file, which is stored in
                        // full before the block is read back from the cache.
                        var sStream = e.Stream;
                        _cache.StoreFile(sStream);
                        block = _cache.GetBlock(idx);
                        if (block == null)
                        {
                            // If the block is still missing it is reported and null is returned.
                            Insights.Report(e, Insights.Severity.Warning);
                        }
                    }
                    // Reached after a download or a full-file store; only IllegalBlockException
                    // loops.
                    break;
                }
            }
            return block;
        }
    }
}
