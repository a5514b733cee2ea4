/*
 * KeyInfo wraps one key record in a six-item tuple and exposes each item under a named property.
 * It describes the byte range the key covers, the key bytes and method, and when the next record
 * becomes available.
 */
using System;

namespace StoryDecrypt
{
    public class KeyInfo: Tuple<uint, uint, uint, uint, byte, byte[]>, IKeyInfo
    {
        public KeyInfo(uint offset, uint len, uint time, uint next, byte method, byte[] key) : base(offset, len, time, next, method, key) { }

        public uint DataOffset => this.Item1;

        public uint DataLength => this.Item2;

        public uint TimeOffset => this.Item3;

        public uint NextKeyInfoAvailable => this.Item4;
        /// <summary>
        /// NextKeyInfoAvailable is read as milliseconds from now, so 5000 gives the current time
        /// plus five seconds; when there is no next record the result is DateTime.MaxValue.
        /// </summary>
        public DateTime NextKeyInfoAvailableDateTime => !HasNext ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(NextKeyInfoAvailable);

        public byte EncryptMethod => this.Item5;

        public byte[] Key => this.Item6;

        /// <summary>
        /// uint.MaxValue in NextKeyInfoAvailable marks the last record.
        /// </summary>
        public bool HasNext => !(this.NextKeyInfoAvailable == uint.MaxValue);
    }
}
