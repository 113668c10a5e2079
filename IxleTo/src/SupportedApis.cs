using System;

namespace IxleTo
{
    /// <summary>
    /// What a Windows version offers of the Remote Desktop control and its session calls: client 7
    /// needs 6.1 (Windows 7), client 8 and Reconnect 6.2 (Windows 8), client 9 and
    /// UpdateSessionDisplaySettings 6.3 (Windows 8.1). The same version answers for either side, so
    /// the Client* and Server* properties agree; RdpController keeps one instance per side.
    /// </summary>
    internal class SupportedApis
    {
        private static readonly Version Windows8 = new Version(6, 2);
        private static readonly Version Windows81 = new Version(6, 3);

        private readonly Version m_OsVersion;

        public SupportedApis(Version osVersion)
        {
            m_OsVersion = osVersion;
        }

        public bool SupportsClient7 => m_OsVersion >= RdpController.Windows7;
        public bool SupportsClient8 => m_OsVersion >= Windows8;
        public bool SupportsClient9 => m_OsVersion >= Windows81;

        public bool ClientSupportsReconnect => m_OsVersion >= Windows8;
        public bool ServerSupportsReconnect => m_OsVersion >= Windows8;

        public bool ClientSupportsUpdateSessionDisplaySettings => m_OsVersion >= Windows81;
        public bool ServerSupportsUpdateSessionDisplaySettings => m_OsVersion >= Windows81;
    }
}
