// Stands for XLabs.Cryptography.MD5.GetMd5String (LeanCloudHttpClient's request signature): the MD5 of the
// string's UTF-8 bytes as lower-case hex.
using System;
using System.Text;

namespace XLabs.Cryptography
{
    public static class MD5
    {
        public static string GetMd5String(string source)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }
}
