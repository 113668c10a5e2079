using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace IxleTo.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// Under Mono the OS version is the kernel's, which differs between machines; the controller
        /// picks its control and resize method from it, so the tests pin a Windows 10 client.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PinClientOsVersion()
        {
            RdpController.OsVersion = new Version(10, 0);
        }

        /// <summary>A controller on a 1080-high screen with the blaze file's settings, as the program starts it.</summary>
        internal static RdpController Controller(string blaze, double screenWidth = 1920)
        {
            var controller = new RdpController(new Rect(0, 0, screenWidth, 1080));
            var settings = new BlazeSettings();
            settings.SetBlazeFileContent(blaze);
            controller.SetBlazeFileContent(settings);
            return controller;
        }

        /// <summary>A loopback listener on a free port, standing in for the remote host.</summary>
        internal static TcpListener StartHost()
        {
            var host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            return host;
        }

        internal static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
