/*
 * Relays one local TCP connection at a time to an ESG gateway over a websocket connection.
 * ListenLocalSocket accepts a client on listener_tcp, which must already be started. It then
 * builds a gateway socket from esgConnectionInfo, connects it, upgrades it and runs the ESG
 * handshake with the credential fields. After that it starts two pump tasks that copy bytes in
 * each direction. The pumps share m_clientWebSocket and m_rdpControlStream; when either pump ends,
 * both are disposed and nulled, the other pump fails out, and only then is the next client
 * accepted. Any exception leaves the accept loop, and Terminate closes whatever is still open
 * once.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;

 
/*********************************************************************
*   ESGDataTransfer class to handle data transfer between RDP and ESG
*   class instance is created every time a new connection arrives
**********************************************************************/
namespace IxleTo
{
    public class ESGDataTransfer
    {
        /// <summary>
        /// Gateway address text that getWebSocket parses into esgAddress and a port; when the parse
        /// gives port 0, the default ESG port is used instead.
        /// </summary>
        public string esgConnectionInfo;
        /// <summary>
        /// esgAddress and esgPort are overwritten by getWebSocket for each client, and localPort by
        /// RetrievePortFromLocalEndpoint; the RDP server, user, token and password fields are only
        /// passed on to ESGHandshake.
        /// </summary>
        public string esgAddress, esgPort, rdpServerIP, Username, ConnectToken, rdpServerPort, localPort, Password;
        /// <summary>
        /// ProxyMode and the proxy fields below are handed unchanged to ESGInitConnection each time
        /// a gateway connection is opened.
        /// </summary>
        public int ProxyMode;
        public string dataTransfer_ProxyServers, dataTransfer_ProxyUser, dataTransfer_ProxyPassword;


        /// <summary>
        /// Gateway side of the current client, replaced for each accepted connection and set to
        /// null once disposed; both pumps read this field on every pass, so nulling it makes their
        /// next use throw and end the pump.
        /// </summary>
        public WebSocket m_clientWebSocket = null;
        /// <summary>
        /// Stream of the accepted local client; ReceiveDataOnRDPClient reads from it and
        /// ReceiveDataOnWebsocket writes to it.
        /// </summary>
        public NetworkStream m_rdpControlStream = null;



        /* 
        * Configure listeners
        */
        TcpClient m_ESG_client_tcp = null;
        public TcpListener listener_tcp = null;

        private Boolean m_IsClosed = false;
        /// <summary>
        /// 1 MiB buffer used only by the RDP-to-gateway pump; each read fills at most 1048576
        /// bytes, and exactly the count read is sent on.
        /// </summary>
        private byte[] m_RDPbuffer = new byte[1048576];
        /// <summary>
        /// Flag passed through unchanged to both ESGInitConnection and ESGHandshake.
        /// </summary>
        public Boolean m_wcClient = false;

        /*   Special attention is needed to guarantee that Terminate is
        *          executed just once. Otherwise, the exceptions generated when closing a channel (disposed)
        *          while is being used (for read/write) that may end in an infinite loop and resource waste
        *          on the server. 
        *   
        *          With lock, access to the critical sections (closing the connections) is guaranteed to be executed
        *          only once.
        *   
        *          abort() causes socket close to occur immediately, so that the thread that is 
        *          waiting on the socket's message queue will throw an ObjectDisposedException 
        *          which it will catch, and will gracefully exit (it terminates the client session).
        */
        private Object m_CloseLock = new Object();
        /// <summary>
        /// Publishes the port the listener is actually bound to, which is the operating system's
        /// choice when the listener was created with port 0. localPort is cleared first, so if the
        /// lookup throws it is left null instead of holding an earlier value.
        /// </summary>
        public void RetrievePortFromLocalEndpoint()
        {
            localPort = null; //re-init the port

            localPort = ((IPEndPoint)listener_tcp?.LocalEndpoint).Port.ToString();
        }

        /// <summary>
        /// Closes both the gateway socket and the local stream. Each field is copied and nulled
        /// before its close, so a pump reading the field afterwards sees null rather than a
        /// disposed object. Each close has its own try, so a failure in the first does not skip the
        /// second.
        /// </summary>
        private void Terminate(string caller)
        {
            lock (m_CloseLock)
            {
                // A second call, from any thread, returns here without touching the handles.
                if (m_IsClosed)
                {
                    return;
                }
                m_IsClosed = true;
                try
                {
                    var tmp = m_clientWebSocket;
                    m_clientWebSocket = null;
                    tmp?.Abort();
                    tmp?.Dispose();
                    DebuggingEx.VerboseDebugMessage("Terminate: abort esgStream");
                }
                catch
                {
                    DebuggingEx.VerboseDebugMessage("Terminate:m_clientWebSocket caught an exception");
                }

                try
                {
                    var tmp = m_rdpControlStream;
                    m_rdpControlStream = null;
                    tmp?.Close();
                    tmp?.Dispose();
                    DebuggingEx.VerboseDebugMessage("Terminate: close m_rdpControlStream");
                }
                catch
                {
                    DebuggingEx.VerboseDebugMessage("Terminate:m_rdpControlStream caught an exception");
                }
            }
        }

        /// <summary>
        /// Runs the accept-and-relay loop for the listener, one client at a time. Because it is
        /// async void, callers cannot await it or observe its exceptions, so every failure is
        /// caught here. The accept and the wait for the pumps block the running thread; only the
        /// handshake is awaited.
        /// </summary>
        public async void ListenLocalSocket()
        {
            DebuggingEx.VerboseDebugMessage("*** ListenLocalSocket: Enter ListenLocalSocket");
            try
            {
                while (true)
                {
                    // Cleared for each client so that the final Terminate is not skipped because
                    // of an earlier close.
                    m_IsClosed = false;

                    // Blocks until a local client connects; it throws if listener_tcp has not been
                    // started or has been stopped, and that leaves the loop.
                    m_ESG_client_tcp = listener_tcp.AcceptTcpClient();

                    m_rdpControlStream = m_ESG_client_tcp.GetStream();

                    DebuggingEx.VerboseDebugMessage($"*** ListenLocalSocket: Before getWebSocket {m_clientWebSocket} ");

                    // A new gateway socket for every client; getWebSocket also rewrites esgAddress
                    // and esgPort.
                    m_clientWebSocket = getWebSocket();

                    try
                    {
                        await ConnectToESGWithWebsocketandESGHandshake();
                    }
                    catch (Exception e)
                    {
                        DebuggingEx.VerboseDebugMessage("*** Failed during initial phase: ConnectToESGWithWebsocketandESGHandshake" + e.Message);
                        // A failed handshake ends the whole accept loop, not just this client, so
                        // no further connections are accepted.
                        throw; //bye
                    }

                    //Start Multithreaded , Must be threaded for fast processing of data
                    try
                    {
                        DebuggingEx.VerboseDebugMessage("*** ListenLocalSocket: After ConnectWebsocket");
                        // In the wait below, index 0 is this gateway-to-RDP pump and index 1 the
                        // RDP-to-gateway pump; both pumps return normally on failure, so
                        // completion means that direction has stopped.
                        var localTask = Task.Run(() => ReceiveDataOnWebsocket());
                        var remoteTask = Task.Run(() => ReceiveDataOnRDPClient());

                        //Waits for the first task to finish.  
                        int i = Task.WaitAny(localTask, remoteTask);

                        //Terminate task after waiting for either the local task or the remote task to finish
                        //Both tasks shouldn't be terminated until one of them is disposed, else you get a handle exception
                        if ((i == 1) || (i == 0))
                        {
                            // WaitAny without a timeout returns the index of a finished task, so
                            // this cleanup runs for whichever pump ended first; disposing both
                            // ends makes the other pump's pending read or write fail so it breaks
                            // out too.
                            DebuggingEx.VerboseDebugMessage("*** taskAwait finished: " + i.ToString());

                            //Dispose of all non-finished resources
                            //If you don't close everything properly, you can run into socket exceptions
                            m_clientWebSocket?.Dispose();                          
                            m_clientWebSocket = null;
                            m_rdpControlStream?.Dispose();
                            m_rdpControlStream = null;
                        }
                        // Both ends are closed now, which ends the other task; it must end before
                        // the next client's streams take these fields.
                        Task.WaitAll(localTask, remoteTask);
                    }
                    catch (Exception e)
                    {
                        DebuggingEx.VerboseDebugMessage("*** Failed during the data transfer" + e.Message);
                        throw; //bye
                    }
                }
            }
            catch (Exception e)
            {
                // Reached on any failure in accept, handshake or relay; only the gateway socket is
                // disposed here, and Terminate in the finally block closes the local stream.
                Debugging.DebugMessage($"Exception in ESG connection: {e}");
                m_clientWebSocket?.Dispose();
                m_clientWebSocket = null;
                return;
            }
            finally
            {
                // Runs after the return above as well, so both ends are closed once however the
                // loop ended.
                Terminate("LocalSocket");
                DebuggingEx.VerboseDebugMessage("*** ListenLocalSocket: Exit ListenLocalSocket");
            }
            
        }

        /// <summary>
        /// Pumps bytes from the local client to the gateway until a read returns 0, a read fails or
        /// a write fails; every failure breaks the loop, so the task completes without an
        /// exception. A read of, say, 1500 bytes leads to WriteAsync(m_RDPbuffer, 1500), and the
        /// next read starts only after that write finishes, so the shared buffer is not overwritten
        /// while in use.
        /// </summary>
        public async Task ReceiveDataOnRDPClient()
        {
            DebuggingEx.VerboseDebugMessage("*** ReceiveDataOnRDPClient: enter ReceiveDataOnRDPClient");
            int bytesRead;
            while (true)
            {
                //read from rdp
                try
                {
                    DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: Before m_rdpControlStream ReadAsync from RDP");
                    bytesRead = await m_rdpControlStream.ReadAsync(m_RDPbuffer, 0, m_RDPbuffer.Length);
                    
                    if (bytesRead == 0)
                    {
                        // Zero bytes means the local peer closed its side; throwing sends that
                        // case through the same catch that ends the pump.
                        throw new Exception("0 bytes read");
                    }
                }
                catch (Exception e)
                {
                    Debugging.DebugMessage($"*** ListenLocalSocket: Exception in sending data from RDP to ESG: {e}");
                    break;
                }

                //sending to esg:
                try
                {
                    DebuggingEx.VerboseDebugMessage($"ListenLocalSocket: WriteAsync to m_clientWebSocket bytes to write: {bytesRead}");
                    // If the gateway field was already nulled, the null-conditional call yields
                    // null, awaiting it throws, and the catch ends the pump.
                    await m_clientWebSocket?.WriteAsync(m_RDPbuffer, bytesRead);

                }
                catch (Exception e)
                {
                    DebuggingEx.VerboseDebugMessage("ListenLocalSocket: Exception: " + e.Message.ToString());
                    break;
                }


            };
        }

        /// <summary>
        /// Tears down the listener as well as the current client's handles, so no further
        /// connections are accepted after it runs. The websocket's inner stream and TCP client are
        /// disposed before the websocket itself, each step in its own try so a failure only logs
        /// and moves on. If m_clientWebSocket is already null, the two steps that reach into it
        /// throw and are just logged.
        /// </summary>
        private void CloseAllConnections()
        {
            try
            {
                listener_tcp?.Stop();
                listener_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close listener_tcp");
            }
            catch
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in listener_tcp");
            }


            try
            {
                m_rdpControlStream?.Dispose();
                m_rdpControlStream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_rdpControlStream");
            }
            catch
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in m_rdpControlStream");
            }

            try
            {
                m_clientWebSocket.m_client_stream?.Dispose();
                m_clientWebSocket.m_client_stream = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_clientWebSocket.m_client_stream");
            }
            catch
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in m_clientWebSocket.m_client_stream");
            }


            try
            {
                m_clientWebSocket.m_client_tcp?.Dispose();
                m_clientWebSocket.m_client_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_clientWebSocket.m_client_tcp");

            }
            catch
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in m_clientWebSocket.m_client_tcp");
            }


            try
            {
                m_clientWebSocket?.Dispose();
                m_clientWebSocket = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_clientWebSocket");

            }
            catch
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in m_clientWebSocket ");
            }

            try
            {
                m_ESG_client_tcp?.Dispose();
                m_ESG_client_tcp = null;
                DebuggingEx.VerboseDebugMessage("Terminate: close m_ESG_client_tcp");

            }
            catch 
            {
                DebuggingEx.VerboseDebugMessage("Terminate: exception in m_ESG_client_tcp ");
            }

        }


        /// <summary>
        /// Pumps data from the gateway to the local client. Each ReadAsync returns a buffer and a
        /// byte count, and exactly Item2 bytes of Item1 are written. A count of 0, a missing local
        /// stream or any exception ends the loop, and the task completes normally.
        /// </summary>
        public async Task ReceiveDataOnWebsocket()
        {
            while (true)
            {

                try
                {
                    Tuple<byte[], int> datareceivedonESGWebsocket = await m_clientWebSocket.ReadAsync();
                    DebuggingEx.VerboseDebugMessage("*** ReceiveDataOnWebsocket : tuple size : " + datareceivedonESGWebsocket.Item2.ToString());
                    if (datareceivedonESGWebsocket.Item2 == 0)
                    {
                        throw new Exception("No Data on Websocket");
                    }

                    DebuggingEx.VerboseDebugMessage($"ReceiveDataOnWebsocket: Before m_rdpControlStream  WriteAsync {m_clientWebSocket.positionintoRDPClientbuffer}");

                    // The local stream is nulled by the relay loop's cleanup or by Terminate, so a
                    // null here means the session is closing and the received data is dropped.
                    if (m_rdpControlStream == null)
                    {
                        break;
                    }
                    await m_rdpControlStream.WriteAsync(datareceivedonESGWebsocket.Item1, 0, datareceivedonESGWebsocket.Item2);
                }
                catch (Exception e)
                {
                    DebuggingEx.VerboseDebugMessage("ReceiveDataOnWebsocket: Websocket Failed " + e.Message.ToString());
                    break;
                }


            }

        }

        /// <summary>
        /// Builds, but does not connect, a gateway socket from esgConnectionInfo. The parse writes
        /// straight into esgAddress; a parsed port of 0, the default passed in, becomes
        /// BlazeSettings.DEFAULT_ESG_PORT, and esgPort records the final value as text.
        /// </summary>
        public WebSocket getWebSocket()
        {
            NetworkUtilities.ParseHostAndPort(esgConnectionInfo, 0, out esgAddress, out int port);
            if (port == 0)
                port = BlazeSettings.DEFAULT_ESG_PORT;

            esgPort = port.ToString();
            return new WebSocket(esgAddress, port);

        }

        //forming handshake and sending to ESG
        public async Task ConnectToESGWithWebsocketandESGHandshake()
        {
            //doing the connection and websocket upgrade
            try
            {
                // The three steps must run in this order: open the TCP connection with the proxy
                // settings, upgrade it to the websocket protocol, then run the ESG handshake over
                // it. The first two are synchronous, and only the handshake is awaited.
                m_clientWebSocket.ESGInitConnection(ProxyMode, dataTransfer_ProxyServers, dataTransfer_ProxyUser, dataTransfer_ProxyPassword, m_wcClient);
                m_clientWebSocket.UpgradeToWebSocketProtocol();

                //ESG handshake follows after websocket upgrade
                await m_clientWebSocket.ESGHandshake(rdpServerIP, rdpServerPort, Username, ConnectToken, Password, m_wcClient);
            }
            catch (WebSocketException e)
            {
                // Both catches only log and rethrow with throw;, which keeps the stack trace, so
                // ListenLocalSocket sees the failure and ends its loop.
                Debugging.DebugMessage($"*** ESG Connect WebSocketException {e}");
                throw;
            }
            catch (Exception e)
            {
                Debugging.DebugMessage($"*** ESG Connect exception {e}");
                throw;
            }


        }



    }


}
