/*
 * Byte helpers that concatenate arrays, copy a slice into a new array and turn a Guid into Base64
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO.Compression;


namespace IxleTo
{
    internal static class Utils
    {
 

        public static byte[] Combine(params byte[][] arrays)
        {
            // Null arrays count as zero length and are skipped, so Combine({1,2}, null, {3})
            // returns {1,2,3}.
            byte[] ret = new byte[arrays.Sum(a => a == null ? 0 : a.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                if (data != null)
                {
                    System.Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                    offset += data.Length;
                }
            }
            return ret;
        }



        public static byte[] AllocateAndFill(byte[] sourceArray, int sourceIndex, int size)
        {
            byte[] result = new byte[size];
            Array.Copy(sourceArray, sourceIndex, result, 0, size);
            return result;
        }


        public static string EncodeTo64(Guid guid)
        {
            // ToByteArray uses the Guid's mixed byte order rather than its hex text order; the 16
            // bytes become 24 Base64 chars ending in "==".
            byte[] byteData = guid.ToByteArray();
            return (Convert.ToBase64String(byteData));
        }

    }
}
