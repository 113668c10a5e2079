using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// XTEA decryption of an encoded password ("x password" of a blaze file).
    /// Format: hexadecimal text of the ciphertext, a whole number of 8-byte blocks, each block
    /// decrypted on its own (32 cycles, two little-endian 32-bit words); the plain text is UTF-8
    /// padded with zero bytes to the block size. The 128-bit key is the first 16 bytes of the
    /// SHA-256 of the UTF-8 secret.
    /// </summary>
    public static class XteaEncryptor
    {
        private const string Secret = "<xtea-key>";

        private const uint Delta = 0x9E3779B9;

        private const int Cycles = 32;

        private static readonly uint[] sm_Key = MakeKey();

        private static uint[] MakeKey()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Secret));
                return Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(hash, i * 4)).ToArray();
            }
        }

        /// <summary>
        /// The password that data (hexadecimal, see the class) holds; throws on text that is not
        /// whole blocks of hexadecimal.
        /// </summary>
        public static string Decrypt(string data)
        {
            if (data.Length % 16 != 0)
            {
                throw new FormatException("XTEA data must be whole 8-byte blocks in hexadecimal");
            }
            byte[] bytes = new byte[data.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
            }
            for (int block = 0; block < bytes.Length; block += 8)
            {
                uint v0 = BitConverter.ToUInt32(bytes, block);
                uint v1 = BitConverter.ToUInt32(bytes, block + 4);
                uint sum = unchecked(Delta * Cycles);
                for (int i = 0; i < Cycles; i++)
                {
                    unchecked
                    {
                        v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + sm_Key[(sum >> 11) & 3]);
                        sum -= Delta;
                        v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + sm_Key[sum & 3]);
                    }
                }
                BitConverter.GetBytes(v0).CopyTo(bytes, block);
                BitConverter.GetBytes(v1).CopyTo(bytes, block + 4);
            }
            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0)
            {
                length--;
            }
            return Encoding.UTF8.GetString(bytes, 0, length);
        }
    }
}
