using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Decrypts text protected with a key and entropy.
    /// Format: base64 of (16-byte IV || AES-256-CBC ciphertext with PKCS7 padding) of the UTF-8
    /// text. The AES key is PBKDF2 (Rfc2898DeriveBytes, HMAC-SHA1, 10000 iterations) of the key
    /// with the entropy as salt, 32 bytes.
    /// </summary>
    public class SimpleEncryptor
    {
        private const int Iterations = 10000;

        private const int IvLength = 16;

        private readonly byte[] m_Key;

        public SimpleEncryptor(string key, byte[] entropy)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key, entropy, Iterations))
            {
                m_Key = derive.GetBytes(32);
            }
        }

        /// <summary>
        /// The text that protectedData holds; throws when it is not in the format or was made with
        /// another key.
        /// </summary>
        public string DecryptString(string protectedData)
        {
            byte[] data = Convert.FromBase64String(protectedData);
            if (data.Length <= IvLength)
            {
                throw new CryptographicException("Protected data is too short");
            }
            byte[] iv = new byte[IvLength];
            Array.Copy(data, iv, IvLength);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(m_Key, iv))
            {
                byte[] plain = decryptor.TransformFinalBlock(data, IvLength, data.Length - IvLength);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
