/*
 * Carries a byte stream to and from a gateway over a TLS-protected WebSocket connection, framing
 * outgoing data and unframing incoming data. ESGInitConnection opens the TCP link, either directly
 * or through an HTTP proxy, and authenticates TLS into sslStream, which every later read and write
 * uses. UpgradeToWebSocketProtocol then performs the HTTP upgrade synchronously. ESGHandshake
 * sends a text frame and reads until the first complete data frame comes back and is parsed as the
 * gateway reply. After that, WriteAsync wraps each chunk in a binary frame and ReadAsync returns
 * unframed payloads. All incoming bytes pass through one resumable parser whose state lives in
 * fields, so a frame split across reads continues on the next call.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.DirectoryServices.AccountManagement;
using Lorsalia.Utilities.Generic;
using System.ServiceModel;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace IxleTo
{
    public class WebSocket
    {
        private WebSocketHandshakeRequest m_websocket_request;
        private WebSocketHandshakeRespond m_websocket_respond;


        public static readonly uint GATEWAY_S2C_DATA_ENCAPSULATION_LENGTH = 10;
        /// <summary>
        /// 14 is the largest client frame header that EncapsulateDataForWebsocket writes: two fixed
        /// bytes, eight extended-length bytes and a four-byte masking key. Outgoing buffers reserve
        /// this many bytes before the payload, so the header can be written in place without moving
        /// data.
        /// </summary>
        public static readonly uint GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH = 14;
        /// <summary>
        /// Receives each raw TLS read in ReadAsync; every read is then copied into an exactly sized
        /// Buffer before parsing.
        /// </summary>
        private Byte[] m_WebSocketbuffer = new byte[1048576];
        /// <summary>
        /// Collects unframed data payloads across frames and reads. positionintoRDPClientbuffer
        /// marks the end of valid data, and ReadAsync or parseESGHandshakeResponse drains it and
        /// resets the position to zero.
        /// </summary>
        public Byte[] m_toRDPClientbuffer = new byte[1048576];
        /// <summary>
        /// Accumulates the server's HTTP upgrade reply; its size caps how large that reply may grow
        /// before UpgradeToWebSocketProtocol gives up.
        /// </summary>
        private Byte[] m_http_request_buffer = new byte[HTTP.MSG_HEADER_MAX_SIZE_BYTES];
        /// <summary>
        /// Set as the read and write timeout of m_client_stream in ESGInitConnection.
        /// </summary>
        private const int SYNCHRONOUS_OPERATION_TIMEOUT_MS = 5000;

        /// <summary>
        ///  protocol names that we support
        /// </summary>
        public static readonly string WebSocketUriSufix            = "ws";
        public static readonly string SecuredWebSocketUriSufix     = "wss";
        public static readonly string LorsaliaProtocolName           = "lorsalia|SGW";

        public static readonly string GatewayDefaultWebSocketVersion = "13";
        /// <summary>
        /// Index where the payload starts in every outgoing Buffer. Header bytes are placed just
        /// below it, so frames with different header sizes share one layout.
        /// </summary>
        private readonly int m_read_offset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH;

        /// <summary>
        /// Only Hybi_6_AndAbove is accepted; every other value, Unknown included, yields false.
        /// </summary>
        public static bool IsSupported(Version websocket_version)
        {
            switch (websocket_version)
            {
                case Version.Hybi_6_AndAbove:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Holds a byte array of exactly the requested size. Here it serves as a private copy of
        /// one network read for the parser, and as an outgoing frame whose first 14 bytes are left
        /// for the header.
        /// </summary>
        public class Buffer
        {
            public Byte[] m_buffer;
            public int m_bytes;
            public DateTime m_send_pending;

            public Buffer(uint size)
            {
                m_buffer = new Byte[size];
            }
        }

        /// <summary>
        /// WebSocket Versions Enum
        /// </summary>
        public enum Version
        {
            Unknown = -1,   // Used only internally, not returned by IsSupported
            Hixie75 = 0,
            Hybi_0_To_3 = 1,
            Hybi_4_To_5 = 2,
            Hybi_6_AndAbove = 3,
        };

        /// <summary>
        /// Thrown by the frame parser when a close frame is seen. ReadAsync turns it into an empty
        /// result and ESGHandshake rewraps it, so callers see it only through its message.
        /// </summary>
        class WebSocketTerminatedException : Exception
        {
            private int m_statusCode = -1;

            public WebSocketTerminatedException()
            {

            }

            public WebSocketTerminatedException(int statusCode)
            {
                this.m_statusCode = statusCode;
            }
            /// <summary>
            /// The text depends on whether a status code was given; -1 marks none, and the
            /// parameterless constructor leaves that value in place.
            /// </summary>
            public override string Message { get {
                    if (m_statusCode == -1)
                    {
                        return "Normal termination. (WebSocket Status code was not specified)";
                    }
                    else
                    {
                        return $"Normal termination. (WebSocket Status code {m_statusCode})";
                    }
                } }
        };

        public class Constants
        {
            public const String WebSocket                   = "WebSocket";
            public const String Upgrade                     = "Upgrade";
            public const String Connection                  = "Connection";
            public const String Host                        = "Host";
            public const String Origin                      = "Origin";
            public const String Referer                     = "Referer";
            public const String Cookie                      = "Cookie";
            public const String SecWebSocketProtocol        = "Sec-WebSocket-Protocol";
            public const String SecWebSocketKey             = "Sec-WebSocket-Key";
            public const String SecWebSocketVersion         = "Sec-WebSocket-Version";
            public const String SecWebSocketAccept          = "Sec-WebSocket-Accept";
            public const String LorsaliaSecWebSocketProtocol  = "Lorsalia-Sec-WebSocket-Protocol";
            public const String LorsaliaWebConnectClientAddress = "Lorsalia-WebConnect-Client-Address";
            public const String LorsaliaWebConnectServerAddress = "Lorsalia-WebConnect-Server-Address";
            public const String LorsaliaAccessNowClientAddress = "Lorsalia-AccessNow-Client-Address";
        };

    

        /// <summary>
        /// Bits of a frame's first byte: the top bit marks the final fragment, and the low four
        /// bits hold the opcode, which OPCODE_MASK extracts.
        /// </summary>
        public enum Hybi_6_AndAbove_1stByteFramingBits : byte
        {
            FIN_BIT = 0x80,
            OPCODE_0_CONTINUATION = 0x0,
            OPCODE_1_TEXT = 0x1,
            OPCODE_2_BINARY = 0x2,
            OPCODE_8_CLOSE_CONNECTION = 0x8,
            OPCODE_9_PING = 0x9,
            OPCODE_A_PONG = 0xA,
            OPCODE_MASK = 0xF
        };
        /// <summary>
        /// Position of the incoming-frame parser. It persists between calls to
        /// UnencapsulateDataFromWebsocket, so a frame can span several reads.
        /// </summary>
        private enum ParserNextState
        {
            ReadFirstByte,
            ReadSecondByte,
            ReadExtendedLengthBytes,
            ReadMaskingKey,
            ReadPayloadData
        };



      



        // Bits definition for the second byte.
        public enum Hybi_6_AndAbove_2ndByteFramingBits : byte
        {
            /// <summary>
            /// Set on every outgoing frame; on incoming frames the parser ignores this bit.
            /// </summary>
            MASK_BIT = 0x80,            // All payload is masked using a 4-octet key
            /// <summary>
            /// Values 0 to 125 are the length itself; 126 and 127 announce a 2-byte or 8-byte
            /// extended length that follows.
            /// </summary>
            PAYLOAD_LEN_MASK = 0x7F,    // 7 bits (or combination with extended), 
        };

        /// <summary>
        /// Masking key size and largest extended-length field; these size m_mask_key_buf and
        /// m_extended_payload_len_buf.
        /// </summary>
        private static readonly int Hybi_6_AndAbove_MASK_KEY_LEN = 4;
        private static readonly int Hybi_6_AndAbove_MAX_PAYLOAD_LEN_BYTES = 8;

        struct SendBlock
        {
            public int m_offset;
            public int m_count;

            public SendBlock(int o, int c)
            {
                m_offset = o;
                m_count = c;
            }
        };

        /// <summary>
        /// Set under a lock on this object in Dispose, so cleanup runs only once.
        /// </summary>
        private bool m_disposed = false;
        public bool PacketReadyToBeSent = false;
        /// <summary>
        /// m_client_tcp owns the connection and m_client_stream is its network stream. sslStream is
        /// the TLS layer over it, and all protocol traffic passes through that layer.
        /// </summary>
        public TcpClient m_client_tcp;
        public SslStream sslStream;
        public NetworkStream m_client_stream;
        private string m_esgAddress;
        private int m_parsedESGPort;
        private int m_http_request_bytes_read;
        public bool processWebSocketNegotiation = false;
        /// <summary>
        /// Starts true, so the first complete data frame is parsed as the gateway handshake reply.
        /// The parser clears it, which also ends the read loop in ESGHandshake.
        /// </summary>
        public bool processESGHandshakeNegotiation = true;
        public int positionintoRDPClientbuffer = 0;
        /// <summary>
        /// Set when a close opcode is read; parsing of that frame then ends by throwing
        /// WebSocketTerminatedException.
        /// </summary>
        private bool m_got_close   = false;
        private bool m_got_fin     = false;

        /// <summary>
        //  Used for framing incoming messages from the client
        /// </summary>
        private ParserNextState m_next_state = ParserNextState.ReadFirstByte;
        /// <summary>
        /// These fields carry a frame in progress between calls: opcode, announced length, payload
        /// bytes consumed so far, and the partly collected extended-length and mask-key bytes with
        /// their fill indices. The state, lengths and indices are reset when a frame completes.
        /// </summary>
        private Byte m_opcode               = 0;
        private UInt64 m_payload_len        = 0;
        private UInt64 m_payload_bytes_read = 0;
        private UInt32 m_extended_length_num_bytes = 0;
        private Byte[] m_mask_key_buf = new Byte[Hybi_6_AndAbove_MASK_KEY_LEN];
        private UInt32 m_extended_payload_len_buf_idx = 0;
        private Byte[] m_extended_payload_len_buf = new Byte[Hybi_6_AndAbove_MAX_PAYLOAD_LEN_BYTES]; // 8 bytes max
        private UInt32 m_mask_key_buf_idx = 0;
        /// <summary>
        /// Text and binary frames carry the handshake reply and desktop data; ping and pong frames do not.
        /// </summary>
        private bool IsDataFrame => m_opcode < (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_8_CLOSE_CONNECTION;

        /// <summary>
        /// Length of the payload being framed. WriteAsync and ESGHandshake set it before calling
        /// EncapsulateDataForWebsocket, which picks the header size from it.
        /// </summary>
        public UInt64  m_websocket_total_count = 0;

        /// <summary>
        /// Stores the gateway host and port only; no connection is made until ESGInitConnection
        /// runs.
        /// </summary>
        public WebSocket( string esgAddress, int esgPort)
        {
            m_esgAddress        = esgAddress;
            m_parsedESGPort     = esgPort;
        }

      
        /**
         * Hybi 6+ Websocket Protocol. Return Sec-WebSocket-Accept = base64 (SHA-1( Sec-WebSocket-Key + 258EAFA5-E914-47DA-95CA-C5AB0DC85B11))
         * This should return the response security key that the server has to send in its WebSocket Handshake response
         */
        public static String Hybi_6_AndAbove_GetResponseSecurityKey(String secKey)
        {
            // Appends the fixed GUID string to the client key, hashes the result with SHA-1 and
            // returns the base64 form of the 20-byte digest. A server must echo this value in
            // Sec-WebSocket-Accept.
            String magicString    = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            String stringToHash   = secKey + magicString;
            Byte[] bytes          = HTTP.Charset.GetBytes(stringToHash);
            Byte[] responseHash;

            using (System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                responseHash      = sha1.ComputeHash(bytes);
            }
            return Convert.ToBase64String(responseHash);
        }

        public static bool ValidateServerCertificate(
                                            object sender, 
                                            X509Certificate certificate,
                                            X509Chain chain,
                                            SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the gateway certificate only when TLS reports no policy errors, so a name
            // mismatch or an untrusted chain makes AuthenticateAsClient fail.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static bool ValidateRemoteCertificate(
                                            object sender,
                                            X509Certificate certificate,
                                            X509Chain chain,
                                            SslPolicyErrors policyErrors)
        {
            // Same rule as ValidateServerCertificate: any policy error rejects the certificate.
            return policyErrors == SslPolicyErrors.None;
        }

        public void ESGInitConnection(int proxyMode, string proxyServers, string proxyUser, string proxyPassword, bool wcClient)
        {
            // The password is logged only as asterisks, or as nothing when it is empty.
            Debugging.DebugMessage("***** NEW proxyMode "+ proxyMode.ToString() + "proxyServers "+ proxyServers + 
                " proxyUser "+ proxyUser + " proxyPassword "+ (StringUtilities.IsNullOrEmpty(proxyPassword) ? "" : "********") + " wcClient "+ wcClient.ToString());
            try
            {
                // A proxy is used only when the mode is not direct and a proxy list is given;
                // otherwise the TCP connection goes straight to the gateway address and port.
                if ((int)ProxyModeType.MODE_DIRECT != proxyMode && !StringUtilities.IsNullOrEmpty(proxyServers))
                {
                    ProxyDataTransfer pdt = new ProxyDataTransfer();
                    pdt.m_proxyPassword = proxyPassword;
                    pdt.m_proxyUsername = proxyUser;
                    pdt.m_proxyAddressesWithPorts = proxyServers;
                    int proxyPort;
                    NetworkUtilities.ParseHostAndPort(m_esgAddress, 0, out pdt.m_targetServerIP, out proxyPort);
                    if (proxyPort == 0)
                        proxyPort = 3389;
                    pdt.m_targetServerPort = m_parsedESGPort.ToString();
                    // The proxy helper receives the gateway address and port, the proxy list and
                    // the credentials, and returns the connected client.
                    m_client_tcp = HTTPProxy.ConnectViaHTTPProxy(m_esgAddress, m_parsedESGPort, pdt.m_proxyAddressesWithPorts, pdt.m_proxyUsername, pdt.m_proxyPassword);
                }
                else
                    m_client_tcp = new TcpClient(m_esgAddress, m_parsedESGPort);
            }
            catch (SocketException e)
            {
                // Socket errors get an extra hint when a proxy was in use; every failure is logged
                // and rethrown unchanged.
                Debugging.DebugMessage("[{0}]", e.Message);
                if ((int)ProxyModeType.MODE_DIRECT != proxyMode && !StringUtilities.IsNullOrEmpty(proxyServers))
                    Debugging.DebugMessage("Cannot connect to Proxy Server, is IP & Port configured correctly ? Is Proxy running ? proxyServers: " + proxyServers + " proxyMode: " + proxyMode.ToString());
                throw;
            }
            catch (Exception e)
            {
                Debugging.DebugMessage("[{0}]", e.Message);
                throw;
            }

            
            // A null or unconnected client becomes an exception before any stream is opened.
            if (null == m_client_tcp)
                throw new Exception("Did not get TCP Client");

            if (!m_client_tcp.Connected)
                throw new Exception("TCP Client");
            try
            {
                // Timeouts are set on the raw network stream. The SslStream is built over the
                // client's stream with leaveInnerStreamOpen true and the certificate callback. On
                // any failure the TCP client is closed before the exception is rethrown.
                m_client_stream = m_client_tcp.GetStream();
                m_client_stream.WriteTimeout = SYNCHRONOUS_OPERATION_TIMEOUT_MS;
                m_client_stream.ReadTimeout = SYNCHRONOUS_OPERATION_TIMEOUT_MS;
                sslStream = new SslStream(
                m_client_tcp.GetStream(),
                true,
                new RemoteCertificateValidationCallback(ValidateServerCertificate),
                null
                );
            }
            catch (Exception e)
            {
                DebuggingEx.VerboseDebugMessage("[{0}]", e.Message);
                m_client_tcp.Close();
                throw;
            }
            try
            {
                // The gateway address also serves as the TLS target host name, which the
                // certificate must match. Until this call succeeds, no other method can use
                // sslStream.
                sslStream.AuthenticateAsClient(m_esgAddress);
            }
            catch (AuthenticationException e)
            {
                // Authentication failures are printed with their inner cause, then the TCP client
                // is closed and the exception propagates.
                Console.WriteLine("Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                }
                Console.WriteLine("Authentication failed - closing the connection.");
                m_client_tcp.Close();
                throw;
            }

        }

        /// <summary>
        /// Reads until one or more complete data frames are unframed, then returns a copy of their
        /// payload with its length. A closed connection, an I/O error, a parse error or a close
        /// frame yields (null, 0). Other failures are logged and yield the same result. A read that
        /// leaves only a partial frame triggers another read, because the parser keeps its state.
        /// </summary>
        public async Task<Tuple<byte[], int>> ReadAsync()
        {
            try
            {
                while (sslStream.CanRead)
                {
                    Int32 totalBytesRead = 0;
                    try
                    {
                        // Each read takes whatever TLS delivers, up to 1 MiB; it may hold part of
                        // a frame or several frames.
                        var bytesread    = await sslStream.ReadAsync(m_WebSocketbuffer, 0, m_WebSocketbuffer.Length);
                        totalBytesRead   = bytesread;
                        // A zero-byte read means the gateway closed the connection.
                        if (totalBytesRead == 0)
                        {
                            return new Tuple<byte[], int>(null, 0);
                        }
                    }
                    catch (IOException)
                    {
                        return new Tuple<byte[], int>(null, 0);
                    }
                    catch (Exception e)
                    {
                        // Non-I/O errors are rewrapped with only their message, then caught by the
                        // outer handler, logged and turned into (null, 0).
                        throw new Exception(e.Message);
                    }
                    if (totalBytesRead > 0)
                    {
                        // Unmasks WebSocket. and produce data to send to RDP Client from buffer processing
                        Buffer wsBuffer = new Buffer((uint)totalBytesRead);
                        // The parser works on a copy sized to the read, so m_WebSocketbuffer can
                        // be reused by the next read.
                        Array.Copy(m_WebSocketbuffer, 0, wsBuffer.m_buffer, 0, totalBytesRead);
                        try
                        {
                            UnencapsulateDataFromWebsocket(wsBuffer, totalBytesRead);
                        }
                        catch (Exception e)
                        {
                            // Any parse error, including WebSocketTerminatedException from a close
                            // frame, ends reading with an empty result.
                            Debugging.DebugMessage("ReceiveDataOnWebsocket: Wrote to m_rdpControlStream " + e.Message.ToString());

                            return new Tuple<byte[], int>(null, 0);
                        }

                        try
                        {
                            // Send the unmasked queued Client frame (frame from the websocket over to the RDP socket)
                            if (true == PacketReadyToBeSent)
                            {
                                // Payloads from every data frame completed in this read are
                                // returned together. Copying them out and resetting the position
                                // lets the next read refill m_toRDPClientbuffer from zero. If only
                                // ping or pong frames or incomplete data arrived, the loop reads
                                // again.
                                byte[] rdpBufTobeSent = new byte[positionintoRDPClientbuffer];
                                Array.Copy(m_toRDPClientbuffer, rdpBufTobeSent, positionintoRDPClientbuffer);
                                positionintoRDPClientbuffer = 0;       // Now that the buffer has been sent, reset position 
                                PacketReadyToBeSent = false;
                                return new Tuple<byte[], int>(rdpBufTobeSent, rdpBufTobeSent.Length);
                            }

                        }
                        catch (Exception e)
                        {
                            Debugging.DebugMessage(string.Format("ReceiveDataOnWebsocket:  Exception: {0}", e));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debugging.DebugMessage(string.Format("ReceiveDataOnWebsocket:  Exception: {0}", e));
            }
            // Reached when sslStream can no longer read, or after a logged failure.
            return new Tuple<byte[], int>(null, 0);
        }


        /// <summary>
        /// Copies the data after a 14-byte gap, frames it as one binary frame and writes the frame
        /// from the index where its header begins. Example: 100 bytes get a 6-byte header at
        /// indices 8 to 13, and 106 bytes are written from index 8.
        /// </summary>
        public async Task WriteAsync(byte[] rdpBuffer, int bytesRead)
        {
            Buffer wsBuffer = new Buffer((uint)bytesRead + GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH);
            Array.Copy(rdpBuffer, 0, wsBuffer.m_buffer, GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH, bytesRead);
            int noffset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH;
            int noverallMsgLen = bytesRead;
            // The framing length comes from this field, not from the bytesRead argument, so the
            // field must be set first.
            this.m_websocket_total_count = (UInt64)noverallMsgLen;
            EncapsulateDataForWebsocket(ref wsBuffer, ref noverallMsgLen, out noffset, (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_2_BINARY);
            await sslStream.WriteAsync(wsBuffer.m_buffer, noffset, noverallMsgLen);
        }

        /// <summary>
        /// Sends the gateway handshake as one text frame, then reads until the parser has seen a
        /// complete data frame and validated it as the reply; a failed reply raises an exception.
        /// </summary>
        public async Task ESGHandshake(string rdpServerIP, string rdpServerPort, string Username, string ConnectToken,
                                        string Password, bool wcClient)
        {
            byte[] handshakeMessage = ESGConnection.ESGHandshakeMessageBuilder(rdpServerIP, rdpServerPort, Username, ConnectToken, Username, Password, wcClient);

            // Reads append here, so the whole reply must fit in 100 KiB. Only the newly read bytes
            // go to the parser, which keeps its own state.
            byte[] handshakeMessageResponse = new byte[102400];


            Int32 handshakeMessageLen = handshakeMessage.Length;
            int noffset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH;

            Buffer wsBuffer = new Buffer((uint)handshakeMessageLen + GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH);
            DebuggingEx.VerboseDebugMessage("ESG handshake message length: " + handshakeMessage.Length.ToString());

            Array.Copy(handshakeMessage, 0, wsBuffer.m_buffer, GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH, handshakeMessage.Length);
            Int32 noverallMsgLen = handshakeMessage.Length;
            this.m_websocket_total_count = (UInt64)noverallMsgLen;


            // The text opcode marks the handshake, unlike the binary frames sent by WriteAsync.
            EncapsulateDataForWebsocket(ref wsBuffer, ref noverallMsgLen, out noffset, (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_1_TEXT);
            try
            {
                await sslStream.WriteAsync(wsBuffer.m_buffer, noffset, noverallMsgLen);
            }
            catch (Exception e)
            {
                // A write failure is only printed; the read loop still runs.
                Console.WriteLine(e.Message.ToString() + " in writing handshake message to ESG server");
            }
            try
            {
                Int32 bytesread = 0;
                // processESGHandshakeNegotiation is cleared inside UnencapsulateDataFromWebsocket
                // once the reply frame completes; a failed reply throws from there instead.
                while (processESGHandshakeNegotiation)
                {
                    var count = await sslStream.ReadAsync(handshakeMessageResponse, bytesread, handshakeMessageResponse.Length - bytesread, CancellationToken.None);
                    if (count == 0)
                    {
                        // A socket closed before the reply arrives ends the handshake with an
                        // error.
                        throw new Exception("Socket closed during ESG Handshake");
                    }
                    Buffer wsBuffer2 = new Buffer((uint)count);
                    Array.Copy(handshakeMessageResponse, bytesread, wsBuffer2.m_buffer, 0, count);
                    bytesread = bytesread + count;
                    UnencapsulateDataFromWebsocket(wsBuffer2, count);
                }
            }
            catch (Exception r)
            {
                // Every failure, close frames included, surfaces as a plain Exception that carries
                // the original message.
                throw new Exception(r.Message);
            }

            DebuggingEx.VerboseDebugMessage("*** ConnectWebsocket Handshake complete");
        }

        /// <summary>
        /// Performs the HTTP upgrade synchronously over TLS. It builds the request for a fixed
        /// path, writes it, and reads into m_http_request_buffer until the response parser accepts
        /// the whole header.
        /// </summary>
        public void UpgradeToWebSocketProtocol()
        {

            // The local host name is qualified with the machine's domain name and passed to the
            // request.
            string localhostname = Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
            this.m_websocket_request = new WebSocketHandshakeRequest(localhostname, m_esgAddress, true, "/lorsalia", "lorsalia");
            this.m_websocket_respond = new WebSocketHandshakeRespond(m_websocket_request, true);
            Byte[] handshake_request_buffer = m_websocket_request.ToWire();
            try
            {
                sslStream.Write(handshake_request_buffer, 0, handshake_request_buffer.Length);

                m_http_request_bytes_read = 0;
                Int32 count = 0;
                while (true)
                {
                    try
                    {
                        // Each read appends after the bytes already held, so the parser always
                        // sees the reply from its first byte. A zero-byte read means the server
                        // closed the connection first.
                        count = sslStream.Read(
                                                m_http_request_buffer,
                                                m_http_request_bytes_read,
                                                m_http_request_buffer.Length - m_http_request_bytes_read);
                        Console.WriteLine("bytes Read " + count.ToString());
                        if (count == 0)
                        {
                            throw new Exception("Normal Termination.");
                        }
                        m_http_request_bytes_read += count;

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception: {0}", e.Message);
                        throw;
                    }
                    try
                    {
                        String error_reason;
                        // Parse gets the whole accumulated buffer each time. Succeeded returns,
                        // IncompleteHeader reads more, and Failed or IncompleteData throw.
                        HTTP.ParseStatus parse_status = m_websocket_respond.Parse(m_websocket_request, m_http_request_buffer, m_http_request_bytes_read, true, out error_reason);
                        switch (parse_status)
                        {
                            case HTTP.ParseStatus.Succeeded:
                                Console.WriteLine("Succeeded");
                                return;
                            case HTTP.ParseStatus.Failed:
                                Console.WriteLine("Failed");
                                throw new Exception("Failed parsing Server WebSocket handshake respond message.\nReason: " + error_reason);
                            case HTTP.ParseStatus.IncompleteHeader:
                                Console.WriteLine("IncompleteHeader buffer.length mhttp_byts_red " + m_http_request_buffer.Length.ToString() + " " + m_http_request_bytes_read.ToString());
                                // A full buffer with the header still incomplete means the reply
                                // is too large. Reading stops with an error here instead of asking
                                // for zero more bytes.
                                if (m_http_request_buffer.Length == m_http_request_bytes_read)
                                {
                                    throw new Exception(String.Format("Server WebSocket handshake respond message exceeded the size allowed ({0} bytes).", m_http_request_buffer.Length));
                                }
                                break;
                            case HTTP.ParseStatus.IncompleteData:
                                Console.WriteLine("IncompleteData");
                                // IncompleteData jumps to the Failed case with a generic reason.
                                error_reason = "Internal Error.";
                                goto case HTTP.ParseStatus.Failed;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("exception inner " + e.Message.ToString());
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("exception outer " + e.Message.ToString());
                throw;
            }
        }

        public void Abort()
        {
        }

        public void Dispose()
        {
            // The lock lets only the first caller proceed; later calls return at once.
            lock (this)
            {
                if (m_disposed)
                {
                    return;
                }
                m_disposed = true;
            }
            // The IDisposable.Dispose() method (as well as the finalizer) is
            // permitted to choose not to do anything if it is invoked more
            // than once. This is because the responsibility for preventing
            // multiple disposal is placed on the caller, not the callee.

            // Close the socket associated with the client, and free up
            // any resources associated with handling the client.

            if (m_client_tcp != null)
            {
                try
                {
                    // Shutdown and each close are wrapped separately, so one failure does not stop
                    // the rest of the cleanup.
                    m_client_tcp.Client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                try
                {
                    m_client_tcp.Client.Close();
                }
                catch (Exception)
                {
                }
            }

            if (m_client_stream != null)
            {
                try
                {
                    m_client_stream.Close();
                }
                catch (Exception)
                {
                }
            }

            if (m_client_tcp != null)
            {
                try
                {
                    m_client_tcp.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Parses the payload collected in m_toRDPClientbuffer as the gateway reply, and empties
        /// the buffer whether or not parsing succeeds.
        /// </summary>
        private bool parseESGHandshakeResponse()
        {
            Handshake handshake = new Handshake();
            bool handshakeSucceeded = handshake.ParseHandshakeMessage(m_toRDPClientbuffer, 0, positionintoRDPClientbuffer);
            positionintoRDPClientbuffer = 0;       // Now that the buffer has been sent, reset position 
            return handshakeSucceeded;
        }

        /// <summary>
        /// Writes a frame header just below the payload at index 14. It returns the frame's start
        /// index through offset and its full length through bytesRead. The header size follows
        /// m_websocket_total_count: under 126 uses 6 bytes, up to 65535 uses 8, and anything larger
        /// uses 14.
        /// </summary>
        public void EncapsulateDataForWebsocket(ref Buffer buffer, ref Int32 bytesRead, out Int32 offset, Byte encapsulationType)
        {
            // A zero length leaves bytesRead unchanged and points offset at the payload, so no
            // header is written.
            if (0==m_websocket_total_count)
            {
                offset = m_read_offset;
                return;
            }
            // Every frame goes out as a single final fragment carrying the given opcode.
            Byte dataOpCode = (Byte)(encapsulationType | (Byte)Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT);
            Byte mMaskBitsOnly = (Byte)Hybi_6_AndAbove_2ndByteFramingBits.MASK_BIT;    // MASK_BIT/*0x80*/
            if (m_websocket_total_count < 126)
            {
                // Short form, at bytes 8 to 13: opcode, then the mask bit plus the length, then
                // four key bytes. Example: 100 bytes give 0xE4 at index 9 and a 106-byte frame
                // starting at index 8.
                buffer.m_buffer[m_read_offset - 6] = dataOpCode;
                // The four masking-key bytes after the length are zeroed; this method does not
                // alter the payload bytes.
                buffer.m_buffer[m_read_offset - 5] = (Byte)((Byte)m_websocket_total_count | mMaskBitsOnly);
                // Clear Mask Bytes 
                Array.Clear(buffer.m_buffer, m_read_offset - 4, 4);
                bytesRead = bytesRead + 6;
                offset    = m_read_offset - 6;
            }
            else if (m_websocket_total_count <= 65535)
            {
                // Medium form, at bytes 6 to 13: 0xFE is the mask bit plus 126, followed by the
                // length in network order and the key bytes. Example: 1000 gives 0x03 and 0xE8 at
                // indices 8 and 9, and a 1008-byte frame starting at index 6.
                Byte[] lengthBytes = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)m_websocket_total_count));
                buffer.m_buffer[m_read_offset - 8] = dataOpCode;
                buffer.m_buffer[m_read_offset - 7] = 0xfe;
                System.Buffer.BlockCopy(lengthBytes, 0, buffer.m_buffer, m_read_offset - 6, lengthBytes.Length);
                Array.Clear(buffer.m_buffer, m_read_offset - 4, 4);
                bytesRead = bytesRead + 8;
                offset    = m_read_offset - 8;
            }
            else
            {
                // Long form fills all 14 bytes: 0xFF is the mask bit plus 127, then the 8-byte
                // length in network order, then the key at indices 10 to 13, so the frame starts
                // at index 0.
                Byte[] lengthBytes = BitConverter.GetBytes((UInt64)IPAddress.HostToNetworkOrder((Int64)m_websocket_total_count));
                buffer.m_buffer[0] = dataOpCode;
                buffer.m_buffer[1] = 0xff;
                System.Buffer.BlockCopy(lengthBytes, 0, buffer.m_buffer, 2, lengthBytes.Length);
                Array.Clear(buffer.m_buffer, 10, 4);
                bytesRead = bytesRead + m_read_offset;
                offset = 0;
            }
        }

        /// <summary>
        /// Parses frames from one read, resuming at m_next_state. Each state consumes its bytes.
        /// While bytes remain, it jumps straight to the next state with goto case; when the read is
        /// used up, it records progress in fields and stops. Complete data-frame payloads are
        /// appended to m_toRDPClientbuffer.
        /// </summary>
        public void UnencapsulateDataFromWebsocket(Buffer buffer, int bytesRead)
        {
            bool bValidProtocolMsg      = true;
            // ui_byte_buf_idx is the next unread index in this read, and ui_byte_buf_count is the
            // number of bytes left from there.
            UInt32 ui_byte_buf_idx      = 0;
            UInt32 ui_byte_buf_count    = (UInt32)bytesRead;
            UInt64 fieldBytesLeft;
            UInt32 i_remaing;

            while (bValidProtocolMsg)
            {
                switch (m_next_state)
                {
                    case ParserNextState.ReadFirstByte:

                        // Fragmented messages are not supported: a first byte without FIN is an
                        // error. Example: 0x82 is FIN plus binary opcode 2.
                        m_got_fin = ((buffer.m_buffer[ui_byte_buf_idx] & (byte)(Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT)) == (byte)(Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT));

                        m_opcode = (byte)(buffer.m_buffer[ui_byte_buf_idx] & (byte)(Hybi_6_AndAbove_1stByteFramingBits.OPCODE_MASK));


                        if (false == m_got_fin)
                        {
                            throw new Exception("WebSocket header first byte format is incorrect. FIN bit is not set.\n");
                        }

                        // Close, text, binary, ping and pong are accepted; continuation and every
                        // other opcode throw.
                        if (Hybi_6_AndAbove_1stByteFramingBits.OPCODE_8_CLOSE_CONNECTION == (Hybi_6_AndAbove_1stByteFramingBits)(m_opcode))
                        {
                            m_got_close = true;
                        }
                        else if (Hybi_6_AndAbove_1stByteFramingBits.OPCODE_1_TEXT != (Hybi_6_AndAbove_1stByteFramingBits)(m_opcode) &&
                                 Hybi_6_AndAbove_1stByteFramingBits.OPCODE_2_BINARY != (Hybi_6_AndAbove_1stByteFramingBits)(m_opcode) &&
                                 Hybi_6_AndAbove_1stByteFramingBits.OPCODE_9_PING != (Hybi_6_AndAbove_1stByteFramingBits)(m_opcode) &&
                                 Hybi_6_AndAbove_1stByteFramingBits.OPCODE_A_PONG != (Hybi_6_AndAbove_1stByteFramingBits)(m_opcode))
                        {
                            throw new Exception("Unsupported WebSocket header OPCODE '\n");
                        }

                        m_next_state = ParserNextState.ReadSecondByte;
                        i_remaing = ui_byte_buf_count - 1;
                        --ui_byte_buf_count;
                        ++ui_byte_buf_idx;

                        // If the read ends after this byte, the loop stops and the next call
                        // resumes at the second byte.
                        if (ui_byte_buf_count <= 0)
                        {
                            bValidProtocolMsg = false;
                            continue;
                        }
                        goto case ParserNextState.ReadSecondByte;


                    case ParserNextState.ReadSecondByte:

                        // The mask bit is ignored; only the 7-bit length is kept.
                        m_payload_len = (Byte)(buffer.m_buffer[ui_byte_buf_idx] & (Byte)Hybi_6_AndAbove_2ndByteFramingBits.PAYLOAD_LEN_MASK);
                        i_remaing = ui_byte_buf_count - 1;
                        --ui_byte_buf_count;
                        ++ui_byte_buf_idx;

                        if (m_payload_len < 0x7e)
                        {
                            // A close frame without payload ends the session here. One with
                            // payload throws once its first payload byte is reached.
                            if (0 == m_payload_len && true == m_got_close)
                            {
                                throw new WebSocketTerminatedException();
                            }

                            m_next_state = ParserNextState.ReadPayloadData;

                            if (ui_byte_buf_count <= 0)
                            {
                                bValidProtocolMsg = false;
                                continue;
                            }
                            goto case ParserNextState.ReadPayloadData;
                        }
                        else if (0x7e == m_payload_len)
                        {
                            // 126 announces a 2-byte length and 127 an 8-byte one.
                            m_extended_length_num_bytes = 2;
                        }
                        else
                        {
                            m_extended_length_num_bytes = 8;
                        }

                        m_next_state = ParserNextState.ReadExtendedLengthBytes;
                        if (ui_byte_buf_count <= 0)
                        {
                            bValidProtocolMsg = false;
                            continue;
                        }
                        goto case ParserNextState.ReadExtendedLengthBytes;


                    case ParserNextState.ReadExtendedLengthBytes:

                        // Copies as many length bytes as both the field and this read allow. A
                        // field split across reads is completed on the next call, starting from
                        // m_extended_payload_len_buf_idx.
                        fieldBytesLeft = ((UInt64)m_extended_length_num_bytes - m_extended_payload_len_buf_idx);
                        i_remaing = (UInt32)Math.Min(ui_byte_buf_count, fieldBytesLeft);
                        System.Buffer.BlockCopy(buffer.m_buffer, (int)ui_byte_buf_idx, m_extended_payload_len_buf, (int)m_extended_payload_len_buf_idx, (int)i_remaing);

                        if (i_remaing == fieldBytesLeft)
                        {
                            if (m_extended_length_num_bytes == 2)
                            {
                                // The length is big-endian on the wire. Example: bytes 0x01 and
                                // 0x00 give 256.
                                m_payload_len = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(m_extended_payload_len_buf, 0));
                            }
                            else
                            {
                                m_payload_len = (UInt64)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(m_extended_payload_len_buf, 0));
                            }

                            m_next_state = ParserNextState.ReadPayloadData;
                            ui_byte_buf_count = ui_byte_buf_count - i_remaing;
                            ui_byte_buf_idx = ui_byte_buf_idx + i_remaing;
                            if (ui_byte_buf_count <= 0)
                            {
                                bValidProtocolMsg = false;
                                continue;
                            }
                        }
                        else
                        {
                            m_extended_payload_len_buf_idx = m_extended_payload_len_buf_idx + i_remaing;
                            bValidProtocolMsg = false;
                            continue;
                        }
                        goto case ParserNextState.ReadPayloadData;


                    case ParserNextState.ReadPayloadData:

                        // Consumes the smaller of the bytes left in this frame and the bytes left
                        // in this read; m_payload_bytes_read remembers progress when the frame
                        // spans reads.
                        fieldBytesLeft = m_payload_len - m_payload_bytes_read;
                        i_remaing = (UInt32)Math.Min(ui_byte_buf_count, fieldBytesLeft);

                        if (0 < i_remaing)
                        {
                            if (m_got_close == true)
                            {
                                throw new WebSocketTerminatedException();
                            }
                          
                            // m_toRDPClientbuffer is 1 MiB, so the accumulated payloads must fit
                            // in that space before the reader drains them. Ping and pong payloads
                            // are not desktop data and are dropped.
                            if (IsDataFrame)
                            {
                                Array.Copy(buffer.m_buffer, ui_byte_buf_idx, m_toRDPClientbuffer, positionintoRDPClientbuffer, i_remaing);
                                positionintoRDPClientbuffer += (Int32)i_remaing;
                            }

                        }

                        // True when this read finishes the frame, including a frame with
                        // zero-length payload.
                        if (i_remaing == fieldBytesLeft)
                        {
                            // The first complete frame after connecting is the gateway handshake
                            // reply. It is parsed, not forwarded, and clearing the flag ends the
                            // read loop in ESGHandshake. Every later frame marks data ready for
                            // ReadAsync. A ping or pong frame completes neither.
                            if (true == processESGHandshakeNegotiation && IsDataFrame)
                            {
                                processESGHandshakeNegotiation = false;
                                if (true != parseESGHandshakeResponse())
                                {
                                    throw new Exception("ESG handshake has failed\n");
                                }
                            }
                            else if (IsDataFrame)
                            {
                                PacketReadyToBeSent = true;
                            }

                            // Per-frame state is reset so the next frame starts clean. If bytes
                            // remain, the index moves past this payload and parsing continues at
                            // the next frame's first byte. Example: a read of 0x82 0x03 plus three
                            // bytes, then 0x82 0x01 plus one byte, completes the first frame and
                            // continues at index 5.
                            m_next_state = ParserNextState.ReadFirstByte;
                            m_got_fin = false;
                            m_opcode = 0;
                            m_payload_len = 0;
                            m_payload_bytes_read = 0;
                            m_extended_length_num_bytes = 0;
                            m_extended_payload_len_buf_idx = 0;
                            m_mask_key_buf_idx = 0;
                            ui_byte_buf_count = ui_byte_buf_count - i_remaing;


                            if (ui_byte_buf_count <= 0)
                            {
                                bValidProtocolMsg = false;
                                continue;
                            }
                            else
                            {
                                ui_byte_buf_idx = ui_byte_buf_idx + i_remaing;
                                goto case ParserNextState.ReadFirstByte;
                            }
                        }

                        // The frame is not finished: record how much payload was taken and wait
                        // for the next read.
                        m_payload_bytes_read = m_payload_bytes_read + i_remaing;
                        bValidProtocolMsg = false;
                        continue;


                    case ParserNextState.ReadMaskingKey:
                        // Collects the four-byte masking key, possibly across reads, then moves on
                        // to the payload.
                        fieldBytesLeft = ((UInt32)Hybi_6_AndAbove_MASK_KEY_LEN - m_mask_key_buf_idx);
                        i_remaing = (UInt32)Math.Min(ui_byte_buf_count, fieldBytesLeft);

                        System.Buffer.BlockCopy(buffer.m_buffer, (int)ui_byte_buf_idx, m_mask_key_buf, (int)m_mask_key_buf_idx, (int)i_remaing);
                        if (i_remaing == fieldBytesLeft)
                        {
                            m_next_state = ParserNextState.ReadPayloadData;
                            ui_byte_buf_count = ui_byte_buf_count - i_remaing;
                            ui_byte_buf_idx = ui_byte_buf_idx + i_remaing;

                            if (ui_byte_buf_count <= 0)
                            {
                                bValidProtocolMsg = false;
                                continue;
                            }
                            goto case ParserNextState.ReadPayloadData;
                        }
                        else
                        {
                            m_mask_key_buf_idx = m_mask_key_buf_idx + i_remaing;
                            bValidProtocolMsg = false;
                            continue;
                        }

                    default:
                        // An unknown state stops parsing of this read.
                        bValidProtocolMsg = false;
                       
                        continue;
                }
            }
        }
    };

}
