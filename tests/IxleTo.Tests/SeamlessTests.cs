/*
 * Builds RdpController instances from blaze text and checks what they write on virtual channels
 * when frames are raised on their control. Pack frames a body the way the agent does, and Sent
 * unpacks each recorded frame and checks its header. The tests cover starting the agent or the
 * shell on Connect, answering variable and SSO queries, quoting and padding answers, capabilities
 * by Windows version, and handing an application over a named pipe to a logged-in session. For the
 * hand-over, InLoggedInSession installs a UiThreadContext in the thread-static s_UiThread, and
 * HandOver pumps it from the test thread while a pool thread acts as the second instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MSTSCLib;
using Xunit;
using static IxleTo.Tests.TestSetup;

namespace IxleTo.Tests
{
    public class SeamlessTests
    {
        /// <summary>
        /// The arguments hold a quoted file name with a semicolon, so the expected messages show
        /// how the executable is split off and how the arguments are quoted.
        /// </summary>
        private const string Shell = "alternate shell:s:\"C:\\Apps\\app.exe\" /doc \"a;b.txt\"\r\nshell working directory:s:C:\\Work\r\n";

        /// <summary>
        /// The connection name Docs comes back as the last field of the application message. Tests
        /// that never call Connect keep the default port.
        /// </summary>
        private static RdpController MakeController(string blaze, int port = 3390)
        {
            var controller = Controller("full address:s:127.0.0.1:" + port + "\r\nRDP_WCConnectionName:s:Docs\r\n" + blaze);
            controller.Init(null);
            controller.ConnectionSettings();
            return controller;
        }

        private static AxMSTSCLib.AxMsRdpClientNotSafeForScriptingBase Control(RdpController controller)
        {
            return (AxMSTSCLib.AxMsRdpClientNotSafeForScriptingBase)controller.RdpAxControl;
        }

        /// <summary>What the agent sends: 8-byte header (length, flags 3), then the bytes, two a char.</summary>
        private static string Pack(string body)
        {
            // An odd-length body gets a trailing "\n" so that the bytes fill whole UTF-16 chars: a
            // 9-byte body becomes 10 bytes.
            byte[] bytes = Encoding.ASCII.GetBytes(body.Length % 2 == 0 ? body : body + "\n");
            byte[] all = new byte[bytes.Length + 8];
            BitConverter.GetBytes(bytes.Length).CopyTo(all, 0);
            BitConverter.GetBytes(3).CopyTo(all, 4);
            bytes.CopyTo(all, 8);
            // Every two bytes become one char, and 8 plus an even count is always even, so no byte
            // is lost.
            return Encoding.Unicode.GetString(all);
        }

        /// <summary>Bodies sent on a channel, after checking each frame's header and even length.</summary>
        private static List<string> Sent(RdpController controller, string channel)
        {
            // The client records each string written per channel, and a channel nothing was
            // written on gives an empty list.
            var client = (MsRdpClient7NotSafeForScripting)controller.Client7;
            if (!client.SentOnVirtualChannel.TryGetValue(channel, out var sent))
                return new List<string>();
            return sent.Select(data =>
            {
                // Undoes Pack. The length field must equal the bytes after the header, be even and
                // come with flags 3, and the body is then read as UTF-8, so é arrives as two
                // bytes.
                byte[] all = Encoding.Unicode.GetBytes(data);
                int length = BitConverter.ToInt32(all, 0);
                Assert.Equal(all.Length - 8, length);
                Assert.Equal(0, length % 2);
                Assert.Equal(3, BitConverter.ToInt32(all, 4));
                return Encoding.UTF8.GetString(all, 8, length);
            }).ToList();
        }

        [Fact]
        public void ConnectStartsTheAgentWhoseHelloGetsHelloMetricsAndTheFirstApplication()
        {
            var host = StartHost();
            try
            {
                // PortOf(host) points the connection at the host started above, so Connect can get
                // through.
                var controller = MakeController("remoteapplicationmode:i:1\r\n" + Shell, PortOf(host));
                int launches = 0;
                controller.OnSeamlessLaunchRequest += (s, e) => launches++;
                controller.Connect();
                var programs = ((RdpRemoteProgram)controller.Client7.RemoteProgram).StartedPrograms;
                // The agent may start after Connect returns, so the test waits up to 5 seconds for
                // it to appear.
                Assert.True(SpinWait.SpinUntil(() => programs.Count > 0, 5000));
                var started = programs.Single();
                Assert.EndsWith("PtTsAgent.exe", started.ExecutablePath);
                Assert.Equal("-rdp6", started.Arguments);

                // The agent's hello gets three messages in order: a hello, the D metrics, and then
                // the first application as X. Raising the launch event once counts as one launch.
                Control(controller).RaiseChannelReceivedData("ERICOMA", Pack("g;h;2\n"));
                var sent = Sent(controller, "ERICOMC");
                Assert.Equal(3, sent.Count);
                Assert.StartsWith("h;", sent[0]);
                Assert.StartsWith("D;", sent[1]);
                // The fields are executable, arguments, working directory, 1 and the connection
                // name. The arguments are wrapped in quotes because they contain ";" and quotes,
                // and their inner quotes are doubled.
                Assert.Equal("X;C:\\Apps\\app.exe;\"/doc \"\"a;b.txt\"\"\";C:\\Work;1;Docs\n", sent[2]);
                Assert.Equal(1, launches);
                controller.Disconnect();
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void WithoutTheAgentConnectStartsTheShellDirectly()
        {
            var host = StartHost();
            try
            {
                // With remoteapplicationwithouttsagent set, no agent hello is needed, and the
                // launch event is awaited because it follows the connection.
                var controller = MakeController("remoteapplicationmode:i:1\r\nremoteapplicationwithouttsagent:i:1\r\n" + Shell, PortOf(host));
                var launched = new ManualResetEventSlim();
                controller.OnSeamlessLaunchRequest += (s, e) => launched.Set();
                controller.Connect();
                Assert.True(launched.Wait(5000));
                var started = ((RdpRemoteProgram)controller.Client7.RemoteProgram).StartedPrograms.Single();
                // Here the arguments go to the remote program unquoted, just as they were split
                // from the alternate shell.
                Assert.Equal(("C:\\Apps\\app.exe", "C:\\Work", "/doc \"a;b.txt\""), (started.ExecutablePath, started.WorkingDirectory, started.Arguments));
                controller.Disconnect();
            }
            finally
            {
                host.Stop();
            }
        }

        [Theory]
        [InlineData("RDP_Color", "v;RDP_Color;blue;\n")]
        [InlineData("RDP_Missing", "v;RDP_Missing;#NULL#;\n")]
        [InlineData("Color", null)]
        public void OnlyRdpVariablesAreAnsweredFromTheBlazeFile(string name, string answer)
        {
            // Only names starting with RDP_ are answered: a missing one gets #NULL# and a name
            // without the prefix gets nothing. The query here comes in on the answer channel
            // itself.
            var controller = MakeController("RDP_Color:s:blue\r\nColor:s:red\r\n");
            Control(controller).RaiseChannelReceivedData("ERICOMC", Pack("g;q;" + name + "\n"));
            Assert.Equal(answer == null ? new string[0] : new[] { answer }, Sent(controller, "ERICOMC"));
        }

        [Theory]
        [InlineData("blue", "v;RDP_V;blue;\n")]
        [InlineData("blue1", "v;RDP_V;blue1\n")]
        [InlineData("caf\u00e9", "v;RDP_V;caf\u00e9\n")]
        [InlineData("a;b", "v;RDP_V;\"a;b\"\n")]
        [InlineData("say \"hi\"", "v;RDP_V;\"say \"\"hi\"\"\";\n")]
        [InlineData("a\rb", "v;RDP_V;\"a\rb\"\n")]
        public void AnswersAreQuotedAndFramedToAnEvenLength(string value, string body)
        {
            // The answer's trailing ";" appears only for odd lengths. "v;RDP_V;blue\n" is 13
            // bytes, so it gains ";" to make 14, while "blue1" gives 14 and is left alone. A value
            // with ";", a quote or "\r" is quoted, and "say ""hi""" gives 21 bytes, so it is
            // padded too.
            var controller = MakeController("RDP_V:s:" + value + "\r\n");
            Control(controller).RaiseChannelReceivedData("ERICOMA", Pack("g;q;RDP_V\n"));
            Assert.Equal(new[] { body }, Sent(controller, "ERICOMC"));
        }

        [Fact]
        public void EveryMessageOfOneDeliveryIsHandledAndUnknownOnesAreSkipped()
        {
            var controller = MakeController("RDP_A:s:1\r\nRDP_B:s:2\r\n");
            // Four messages arrive in one frame. The Z query and the one not starting with g get
            // no answer, and both RDP_ queries around them are still answered in order.
            Control(controller).RaiseChannelReceivedData("ERICOMA", Pack("g;q;RDP_A\ng;Z;1\nk;q;RDP_A\ng;q;RDP_B\n"));
            Assert.Equal(new[] { "v;RDP_A;1\n", "v;RDP_B;2\n" }, Sent(controller, "ERICOMC"));
        }

        [Theory]
        [InlineData("6.0", false, false, false)]
        [InlineData("6.1.7601", true, false, false)]
        [InlineData("6.2", true, true, false)]
        [InlineData("6.3", true, true, true)]
        public void CapabilitiesFollowTheWindowsVersion(string version, bool win7, bool win8, bool win81)
        {
            // 6.1 enables only Client7. 6.2 adds Client8 and both reconnect flags. 6.3 adds
            // Client9 and both display-settings updates, while 6.0 enables none.
            var apis = new SupportedApis(new Version(version));
            Assert.Equal((win7, win8, win8, win8, win81, win81, win81),
                (apis.SupportsClient7, apis.SupportsClient8, apis.ClientSupportsReconnect, apis.ServerSupportsReconnect,
                 apis.SupportsClient9, apis.ClientSupportsUpdateSessionDisplaySettings, apis.ServerSupportsUpdateSessionDisplaySettings));
        }

        [Fact]
        public void SsoRequestsAreAnsweredWithThatMechanismsSettings()
        {
            var controller = MakeController("sso kerberos spn:s:HTTP/web\r\nsso kerberos t1:s:k1\r\nsso kerberos t2:s:k2\r\n" +
                "sso oauth t1:s:o1\r\nsso oauth username claim:s:upn\r\nsso saml t1:s:s1\r\nsso saml t2:s:s2\r\n");
            // The SSO channel is opened with this option value before any request comes in.
            Assert.Equal(0x00200000, controller.Client7.GetVirtualChannelOptions("IXLTSSO"));
            Control(controller).RaiseChannelReceivedData("IXLTSSO", Pack("s;kerberos\ns;oauth\ns;saml\n"));
            // Each answer lists the mechanism's settings in a fixed order and leaves a field empty
            // when it isn't set: oauth has no t2, which gives "o1;;upn", and saml has no username
            // claim, which gives a trailing empty field.
            Assert.Equal(new[] { "s;kerberos;HTTP/web;k1;k2\n", "s;oauth;o1;;upn\n", "s;saml;s1;s2;\n" }, Sent(controller, "IXLTSSO"));
        }

        /// <summary>What IxleToVM.LaunchSeamlessInOtherSession sends; this thread pumps, as the UI thread would.</summary>
        private static bool HandOver(string pipeName)
        {
            // The client call blocks until the listener answers. It runs on a pool thread so this
            // thread stays free to run the calls queued for the UI thread.
            var handOver = Task.Run(() => new NamedPipeClient(pipeName).SendSeamlessDataOnNamedPipe("C:\\Apps\\viewer.exe", "/r", "C:\\Work", "Viewer"));
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!handOver.IsCompleted && DateTime.UtcNow < until)
            {
                // With no context on this thread, as after the session is disposed, the loop only
                // waits.
                s_UiThread?.RunQueued();
                Thread.Sleep(10);
            }
            // Result is read only once the task has completed, so a hand-over that never finishes
            // yields false after 5 seconds instead of blocking.
            return handOver.IsCompleted && handOver.Result;
        }

        /// <summary>
        /// Each test appends a fresh GUID as the username, so controllers made from one test's text
        /// meet each other and not those of another test.
        /// </summary>
        private const string SharedSession = "remoteapplicationmode:i:1\r\n" + Shell + "username:s:";

        /// <summary>
        /// ThreadStatic, so HandOver pumps only the context that its own test thread installed.
        /// </summary>
        [ThreadStatic]
        private static UiThreadContext s_UiThread;

        /// <summary>
        /// The UI thread's context: Send queues the call and waits until that thread runs it in
        /// HandOver. (Mono's WinForms context sends to the thread that first made one, which need
        /// not be this test's.)
        /// </summary>
        private sealed class UiThreadContext : SynchronizationContext
        {
            private readonly System.Collections.Concurrent.BlockingCollection<Action> m_Queued = new System.Collections.Concurrent.BlockingCollection<Action>();

            /// <summary>
            /// The caller, such as the pipe listener's thread, waits until RunQueued has run the
            /// call. An exception is caught inside the queued call, so done is still set, and it is
            /// rethrown on the caller's thread.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                Exception failure = null;
                using (var done = new ManualResetEventSlim())
                {
                    m_Queued.Add(() => { try { d(state); } catch (Exception ex) { failure = ex; } done.Set(); });
                    done.Wait();
                }
                if (failure != null)
                {
                    throw failure;
                }
            }

            public void RunQueued()
            {
                // TryTake doesn't block, so this runs only the calls already queued and returns
                // once the queue is empty.
                while (m_Queued.TryTake(out Action call))
                {
                    call();
                }
            }
        }

        /// <summary>
        /// A logged-in session whose host hands requests to the thread that logged in, as to the
        /// program's UI thread.
        /// </summary>
        private static void InLoggedInSession(string blaze, Action<RdpController> body)
        {
            // The context that was current before is saved so that it can be restored in the
            // finally block, even when body fails.
            var saved = SynchronizationContext.Current;
            var first = MakeController(blaze);
            // After the control, whose creation installs Mono's WinForms context on this thread.
            SynchronizationContext.SetSynchronizationContext(s_UiThread = new UiThreadContext());
            try
            {
                // The session is logged in before body runs, since the hand-over tests need a
                // logged-in session.
                Control(first).RaiseLoginComplete();
                body(first);
            }
            finally
            {
                // The controller is disposed before the context is restored and s_UiThread
                // cleared, so any call it makes while closing can still find the queue.
                first.Dispose();
                s_UiThread = null;
                SynchronizationContext.SetSynchronizationContext(saved);
            }
        }

        [Fact]
        public void ASecondInstanceHandsItsApplicationToTheLoggedInSession()
        {
            string blaze = SharedSession + Guid.NewGuid().ToString("N") + "\r\n";
            InLoggedInSession(blaze, first =>
            {
                // The second controller comes from the same text and reaches the first one's pipe.
                // The first sends lowercase x with the arguments unquoted and the handed-over
                // name, and 41 bytes gain ";" to make 42.
                Assert.True(HandOver(MakeController(blaze).m_PipeName));
                Assert.Equal(new[] { "x;C:\\Apps\\viewer.exe;/r;C:\\Work;1;Viewer;\n" }, Sent(first, "ERICOMC"));
            });
        }

        [Fact]
        public void AClientThatGoesAwayMidRequestLeavesTheHandOverListening()
        {
            InLoggedInSession(SharedSession + Guid.NewGuid().ToString("N") + "\r\n", first =>
            {
                using (var dropped = new System.IO.Pipes.NamedPipeClientStream(".", first.m_PipeName, System.IO.Pipes.PipeDirection.InOut))
                {
                    dropped.Connect(1000);
                    dropped.WriteByte(5); // a string length with no string after it
                }
                // After the broken request, the listener still accepts a complete hand-over.
                Assert.True(HandOver(first.m_PipeName));
            });
        }

        [Fact]
        public void AfterASecondLoginClosingTheSessionStillStopsTheHandOver()
        {
            var controller = MakeController(SharedSession + Guid.NewGuid().ToString("N") + "\r\n");
            Control(controller).RaiseLoginComplete();
            // Login completes twice before Dispose, so this checks that Dispose still stops the
            // listener. No context is installed here, so HandOver only waits.
            Control(controller).RaiseLoginComplete();
            controller.Dispose();
            Assert.False(HandOver(controller.m_PipeName));
        }

        [Fact]
        public void WithNobodyListeningTheHandOverAnswersFalseQuickly()
        {
            var started = DateTime.UtcNow;
            // No server listens on this fresh name, and the call must return false in under 3
            // seconds.
            Assert.False(new NamedPipeClient("nobody-" + Guid.NewGuid().ToString("N")).SendSeamlessDataOnNamedPipe("a.exe", "", "", "a"));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
        }
    }
}
