/*
 * Buffers written bytes in memory for a reader that consumes them from its own position, while
 * ForgetBefore drops the front of the buffer without changing positions. Write appends at the end
 * whatever Position is; Read copies from Position up to what has been written and returns 0 rather
 * than waiting when nothing is left. Position counts from the first byte ever written: the
 * in-memory offset plus the bytes already forgotten. Read, Write, Position and ForgetBefore lock
 * on the stream itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace StoryPlayer.Core
{
    public class StrangeStream : Stream
    {
        /// <summary>
        /// Holds only the bytes not yet forgotten; index 0 is logical position _forgotPosition.
        /// </summary>
        readonly List<byte> _buffer = new List<byte>();
        private long _forgotPosition;

        public override void Flush()
        {
            throw new NotImplementedException();
        }
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            lock (this)
            {
                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset");
                if (count < 0)
                    throw new ArgumentOutOfRangeException("count");
                if (buffer.Length - offset < count)
                   throw new ArgumentException("count too large");

                // Clamps the request to the bytes written past the current position; for example
                // 10 buffered, RealPosition 7 and count 5 give count 3.
                if ((_buffer.Count - RealPosition) < count)
                {
                    count = (Int32) (_buffer.Count - RealPosition);
                    // Nothing is left to read, or the position was set past the written end.
                    if (count <= 0)
                        return 0;
                }

                Buffer.BlockCopy(_buffer.ToArray(), (Int32)RealPosition, buffer, offset, count);
                RealPosition += count;

                return count;
            }
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            Int64 newpos;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newpos = offset;
                    break;

                case SeekOrigin.Current:
                    newpos = Position + offset;
                    break;

                case SeekOrigin.End:
                    throw new System.ArgumentException("origin cannot be End", "origin");
                    
                default:
                    throw new System.ArgumentException("invalid origin", "origin");
            }

            Position = newpos;
            return Position;            
        }

        public override void SetLength(Int64 value)
        {
            throw new NotImplementedException();
        }
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            lock (this)
            {
                _buffer.AddRange(buffer.Skip(offset).Take(count));
            }
        }
        public override Boolean CanRead { get { return true; } }
        public override Boolean CanSeek { get { return true; } }
        public override Boolean CanWrite { get { return true; } }
        public override Int64 Length { get { throw new NotImplementedException(); } }
        public override Int64 Position
        {
            get
            {
                lock (this)
                {
                    return RealPosition + _forgotPosition;
                }
            }
            set
            {
                lock (this)
                {
                    // Bytes before _forgotPosition are no longer held, so no position before them
                    // can be set.
                    if (value < _forgotPosition)
                        throw new ArgumentOutOfRangeException("value");

                    RealPosition = value - _forgotPosition;
                }
            }
        }

        private long RealPosition { get; set; }

        public void ForgetBefore()
        {
            ForgetBefore(Position);
        }

        public void ForgetBefore(long offset)
        {
            lock (this)
            {
                if (offset > Position)
                    throw new ArgumentOutOfRangeException("offset");
                // Example: forgotten 0, Position 10 and offset 6 remove 6 bytes; RealPosition
                // becomes 4 and _forgotPosition 6, so Position stays 10.
                long count = offset - _forgotPosition;
                _buffer.RemoveRange(0, (int) count);

                // Position is read here before _forgotPosition changes, so it still gives the old
                // logical position.
                RealPosition = Position - offset;
                _forgotPosition = offset;
            }
        }
    }
}
