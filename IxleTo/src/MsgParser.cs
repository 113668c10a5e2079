using System;
using System.Drawing.Imaging;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    //[message_token] will have this format -[LEN-LEN][LEN][string]. For example PttsAgent is written as 19PttsAgent which means: 1 -> length of the length string, 9 -> length of the value, and then the actual message value PttsAgent
    static class MsgParser
    {
        /*Creates a token that consists of the actual token length and the token value*/
        public static string SerializeParam(string val)
        {
            //Add the length   
            string len = val.Length.ToString();
            // The length-of-length is one digit, so a value can be up to 999,999,999 characters
            // long. An empty value becomes "10".
            return len.Length.ToString() + len + val;
        }

        /*Parse the message according to the protocol*/
        public static string ReadParam(string message, ref int read_pos)
        {
            //Read the length first
            int token_len_len = Convert.ToInt32(message.Substring(read_pos, 1));
            read_pos++;
            // For "19PttsAgent" read from 0, token_len_len is 1 and token_len is 9, and read_pos
            // is now 2.
            int token_len = Convert.ToInt32(message.Substring(read_pos, token_len_len));
            read_pos += token_len_len;
            string token = null;
            
            // The last token ends exactly at message.Length; only a token running past the end is not read.
            if (read_pos + token_len > message.Length)
            {
                DebuggingEx.VerboseDebugMessage("Token runs past the end of the message. Message length {0} read_pos {1} token length {2} ", message.Length, read_pos, token_len);
                
            }
            else
            {

                token = message.Substring(read_pos, token_len);
                read_pos += token_len;
            }

            DebuggingEx.VerboseDebugMessage("[{0}][{1}][{2}]", token_len_len, token_len, token);
            
            return token;
        }
    }
}
