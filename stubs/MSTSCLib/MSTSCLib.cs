// Stand-in for the Windows Remote Desktop ActiveX control (mstscax): the interfaces, enums and
// struct of its type library that IxleTo uses. Written from the callers only; it speaks no RDP.
// Each settings member sits on the interface that the callers reach it through.

namespace MSTSCLib;

/// <summary>
/// Values as documented for the control. exDiscReasonLogoffByUser is 12 (the documentation
/// prints 2, which collides with exDiscReasonAPIInitiatedLogoff).
/// </summary>
public enum ExtendedDisconnectReasonCode
{
    /// <summary>
    /// Only five of the real control's extended disconnect reasons are named here. Any other code
    /// can still be cast to this enum but has no name.
    /// </summary>
    exDiscReasonNoInfo = 0,
    exDiscReasonAPIInitiatedDisconnect = 1,
    exDiscReasonAPIInitiatedLogoff = 2,
    exDiscReasonRpcInitiatedDisconnectByUser = 11,
    exDiscReasonLogoffByUser = 12,
}

public enum RemoteProgramResult
{
    /// <summary>
    /// Only three of the real enum's results are named here. Others, such as a locked or failed
    /// launch, exist only as unnamed numbers.
    /// </summary>
    remoteAppResultOk = 0,
    remoteAppResultNotInWhitelist = 3,
    remoteAppResultFileNotFound = 5,
}

public enum AutoReconnectContinueState
{
    /// <summary>
    /// The real enum also has stop and manual values. Only the automatic value exists in this stub.
    /// </summary>
    autoReconnectContinueAutomatic = 0,
}

/// <summary>
/// This struct is empty, unlike the real marshalled handle struct, so the hwnd of an
/// OnRemoteWindowDisplayed event carries no handle.
/// </summary>
public struct _RemotableHandle
{
}

public interface IMsTscAdvancedSettings
{
    int Compress { get; set; }
    string PluginDlls { get; set; }
}

public interface IMsRdpClientAdvancedSettings
{
    int RDPPort { get; set; }
    string ClearTextPassword { get; set; }
    bool RedirectSmartCards { get; set; }
    bool RedirectPrinters { get; set; }
    bool RedirectPorts { get; set; }
    bool RedirectDrives { get; set; }
    bool SmartSizing { get; set; }
    int PerformanceFlags { get; set; }
    int ContainerHandledFullScreen { get; set; }
}

public interface IMsRdpClientAdvancedSettings5
{
    bool RedirectClipboard { get; set; }
    uint AudioRedirectionMode { get; set; }
    bool RedirectDevices { get; set; }
    bool EnableAutoReconnect { get; set; }
    string LoadBalanceInfo { get; set; }
    bool DisplayConnectionBar { get; set; }
    bool PinConnectionBar { get; set; }
}

public interface IMsRdpClientAdvancedSettings6
{
    bool ConnectToAdministerServer { get; set; }
    uint AuthenticationLevel { get; set; }
    bool EnableCredSspSupport { get; set; }
}

public interface IMsRdpClientAdvancedSettings7
{
    int EnableWindowsKey { get; set; }
    int allowBackgroundInput { get; set; }
    int AcceleratorPassthrough { get; set; }
    bool AudioCaptureRedirectionMode { get; set; }
}

public interface IMsRdpClientAdvancedSettings8
{
    bool BandwidthDetection { get; set; }
}

public interface IMsTscSecuredSettings
{
    string StartProgram { get; set; }
    string WorkDir { get; set; }
}

public interface IMsRdpClientSecuredSettings2
{
    int KeyboardHookMode { get; set; }
}

public interface ITSRemoteProgram
{
    bool RemoteProgramMode { get; set; }
    void ServerStartProgram(string bstrExecutablePath, string bstrFilePath, string bstrWorkingDirectory, bool vbExpandEnvVarInWorkingDirectoryOnServer, string bstrArguments, bool vbExpandEnvVarInArgumentsOnServer);
}

public interface IMsRdpClient7
{
    ExtendedDisconnectReasonCode ExtendedDisconnectReason { get; }
    string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason);
    int DesktopWidth { get; set; }
    int DesktopHeight { get; set; }
    /// <summary>0 not connected, 1 connected, 2 connecting.</summary>
    short Connected { get; }
    string Server { get; set; }
    string UserName { get; set; }
    bool FullScreen { get; set; }
    string FullScreenTitle { set; }
    int ColorDepth { get; set; }
    IMsTscAdvancedSettings AdvancedSettings { get; }
    IMsRdpClientAdvancedSettings AdvancedSettings2 { get; }
    IMsRdpClientAdvancedSettings5 AdvancedSettings6 { get; }
    IMsRdpClientAdvancedSettings6 AdvancedSettings7 { get; }
    IMsRdpClientAdvancedSettings7 AdvancedSettings8 { get; }
    IMsTscSecuredSettings SecuredSettings { get; }
    IMsRdpClientSecuredSettings2 SecuredSettings3 { get; }
    ITSRemoteProgram RemoteProgram { get; }
    void Connect();
    void Disconnect();
    void CreateVirtualChannels(string newVal);
    void SendOnVirtualChannel(string chanName, string chanData);
    int GetVirtualChannelOptions(string chanName);
    void SetVirtualChannelOptions(string chanName, int chanOptions);
}

public interface IMsRdpClient8 : IMsRdpClient7
{
    IMsRdpClientAdvancedSettings8 AdvancedSettings9 { get; }
    void Reconnect(uint ulWidth, uint ulHeight);
}

public interface IMsRdpClient9 : IMsRdpClient8
{
    void UpdateSessionDisplaySettings(uint ulDesktopWidth, uint ulDesktopHeight, uint ulPhysicalWidth, uint ulPhysicalHeight, uint ulOrientation, uint ulDesktopScaleFactor, uint ulDeviceScaleFactor);
}

public interface IMsRdpDrive
{
    string Name { get; }
    bool RedirectionState { get; set; }
}

public interface IMsRdpDriveCollection
{
    uint DriveCount { get; }
    IMsRdpDrive this[uint index] { get; }
}

public interface IMsRdpCameraRedirConfig
{
}

public interface IMsRdpCameraRedirConfigCollection
{
    bool RedirectByDefault { get; set; }
    uint Count { get; }
    IMsRdpCameraRedirConfig this[uint index] { get; }
}

public interface IMsRdpClientNonScriptable3
{
}

public interface IMsRdpClientNonScriptable5 : IMsRdpClientNonScriptable3
{
    void GetRemoteMonitorsBoundingBox(out int pLeft, out int pTop, out int pRight, out int pBottom);
    bool UseMultimon { get; set; }
    string ConnectionBarText { get; set; }
    IMsRdpDriveCollection DriveCollection { get; }
}

public interface IMsRdpClientNonScriptable7 : IMsRdpClientNonScriptable5
{
    IMsRdpCameraRedirConfigCollection CameraRedirConfigCollection { get; }
}

public interface IMsRdpPreferredRedirectionInfo
{
    bool UseRedirectionServerName { get; set; }
}
