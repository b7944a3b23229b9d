using System;
using System.Security.Cryptography;
using System.Text;

namespace Gardatra.Web.PDWS
{
    internal static class CipherUtility
    {
        /// <summary>
        /// Decrypts Base64 text with T. The key is derived from passPhrase, which also serves as the
        /// salt and so must be at least 8 bytes long; the IV is initVector cut or zero-padded to
        /// the block size.
        /// </summary>
        internal static string Decrypt<T>(string value, string initVector, string passPhrase) where T : SymmetricAlgorithm, new()
        {
            using (T algorithm = new T())
            using (Rfc2898DeriveBytes keySource = new Rfc2898DeriveBytes(passPhrase, Encoding.UTF8.GetBytes(passPhrase)))
            {
                byte[] key = keySource.GetBytes(algorithm.KeySize / 8);
                byte[] iv = Encoding.UTF8.GetBytes(initVector);
                Array.Resize(ref iv, algorithm.BlockSize / 8);
                byte[] cipher = Convert.FromBase64String(value);
                using (ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
