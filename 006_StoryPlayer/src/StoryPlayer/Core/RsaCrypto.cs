/*
 * Encrypts data with RSA-OAEP (SHA-1) under a fixed public key whose modulus is held as hex, and
 * produces random byte arrays through GenPublicKey.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PCLCrypto;

namespace StoryPlayer.Core
{
    public class RsaCrypto
    {
        private static readonly byte[] PublicKey = StringToByteArray(
            "C22D193CD3D720CD00E6D85445EC21C7C5BB06C0846CEA82C2B3340C185C187A82664B4AB9A2FF59F5799A4E00AC11B95924C147DA0F79981B7C7D26054EEC2F7938E74CDAFCBA24A4FD85945749AD897DE37EB73F185945F4B10EC254A62C81A5F91EC33AB752F8DBFB60D45AE29F7F15185AB91EEFD87AB8B816F219D1A533");

        /// <summary>
        /// Built on first use and then shared; the exponent bytes {1, 0, 1}, read big-endian, are
        /// 65537.
        /// </summary>
        private static readonly Lazy<ICryptographicKey> PKey = new Lazy<ICryptographicKey>(() =>
        {
            var e = new byte[3] { 1, 0, 1 };
            var provider = WinRTCrypto.AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithm.RsaOaepSha1);
            var rsa = new RSAParameters
            {
                Modulus = PublicKey,
                Exponent = e
            };
            return provider.ImportParameters(rsa);
        });

        private static readonly IRandomNumberGenerator Random = NetFxCrypto.RandomNumberGenerator;

        #region Public Methods

        public static byte[] Encrypt(byte[] msg)
        {
            return WinRTCrypto.CryptographicEngine.Encrypt(PKey.Value, msg);
        }

        /// <summary>
        /// Runs the synchronous encryption on the thread pool.
        /// </summary>
        public static Task<byte[]> EncryptAsync(byte[] msg)
        {
            return Task.Run(() => Encrypt(msg));
        }

        /// <summary>
        /// Two hex characters per byte, in order: "0A1F" gives {0x0A, 0x1F}.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            var numberChars = hex.Length;
            var bytes = new byte[numberChars / 2];
            for (var i = 0; i < numberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// generate the public key for AES encrypt
        /// </summary>
        /// <param name="size">random bit for AES encrypt</param>
        /// <returns></returns>
        public static byte[] GenPublicKey(int size = 8)
        {
            // size is a byte count: the default 8 asks for 16 hex digits and returns 8 random
            // bytes.
            return StringToByteArray(GetRandomHexNumber(size * 2));
        }

        public static string GetRandomHexNumber(int digits)
        {
            // Each random byte gives two digits; an odd count adds one more, so 5 digits come from
            // 2 bytes plus one NextHexDigit call.
            var rng = new byte[digits / 2];
            Random.GetBytes(rng);
            var value = string.Concat(rng.Select(x => x.ToString("X2")).ToArray());
            return digits % 2 == 0 ? value : value + NextHexDigit();
        }
        #endregion

        private static string NextHexDigit()
        {
            var digit = new byte[1];
            Random.GetBytes(digit);
            // The byte modulo 16 gives a single digit from 0 to F.
            return (digit[0] % 16).ToString("X");
        }
    }
}
