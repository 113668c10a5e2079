// Stand-in for the Lorsalia Secure Gateway, written from the IxleTo client's code only (see EsgGatewayServer.cs).
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace EsgGateway
{
    static class Program
    {
        /// <summary>
        /// EsgGateway.exe &lt;port&gt; &lt;pfx path&gt; [pfx password]; port 0 takes any free port. Runs until killed.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: EsgGateway <port> <pfx path> [pfx password]");
                return 2;
            }
            var cert = new X509Certificate2(args[1], args.Length > 2 ? args[2] : "", X509KeyStorageFlags.Exportable);
            var server = new EsgGatewayServer(port, cert);
            server.Start();
            Console.WriteLine($"EsgGateway listening on 127.0.0.1:{server.Port} with certificate {cert.Subject}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
