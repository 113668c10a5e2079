using System.Diagnostics;
using System.IO;

namespace Lorsalia.RdpWebConnector.OtherAdmin
{
    public static class RdpWcUtils
    {
        /// <summary>
        /// The log file of this Windows session: %TEMP%\RdpWc\RdpWc_&lt;session id&gt;.log.
        /// </summary>
        public static readonly string SessionLogFileFullName =
            Path.Combine(Path.GetTempPath(), "RdpWc", "RdpWc_" + Process.GetCurrentProcess().SessionId + ".log");
    }
}
