// Stand-in for the Lorsalia Secure Gateway, written from the IxleTo client's code only (WebSocket.cs, ESGConnection.cs,
// Handshake.cs, MsgParser.cs in IxleTo/src); it shares none of the client's classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EsgGateway
{
    /// <summary>
    /// TLS server on 127.0.0.1, one thread per connection: answers the WebSocket upgrade, reads the login
    /// text frame, connects to the host and port named in it, replies with a text frame, then relays binary
    /// frames between the client and that target until either side ends.
    /// </summary>
    public class EsgGatewayServer
    {
        const byte OP_TEXT = 0x1, OP_BINARY = 0x2, OP_CLOSE = 0x8;
        const string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        const int TARGET_CONNECT_TIMEOUT_MS = 5000;
        const int CLOSE_WAIT_MS = 5000;

        readonly int m_port;
        readonly X509Certificate2 m_cert;
        TcpListener m_listener;
        readonly List<EsgLogin> m_logins = new List<EsgLogin>();
        readonly List<TcpClient> m_open = new List<TcpClient>();
        int m_connections;

        /// <param name="port">port on 127.0.0.1, 0 for any free one (see Port after Start)</param>
        public EsgGatewayServer(int port, X509Certificate2 cert)
        {
            m_port = port;
            m_cert = cert;
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        /// <summary>
        /// The logins received so far, in order, with what was answered to each.
        /// </summary>
        public IList<EsgLogin> Logins
        {
            get { lock (m_logins) return m_logins.ToArray(); }
        }

        public void Start()
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "EsgGateway accept" }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            lock (m_open)
            {
                foreach (var c in m_open)
                    c.Close();
                m_open.Clear();
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                int id = Interlocked.Increment(ref m_connections);
                lock (m_open)
                    m_open.Add(client);
                new Thread(() => Serve(client, id)) { IsBackground = true, Name = "EsgGateway #" + id }.Start();
            }
        }

        static void Log(int id, string text)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [#{id}] {text}");
        }

        void Serve(TcpClient client, int id)
        {
            TcpClient target = null;
            try
            {
                Log(id, "connection from " + client.Client.RemoteEndPoint);
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(m_cert, false, SslProtocols.Tls12, false);
                    if (!Upgrade(ssl, id))
                        return;

                    byte[] frame = ReadFrame(ssl, out byte opcode);
                    if (frame == null || opcode != OP_TEXT)
                    {
                        Log(id, "no login text frame, closing");
                        return;
                    }
                    EsgLogin login = EsgHandshake.ParseLogin(frame);
                    Log(id, "login: " + Describe(login));

                    target = ConnectTarget(login);
                    if (target != null)
                    {
                        login.SessionKeyIssued = EsgHandshake.NewKey();
                        login.ReconnectKeyIssued = EsgHandshake.NewKey();
                    }
                    lock (m_logins)
                        m_logins.Add(login);
                    byte[] reply = EsgHandshake.BuildReply(login);
                    WriteFrame(ssl, OP_TEXT, reply, reply.Length);
                    if (target == null)
                    {
                        Log(id, $"answered status {login.Status} ({login.StatusMessage}), closing");
                        WriteFrame(ssl, OP_CLOSE, reply, 0);
                        return;
                    }
                    Log(id, $"answered status 0, session key {login.SessionKeyIssued}, reconnect key {login.ReconnectKeyIssued}");
                    Relay(ssl, client, target, id);
                }
            }
            catch (Exception e)
            {
                Log(id, "ended: " + e.Message);
            }
            finally
            {
                target?.Close();
                client.Close();
                lock (m_open)
                    m_open.Remove(client);
            }
        }

        static string Describe(EsgLogin l)
        {
            var parts = new List<string> { $"user '{l.User}'", "target " + l.Target, "message id " + l.MessageId };
            if (!string.IsNullOrEmpty(l.LocalUser)) parts.Add($"local user '{l.LocalUser}'");
            if (!string.IsNullOrEmpty(l.AuthUser)) parts.Add($"auth user '{l.AuthUser}'");
            if (!string.IsNullOrEmpty(l.AuthToken)) parts.Add($"auth token (ticket client id / reconnect) '{l.AuthToken}'");
            if (!string.IsNullOrEmpty(l.ReconnectTokenReceived)) parts.Add($"reconnect token '{l.ReconnectTokenReceived}'");
            if (!string.IsNullOrEmpty(l.SessionKeyReceived)) parts.Add($"session key '{l.SessionKeyReceived}'");
            if (!string.IsNullOrEmpty(l.ClientString)) parts.Add($"client '{l.ClientString}'");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Reads the HTTP upgrade request up to its blank line, byte by byte so nothing after it is taken,
        /// and answers 101 with Sec-WebSocket-Accept from the key and the first protocol offered.
        /// </summary>
        static bool Upgrade(SslStream ssl, int id)
        {
            var head = new List<byte>();
            while (!EndsWith(head, "\r\n\r\n"))
            {
                int b = ssl.ReadByte();
                if (b < 0)
                {
                    Log(id, "no complete upgrade request, closing");
                    return false;
                }
                head.Add((byte)b);
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            headers.TryGetValue("Host", out string host);
            headers.TryGetValue("Sec-WebSocket-Protocol", out string protocol);
            Log(id, $"upgrade request '{lines[0]}', Host '{host}', protocol '{protocol}'");

            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + WEBSOCKET_GUID)));
            string response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                              "Sec-WebSocket-Accept: " + accept + "\r\n" +
                              (protocol == null ? "" : "Sec-WebSocket-Protocol: " + protocol.Split(',')[0].Trim() + "\r\n") +
                              "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(response);
            ssl.Write(bytes, 0, bytes.Length);
            return true;
        }

        static bool EndsWith(List<byte> buf, string tail)
        {
            if (buf.Count < tail.Length)
                return false;
            for (int i = 0; i < tail.Length; i++)
                if (buf[buf.Count - tail.Length + i] != tail[i])
                    return false;
            return true;
        }

        static TcpClient ConnectTarget(EsgLogin login)
        {
            var target = new TcpClient();
            try
            {
                if (string.IsNullOrEmpty(login.TargetHost) || login.TargetPort <= 0 || login.TargetPort > 65535)
                    throw new ArgumentException("the login names no target host and port");
                if (!target.ConnectAsync(login.TargetHost, login.TargetPort).Wait(TARGET_CONNECT_TIMEOUT_MS))
                    throw new TimeoutException("connect timed out");
                login.Status = EsgHandshake.STATUS_OK;
                return target;
            }
            catch (Exception e)
            {
                target.Close();
                string reason = (e as AggregateException)?.InnerException?.Message ?? e.Message;
                login.Status = EsgHandshake.STATUS_CANNOT_CONNECT;
                login.StatusMessage = $"Couldn't connect to {login.Target}: {reason}";
                return null;
            }
        }

        /// <summary>
        /// Client frames (masked) go to the target as their payload; target bytes go to the client as
        /// unmasked binary frames. When the target ends, the client gets a close frame.
        /// </summary>
        static void Relay(SslStream ssl, TcpClient client, TcpClient target, int id)
        {
            NetworkStream ts = target.GetStream();
            long up = 0, down = 0;
            var clientDone = new ManualResetEvent(false);
            var downThread = new Thread(() =>
            {
                var buf = new byte[65535];
                try
                {
                    int n;
                    while ((n = ts.Read(buf, 0, buf.Length)) > 0)
                    {
                        WriteFrame(ssl, OP_BINARY, buf, n);
                        down += n;
                    }
                    WriteFrame(ssl, OP_CLOSE, buf, 0);
                }
                catch (Exception)
                {
                }
                // Give the client time to read the close frame and hang up first.
                clientDone.WaitOne(CLOSE_WAIT_MS);
                client.Close();
            }) { IsBackground = true };
            downThread.Start();

            try
            {
                byte[] payload;
                while ((payload = ReadFrame(ssl, out byte opcode)) != null && opcode != OP_CLOSE)
                {
                    ts.Write(payload, 0, payload.Length);
                    up += payload.Length;
                }
            }
            catch (Exception)
            {
            }
            clientDone.Set();
            target.Close();
            downThread.Join();
            Log(id, $"relay ended: client->target {up} bytes, target->client {down} bytes");
        }

        /// <summary>
        /// One frame: FIN/opcode byte, mask bit and 7-bit length (126: 2-byte, 127: 8-byte big-endian
        /// length follows), 4-byte mask key when the mask bit is set, payload. Null at end of stream.
        /// </summary>
        static byte[] ReadFrame(Stream s, out byte opcode)
        {
            opcode = OP_CLOSE;
            var h = new byte[8];
            if (!ReadExact(s, h, 2))
                return null;
            opcode = (byte)(h[0] & 0x0F);
            bool masked = (h[1] & 0x80) != 0;
            ulong len = (ulong)(h[1] & 0x7F);
            int extra = len == 126 ? 2 : len == 127 ? 8 : 0;
            if (extra > 0)
            {
                if (!ReadExact(s, h, extra))
                    return null;
                len = 0;
                for (int i = 0; i < extra; i++)
                    len = (len << 8) | h[i];
            }
            var mask = new byte[4];
            if (masked && !ReadExact(s, mask, 4))
                return null;
            var payload = new byte[len];
            if (!ReadExact(s, payload, payload.Length))
                return null;
            if (masked)
                for (int i = 0; i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];
            return payload;
        }

        static bool ReadExact(Stream s, byte[] buf, int count)
        {
            for (int got = 0, n; got < count; got += n)
            {
                n = s.Read(buf, got, count - got);
                if (n <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Server frames are sent with FIN set and unmasked, as the client's reader expects.
        /// </summary>
        static void WriteFrame(Stream s, byte opcode, byte[] data, int count)
        {
            int hl = count < 126 ? 2 : count <= 65535 ? 4 : 10;
            var frame = new byte[hl + count];
            frame[0] = (byte)(0x80 | opcode);
            if (hl == 2)
            {
                frame[1] = (byte)count;
            }
            else if (hl == 4)
            {
                frame[1] = 126;
                frame[2] = (byte)(count >> 8);
                frame[3] = (byte)count;
            }
            else
            {
                frame[1] = 127;
                for (int i = 0; i < 8; i++)
                    frame[2 + i] = (byte)((long)count >> (56 - 8 * i));
            }
            Buffer.BlockCopy(data, 0, frame, hl, count);
            lock (s)
                s.Write(frame, 0, frame.Length);
        }
    }
}
