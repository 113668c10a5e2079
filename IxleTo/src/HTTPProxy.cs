/*
 * Opens a TCP connection to a target host and port by trying each entry of a semicolon-separated
 * list in order. An entry equal to "direct", in any letter case, connects straight to the target.
 * Any other entry is parsed as a proxy host and port, and that proxy is sent an HTTP CONNECT
 * request with the given credentials. For a proxy, the raw socket behind the response stream is
 * taken through non-public properties and wrapped in a TcpClient. The first connected client ends
 * the search, while each failure is logged and the next entry is tried.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Lorsalia.Utilities.Generic;
namespace IxleTo
{
    class HTTPProxy
    {
        public static TcpClient ConnectViaHTTPProxy(string targetServerIP, int targetPort, string proxyAddressesAndPorts, string proxyUsername, string proxyPassword)
        {
            TcpClient tcpClient = null;
            string _directConnectionStr = "direct";

            var proxyAddressAndPortsList = proxyAddressesAndPorts.Split(';');
            foreach (var proxyAddressAndPort in proxyAddressAndPortsList)
            {
                if (_directConnectionStr != proxyAddressAndPort.ToLower())
                {
                    NetworkUtilities.ParseHostAndPort(proxyAddressAndPort, BlazeSettings.DEFAULT_PROXY_PORT, out string proxyIP, out int proxyPort);
                    var proxyUri = new UriBuilder() { Scheme = "http", Host = proxyIP, Port = proxyPort }.Uri;

                    // The URL names only the tunnel destination: with Method set to CONNECT,
                    // GetResponse asks the proxy to open a tunnel to that host and port.
                    var httpWebRequest = (HttpWebRequest)HttpWebRequest.Create("http://" + targetServerIP + ":" + targetPort);
                    var webProxy = new WebProxy(proxyUri);

                    httpWebRequest.Proxy = webProxy;
                    httpWebRequest.Method = "CONNECT";
                    httpWebRequest.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                    NetworkCredential cred = new NetworkCredential(proxyUsername, proxyPassword);
                    webProxy.Credentials = cred;

                    try
                    {
                        Stream webResponseStream = httpWebRequest.GetResponse().GetResponseStream();
                        // Connection, NetworkStream and Socket are looked up by name as non-public
                        // instance properties; if one is missing, GetProperty returns null, the
                        // next call throws, and the catch below logs it like a failed connection.
                        object webConnection = webResponseStream.GetType().GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(webResponseStream, null);
                        object networkStream = webConnection.GetType().GetProperty("NetworkStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(webConnection, null);
                        Socket streamSocket = (Socket)networkStream.GetType().GetProperty("Socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(networkStream, null);
                        tcpClient = new TcpClient() { Client = streamSocket };
                        if (tcpClient.Connected)
                        {
                            break;
                        }

                    }
                    catch (Exception exp)
                    {
                        DebuggingEx.VerboseDebugMessage("*** RDP Server is down " + exp.Message +
                                                  $" Proxy Server: {proxyIP} ProxyPort: {proxyPort} RdpServer: {targetServerIP} RdpPort {targetPort} ");
                    }
                }
                else
                {
                    // A failed direct connection is only logged too, and the next entry is tried.
                    try
                    {
                        tcpClient = new TcpClient(targetServerIP, targetPort);
                        if (tcpClient.Connected)
                        {
                            break;
                        }
                    }
                    catch (Exception exp)
                    {
                        DebuggingEx.VerboseDebugMessage("*** RDP Server is down " + exp.Message + $" RdpServer: {targetServerIP} RdpPort {targetPort} ");
                    }
                }
            }
            // If no entry connected, this is the client from the last attempt that created one, or
            // null if none did, e.g. for "proxyA;proxyB" when both requests throw.
            return tcpClient;
        }
    }
}
