/*
 * Relays a TCP session between a locally accepted client and a target server reached through
 * HTTPProxy.ConnectViaHTTPProxy. Before ListenLocalSocket runs, the public target, proxy and
 * credential fields must be set and rdp_listener_tcp must be started. It accepts one client at a
 * time, opens the tunnel, and runs ReceiveDataOnRDPClient and ReceiveDataFromProxy together to
 * copy bytes in each direction. When either copy loop ends, Terminate closes the tunnel client and
 * the local stream, and the next client is accepted. m_IsClosed, guarded by m_CloseLock, limits
 * Terminate to one pass per session, and any failure while connecting or relaying ends the
 * listening loop altogether.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    public class ProxyDataTransfer
    {
        /// <summary>
        /// Each direction has its own 1 MiB (1,048,576-byte) buffer because the two copy loops run
        /// at the same time; a single read moves at most this many bytes.
        /// </summary>
        private byte[] m_RDPbuffer = new byte[1024 * 1024];
        private byte[] m_Proxybuffer = new byte[1024 * 1024];

        /// <summary>
        /// Passed unchanged to HTTPProxy.ConnectViaHTTPProxy as its semicolon-separated list, where
        /// an entry of "direct" means connecting without a proxy.
        /// </summary>
        public string m_proxyAddressesWithPorts;
        public string m_proxyUsername;
        public string m_proxyPassword;

        public string m_targetServerIP;
        /// <summary>
        /// Kept as text and converted with Convert.ToInt32 for each session, so a non-numeric value
        /// throws inside ListenLocalSocket's connect step, is logged there and ends the listening
        /// loop.
        /// </summary>
        public string m_targetServerPort;

        public string m_mstscLocalPort;
        public TcpClient m_proxy_tcp = null;
        private TcpClient m_Rdpclient_tcp = null;
        public TcpListener rdp_listener_tcp = null;
        public NetworkStream m_proxy_stream = null;
        public SslStream sslStream;
        public SslStream sslProxyStream;
        public NetworkStream m_client_stream = null;
        public Stream m_rdpControlStream = null;
        /// <summary>
        /// Set once Terminate has run for the current session; ListenLocalSocket clears it before
        /// each accept so the next session can be closed in turn.
        /// </summary>
        private bool m_IsClosed = false;
        private readonly object m_CloseLock = new object();

        /// <summary>
        /// Reads the port the listener is actually bound to, so call it after the listener has
        /// started; for a listener created on port 0 this is the port the system chose, e.g. 50123
        /// becomes "50123".
        /// </summary>
        public void RetrievePortFromEndpointForProxy()
        {
            m_mstscLocalPort = ((IPEndPoint)rdp_listener_tcp.LocalEndpoint).Port.ToString();
        }

        /// <summary>
        /// Closes the tunnel client and the local client's stream, once per session: the lock and
        /// m_IsClosed turn any later call into a no-op. Each resource is closed in its own try, so
        /// a failure on the first still closes the second. The listener and m_Rdpclient_tcp stay
        /// open.
        /// </summary>
        private void Terminate(string caller)
        {
            lock (m_CloseLock)
            {
                if (m_IsClosed)
                    return;
                m_IsClosed = true;
                try
                {
                    var value = m_proxy_tcp;
                    m_proxy_tcp?.Dispose();
                    m_proxy_tcp = null;
                    value?.Dispose();
                    DebuggingEx.VerboseDebugMessage("Terminate: close m_proxy_tcp");
                }
                catch
                {

                    // Safe catch exceptions 
                    DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_proxy_tcp");
                }
                try
                {
                    var value = m_rdpControlStream;
                    m_rdpControlStream?.Dispose();
                    m_rdpControlStream = null;
                    value?.Close();
                    value?.Dispose();
                    DebuggingEx.VerboseDebugMessage("Terminate: close m_rdpControlStream");
                }
                catch
                {
                    // Safe catch exceptions 
                    DebuggingEx.VerboseDebugMessage("Terminate: exception in close m_rdpControlStream");
                }

            }
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no SSL policy errors at
        /// all, such as a name mismatch or an untrusted chain.
        /// </summary>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// The method contains no await, so it runs synchronously on the calling thread and blocks
        /// there in AcceptTcpClient and Task.WaitAll; the loop only ends when an exception escapes
        /// to the outer catch.
        /// </summary>
        public async void ListenLocalSocket()
        {
            DebuggingEx.VerboseDebugMessage("*** ListenLocalSocket: Enter ListenLocalSocket");
            try
            {
                while (true)
                {
                    // Reopens the close guard for the session about to be accepted; without this,
                    // Terminate would do nothing after the first session.
                    m_IsClosed = false;
                    // Throws if rdp_listener_tcp is null or has not been started, which ends the
                    // loop through the outer catch.
                    m_Rdpclient_tcp = rdp_listener_tcp.AcceptTcpClient();
                    m_rdpControlStream = m_Rdpclient_tcp.GetStream();
                    // Timeouts are in milliseconds, so 5000 is five seconds.
                    m_rdpControlStream.WriteTimeout = 5000;
                    m_rdpControlStream.ReadTimeout = 5000;

                    DebuggingEx.VerboseDebugMessage(
                        "*** ListenLocalSocket: Before ConnectWebsocket"); 
                    try
                    {
                        // If no client was created this is null, and if the returned client is not
                        // connected, GetStream throws; either way a failed tunnel lands in this
                        // catch.
                        m_proxy_tcp = HTTPProxy.ConnectViaHTTPProxy(m_targetServerIP, Convert.ToInt32(m_targetServerPort), m_proxyAddressesWithPorts, m_proxyUsername, m_proxyPassword);
                        m_proxy_stream = m_proxy_tcp.GetStream();
                        m_proxy_stream.WriteTimeout = 5000;
                        m_proxy_stream.ReadTimeout = 5000;
                    }
                    catch (Exception exp)
                    {
                        DebuggingEx.VerboseDebugMessage("*** Failed during initial phase: connecting to RDP Server via Proxy " + exp.Message + 
                                              $"Could not connect to RDP Server via Proxy. Proxy Server: {m_proxyAddressesWithPorts} RdpServer: {m_targetServerIP} RdpPort {m_targetServerPort} ");
                        // Rethrowing hands the failure to the outer catch, so one failed tunnel
                        // stops the listener for all later clients, and the accepted client's
                        // stream is closed by the finally.
                        throw;
                    }

                    try
                    {
                        DebuggingEx.VerboseDebugMessage(
                            "*** ListenLocalSocket: After Connect to Proxy");

                        // Task.Run with an async delegate returns a task that completes when the
                        // copy loop itself finishes, not at its first await.
                        var taskToProxy = Task.Run(ReceiveDataOnRDPClient);
                        var taskToRDP = Task.Run(ReceiveDataFromProxy);
                        // Returns when either direction stops; 0 means proxy-to-client finished, 1
                        // means client-to-proxy finished. Both connections are then closed, which
                        // ends the other task, before the next client is accepted.
                        int taskAwait = Task.WaitAny(taskToRDP, taskToProxy);
                        if (taskAwait == 1 || taskAwait == 0)
                        {
                            DebuggingEx.VerboseDebugMessage("*** taskAwait finished: " + taskAwait);
                        }
                        // Must come before WaitAll: the loop still running only stops once its
                        // stream is closed, so waiting first would block until the other side
                        // closed on its own.
                        Terminate("Relay");
                        Task.WaitAll(taskToRDP, taskToProxy);
                    }
                    catch (Exception exp)
                    {
                        DebuggingEx.VerboseDebugMessage("*** Failed during the data transfer" + exp.Message);
                        throw;
                    }
                    
                }
            }
            catch (Exception exp)
            {
                Debugging.DebugMessage($"Exception in Proxy connection: {exp}");
            }
            finally
            {
                // Runs however the loop ended; if the last session was already terminated,
                // m_IsClosed makes this call a no-op.
                Terminate("LocalSocket");
                DebuggingEx.VerboseDebugMessage("*** ListenLocalSocket: Exit ListenLocalSocket");
            }
        }

        /// <summary>
        /// Stops the listener, then disposes and nulls every connection and stream field, each in
        /// its own try so one failure does not skip the rest. Unlike Terminate, it has no lock or
        /// once-only guard.
        /// </summary>
        private void CloseAllConnection() 
        {
            try
            {
                rdp_listener_tcp?.Stop();
                rdp_listener_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close rdp_listener_tcp");
            }
            catch
            {
                // Safe catch exceptions
                DebuggingEx.VerboseDebugMessage("Terminate: exception in rdp_listener_tcp ");
            }

            try
            {
                m_proxy_tcp?.Dispose();
                m_proxy_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_proxy_tcp");
            }
            catch
            {
                // Safe catch exceptions
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_proxy_tcp");
            }

            try
            {
                m_proxy_stream?.Dispose();
                m_proxy_stream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_proxy_stream");
            }
            catch
            {
                // Safe catch exceptions 
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_proxy_stream");
            }

            try
            {
                sslProxyStream?.Dispose();
                sslProxyStream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close sslProxyStream");
            }
            catch
            {
                // Safe catch exceptions 
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort sslProxyStream");
            }

            try
            {
                sslStream?.Dispose();
                sslStream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close sslStream");
            }
            catch
            {
                // Safe catch exceptions
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort sslStream");
            }

            try
            {
                m_client_stream?.Dispose();
                m_client_stream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_client_stream");
            }
            catch
            {
                // Safe catch exceptions 
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_client_stream");
            }

            try
            {

                m_Rdpclient_tcp?.Dispose();
                m_Rdpclient_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_Rdpclient_tcp");
            }
            catch
            {
                // Safe catch exceptions
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_Rdpclient_tcp");
            }

            try
            {
                m_rdpControlStream?.Dispose();
                m_rdpControlStream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_rdpControlStream");
            }
            catch
            {
                // Safe catch exceptions 
                DebuggingEx.VerboseDebugMessage("Terminate: exception in abort m_rdpControlStream");
            }
        }


        /// <summary>
        /// Copies from client to tunnel: each read of up to 1 MiB is written in full to the tunnel
        /// before the next read. A zero-byte read means the client closed its side and is turned
        /// into an exception, so end of stream and errors leave the loop the same way. Once
        /// Terminate has nulled m_proxy_tcp, the bytes are dropped, and the next read on the
        /// disposed stream ends the loop.
        /// </summary>
        public async Task ReceiveDataOnRDPClient()
        {
            DebuggingEx.VerboseDebugMessage("*** ReceiveDataOnRDPClient: enter ReceiveDataOnRDPClient");
            int bytesRead = 0;
            while (true)
            {
                try
                {
                    DebuggingEx.VerboseDebugMessage("ListenLocalSocket: Before m_rdpControlStream ReadAsync from RDP");
                    bytesRead = await m_rdpControlStream.ReadAsync(m_RDPbuffer, 0, m_RDPbuffer.Length);
                    DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: After m_rdpControlStream ReadAsync from RDP {bytesRead} ");

                    if (bytesRead == 0)
                    {
                        throw new Exception("0 bytes read");
                    }
                }
                catch (Exception exp)
                {
                    Debugging.DebugMessage($"*** ListenLocalSocket: Exception in sending data from RDP through Proxy: {exp}");
                    break;
                }

                try
                {
                    if (m_proxy_tcp != null)
                    {
                        System.Diagnostics.Trace.WriteLine($"ListenLocalSocket: Before SendAsync to m_proxy_stream {bytesRead}");
                        await m_proxy_stream.WriteAsync(m_RDPbuffer, 0, bytesRead);
                        System.Diagnostics.Trace.WriteLine($"ListenLocalSocket: After SendAsync to m_proxy_stream {bytesRead}");
                    }
                }
                catch (Exception exp)
                {
                    DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: Before SendAsync to m_proxy_stream {bytesRead}" + exp.Message.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Copies from tunnel to client, mirroring ReceiveDataOnRDPClient with its own buffer, and
        /// writes only while m_Rdpclient_tcp is set. A zero-byte read means the far end closed the
        /// tunnel and ends the loop through the catch.
        /// </summary>
        public async Task ReceiveDataFromProxy()
        {
            DebuggingEx.VerboseDebugMessage("*** ReceiveDataOnRDPClient: enter ReceiveDataOnRDPClient");
            int bytesRead = 0;
            // With verbose debugging on, only the first five reads get a byte dump: numToShow-- >
            // 0 passes for 5, 4, 3, 2 and 1, then fails once it reaches 0.
            int numToShow = 5;
            while (true)
            {
                try
                {
                    DebuggingEx.VerboseDebugMessage("ListenLocalSocket: Before m_proxy_stream ReadAsync from RDP");
                    bytesRead = await m_proxy_stream.ReadAsync(m_Proxybuffer, 0, m_Proxybuffer.Length);
                    System.Diagnostics.Trace.WriteLine(Encoding.UTF8.GetString(m_Proxybuffer));
                    
                    System.Diagnostics.Trace.WriteLine($"ListenLocalSocket: After m_proxy_stream ReadAsync from RDP {bytesRead}");
                    if (DebuggingEx.VerboseDebugging)
                    {
                        DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: After m_proxy_stream ReadAsync from RDP {bytesRead}");
                        if (numToShow-- > 0)
                        {
                            // Passes 20 to StringUtilities.ByteArrayToString to limit how much of
                            // the buffer is dumped.
                            DebuggingEx.VerboseDebugMessage("ListenLocalSocket: After m_proxy_stream read:  " + StringUtilities.ByteArrayToString(m_Proxybuffer, 20));
                        }
                    }

                    if (bytesRead == 0)
                    {
                        DebuggingEx.VerboseDebugMessage($"ListenLocalSocket bytesRead = 0");
                        throw new Exception("0 bytes read");
                    }
                }
                catch (Exception exp)
                {
                    Debugging.DebugMessage($"*** ListenLocalSocket: Exception in sending data from RDP to Proxy: {exp}");
                    break;
                }

                try
                {
                    if (m_Rdpclient_tcp != null)
                    {
                        DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: Before SendAsync to m_Proxybuffer {bytesRead}");
                        // Only the first bytesRead bytes are written, so leftover data from
                        // earlier, larger reads never reaches the client.
                        await m_rdpControlStream.WriteAsync(m_Proxybuffer, 0, bytesRead);
                        System.Diagnostics.Trace.WriteLine(Encoding.UTF8.GetString(m_Proxybuffer) + "bytesRead" +Convert.ToString(bytesRead));
                        DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: After SendAsync to m_Proxybuffer {bytesRead}");
                    }
                }
                catch (Exception exp)
                {
                    DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: Before SendAsync to m_Proxybuffer {bytesRead}" + exp.Message.ToString());
                    break;
                }
            }
        }
    }
}
