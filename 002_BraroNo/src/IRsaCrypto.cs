/*
 * Contract with one method that maps a password string to a byte array.
 */
namespace BraroNo
{
    public interface IRsaCrypto
    {
        byte[] GetRsaPwd(string pwd);
    }
}
