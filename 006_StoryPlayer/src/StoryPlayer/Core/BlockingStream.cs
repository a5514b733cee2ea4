/*
 * Moves bytes from one producer to one consumer through a bounded channel of copied chunks, so the
 * writer is held back by how fast the reader drains. WriteAsync copies the caller's bytes into a
 * new array and queues it. ReadAsync hands one queued chunk out piece by piece, keeping the unread
 * tail in _current and _currentPos. CompleteWriting or Dispose completes the channel, so reads
 * return 0 after the last chunk.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    /// <summary>
    /// Pipe from one writer to one reader holding at most boundedCapacity written chunks: a write
    /// waits while it is full, a read waits for data and may return fewer bytes than asked. After
    /// CompleteWriting a read returns 0 once the pipe is drained.
    /// </summary>
    public class BlockingStream : Stream
    {
        /// <summary>
        /// The capacity counts chunks, not bytes: a bound of 4 holds four writes of any size.
        /// </summary>
        private readonly Channel<byte[]> _chunks;
        /// <summary>
        /// Starts empty so that the first read sees 0 == 0 and fetches from the channel.
        /// </summary>
        private byte[] _current = new byte[0];
        private int _currentPos;
        private long _totalBytesWritten;

        public BlockingStream(int boundedCapacity)
        {
            _chunks = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(boundedCapacity)
            {
                SingleReader = true,
                SingleWriter = true
            });
        }

        public bool IsCompleted { get; private set; }

        public long TotalBytesWritten => Interlocked.Read(ref _totalBytesWritten);

        public void CompleteWriting()
        {
            IsCompleted = true;
            _chunks.Writer.TryComplete();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // An empty chunk would read as the end of the stream.
            if (count == 0)
                return;
            // The chunk waits in the channel after this write returns, so it must not share the
            // caller's buffer, which the caller may reuse.
            var chunk = new byte[count];
            Buffer.BlockCopy(buffer, offset, chunk, 0, count);
            await _chunks.Writer.WriteAsync(chunk, cancellationToken);
            // Added only after the channel accepted the chunk, so a write that is cancelled while
            // waiting for room adds nothing.
            Interlocked.Add(ref _totalBytesWritten, count);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_currentPos == _current.Length)
            {
                // WaitToReadAsync gives false once the writer has completed and the channel is
                // empty; that is the end of the stream.
                if (!await _chunks.Reader.WaitToReadAsync(cancellationToken) || !_chunks.Reader.TryRead(out _current))
                {
                    _current = new byte[0];
                    _currentPos = 0;
                    return 0;
                }
                _currentPos = 0;
            }
            // A read never spans two chunks: with 10 bytes left in the chunk and count 4, it gives
            // 4 and leaves 6 for the next read.
            var n = Math.Min(count, _current.Length - _currentPos);
            Buffer.BlockCopy(_current, _currentPos, buffer, offset, n);
            _currentPos += n;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks the calling thread until a chunk or completion arrives.
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        protected override void Dispose(bool disposing)
        {
            _chunks.Writer.TryComplete();
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
