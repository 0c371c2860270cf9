/*
 * Reversible cipher for the values stored encrypted in the core database (connection strings,
 * licence keys, SMTP password, token parameters): AES-256-CBC, the key derived by SHA-256 from a
 * secret text, a random IV in front of the cipher text, the whole in Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using melvatra.Utils;

namespace melvatra.Common.Utils.string_cipher
{
    public interface IcclStringCipherUtils
    {
        string Encrypt(string plainText);
        string Decrypt(string cipherText);
    }

    public class cclStringCipherUtils : IcclStringCipherUtils
    {
        public string Encrypt(string plainText)
        {
            return Encrypt(plainText, AppParams.APP_SECRET_KEY);
        }

        public string Decrypt(string cipherText)
        {
            return Decrypt(cipherText, AppParams.APP_SECRET_KEY);
        }

        public static string Encrypt(string plainText, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = aes.EncryptCbc(plain, aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                byte[] iv = data.AsSpan(0, 16).ToArray();
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16).ToArray(), iv));
            }
        }
    }
}
