/*
 * Each test builds an RdpController from blaze-file text and checks what it puts on the control's
 * client object, which keeps its settings, virtual channel traffic and resize calls for reading
 * back. Connection tests start a loopback host, run Init, SetUpListener and SetupDataConnection,
 * accept the control's TCP connection and wait on the controller's events for at most five seconds
 * each. Other tests cover the proxy relay, HTTP proxy entries, password order, drive redirection,
 * when a blaze file is supported and which resize call a session allows. OldClientTests changes
 * the process-wide OsVersion, so it runs apart.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AxMSTSCLib;
using Lorsalia.Utilities.Generic;
using MSTSCLib;
using Xunit;
using static IxleTo.Tests.TestSetup;

namespace IxleTo.Tests
{
    public class ConnectionTests
    {
        /// <summary>The control's client object, reachable before Init too.</summary>
        private static MsRdpClient9NotSafeForScripting Client(RdpController controller)
        {
            // Both casts hold only when the controller built the version 9 control; for any other
            // version they throw InvalidCastException.
            return (MsRdpClient9NotSafeForScripting)((AxMsRdpClient9NotSafeForScripting)controller.RdpAxControl).GetOcx();
        }

        private static TcpClient Accept(TcpListener host)
        {
            // The listener is already started, so the control's connection may be waiting in its
            // backlog before this accept is begun.
            Task<TcpClient> accept = host.AcceptTcpClientAsync();
            // A bounded wait turns a missing connection into a failed assertion instead of a hung
            // test; the caller owns and disposes the client returned.
            Assert.True(accept.Wait(5000), "the host got no connection");
            return accept.Result;
        }

        private static void Connect(RdpController controller)
        {
            // These are the same three calls, in the same order, that
            // GatewayTests.ConnectThroughGateway makes.
            controller.Init(null);
            controller.SetUpListener();
            controller.SetupDataConnection();
        }

        [Fact]
        public void InitPutsTheRestOfTheSettingsOnTheControl()
        {
            // Each blaze line feeds one assertion below; the trailing empty entry makes the text
            // end with CRLF like the other files.
            using (var controller = Controller(string.Join("\r\n",
                "full address:s:srv01", "redirectsmartcards:i:1", "redirectprinters:i:1", "redirectcomports:i:1",
                "redirectclipboard:i:1", "audiocapturemode:i:1", "redirectdevices:i:1", "sso kerberos mode:i:1",
                "loadbalanceinfo:s:lb1", "session bpp:i:16", "connectionbartext:s:My bar", "displayconnectionbar:i:2",
                "use multimon:i:1", "alternate shell:s:notepad.exe", "shell working directory:s:C:\\Work",
                "keyboardhook:i:1", "authentication level:i:2", "enablecredsspsupport:i:1", "")))
            {
                var client = Client(controller);
                var advanced = (RdpAdvancedSettings)client.AdvancedSettings;
                // It is turned on before Init, so the False assertion below shows that Init turns
                // it off and is not just reading a default.
                advanced.EnableAutoReconnect = true;
                controller.Init(null);

                var secured = (RdpSecuredSettings)client.SecuredSettings;
                Assert.True(advanced.RedirectSmartCards && advanced.RedirectPrinters && advanced.RedirectPorts && advanced.RedirectClipboard && advanced.RedirectDevices);
                // The file has no audio playback line, so this is the mode Init chooses by itself.
                Assert.Equal((uint)MsRdpAudioMode.DontPlay, advanced.AudioRedirectionMode);
                Assert.True(advanced.AudioCaptureRedirectionMode);
                Assert.False(advanced.EnableAutoReconnect);
                // The control's UTF-16 string carries the padded, terminated text's bytes.
                Assert.Equal("lb1 \r\n", Encoding.UTF8.GetString(Encoding.Unicode.GetBytes(advanced.LoadBalanceInfo)));
                Assert.Equal(0x80, advanced.PerformanceFlags);
                Assert.Equal(16, client.ColorDepth);
                Assert.Equal("My bar", client.ConnectionBarText);
                // The single value 2 turns on both showing and pinning the connection bar.
                Assert.True(advanced.DisplayConnectionBar && advanced.PinConnectionBar);
                Assert.True(client.UseMultimon);
                Assert.Equal("notepad.exe", secured.StartProgram);
                Assert.Equal("C:\\Work", secured.WorkDir);
                Assert.Equal(1, secured.KeyboardHookMode);
                Assert.Equal(2u, advanced.AuthenticationLevel);
                Assert.True(advanced.EnableCredSspSupport);
                // The order counts: Assert.Equal compares the two sequences item by item, so the
                // channel lists come first and the agent channel comes last.
                Assert.Equal((controller.TsController.ChannelList + "," + controller.SsoController.ChannelList + ",ERICOMZ").Split(','), client.VirtualChannels);
                // GetVirtualChannelOptions returns 0 for a name that was never set, so a non-zero
                // value shows that Init set options on the SSO list as one channel name.
                Assert.Equal(0x00200000, client.GetVirtualChannelOptions(controller.SsoController.ChannelList));
            }
        }

        [Fact]
        public void InRemoteAppModeTheSessionTakesTheVirtualScreenAndNoStartProgram()
        {
            // The file gives no desktop size. The width 3840 comes from the screenWidth passed
            // here, and the height comes from the test setup's screen.
            using (var controller = Controller("full address:s:srv01\r\nremoteapplicationmode:i:1\r\nalternate shell:s:app.exe\r\n", screenWidth: 3840))
            {
                controller.Init(null);
                var client = Client(controller);
                Assert.True(client.RemoteProgram.RemoteProgramMode);
                Assert.Equal(3840, client.DesktopWidth);
                Assert.Equal(1080, client.DesktopHeight);
                // The alternate shell line is present but is not put on the control in RemoteApp
                // mode.
                Assert.Null(client.SecuredSettings.StartProgram);
            }
        }

        [Theory]
        [InlineData("x password:s:0011223344556677\r\nuser password:s:pu\r\nhtml password:s:ph\r\n", null)]
        [InlineData("user password:s:pu\r\nhtml password:s:ph\r\n", "pu")]
        [InlineData("html password:s:ph\r\n", "ph")]
        [InlineData("", "")]
        public void ThePasswordIsTheDecryptedXPasswordElseTheUserElseTheHtmlPassword(string passwords, string expected)
        {
            using (var controller = Controller("full address:s:srv01\r\nusername:s:bob\r\n" + passwords))
            {
                controller.Init(null);
                // A null expectation stands for the decrypted x password, worked out with
                // XteaEncryptor so the plain text is not written into the test.
                Assert.Equal(expected ?? XteaEncryptor.Decrypt("0011223344556677"), Client(controller).AdvancedSettings2.ClearTextPassword);
            }
        }

        [Fact]
        public void ConnectDialsTheHostOnTheRdpPortOverride()
        {
            var host = StartHost();
            try
            {
                // The full address names port 1, but the rdp port line overrides it; if the
                // override were lost, the dial would go to port 1 and Accept would time out.
                using (var controller = Controller("full address:s:127.0.0.1:1\r\nrdp port:i:" + PortOf(host) + "\r\n"))
                {
                    var connected = new ManualResetEventSlim();
                    controller.OnConnected += (s, e) => connected.Set();
                    Connect(controller);
                    // OnConnected is raised as soon as the client's ConnectAsync completes, so the
                    // host may close the accepted socket straight away.
                    Accept(host).Dispose();
                    Assert.True(connected.Wait(5000));
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void TheServersDisconnectReachesOnDisconnectWithItsReasons()
        {
            var host = StartHost();
            try
            {
                using (var controller = Controller("full address:s:127.0.0.1:" + PortOf(host) + "\r\n"))
                {
                    int reason = -1;
                    var disconnected = new ManualResetEventSlim();
                    controller.OnDisconnect += (s, e) => { reason = e.discReason; disconnected.Set(); };
                    // The host's socket stays open below, so the disconnect comes from the raised
                    // event and not from the socket closing, which would give reason 2308.
                    Connect(controller);
                    using (Accept(host))
                    {
                        ((AxMsRdpClient9NotSafeForScripting)controller.RdpAxControl).RaiseDisconnectedByServer(3, ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedLogoff);
                        Assert.True(disconnected.Wait(5000));
                    }
                    // The raised reason 3 reaches the OnDisconnect handler unchanged, and the
                    // extended code is read back through the controller.
                    Assert.Equal((int)DisconnectReason.disconnectReasonByServer, reason);
                    Assert.Equal(ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedLogoff, controller.ExtendedDisconnectReason());
                }
            }
            finally
            {
                host.Stop();
            }
        }

        /// <summary>
        /// The control's drives start as C: off, "Data (E:)" off, F: on, "/" on. RedirectDrives
        /// starts on, so turning it off shows.
        /// </summary>
        [Theory]
        [InlineData("*", "", "C:=False Data (E:)=False F:=True /=True", true)]
        [InlineData(" c:;E:\\data", "", "C:=True Data (E:)=True F:=False /=True", true)]
        [InlineData("", "*", "C:=False Data (E:)=False F:=True /=True", false)]
        public void DrivesToRedirectSetTheControlsDrives(string drives, string folders, string expectedStates, bool expectedRedirectDrives)
        {
            // Traces: "*" with no folders leaves every state as it was and RedirectDrives on. "
            // c:;E:\data" is matched with no case or leading-space difference, turns C: and the
            // drive labelled "Data (E:)" on, F: off, and leaves "/" on. Folders "*" with no drives
            // leaves the states unchanged but turns RedirectDrives off.
            using (var controller = Controller("full address:s:srv01\r\ndrivestoredirect:s:" + drives + "\r\ndirstoredirect:s:" + folders + "\r\n"))
            {
                var client = Client(controller);
                var collection = (RdpDriveCollection)client.DriveCollection;
                // Putting a fixed drive list in place of the machine's own drives keeps the
                // expected strings the same on every machine.
                collection.Drives.Clear();
                collection.Drives.AddRange(new[] { "C:", "Data (E:)", "F:", "/" }.Select(name => new RdpDrive(name) { RedirectionState = name == "F:" || name == "/" }));
                ((RdpAdvancedSettings)client.AdvancedSettings).RedirectDrives = true;
                controller.Init(null);
                Assert.Equal(expectedStates, string.Join(" ", collection.Drives.Select(d => d.Name + "=" + d.RedirectionState)));
                Assert.Equal(expectedRedirectDrives, client.AdvancedSettings2.RedirectDrives);
            }
        }

        [Fact]
        public void WithAProxyModeTheControlReachesTheHostThroughTheLoopbackRelay()
        {
            var host = StartHost();
            try
            {
                using (var controller = Controller("full address:s:127.0.0.1:" + PortOf(host) + "\r\nproxy-mode:i:1\r\nproxy-server:s:direct\r\n"))
                {
                    Connect(controller);
                    Accept(host).Dispose();
                    var client = Client(controller);
                    Assert.Equal("127.0.0.1", client.Server);
                    Assert.NotEqual(PortOf(host), client.AdvancedSettings2.RDPPort);
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void TheProxyRelayWithADirectEntryCarriesBytesBothWaysUntilTheHostHangsUp()
        {
            var host = StartHost();
            var local = new TcpListener(IPAddress.Loopback, 0);
            local.Start();
            try
            {
                // The relay's fields are set directly rather than through a controller, so only
                // the relay itself is under test.
                var relay = new ProxyDataTransfer
                {
                    rdp_listener_tcp = local,
                    m_proxyAddressesWithPorts = "Direct",
                    m_targetServerIP = "127.0.0.1",
                    m_targetServerPort = PortOf(host).ToString(),
                };
                // The local listener took port 0, so the port the control must dial is known only
                // after this call has filled m_mstscLocalPort.
                relay.RetrievePortFromEndpointForProxy();
                // ListenLocalSocket blocks while serving, so it runs in the background while the
                // test plays both ends.
                Task.Run(() => relay.ListenLocalSocket());
                using (var control = new TcpClient("127.0.0.1", int.Parse(relay.m_mstscLocalPort)))
                {
                    NetworkStream controlStream = control.GetStream();
                    controlStream.ReadTimeout = 5000;
                    // "ping" is written before the host has accepted, so the relay has to carry it
                    // once its own connection to the host is up.
                    controlStream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    using (TcpClient server = Accept(host))
                    {
                        NetworkStream serverStream = server.GetStream();
                        serverStream.ReadTimeout = 5000;
                        Assert.Equal("ping", ReadText(serverStream, 4));
                        serverStream.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                        Assert.Equal("pong", ReadText(controlStream, 4));
                    }
                    // The host hung up: the relay closes the local client before it takes the next one.
                    Assert.Equal("", ReadText(controlStream, 1));
                }
            }
            finally
            {
                local.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void ARefusedDirectEntryGoesOnToTheNextEntry()
        {
            var host = StartHost();
            // The port is read while the listener is up and then freed, so nothing listens there
            // and each connect is refused.
            int port = PortOf(host);
            host.Stop();
            // Both "direct" entries are refused, and null comes back once the list runs out.
            Assert.Null(HTTPProxy.ConnectViaHTTPProxy("127.0.0.1", port, "direct;direct", null, null));
        }

        private static string ReadText(NetworkStream stream, int length)
        {
            var buffer = new byte[length];
            int read = 0;
            // Read may return fewer bytes than asked, so the loop gathers them until length is
            // reached; at end of stream it stops and returns the shorter text.
            while (read < length)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n == 0)
                    break;
                read += n;
            }
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("blaze password:s:secret\r\n", false)]
        [InlineData("blaze password:s:secret\r\nx password:s:0011223344556677\r\n", true)]
        [InlineData("loadbalanceinfo:s:lb1\r\nuse lorsalia secure gateway:i:1\r\n", false)]
        [InlineData("use redirection server name:i:1\r\nuse lorsalia secure gateway:i:1\r\n", false)]
        [InlineData("loadbalanceinfo:s:lb1\r\nuse redirection server name:i:1\r\n", true)]
        public void BlazeFileSupportedRefusesWebConnectWithoutXPasswordAndFarmsWithTheGateway(string lines, bool expected)
        {
            // Traces: a blaze password alone is refused, but accepted with an x password; the
            // gateway together with load balance info or the redirection server name is refused;
            // both of those without the gateway are accepted.
            using (var controller = Controller("full address:s:srv01\r\n" + lines))
            {
                Assert.Equal(expected, controller.BlazeFileSupported());
            }
        }

        /// <summary>
        /// The server's OS version comes from the agent channel (null: not reported, assumed
        /// capable); 6.2 offers Reconnect only, 6.1 neither.
        /// </summary>
        [Theory]
        [InlineData(null, false, false, null)]
        [InlineData(null, false, true, "UpdateSessionDisplaySettings")]
        [InlineData("6.2", false, true, "Reconnect")]
        [InlineData("6.2", true, true, null)]
        [InlineData("6.1", false, true, null)]
        public void ResizeRdpSessionPicksTheCallTheSessionAllows(string serverOs, bool gateway, bool loggedIn, string expectedCall)
        {
            string esg = gateway ? "use lorsalia secure gateway:i:1\r\nsecure gateway hostname:s:gw01\r\n" : "";
            using (var controller = Controller("full address:s:srv01\r\ndesktopwidth:i:1024\r\ndesktopheight:i:768\r\n" + esg))
            {
                controller.Init(null);
                var control = (AxMsRdpClient9NotSafeForScripting)controller.RdpAxControl;
                // Reporting the OS version makes the client answer once on the same channel with a
                // message carrying version 1.0; Single also fails if more than one reply was sent.
                if (serverOs != null)
                {
                    control.RaiseChannelReceivedData("ERICOMZ", "<Agent><OSVersion>" + serverOs + "</OSVersion></Agent>");
                    Assert.Contains("<Version>1.0</Version>", Client(controller).SentOnVirtualChannel["ERICOMZ"].Single());
                }
                if (loggedIn)
                    control.RaiseLoginComplete();

                // Traces: with no OS reported and no login nothing is called; after login
                // UpdateSessionDisplaySettings is used; 6.2 gives Reconnect, but nothing through
                // the gateway; 6.1 gives nothing.
                bool resized = controller.ResizeRdpSession(1280, 720);

                var calls = Client(controller).SessionSizeCalls;
                Assert.Equal(expectedCall != null, resized);
                // Each recorded call is formatted as method, width and height, e.g. "Reconnect
                // 1280x720"; the list must hold exactly the expected call or be empty.
                Assert.Equal(expectedCall == null ? new string[0] : new[] { expectedCall + " 1280x720" }, calls.Select(c => c.Method + " " + c.Width + "x" + c.Height));
            }
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test
    /// collection while OsVersion is changed.
    /// </summary>
    [CollectionDefinition(nameof(OldClientTests), DisableParallelization = true)]
    [Collection(nameof(OldClientTests))]
    public class OldClientTests
    {
        /// <summary>
        /// OsVersion is process-wide (the constructor picks the control by it), so this runs alone.
        /// </summary>
        [Fact]
        public void BlazeFileSupportedRefusesAClientOlderThanWindows7()
        {
            // The controller is built before OsVersion is changed, so it gets the control for the
            // real version; only BlazeFileSupported sees 6.0.
            var controller = Controller("full address:s:srv01\r\n");
            Version saved = RdpController.OsVersion;
            RdpController.OsVersion = new Version(6, 0);
            try
            {
                Assert.False(controller.BlazeFileSupported());
            }
            finally
            {
                // It is restored in finally, so a failed assertion cannot leave 6.0 for later
                // tests.
                RdpController.OsVersion = saved;
                controller.Dispose();
            }
        }
    }
}
