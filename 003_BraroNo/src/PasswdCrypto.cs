/*
 * Dependency-service implementation that UTF-8 encodes a password and returns the result of
 * RsaCrypto.Encrypt on those bytes.
 */
using Java.Lang;
using StoryPlayer.Core;
using System;
using System.Text;

[assembly: Xamarin.Forms.Dependency(typeof(BraroNo.PasswdCrypto))]

namespace BraroNo
{
    public class PasswdCrypto : Java.Lang.Object, IRsaCrypto
    {

        public byte[] GetRsaPwd(string password)
        {
            return RsaCrypto.Encrypt(Encoding.UTF8.GetBytes(password));
        }

    }
}
