// Stand-in for the Windows Remote Desktop ActiveX control (mstscax): the client object that
// AxHost.GetOcx() returns, with its settings objects. Written from the callers only; it speaks no
// RDP. Connect() only opens a TCP connection to Server:RDPPort and never logs in; what the server
// would cause is raised through the Raise... methods of the AxMSTSCLib control.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using AxMSTSCLib;

namespace MSTSCLib;

/// <summary>
/// Client object of AxMsRdpClient7NotSafeForScripting. The discReason values it raises are the
/// documented ones: 1 local disconnect, 260 host name not found, 264 connection timed out, 516
/// connect failed (e.g. refused), 1028 receive failed (e.g. reset), 2308 socket closed by the peer.
/// </summary>
public class MsRdpClient7NotSafeForScripting : IMsRdpClient7, IMsRdpClientNonScriptable7, IMsRdpPreferredRedirectionInfo
{
    internal MsRdpClient7NotSafeForScripting(AxMsRdpClientNotSafeForScriptingBase owner)
    {
        m_Owner = owner;
    }

    private readonly AxMsRdpClientNotSafeForScriptingBase m_Owner;
    private readonly object m_Lock = new object();
    /// <summary>The connection being made or held; null while not connected.</summary>
    private TcpClient m_Tcp;
    private readonly RdpAdvancedSettings m_AdvancedSettings = new RdpAdvancedSettings();
    private readonly RdpSecuredSettings m_SecuredSettings = new RdpSecuredSettings();

    #region What a run can read back

    /// <summary>Channel names given to the last CreateVirtualChannels call.</summary>
    public readonly List<string> VirtualChannels = new List<string>();
    public readonly Dictionary<string, int> VirtualChannelOptions = new Dictionary<string, int>();
    /// <summary>Everything sent with SendOnVirtualChannel, per channel name, in order.</summary>
    public readonly Dictionary<string, List<string>> SentOnVirtualChannel = new Dictionary<string, List<string>>();
    /// <summary>Calls of UpdateSessionDisplaySettings and Reconnect, by method name.</summary>
    public readonly List<(string Method, uint Width, uint Height)> SessionSizeCalls = new List<(string, uint, uint)>();
    /// <summary>Every byte received on the connections, in order; lock it to read.</summary>
    public readonly List<byte> Received = new List<byte>();

    #endregion

    #region IMsRdpClient7

    public ExtendedDisconnectReasonCode ExtendedDisconnectReason { get; set; }
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }
    public short Connected { get; private set; }
    public string Server { get; set; }
    public string UserName { get; set; }
    public bool FullScreen { get; set; }
    public string FullScreenTitle { get; set; }
    public int ColorDepth { get; set; }
    public IMsTscAdvancedSettings AdvancedSettings => m_AdvancedSettings;
    public IMsRdpClientAdvancedSettings AdvancedSettings2 => m_AdvancedSettings;
    public IMsRdpClientAdvancedSettings5 AdvancedSettings6 => m_AdvancedSettings;
    public IMsRdpClientAdvancedSettings6 AdvancedSettings7 => m_AdvancedSettings;
    public IMsRdpClientAdvancedSettings7 AdvancedSettings8 => m_AdvancedSettings;
    public IMsTscSecuredSettings SecuredSettings => m_SecuredSettings;
    public IMsRdpClientSecuredSettings2 SecuredSettings3 => m_SecuredSettings;
    public ITSRemoteProgram RemoteProgram { get; } = new RdpRemoteProgram();

    private static readonly Dictionary<uint, string> sm_ReasonNames = new Dictionary<uint, string>()
    {
        { 1, "local disconnection" },
        { 2, "remote disconnection by user" },
        { 3, "remote disconnection by server" },
        { 260, "DNS name lookup failure" },
        { 264, "connection timed out" },
        { 516, "socket connect failed" },
        { 1028, "socket receive failed" },
        { 2308, "socket closed" },
    };

    public string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason)
    {
        string name;
        sm_ReasonNames.TryGetValue(disconnectReason, out name);
        return string.Format("Disconnect reason {0} ({1}), extended reason {2} ({3})", disconnectReason, name ?? "unknown",
            extendedDisconnectReason, (ExtendedDisconnectReasonCode)extendedDisconnectReason);
    }

    /// <summary>
    /// Raises OnConnecting, then connects in the background to Server:RDPPort (3389 when 0) and
    /// raises OnConnected, or OnDisconnected when the connection fails. Does nothing while a
    /// connection is being made or held.
    /// </summary>
    public void Connect()
    {
        TcpClient tcp;
        lock (m_Lock)
        {
            if (m_Tcp != null)
                return;
            tcp = m_Tcp = new TcpClient();
            Connected = 2;
            ExtendedDisconnectReason = ExtendedDisconnectReasonCode.exDiscReasonNoInfo;
        }
        m_Owner.RaiseConnecting();
        int port = m_AdvancedSettings.RDPPort == 0 ? 3389 : m_AdvancedSettings.RDPPort;
        Task.Run(() => RunConnection(tcp, Server, port));
    }

    private async Task RunConnection(TcpClient tcp, string server, int port)
    {
        try
        {
            await tcp.ConnectAsync(server, port);
        }
        catch (Exception ex)
        {
            SocketError error = (ex as SocketException)?.SocketErrorCode ?? SocketError.SocketError;
            int reason = error == SocketError.HostNotFound || error == SocketError.NoData || error == SocketError.TryAgain ? 260
                : error == SocketError.TimedOut ? 264 : 516;
            EndConnection(tcp, reason, ExtendedDisconnectReasonCode.exDiscReasonNoInfo);
            return;
        }
        lock (m_Lock)
        {
            if (m_Tcp != tcp)
                return;
            Connected = 1;
        }
        m_Owner.RaiseConnected();
        // Incoming bytes are only kept in Received: the stand-in speaks no RDP, it notices the close.
        int reasonAtEnd = 2308;
        try
        {
            byte[] buffer = new byte[8192];
            NetworkStream stream = tcp.GetStream();
            int n;
            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                lock (Received)
                    Received.AddRange(new ArraySegment<byte>(buffer, 0, n));
            }
        }
        catch (Exception)
        {
            reasonAtEnd = 1028;
        }
        EndConnection(tcp, reasonAtEnd, ExtendedDisconnectReasonCode.exDiscReasonNoInfo);
    }

    /// <summary>
    /// Closes the connection and raises OnDisconnected, once per connection: a later call for
    /// the same connection (e.g. the read loop ending after Disconnect) does nothing.
    /// </summary>
    internal void EndConnection(TcpClient tcp, int discReason, ExtendedDisconnectReasonCode ext, bool raise = true)
    {
        lock (m_Lock)
        {
            if (tcp == null || m_Tcp != tcp)
                return;
            m_Tcp = null;
            Connected = 0;
            ExtendedDisconnectReason = ext;
        }
        tcp.Close();
        if (raise)
            m_Owner.RaiseDisconnected(discReason);
    }

    /// <summary>The connection being made or held, for the control's Raise... methods.</summary>
    internal TcpClient Connection
    {
        get { lock (m_Lock) return m_Tcp; }
    }

    /// <summary>Sends bytes on the connection held, where the real control would send RDP.</summary>
    public void Send(byte[] data)
    {
        Connection.GetStream().Write(data, 0, data.Length);
    }

    /// <summary>Local disconnect: discReason 1.</summary>
    public void Disconnect()
    {
        EndConnection(Connection, 1, ExtendedDisconnectReasonCode.exDiscReasonNoInfo);
    }

    public void CreateVirtualChannels(string newVal)
    {
        VirtualChannels.Clear();
        VirtualChannels.AddRange(newVal.Split(','));
    }

    public void SendOnVirtualChannel(string chanName, string chanData)
    {
        lock (SentOnVirtualChannel)
        {
            List<string> sent;
            if (!SentOnVirtualChannel.TryGetValue(chanName, out sent))
            {
                sent = new List<string>();
                SentOnVirtualChannel[chanName] = sent;
            }
            sent.Add(chanData);
        }
    }

    public int GetVirtualChannelOptions(string chanName)
    {
        int options;
        VirtualChannelOptions.TryGetValue(chanName, out options);
        return options;
    }

    public void SetVirtualChannelOptions(string chanName, int chanOptions)
    {
        VirtualChannelOptions[chanName] = chanOptions;
    }

    #endregion

    #region Non-scriptable

    public bool UseMultimon { get; set; }
    public string ConnectionBarText { get; set; }
    public IMsRdpDriveCollection DriveCollection { get; } = new RdpDriveCollection();
    public IMsRdpCameraRedirConfigCollection CameraRedirConfigCollection { get; } = new RdpCameraRedirConfigCollection();
    public bool UseRedirectionServerName { get; set; }

    /// <summary>One remote monitor of the session's size.</summary>
    public void GetRemoteMonitorsBoundingBox(out int pLeft, out int pTop, out int pRight, out int pBottom)
    {
        pLeft = pTop = 0;
        pRight = DesktopWidth;
        pBottom = DesktopHeight;
    }

    #endregion
}

/// <summary>Client object of AxMsRdpClient8NotSafeForScripting.</summary>
public class MsRdpClient8NotSafeForScripting : MsRdpClient7NotSafeForScripting, IMsRdpClient8
{
    internal MsRdpClient8NotSafeForScripting(AxMsRdpClientNotSafeForScriptingBase owner) : base(owner)
    {
    }

    public IMsRdpClientAdvancedSettings8 AdvancedSettings9 => (IMsRdpClientAdvancedSettings8)AdvancedSettings;

    /// <summary>Records the call and takes the new size.</summary>
    public void Reconnect(uint ulWidth, uint ulHeight)
    {
        SessionSizeCalls.Add(("Reconnect", ulWidth, ulHeight));
        DesktopWidth = (int)ulWidth;
        DesktopHeight = (int)ulHeight;
    }
}

/// <summary>Client object of AxMsRdpClient9NotSafeForScripting.</summary>
public class MsRdpClient9NotSafeForScripting : MsRdpClient8NotSafeForScripting, IMsRdpClient9
{
    internal MsRdpClient9NotSafeForScripting(AxMsRdpClientNotSafeForScriptingBase owner) : base(owner)
    {
    }

    /// <summary>Records the call and takes the new desktop size.</summary>
    public void UpdateSessionDisplaySettings(uint ulDesktopWidth, uint ulDesktopHeight, uint ulPhysicalWidth, uint ulPhysicalHeight, uint ulOrientation, uint ulDesktopScaleFactor, uint ulDeviceScaleFactor)
    {
        SessionSizeCalls.Add(("UpdateSessionDisplaySettings", ulDesktopWidth, ulDesktopHeight));
        DesktopWidth = (int)ulDesktopWidth;
        DesktopHeight = (int)ulDesktopHeight;
    }
}

/// <summary>One object behind all AdvancedSettings* properties, as in the real control.</summary>
public class RdpAdvancedSettings : IMsTscAdvancedSettings, IMsRdpClientAdvancedSettings, IMsRdpClientAdvancedSettings5,
    IMsRdpClientAdvancedSettings6, IMsRdpClientAdvancedSettings7, IMsRdpClientAdvancedSettings8
{
    public int Compress { get; set; }
    public string PluginDlls { get; set; }
    public int RDPPort { get; set; } = 3389;
    public string ClearTextPassword { get; set; }
    public bool RedirectSmartCards { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectPorts { get; set; }
    public bool RedirectDrives { get; set; }
    public bool SmartSizing { get; set; }
    public int PerformanceFlags { get; set; }
    public int ContainerHandledFullScreen { get; set; }
    public bool RedirectClipboard { get; set; }
    public uint AudioRedirectionMode { get; set; }
    public bool RedirectDevices { get; set; }
    public bool EnableAutoReconnect { get; set; }
    public string LoadBalanceInfo { get; set; }
    public bool DisplayConnectionBar { get; set; }
    public bool PinConnectionBar { get; set; }
    public bool ConnectToAdministerServer { get; set; }
    public uint AuthenticationLevel { get; set; }
    public bool EnableCredSspSupport { get; set; }
    public int EnableWindowsKey { get; set; }
    public int allowBackgroundInput { get; set; }
    public int AcceleratorPassthrough { get; set; }
    public bool AudioCaptureRedirectionMode { get; set; }
    public bool BandwidthDetection { get; set; }
}

public class RdpSecuredSettings : IMsTscSecuredSettings, IMsRdpClientSecuredSettings2
{
    public string StartProgram { get; set; }
    public string WorkDir { get; set; }
    public int KeyboardHookMode { get; set; }
}

public class RdpRemoteProgram : ITSRemoteProgram
{
    public bool RemoteProgramMode { get; set; }

    /// <summary>Every ServerStartProgram call with its arguments, in order.</summary>
    public readonly List<(string ExecutablePath, string FilePath, string WorkingDirectory, bool ExpandEnvVarInWorkingDirectory, string Arguments, bool ExpandEnvVarInArguments)> StartedPrograms =
        new List<(string, string, string, bool, string, bool)>();

    public void ServerStartProgram(string bstrExecutablePath, string bstrFilePath, string bstrWorkingDirectory, bool vbExpandEnvVarInWorkingDirectoryOnServer, string bstrArguments, bool vbExpandEnvVarInArgumentsOnServer)
    {
        StartedPrograms.Add((bstrExecutablePath, bstrFilePath, bstrWorkingDirectory, vbExpandEnvVarInWorkingDirectoryOnServer, bstrArguments, vbExpandEnvVarInArgumentsOnServer));
    }
}

public class RdpDrive : IMsRdpDrive
{
    public RdpDrive(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public bool RedirectionState { get; set; }
}

/// <summary>
/// Filled from the local drives; on Windows their names read "C:" as the real control gives.
/// Drives may be added to or removed from the list.
/// </summary>
public class RdpDriveCollection : IMsRdpDriveCollection
{
    public readonly List<RdpDrive> Drives = new List<RdpDrive>();

    public RdpDriveCollection()
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            Drives.Add(new RdpDrive(drive.Name.TrimEnd('\\')));
        }
    }

    public uint DriveCount => (uint)Drives.Count;
    public IMsRdpDrive this[uint index] => Drives[(int)index];
}

/// <summary>No cameras here: the list starts empty.</summary>
public class RdpCameraRedirConfigCollection : IMsRdpCameraRedirConfigCollection
{
    public readonly List<IMsRdpCameraRedirConfig> Cameras = new List<IMsRdpCameraRedirConfig>();

    public bool RedirectByDefault { get; set; }
    public uint Count => (uint)Cameras.Count;
    public IMsRdpCameraRedirConfig this[uint index] => Cameras[(int)index];
}
