using System;

namespace IxleTo
{
    /// <summary>
    /// Helpers class containing predefined "splitting" characters
    /// Splitting character are used in .NET string.Split method for basic string parsing
    /// This class holds the predefined character to decrease memory allocation, especially for hot paths
    /// </summary>
    internal static class SplitCharacters
    {
        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of ':' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByColonChar = new char[] { ':' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of ';' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitBySemiColonChar = new char[] { ';' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of '/' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByForwardSlashChar = new char[] { '/' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of ',' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByCommaChar = new char[] { ',' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of '=' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByEqualsChar = new char[] { '=' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of '&' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByAmpersandChar = new char[] { '&' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of '|' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByPipeChar = new char[] { '|' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of ' ' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitBySpaceChar = new char[] { ' ' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of '-' where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly char[] SplitByDashChar = new char[] { '-' };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of ']:' only used to parse IPv6 addresses of format [xxx.xxx.xxx.xxx]:xxxx
        /// </summary>
        public static readonly string[] SplitByIPv6Terminator = new string[] { "]:" };

        /// <summary>
        /// USE WITH CAUTION, DO NOT CHANGE!
        /// Splitting character array of Environment.NewLine where string.Split(arr) and string.Split(char) are equivalent
        /// </summary>
        public static readonly string[] SplitByNewLine = new string[] { Environment.NewLine };
    }

    /// <summary>
    /// Searches for a byte pattern in a buffer using raw pointers; the unsafe code needs the
    /// project to allow it.
    /// </summary>
    public class Indexing {

        /// <summary>
        /// reports the zero-based index of the first occurrence of the byte[] to_be_found within this array
        /// </summary>
        /// <param name="to_be_found">the byte[] to be found within this array</param>
        /// <param name="my_start_index">the search starting position</param>
        /// <param name="my_count">the number of bytes to be searched within this array</param>
        /// <returns>zero-based index position of to_be_found if that byte[] is found, as appropriate; or -1 if not found</returns>
        public static unsafe int IndexOf(byte[] me, byte[] to_be_found,
            int my_start_index, int my_count, int to_be_found_start_index, int to_be_found_count)
        {
            Int32 ret = -1;
            if (me == null) return ret;
            // Empty or out-of-range inputs, and zero counts, return -1 rather than throwing.
            if (me.Length <= my_start_index) return ret;
            if (my_count == 0) return ret;

            if (to_be_found == null) return ret;
            if (to_be_found.Length <= to_be_found_start_index) return ret;
            if (to_be_found_count == 0) return ret;

            // Counts that run past the end are clamped. A start of 8 with a count of 10 in a
            // 12-byte array searches 4 bytes.
            if (my_start_index + my_count > me.Length)
                my_count = me.Length - my_start_index;

            if (to_be_found_start_index + to_be_found_count > to_be_found.Length)
                to_be_found_count = to_be_found.Length - to_be_found_start_index;

            if (my_count < to_be_found_count) return ret;
            // Searching an array for itself at the same start trivially matches there.
            if (me == to_be_found &&
                my_start_index == to_be_found_start_index &&
                my_count >= to_be_found_count)
                return my_start_index;

            // The first pattern byte is scanned for, and the rest is compared from ptbf on.
            byte b = to_be_found[to_be_found_start_index];
            to_be_found_start_index++;
            to_be_found_count--;
            fixed (byte* ptr_me = me)
            fixed (byte* ptr_tbf = to_be_found)
            {
                byte* pme = ptr_me;
                byte* ptbf = (ptr_tbf + to_be_found_start_index);
                int i, pos, length = my_start_index + my_count;
                while (true)
                {
                    // The scan ends at my_start_index + my_count, so a match lies within the
                    // requested count.
                    for (pos = my_start_index; pos < length; pos++)
                        if (ptr_me[pos] == b)
                            break;
                    if (pos == length)
                        return ret;

                    // A single-byte pattern matches as soon as its first byte is found.
                    if (to_be_found_count == 0)
                        return pos;

                    my_start_index = pos + 1;
                    my_count = length - my_start_index;
                    if (my_count < to_be_found_count)
                        return ret;

                    pme = (ptr_me + pos + 1);
                    for (i = 0; i < to_be_found_count; i++)
                        if (pme[i] != ptbf[i])
                            break;
                    if (i == to_be_found_count)
                        return pos;
                    if (my_count == to_be_found_count)
                        return ret;
                }
            }
        }

        /// <param name="to_be_found">the byte[] to be found within this array</param>
        /// <param name="my_start_index">the search starting position</param>
        /// <param name="my_count">the number of bytes to be searched within this array</param>
        /// <returns>zero-based index position of to_be_found if that byte[] is found, as appropriate; or -1 if not found</returns>
        public static int IndexOf(byte[] me, byte[] to_be_found, int my_start_index, int my_count)
        {
            return IndexOf(me, to_be_found, my_start_index, my_count, 0, to_be_found.Length);
        }
    }
}
