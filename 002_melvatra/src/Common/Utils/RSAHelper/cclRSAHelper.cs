/*
 * Decrypts what a client encrypted with the public key of the program's RSA key pair (PKCS#1 v1.5
 * padding, Base64 text), with the private key read from a PEM file.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace melvatra.Common.Utils.RSAHelper
{
    public interface IcclRSAHelper
    {
        string Decrypt(string _cipherText);
    }

    public class cclRSAHelper : IcclRSAHelper
    {
        private readonly RSA mRsa;

        public cclRSAHelper(string _privateKeyPem)
        {
            mRsa = RSA.Create();
            mRsa.ImportFromPem(_privateKeyPem);
        }

        public string Decrypt(string _cipherText)
        {
            return Encoding.UTF8.GetString(mRsa.Decrypt(Convert.FromBase64String(_cipherText), RSAEncryptionPadding.Pkcs1));
        }
    }
}
