/*
 * Contract for storing and loading a byte dictionary asynchronously with cancellation, plus
 * computing its MD5 hash.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BraroNo
{
    public interface ICompressDictionary
    {
        Task StoreDictionaryAsync(byte[] dictionary, CancellationToken cancellationToken);
        Task<byte[]> GetDictionaryAsync(CancellationToken cancellationToken);
        byte[] ComputeMd5(byte[] dictionary);
    }
}
