using System;
using System.Security.Cryptography;
using System.Text;

namespace CommonLib.Crypto
{
    /// <summary>
    /// Forma reversível (AES) da senha de comunicação das centrais e a chave MD5 usada no login.
    /// </summary>
    public static class Hash
    {
        private static readonly byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("Lorrevio.WebReceiver.SenhaComunicacao"));

        internal static string EncryptPwCom(string password)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = aes.IV;
                var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(password), iv);
                var ret = new byte[iv.Length + data.Length];
                iv.CopyTo(ret, 0);
                data.CopyTo(ret, iv.Length);
                return Convert.ToBase64String(ret);
            }
        }

        public static string DecryptPwCom(string cryptPassword)
        {
            var data = Convert.FromBase64String(cryptPassword);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
        }

        public static byte[] KeyPwCom(string password)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(password));
        }
    }
}
