using System;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    public static class StringUtilities
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsNullOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// "" becomes null, so the result can be chained with ??.
        /// </summary>
        public static string EmptyAsNull(this string s)
        {
            return s == "" ? null : s;
        }

        /// <summary>
        /// Two nulls are equal; null never equals a string.
        /// </summary>
        public static bool EqualsInvariantIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Removes the line breaks at the end.
        /// </summary>
        public static string Chomp(this string s)
        {
            return s?.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Makes one field of a TsAgent message. Fields are joined with ';' and messages end with
        /// '\n', so a field holding ';', '"' or a line break is put in double quotes with its
        /// quotes doubled; any other field is sent as it is. Null is sent as an empty field.
        /// </summary>
        public static string QuoteForTsagent(string s)
        {
            if (s == null)
            {
                return "";
            }
            if (s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0)
            {
                return s;
            }
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Undoes the packing of a TsAgent virtual-channel message: each UTF-16 char carries two
        /// message bytes, the first 8 bytes hold the body length and the flags, and the body is
        /// read as ASCII. A body length beyond the data received is cut to the data.
        /// </summary>
        public static string UnicodeToAscii(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            byte[] bytes = Encoding.Unicode.GetBytes(s);
            if (bytes.Length < 8)
            {
                return "";
            }
            int length = BitConverter.ToInt32(bytes, 0);
            if (length < 0 || length > bytes.Length - 8)
            {
                length = bytes.Length - 8;
            }
            return Encoding.ASCII.GetString(bytes, 8, length);
        }

        /// <summary>
        /// Hex dump of the first count bytes, e.g. "16 03 01".
        /// </summary>
        public static string ByteArrayToString(byte[] bytes, int count)
        {
            if (bytes == null)
            {
                return "";
            }
            count = Math.Min(count, bytes.Length);
            StringBuilder sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
