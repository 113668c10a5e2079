using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IxleTo
{
    /// <summary>
    /// The client's opening handshake of RFC 6455: an HTTP/1.1 GET that asks to upgrade the
    /// connection to the WebSocket protocol, with a fresh random Sec-WebSocket-Key.
    /// </summary>
    public class WebSocketHandshakeRequest : HttpMsg
    {
        public WebSocketHandshakeRequest(string localHostName, string host, bool secured, string resource, string protocol)
        {
            byte[] key = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            ProtocolVersion = HttpVersion.Version11;
            FirstLine = HTTP.Method.Get + " " + resource + " HTTP/" + ProtocolVersion.ToString(2);
            this["Host"] = host;
            this["Upgrade"] = "websocket";
            this["Connection"] = "Upgrade";
            this["Sec-WebSocket-Key"] = Convert.ToBase64String(key);
            this["Sec-WebSocket-Version"] = WebSocket.GatewayDefaultWebSocketVersion;
            this["Sec-WebSocket-Protocol"] = protocol;
            this["Origin"] = (secured ? "https://" : "http://") + localHostName;
        }

        /// <summary>
        /// The request line, one "Name: value" line per header and the empty line, all ended by
        /// CRLF.
        /// </summary>
        public byte[] ToWire()
        {
            StringBuilder wire = new StringBuilder(FirstLine + "\r\n");
            foreach (DictionaryEntry header in this)
            {
                wire.Append(header.Key + ": " + header.Value + "\r\n");
            }
            wire.Append("\r\n");
            return HTTP.Charset.GetBytes(wire.ToString());
        }
    }

    /// <summary>
    /// The server's answer to a WebSocketHandshakeRequest. Parse accepts it only as
    /// "101 Switching Protocols" with Upgrade: websocket, Connection: Upgrade, the
    /// Sec-WebSocket-Accept that belongs to the request's key and, when the server names one, the
    /// requested protocol.
    /// </summary>
    public class WebSocketHandshakeRespond : HttpMsg
    {
        private readonly string m_ExpectedAccept;

        public WebSocketHandshakeRespond(WebSocketHandshakeRequest request, bool secured)
        {
            m_ExpectedAccept = WebSocket.Hybi_6_AndAbove_GetResponseSecurityKey(request["Sec-WebSocket-Key"]);
        }

        /// <summary>
        /// Called again with the grown buffer while the header is incomplete
        /// (HTTP.ParseStatus.IncompleteHeader); any data after the header is left to the caller.
        /// </summary>
        public HTTP.ParseStatus Parse(WebSocketHandshakeRequest request, byte[] buffer, int length, bool secured, out string error)
        {
            HTTP.ParseStatus status = base.Parse(buffer, length, secured, out error);
            if (status != HTTP.ParseStatus.Succeeded)
            {
                return status;
            }
            // "HTTP/1.1 101 Switching Protocols"
            string[] statusLine = FirstLine.Split(' ');
            if (statusLine.Length < 2 || !statusLine[0].StartsWith("HTTP/") || statusLine[1] != "101")
            {
                error = "Unexpected respond: " + FirstLine;
                return HTTP.ParseStatus.Failed;
            }
            ProtocolVersion = new Version(statusLine[0].Substring("HTTP/".Length));
            if (!string.Equals(this["Upgrade"], "websocket", HTTP.HeaderFieldValueComparison))
            {
                error = "Missing or wrong Upgrade header: " + this["Upgrade"];
                return HTTP.ParseStatus.Failed;
            }
            if (!(this["Connection"] ?? "").Split(',').Any(token => token.Trim().Equals("Upgrade", HTTP.HeaderFieldValueComparison)))
            {
                error = "Missing or wrong Connection header: " + this["Connection"];
                return HTTP.ParseStatus.Failed;
            }
            // The accept value is base64 and compares case-sensitively.
            if (this["Sec-WebSocket-Accept"] != m_ExpectedAccept)
            {
                error = "Wrong Sec-WebSocket-Accept: " + this["Sec-WebSocket-Accept"];
                return HTTP.ParseStatus.Failed;
            }
            if (this["Sec-WebSocket-Protocol"] != null && this["Sec-WebSocket-Protocol"] != request["Sec-WebSocket-Protocol"])
            {
                error = "Unexpected Sec-WebSocket-Protocol: " + this["Sec-WebSocket-Protocol"];
                return HTTP.ParseStatus.Failed;
            }
            return HTTP.ParseStatus.Succeeded;
        }
    }
}
