/*
 * Writes values to a Stream in big-endian byte order, and each method returns the same stream so
 * that calls can be chained. Numbers go out as raw bytes with the high byte first. Strings and
 * byte buffers carry a 32-bit length prefix written through the int overload. UTF-8 strings end in
 * a zero byte that the prefix counts, while UTF-16 strings are prefixed with their byte length, or
 * -1 when null. Arrays write an element count and then each element through the matching string
 * writer.
 */
using System;
using System.IO;
using System.Text;

namespace IxleTo
{
    static class QDataStreamHelper
    {
        /// <summary>
        /// A bool takes one byte, 1 for true and 0 for false.
        /// </summary>
        internal static Stream Write(this Stream stream, bool value)
        {
            stream.WriteByte(value ? (byte) 1 : (byte) 0);
            return stream;
        }

        internal static Stream Write(this Stream stream, byte value)
        {
            stream.WriteByte(value);
            return stream;
        }

        /// <summary>
        /// Two bytes, high byte first, so 0x1234 is written as 12 34.
        /// </summary>
        internal static Stream Write(this Stream stream, short value)
        {
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream Write(this Stream stream, ushort value)
        {
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream Write(this Stream stream, char value)
        {
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream Write(this Stream stream, int value)
        {
            // Writes a 32-bit big-endian integer to the stream.
            stream.WriteByte((byte) (value >> 24));
            stream.WriteByte((byte) (value >> 16));
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream Write(this Stream stream, uint value)
        {
            stream.WriteByte((byte) (value >> 24));
            stream.WriteByte((byte) (value >> 16));
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        /// <summary>
        /// Eight bytes from the most significant down, so 1L is written as seven zero bytes
        /// followed by 01.
        /// </summary>
        internal static Stream Write(this Stream stream, long value)
        {
            stream.WriteByte((byte) (value >> 56));
            stream.WriteByte((byte) (value >> 48));
            stream.WriteByte((byte) (value >> 40));
            stream.WriteByte((byte) (value >> 32));
            stream.WriteByte((byte) (value >> 24));
            stream.WriteByte((byte) (value >> 16));
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream Write(this Stream stream, ulong value)
        {
            stream.WriteByte((byte) (value >> 56));
            stream.WriteByte((byte) (value >> 48));
            stream.WriteByte((byte) (value >> 40));
            stream.WriteByte((byte) (value >> 32));
            stream.WriteByte((byte) (value >> 24));
            stream.WriteByte((byte) (value >> 16));
            stream.WriteByte((byte) (value >> 8));
            stream.WriteByte((byte) (value >> 0));
            return stream;
        }

        internal static Stream WriteUnicode(this Stream stream, string value)
        {
            if (value != null)
            {
                // The prefix is the byte count of the UTF-16 code units, not the character count;
                // "A" is written as 00 00 00 02 00 41.
                Write(stream, value.Length*2);
                foreach (var c in value)
                {
                    stream.WriteByte((byte) (c >> 8));
                    stream.WriteByte((byte) (c >> 0));
                }
            }
            else
            {
                // A null string gets the prefix FF FF FF FF and no data, which keeps it distinct
                // from an empty string (prefix 0).
                Write(stream, -1);
            }
            return stream;
        }

        internal static Stream Write(this Stream stream, string value)
        {
            if (value != null)
            {
                // The UTF-8 bytes are written with addNull, so "ab" becomes 00 00 00 03 61 62 00.
                var buffer = Encoding.UTF8.GetBytes(value);
                Write(stream, buffer, 0, buffer.Length, true);
            }
            else
            {
                // The literal 0 picks the int overload, so null becomes a bare zero length. An
                // empty string instead writes length 1 followed by a zero byte.
                Write(stream, 0);
            }
            return stream;
        }

        internal static Stream Write(this Stream stream, string[] value)
        {
            if (value != null)
            {
                // The count is the number of elements, not bytes. A null array and an empty array
                // both write 0 and look the same on the wire.
                Write(stream, value.Length);
                foreach (var s in value)
                {
                    Write(stream, s);
                }
            }
            else
            {
                Write(stream, 0);
            }
            return stream;
        }

        internal static Stream WriteUnicode(this Stream stream, string[] value)
        {
            if (value != null)
            {
                Write(stream, value.Length);
                foreach (var s in value)
                {
                    WriteUnicode(stream, s);
                }
            }
            else
            {
                Write(stream, 0);
            }
            return stream;
        }

        /// <summary>
        /// With addNull the prefix is count + 1, so it covers the zero byte appended after the
        /// data.
        /// </summary>
        internal static Stream Write(this Stream stream, byte[] buffer, int offset, int count, bool addNull)
        {
            if (addNull)
            {
                Write(stream, count + 1);
            }
            else
            {
                Write(stream, count);
            }
            stream.Write(buffer, offset, count);
            if (addNull)
            {
                stream.WriteByte(0);
            }
            return stream;
        }

        internal static Stream Write(this Stream stream, byte[] buffer, int offset, int count)
        {
            Write(stream, buffer, offset, count, false);
            return stream;
        }

        internal static Stream Write(this Stream stream, byte[] buffer)
        {
            // This null check runs before the length is read, so a null buffer raises
            // ArgumentNullException instead of writing a partial prefix.
            if (buffer == null) throw new ArgumentNullException("buffer");
            Write(stream, buffer, 0, buffer.Length, false);
            return stream;
        }

        /// <summary>
        /// Copies bytes without any length prefix, for data whose size the reader already knows.
        /// </summary>
        internal static Stream WriteRaw(this Stream stream, byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            return stream;
        }

        internal static Stream WriteRaw(this Stream stream, byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            WriteRaw(stream, buffer, 0, buffer.Length);
            return stream;
        }
    }
}
