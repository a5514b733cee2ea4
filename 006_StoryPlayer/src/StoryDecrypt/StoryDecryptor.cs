/*
 * Decrypt streams the encrypted input into the output through an XOR with keys fetched by stream
 * offset. Each pass reads up to 40960 bytes and waits for the key covering the current offset. It
 * cuts the block at the end of that key's range and carries the surplus bytes into the front of
 * the next block. The XOR of the cut part runs on the thread pool. The next read and key lookup
 * are started before the decrypted bytes are written, so they overlap the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace StoryDecrypt
{
    public sealed class StoryDecryptor
    {
        public async Task Decrypt(
            Stream encrypted,
            IKeyProvider keyProvider,
            Stream decrypted,
            CancellationToken cancellationToken)
        {
            uint offset = 0;
            // Holds bytes already read that lie past the current key's range; they are decrypted
            // with the next key.
            var remainblock = new byte[] { };

            var blocksize = 4096 * 10;
            var block = new byte[blocksize];
            // Reads land after the carried-over bytes, leaving the front of the block for them.
            var readTask = encrypted.ReadAsync(block, remainblock.Length, block.Length - remainblock.Length, cancellationToken);
            var getKeyInfoTask = keyProvider.GetKeyInfo(offset, cancellationToken);
            while (true)
            {
                // The carried bytes go into the region the pending read skips, so the copy and the
                // read never touch the same bytes.
                Buffer.BlockCopy(remainblock, 0, block, 0, remainblock.Length);
                cancellationToken.ThrowIfCancellationRequested();

                // WaitAll will throw AggregateException.
                await Task.WhenAll(readTask, getKeyInfoTask);
                // End of input with no carried-over bytes left, or no key, ends the stream.
                if ((readTask.Result == 0 && remainblock.Length == 0) || getKeyInfoTask.Result == null)
                {
                    (decrypted as StoryPlayer.Core.BlockingStream)?.CompleteWriting();
                    return;
                }

                var keyinfo = getKeyInfoTask.Result;

                // 包含当前密钥全部数据的最大长度
                var readed = readTask.Result + remainblock.Length;
                // Counts the bytes read beyond the end of the current key's range. With offset 0,
                // 40960 bytes read, DataOffset 0 and DataLength 10000, outLen is 30960, so 10000
                // bytes are decrypted now and 30960 are carried over.
                var outLen = (long)offset + readed - keyinfo.DataOffset - keyinfo.DataLength;
                // A negative value means the whole block lies inside the key's range, so nothing
                // is carried.
                if (outLen < 0)
                    outLen = 0;
                var currblocklength = readTask.Result + remainblock.Length - (int)outLen;
                Array.Resize(ref remainblock, (int)outLen);
                Buffer.BlockCopy(block, currblocklength, remainblock, 0, (int)outLen);

                byte[] decBytes = await BlockDecrypte(block.Take(currblocklength).ToArray(), offset, keyinfo, cancellationToken);

                // Offset advances only by the bytes consumed, so the next key lookup asks for the
                // first carried-over byte.
                offset += (uint)currblocklength;
                readTask = encrypted.ReadAsync(block, remainblock.Length, block.Length - remainblock.Length, cancellationToken);
                getKeyInfoTask = keyProvider.GetKeyInfo(offset, cancellationToken);

                await decrypted.WriteAsync(decBytes, 0, decBytes.Length, cancellationToken);
            }
        }

        /// <summary>
        /// Every block is passed to BlockSimpleDecrypt; keyInfo.EncryptMethod is not read here.
        /// </summary>
        static Task<byte[]> BlockDecrypte(byte[] block, uint currpos, IKeyInfo keyInfo, CancellationToken cancellationToken) =>
            BlockSimpleDecrypt(block, currpos, keyInfo, cancellationToken);

        /// <summary>
        /// XORs the block with the repeating key on the thread pool and reports through a
        /// TaskCompletionSource, so the task ends as canceled, faulted or with the result.
        /// </summary>
        static Task<byte[]> BlockSimpleDecrypt(byte[] block, uint currpos, IKeyInfo keyInfo, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<byte[]>();
            var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
            // Once the task finishes in any state, the cancellation registration is released.
            tcs.Task.ContinueWith(t => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            Task.Run(() =>
            {
                var keyStart = currpos - keyInfo.DataOffset;
                // The block must fit inside the key's range: keyStart plus the block length may
                // not exceed DataLength, or the task faults.
                if (block.Length + keyStart > keyInfo.DataLength)
                {
                    tcs.TrySetException(new Exception("block too large or key error"));
                    return;
                }

                var result = new List<byte>(block.Length);
                // Picks the key byte matching the block's position in the range; with a 16-byte
                // key and keyStart 20, decryption starts at key[4].
                var pos = (long)keyStart % keyInfo.Key.Length;
                var key = keyInfo.Key;
                var keyLen = key.Length;
                foreach (var b in block)
                {
                    // Cancellation is checked for every byte, so a long block can stop partway.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled();
                        return;
                    }

                    result.Add((byte)(b ^ key[pos]));
                    pos = ++pos % keyLen;
                }

                tcs.TrySetResult(result.ToArray());
                return;
            }, cancellationToken);
            return tcs.Task;
        }
    }
}
