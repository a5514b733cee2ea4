/*
 * Declares a read-only key description: where its data lies, the key bytes and method, and when
 * another key follows.
 */
using System;

namespace StoryDecrypt
{
    public interface IKeyInfo
    {
        uint DataOffset { get; }
        uint DataLength { get; }
        uint TimeOffset { get; }
        uint NextKeyInfoAvailable { get; }
        DateTime NextKeyInfoAvailableDateTime { get; }
        byte EncryptMethod { get; }
        byte[] Key { get; }
        bool HasNext { get; }
    }
}
