/*
 * Writes a byte array to one dictionary.dat file in the app's documents folder, reads it back
 * whole, and hashes bytes with MD5. The assembly attribute registers the class with the
 * Xamarin.Forms dependency service. A read returns null until a store has created the file.
 */
using Java.Lang;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(BraroNo.CompressDictionary))]

namespace BraroNo
{
    public class CompressDictionary:Java.Lang.Object,ICompressDictionary
    {
        /// <summary>
        /// Both the store and the read use this path, so they always address the same file.
        /// </summary>
        private readonly string _dictionaryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "dictionary.dat");

        public async Task StoreDictionaryAsync(byte[] dictionary, CancellationToken cancellationToken)
        {
            // FileMode.Create truncates any existing file, so each store replaces the earlier
            // contents instead of appending to them.
            using (var fileStream = new FileStream(_dictionaryPath, FileMode.Create, FileAccess.Write))
            {
               await fileStream.WriteAsync(dictionary, 0, dictionary.Length, cancellationToken);
            }
        }

        public async Task<byte[]> GetDictionaryAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var buffer = new MemoryStream())
                {
                    using (var fileStream = new FileStream(_dictionaryPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Copies the file in 32 KB chunks into the memory buffer until ReadAsync
                        // reports 0 bytes, which is the end of the file.
                        var tempBuf = new byte[32 * 1024];
                        while (true)
                        {
                            var read = await fileStream.ReadAsync(tempBuf, 0, tempBuf.Length, cancellationToken);
                            if (read == 0)
                                break;
                            cancellationToken.ThrowIfCancellationRequested();
                            await buffer.WriteAsync(tempBuf, 0, read, cancellationToken);
                        }
                        return buffer.ToArray();
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file, for example before the first store, is reported as null rather
                // than as an exception.
                return null;
            }
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest of the given bytes.
        /// </summary>
        public byte[] ComputeMd5(byte[] dictionary)
        {
            return MD5.Create().ComputeHash(dictionary);
        }
    }
}
