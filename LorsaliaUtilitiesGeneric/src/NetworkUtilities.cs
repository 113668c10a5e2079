using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lorsalia.Utilities.Generic
{
    public static class NetworkUtilities
    {
        /// <summary>
        /// Splits "host", "host:port", "[v6]" and "[v6]:port"; the brackets are removed. When no
        /// port is written the port is defaultPort. A bare IPv6 address (more than one ':') is all
        /// host. A port that is not a number leaves the whole text as the host, so the host is
        /// then not a valid name.
        /// </summary>
        public static void ParseHostAndPort(string hostAndPort, int defaultPort, out string host, out int port)
        {
            host = hostAndPort?.Trim();
            port = defaultPort;
            if (string.IsNullOrEmpty(host))
            {
                return;
            }
            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                string rest = close < 0 ? null : host.Substring(close + 1);
                if (rest == "" || (rest != null && rest.StartsWith(":") && int.TryParse(rest.Substring(1), out port)))
                {
                    host = host.Substring(1, close - 1);
                }
                else
                {
                    port = defaultPort;
                }
                return;
            }
            int colon = host.IndexOf(':');
            if (colon >= 0 && colon == host.LastIndexOf(':') && int.TryParse(host.Substring(colon + 1), out port))
            {
                host = host.Substring(0, colon);
            }
            else
            {
                port = defaultPort;
            }
        }

        public static string ParseHost(string hostAndPort)
        {
            ParseHostAndPort(hostAndPort, 0, out string host, out int port);
            return host;
        }

        /// <summary>
        /// "host:port", with an IPv6 address in brackets.
        /// </summary>
        public static string CombineHostAndPort(string host, int port)
        {
            if (host != null && host.Contains(":"))
            {
                return "[" + host + "]:" + port;
            }
            return host + ":" + port;
        }

        /// <summary>
        /// The first IPv4 address of the host, else its first address; null when the name does
        /// not resolve.
        /// </summary>
        public static IPAddress GetPreferredIpViaDns(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (SocketException)
            {
                return null;
            }
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
        }
    }
}
