// Stand-in for the Lorsalia Secure Gateway, written from the IxleTo client's code only: the login text frame as
// ESGConnection.ESGHandshakeMessageBuilder writes it, and the reply as Handshake.ParseHandshakeMessage reads it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace EsgGateway
{
    /// <summary>
    /// One login the gateway received and what it answered. Passwords are not kept.
    /// </summary>
    public class EsgLogin
    {
        public string MessageId;              // 1, or 5 on a reconnect
        public string ClientString;           // param 1
        public string LocalUser;              // param 11 (the Windows account)
        public string User;                   // param 2
        public string TargetHost;             // param 4
        public int TargetPort;                // param 5
        public string SessionKeyReceived;     // param 6 (stored session key or token on a reconnect)
        public string ReconnectTokenReceived; // param 24
        public string AuthUser;               // param 3, user/password form
        public string AuthToken;              // param 3, type 3 / key 4 form (ticket client id or reconnect token)
        public int Status;                    // status answered, 0 = success
        public string StatusMessage;
        public string SessionKeyIssued;
        public string ReconnectKeyIssued;

        public string Target => TargetHost + ":" + TargetPort;
    }

    static class EsgHandshake
    {
        const string START = "BgwS";
        public const int STATUS_OK = 0;
        // ESGConnection.cs: "33 Couldn't connect to AppServer" (the error number) and
        // "the ESG will respond back with response id 33".
        public const int STATUS_CANNOT_CONNECT = 33;
        const string REPLY_MESSAGE_ID = "33";
        const string GATEWAY_VERSION = "1.0";

        /// <summary>
        /// "BgwS", version, message id, then (param id, value) pairs. Every field is a triplet: one digit
        /// giving the count of length digits, the length in UTF-8 bytes, then the data.
        /// </summary>
        public static EsgLogin ParseLogin(byte[] message)
        {
            if (message.Length < START.Length || Encoding.ASCII.GetString(message, 0, START.Length) != START)
            {
                throw new FormatException("login does not start with " + START);
            }
            int pos = START.Length;
            string version = ReadTriplet(message, ref pos);
            if (version != "1")
            {
                throw new FormatException("unsupported login version " + version);
            }
            var login = new EsgLogin { MessageId = ReadTriplet(message, ref pos) };
            while (pos < message.Length)
            {
                string id = ReadTriplet(message, ref pos);
                string val = ReadTriplet(message, ref pos);
                switch (id)
                {
                    case "1": login.ClientString = val; break;
                    case "2": login.User = val; break;
                    case "3": ParseAuthentication(Encoding.UTF8.GetBytes(val), login); break;
                    case "4": login.TargetHost = val; break;
                    case "5": int.TryParse(val, out login.TargetPort); break;
                    case "6": login.SessionKeyReceived = val; break;
                    case "11": login.LocalUser = val; break;
                    case "24": login.ReconnectTokenReceived = val; break;
                }
            }
            return login;
        }

        /// <summary>
        /// The value of param 3 is itself triplets: "1", then type 3 with key 4 and a token, or type 1
        /// with code 1 and the user, code 2 and the password.
        /// </summary>
        static void ParseAuthentication(byte[] auth, EsgLogin login)
        {
            var t = new List<string>();
            for (int pos = 0; pos < auth.Length;)
            {
                t.Add(ReadTriplet(auth, ref pos));
            }
            if (t.Count >= 4 && t[1] == "3" && t[2] == "4")
            {
                login.AuthToken = t[3];
            }
            else if (t.Count >= 2 && t[1] == "1")
            {
                for (int i = 2; i + 1 < t.Count; i += 2)
                {
                    if (t[i] == "1")
                        login.AuthUser = t[i + 1];
                }
            }
        }

        static string ReadTriplet(byte[] b, ref int pos)
        {
            int lenLen = pos < b.Length ? b[pos] - '0' : 0;
            if (lenLen < 1 || lenLen > 9 || pos + 1 + lenLen > b.Length)
            {
                throw new FormatException($"bad field length at byte {pos}");
            }
            int len = int.Parse(Encoding.ASCII.GetString(b, pos + 1, lenLen));
            pos += 1 + lenLen;
            if (pos + len > b.Length)
            {
                throw new FormatException($"field of {len} bytes at byte {pos} runs past the end");
            }
            string val = Encoding.UTF8.GetString(b, pos, len);
            pos += len;
            return val;
        }

        /// <summary>
        /// Version 1, message id, then pairs in the MsgParser format (length digit count, length in
        /// characters, data): status (7) first, then the status message (8) on a refusal or the session
        /// key (6) and reconnect key (24) on success, and the gateway version (23) last.
        /// </summary>
        public static byte[] BuildReply(EsgLogin login)
        {
            var sb = new StringBuilder();
            sb.Append(Field("1")).Append(Field(REPLY_MESSAGE_ID));
            Pair(sb, "7", login.Status.ToString());
            if (login.Status != STATUS_OK)
            {
                Pair(sb, "8", login.StatusMessage);
            }
            else
            {
                Pair(sb, "6", login.SessionKeyIssued);
                Pair(sb, "24", login.ReconnectKeyIssued);
            }
            Pair(sb, "23", GATEWAY_VERSION);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        static void Pair(StringBuilder sb, string id, string val)
        {
            sb.Append(Field(id)).Append(Field(val ?? ""));
        }

        static string Field(string val)
        {
            string len = val.Length.ToString();
            return len.Length.ToString() + len + val;
        }

        public static string NewKey()
        {
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
