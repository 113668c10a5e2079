using System;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    static class MsgParser
    {
        /// <summary>
        /// Prefixes the value with its length, and that with one digit giving the length's digit
        /// count. For example, "hello" becomes "155hello".
        /// </summary>
        public static string SerializeParam(string val)
        {
            string TotLenString = val.Length.ToString();
            string LenLen = TotLenString.Length.ToString();
            string param = LenLen + TotLenString + val;
            return param;
        }

        /// <summary>
        /// Reads that format at read_pos and advances read_pos past what it consumed.
        /// </summary>
        public static string ReadParam(string message, ref int read_pos)
        {
            int LenLen = Convert.ToInt32(message.Substring(read_pos, 1));
            ++read_pos;
            int totlen = Convert.ToInt32(message.Substring(read_pos, LenLen));
            read_pos += LenLen;
            string param = null;
            if (read_pos + totlen >= message.Length - 1)
            { //we got to the end of the message good bye
                DebuggingEx.VerboseDebugMessage("Finished reading the message . Message length {0} read_pos {1} token length {2} ", message.Length, read_pos, totlen);
            }
            else
            {
                param = message.Substring(read_pos, totlen);
                read_pos += totlen;
            }
            DebuggingEx.VerboseDebugMessage("[{0}][{1}][{2}]", LenLen, totlen, param);
            return param;
        }
    }
}
