// Stands in for PCLCrypto (not served by any registry): the members RsaCrypto calls, handed on to
// System.Security.Cryptography.
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum AsymmetricAlgorithm
    {
        RsaOaepSha1
    }

    public struct RSAParameters
    {
        public byte[] Modulus;
        public byte[] Exponent;
    }

    public interface ICryptographicKey
    {
    }

    public interface IRandomNumberGenerator
    {
        void GetBytes(byte[] buffer);
    }

    public static class WinRTCrypto
    {
        public static readonly AsymmetricKeyAlgorithmProvider AsymmetricKeyAlgorithmProvider = new AsymmetricKeyAlgorithmProvider();
        public static readonly CryptographicEngine CryptographicEngine = new CryptographicEngine();
    }

    public static class NetFxCrypto
    {
        public static readonly IRandomNumberGenerator RandomNumberGenerator = new SystemRandomNumberGenerator();
    }

    public class AsymmetricKeyAlgorithmProvider
    {
        /// <summary>
        /// The algorithm argument is ignored in this stub, and Encrypt always pads with OAEP SHA-1;
        /// PCLCrypto opens a provider for the algorithm named.
        /// </summary>
        public AsymmetricKeyAlgorithmProvider OpenAlgorithm(AsymmetricAlgorithm algorithm)
        {
            return this;
        }

        public ICryptographicKey ImportParameters(RSAParameters parameters)
        {
            var rsa = RSA.Create();
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent });
            return new RsaKey(rsa);
        }
    }

    public class CryptographicEngine
    {
        public byte[] Encrypt(ICryptographicKey key, byte[] data)
        {
            return ((RsaKey)key).Rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }
    }

    internal class RsaKey : ICryptographicKey
    {
        internal readonly RSA Rsa;

        internal RsaKey(RSA rsa)
        {
            Rsa = rsa;
        }
    }

    internal class SystemRandomNumberGenerator : IRandomNumberGenerator
    {
        public void GetBytes(byte[] buffer)
        {
            RandomNumberGenerator.Fill(buffer);
        }
    }
}
