/*
 * Connects the controller and control to a test host through the in-process gateway, then checks
 * traffic both ways, a refused target and the reconnect key carried into the next login. The tests
 * below that need no gateway check message parsing, the answer to the WebSocket upgrade,
 * Indexing.IndexOf and the WebSocket read and frame paths. ReconnectClass keeps static state
 * across connections, so each gateway test resets it first. Waits poll the state with WaitFor
 * against a ten-second limit.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EsgGateway;
using MSTSCLib;
using Xunit;
using static IxleTo.Tests.TestSetup;

namespace IxleTo.Tests
{
    /// <summary>
    /// Connections through the Secure Gateway: RdpController and the control stand-in tunnel to a test host through
    /// the gateway stand-in (stubs/EsgGateway) run in-process with the certificate .ci/run makes and trusts.
    /// </summary>
    public class GatewayTests
    {
        private const string PfxPath = "/tmp/ixleto-esg-cert/localhost.pfx";
        private const int TimeoutMs = 10000;

        private static EsgGatewayServer StartGateway()
        {
            // Port 0 lets the gateway take a free port, which it reports through gateway.Port; the
            // PFX is opened with an empty password.
            var gateway = new EsgGatewayServer(0, new X509Certificate2(PfxPath, ""));
            gateway.Start();
            return gateway;
        }

        /// <summary>
        /// A blaze file with the gateway and its own credentials, connected in IxleToVM.Initialize's order.
        /// </summary>
        private static RdpController ConnectThroughGateway(EsgGatewayServer gateway, int hostPort)
        {
            // The gateway credentials differ from the session user "alice", so the login check can
            // tell which of the two reached the gateway.
            var controller = Controller(string.Join("\r\n", "full address:s:127.0.0.1:" + hostPort, "username:s:alice",
                "use lorsalia secure gateway:i:1", "secure gateway hostname:s:localhost:" + gateway.Port,
                "use secure gateway creds:i:2", "gwusername:s:gw-user", "gwpassword:s:gw-pass", ""));
            controller.Init(null);
            controller.SetUpListener();
            controller.SetupDataConnection();
            return controller;
        }

        private static MsRdpClient7NotSafeForScripting Client(RdpController controller)
        {
            // The 8 and 9 client classes derive from the version 7 class, so this cast works
            // whichever version the controller built.
            return (MsRdpClient7NotSafeForScripting)controller.Client7;
        }

        private static string ReceivedText(MsRdpClient7NotSafeForScripting client)
        {
            // This is the same lock the client's read loop takes while it appends, so the text is
            // never read halfway through an append.
            lock (client.Received)
                return Encoding.ASCII.GetString(client.Received.ToArray());
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
            // The condition is checked before each 20 ms sleep, so a condition that already holds
            // returns at once.
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting until " + what);
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void TheControlReachesTheHostThroughTheGatewayBothWays()
        {
            // This clears the static reconnect state a previous test may have left behind.
            ReconnectClass.Reset();
            EsgGatewayServer gateway = StartGateway();
            TcpListener host = StartHost();
            try
            {
                using (RdpController controller = ConnectThroughGateway(gateway, PortOf(host)))
                {
                    Task<TcpClient> accept = host.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(TimeoutMs), "the host got no connection");
                    var client = Client(controller);
                    using (NetworkStream session = accept.Result.GetStream())
                    {
                        // Send writes to the held connection, which is null until the client is
                        // connected, so the test waits for Connected to become 1.
                        WaitFor(() => client.Connected == 1, "the control is connected");
                        client.Send(Encoding.ASCII.GetBytes("from the control"));
                        session.ReadTimeout = TimeoutMs;
                        var got = new byte[16];
                        // The loop keeps reading until all 16 bytes of "from the control" have
                        // arrived, however the gateway splits them.
                        for (int n = 0; n < got.Length; n += session.Read(got, n, got.Length - n))
                        {
                        }
                        Assert.Equal("from the control", Encoding.ASCII.GetString(got));

                        // 13 is the length of "from the host".
                        session.Write(Encoding.ASCII.GetBytes("from the host"), 0, 13);
                        WaitFor(() => ReceivedText(client) == "from the host", "the control gets the host's bytes");
                    }
                    // Single also checks that this connection logged in to the gateway only once,
                    // and that the login carried the target exactly as the full address gives it.
                    EsgLogin login = gateway.Logins.Single();
                    Assert.Equal("gw-user", login.User);
                    Assert.Equal("127.0.0.1:" + PortOf(host), login.Target);
                }
            }
            finally
            {
                gateway.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void AGatewayRefusalFailsTheHandshakeAndRelaysNothing()
        {
            ReconnectClass.Reset();
            EsgGatewayServer gateway = StartGateway();
            TcpListener closed = StartHost();
            int closedPort = PortOf(closed);
            // The target port is closed, so the gateway refuses the login; the assertions below
            // check its status.
            closed.Stop();
            try
            {
                using (RdpController controller = ConnectThroughGateway(gateway, closedPort))
                {
                    // ParseHandshakeMessage shows the refusal in a modal MessageBox; the connection goes on once it is closed.
                    Form box = null;
                    WaitFor(() => (box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "IxleTo")) != null,
                        "the refusal is shown");
                    // The form belongs to the thread that shows it, so it is closed through
                    // Invoke; the connection stays blocked until the box is gone.
                    box.Invoke((Action)box.Close);

                    var client = Client(controller);
                    WaitFor(() => client.Connected == 0, "the control's connection is closed");
                    // Nothing may reach the control from a refused login, even after the box is
                    // closed.
                    Assert.Equal("", ReceivedText(client));
                    Assert.Equal(33, gateway.Logins.Single().Status);
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void TheReconnectKeyOfTheFirstReplyGoesIntoTheNextLogin()
        {
            ReconnectClass.Reset();
            EsgGatewayServer gateway = StartGateway();
            TcpListener host = StartHost();
            try
            {
                using (RdpController controller = ConnectThroughGateway(gateway, PortOf(host)))
                {
                    // The token is set once the gateway's first reply has been read, and the next
                    // login needs it.
                    WaitFor(() => !string.IsNullOrEmpty(ReconnectClass.Token), "the first reply is read");
                    // MainWindow.RdpSessionLoggedIn marks the login; HandleOnAutoReconnecting2 sets up the next connection.
                    ReconnectClass.ConnectionDone = true;
                    Client(controller).Disconnect();
                    // The next connection goes through the same gateway, and the first reply's
                    // keys must show up in its login.
                    controller.SetupDataConnection();

                    WaitFor(() => gateway.Logins.Count == 2, "the next login arrives");
                    EsgLogin first = gateway.Logins[0], next = gateway.Logins[1];
                    Assert.Equal("5", next.MessageId);
                    // The keys the gateway issued in its first reply come back to it in the second
                    // login.
                    Assert.Equal(first.ReconnectKeyIssued, next.ReconnectTokenReceived);
                    Assert.Equal(first.SessionKeyIssued, next.SessionKeyReceived);
                }
            }
            finally
            {
                ReconnectClass.Reset();
                gateway.Stop();
                host.Stop();
            }
        }

        [Theory]
        [InlineData("19PttsAgent", "PttsAgent", 11)]
        [InlineData("10", "", 2)]
        [InlineData("19Ptts", null, 2)]
        public void ReadParamReadsATokenUpToTheEndOfTheMessageButNotPast(string message, string expected, int expectedPos)
        {
            // In each case the token starts after a two-character prefix, so pos ends at 2 plus
            // the token's length, 11 for "PttsAgent". When too few characters remain, null is
            // returned and pos stays at 2.
            int pos = 0;
            Assert.Equal(expected, MsgParser.ReadParam(message, ref pos));
            Assert.Equal(expectedPos, pos);
        }

        [Theory]
        [InlineData("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: lorsalia\r\n\r\n", HTTP.ParseStatus.Succeeded)]
        [InlineData("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n\r\n", HTTP.ParseStatus.Failed)]
        [InlineData("HTTP/1.1 200 OK\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n", HTTP.ParseStatus.Failed)]
        public void TheUpgradeAnswerIsTakenOnlyAsA101WithTheRequestsAcceptKey(string answer, HTTP.ParseStatus expected)
        {
            var request = new WebSocketHandshakeRequest("me", "localhost", true, "/lorsalia", "lorsalia");
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(request["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] bytes = Encoding.ASCII.GetBytes(answer.Replace("{accept}", accept));
            Assert.Equal(expected, new WebSocketHandshakeRespond(request, true).Parse(request, bytes, bytes.Length, true, out _));
        }

        [Theory]
        [InlineData("\r\n", 9, 0, -1)]    // the pattern lies past the count searched
        [InlineData("\r\ncd", 13, 2, 6)]  // the pattern starts at its given index
        public void IndexOfSearchesOnlyTheGivenRangesOfBothArrays(string pattern, int count, int patternStart, int expected)
        {
            byte[] patternBytes = Encoding.ASCII.GetBytes(pattern);
            // In "abcxyzcd\r\nabc" the CRLF sits at index 8. A count of 9 covers only indexes 0 to
            // 8, so the whole pattern does not fit and the result is -1. Starting the pattern at
            // index 2 leaves "cd", which is found at 6.
            Assert.Equal(expected, Indexing.IndexOf(Encoding.ASCII.GetBytes("abcxyzcd\r\nabc"), patternBytes, 0, count, patternStart, patternBytes.Length - patternStart));
        }

        /// <summary>
        /// A TLS server on a free loopback port, with the gateway stand-in's certificate, serving one client.
        /// </summary>
        private static WebSocket ConnectTo(Action<SslStream> serve)
        {
            var listener = StartHost();
            Task.Run(() =>
            {
                // The server takes one client only, and the listener is stopped once serve
                // returns.
                using (TcpClient client = listener.AcceptTcpClient())
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(new X509Certificate2(PfxPath, ""));
                    serve(ssl);
                }
                listener.Stop();
            });
            var webSocket = new WebSocket("localhost", PortOf(listener));
            webSocket.ESGInitConnection(0, null, null, null, false);
            return webSocket;
        }

        [Theory]
        [InlineData("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n")]
        [InlineData("HTTP/1.1 101 Switching Protocols\r\n")]
        public void AnUpgradeThatIsRefusedOrCutShortFails(string answer)
        {
            WebSocket webSocket = ConnectTo(ssl =>
            {
                // The upgrade request is read before the answer is written, so the client is
                // already waiting for it.
                ssl.Read(new byte[4096], 0, 4096);
                ssl.Write(Encoding.ASCII.GetBytes(answer));
            });
            // The upgrade runs on a task so a hang is bounded by WaitFor; IsFaulted shows that it
            // threw.
            Task upgrade = Task.Run(() => webSocket.UpgradeToWebSocketProtocol());
            WaitFor(() => upgrade.IsCompleted, "the upgrade ends");
            Assert.True(upgrade.IsFaulted);
            webSocket.Dispose();
        }

        [Fact]
        public void ReadingEndsWhenTheGatewayHangsUp()
        {
            // The server does nothing, so disposing the TLS stream and the client closes the
            // connection, and the pending read ends with a count of 0.
            WebSocket webSocket = ConnectTo(ssl => { });
            Task<Tuple<byte[], int>> read = webSocket.ReadAsync();
            Assert.True(read.Wait(TimeoutMs), "the read did not end");
            Assert.Equal(0, read.Result.Item2);
            webSocket.Dispose();
        }

        [Fact]
        public void APingBetweenDataFramesIsNoDesktopData()
        {
            // Handshake processing is turned off, so the frames go straight to unwrapping.
            var webSocket = new WebSocket("localhost", 443) { processESGHandshakeNegotiation = false };
            byte[] frames = { 0x89, 2, (byte)'h', (byte)'i', 0x82, 3, (byte)'a', (byte)'b', (byte)'c' };
            webSocket.UnencapsulateDataFromWebsocket(new WebSocket.Buffer((uint)frames.Length) { m_buffer = frames }, frames.Length);
            Assert.True(webSocket.PacketReadyToBeSent);
            // Only the data frame's payload reaches the buffer meant for the RDP client; the
            // ping's payload "hi" does not.
            Assert.Equal("abc", Encoding.ASCII.GetString(webSocket.m_toRDPClientbuffer, 0, webSocket.positionintoRDPClientbuffer));
        }
    }
}
