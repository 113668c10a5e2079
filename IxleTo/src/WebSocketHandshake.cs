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
            this[WebSocket.Constants.Host] = host;
            this[WebSocket.Constants.Upgrade] = "websocket";
            this[WebSocket.Constants.Connection] = "Upgrade";
            this[WebSocket.Constants.SecWebSocketKey] = Convert.ToBase64String(key);
            this[WebSocket.Constants.SecWebSocketVersion] = WebSocket.GatewayDefaultWebSocketVersion;
            this[WebSocket.Constants.SecWebSocketProtocol] = protocol;
            this[WebSocket.Constants.Origin] = (secured ? "https://" : "http://") + localHostName;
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
            m_ExpectedAccept = WebSocket.Hybi_6_AndAbove_GetResponseSecurityKey(request[WebSocket.Constants.SecWebSocketKey]);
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
            if (!string.Equals(this[WebSocket.Constants.Upgrade], "websocket", HTTP.HeaderFieldValueComparison))
            {
                error = "Missing or wrong Upgrade header: " + this[WebSocket.Constants.Upgrade];
                return HTTP.ParseStatus.Failed;
            }
            if (!(this[WebSocket.Constants.Connection] ?? "").Split(',').Any(token => token.Trim().Equals("Upgrade", HTTP.HeaderFieldValueComparison)))
            {
                error = "Missing or wrong Connection header: " + this[WebSocket.Constants.Connection];
                return HTTP.ParseStatus.Failed;
            }
            // The accept value is base64 and compares case-sensitively.
            if (this[WebSocket.Constants.SecWebSocketAccept] != m_ExpectedAccept)
            {
                error = "Wrong Sec-WebSocket-Accept: " + this[WebSocket.Constants.SecWebSocketAccept];
                return HTTP.ParseStatus.Failed;
            }
            if (this[WebSocket.Constants.SecWebSocketProtocol] != null && this[WebSocket.Constants.SecWebSocketProtocol] != request[WebSocket.Constants.SecWebSocketProtocol])
            {
                error = "Unexpected Sec-WebSocket-Protocol: " + this[WebSocket.Constants.SecWebSocketProtocol];
                return HTTP.ParseStatus.Failed;
            }
            return HTTP.ParseStatus.Succeeded;
        }
    }
}
