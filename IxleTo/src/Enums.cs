using System;
using System.ComponentModel;

namespace IxleTo
{
    /// <summary>
    /// "screen mode id" of the blaze file (as in an .rdp file).
    /// </summary>
    public enum MsRdpScreenModeId
    {
        Normal = 1,
        FullScreen = 2
    }

    /// <summary>
    /// "use multimon". Signed, because MainWindow reads a negative value as a screen index.
    /// </summary>
    public enum MonitorForRemoteSession
    {
        Current = 0,
        UseAll = 1,
        SpanAll = 2
    }

    /// <summary>
    /// "audiomode", written as is to AudioRedirectionMode (1, play on the server, is not used).
    /// </summary>
    public enum MsRdpAudioMode
    {
        PlayOnClient = 0,
        DontPlay = 2
    }

    /// <summary>
    /// "audiocapturemode".
    /// </summary>
    public enum MsRdpAudioCaptureMode
    {
        DontRecord = 0,
        RecordLocal = 1
    }

    /// <summary>
    /// "displayconnectionbar"; 0 hides the bar.
    /// </summary>
    public enum MsRdpDisplayConnectionBar
    {
        Yes = 1,
        Pinned = 2
    }

    /// <summary>
    /// "authentication level", written as is to AuthenticationLevel; the values are also those of
    /// the group policy value AuthenticationLevel.
    /// </summary>
    public enum MsRdpAuthenticationLevel
    {
        [Description("Connect and don't warn me")]
        NoAuthentication = 0,
        [Description("Do not connect")]
        AuthenticationRequired = 1,
        [Description("Warn me")]
        WarnIfAuthenticationFails = 2
    }

    /// <summary>
    /// "keyboardhook", written as is to KeyboardHookMode (0 local, 1 remote, 2 full screen only).
    /// </summary>
    public enum MsRdpKbdHookMode
    {
        FullScreen = 2
    }

    /// <summary>
    /// "redirectprinters"; any non-zero value turns printer redirection on.
    /// </summary>
    public enum RdpRedirectPrinters
    {
        [Description("Off")]
        Off = 0,
        [Description("On")]
        On = 1
    }

    /// <summary>
    /// "use secure gateway creds": which credentials the Secure Gateway gets.
    /// </summary>
    public enum ESGMode
    {
        NotEnabled = 0,
        EnabledWithUserNamePassword = 1,
        EnabledWithGWUserNamePassword = 2
    }

    /// <summary>
    /// The gateway choice of the configuration window (BlazeSettings.GatewayMode).
    /// </summary>
    public enum UiGatewayMode
    {
        [Description("No gateway")]
        None = 0,
        [Description("Gateway with the logon credentials")]
        UseLogonSettings = 1,
        [Description("Gateway with its own credentials")]
        UseGatewayCredentials = 2
    }

    /// <summary>
    /// The program choice of the configuration window (BlazeSettings.UiProgramStart).
    /// </summary>
    public enum UiProgramStartType
    {
        [Description("Desktop")]
        None = 0,
        [Description("Desktop with an application")]
        DesktopApplication = 1,
        [Description("Seamless application")]
        Seamless = 2,
        [Description("Application instead of the desktop")]
        AlternateShell = 3,
        [Description("RemoteApp")]
        RemoteApp = 4
    }

    /// <summary>
    /// Client operating system announced to PtTsAgent in the hello message.
    /// </summary>
    public enum UiClientOS
    {
        Windows = 0
    }

    /// <summary>
    /// The discReason of the control's OnDisconnected event. The descriptions are shown on the
    /// error screen. The two certificate values are this program's own; the others are the
    /// control's documented codes.
    /// </summary>
    public enum DisconnectReason
    {
        [Description("No information is available.")]
        disconnectReasonNoInfo = 0,
        [Description("Local disconnection.")]
        disconnectReasonLocalNotError = 1,
        [Description("Remote disconnection by user.")]
        disconnectReasonRemoteByUser = 2,
        [Description("Remote disconnection by server.")]
        disconnectReasonByServer = 3,
        [Description("The server certificate was rejected.")]
        disconnectReasonCertificateRejected = 4,
        [Description("The server certificate was rejected (Network Level Authentication).")]
        disconnectReasonRejectCertificateWithNla = 5,
        [Description("DNS name lookup failure.")]
        disconnectReasonDNSLookupFailed = 260,
        [Description("Connection timed out.")]
        disconnectReasonConnectionTimedOut = 264,
        [Description("Connecting to the remote computer failed.")]
        disconnectReasonSocketConnectFailed = 516,
        [Description("Host not found.")]
        disconnectReasonHostNotFound = 520,
        [Description("Sending to the remote computer failed.")]
        disconnectReasonSocketSendFailed = 772,
        [Description("Invalid IP address specified.")]
        disconnectReasonInvalidIPAddress = 776,
        [Description("Receiving from the remote computer failed.")]
        disconnectReasonSocketRecvFailed = 1028,
        [Description("Internal error.")]
        disconnectReasonInternalError = 1032,
        [Description("DNS lookup failed.")]
        disconnectReasonDNSLookupFailed2 = 1288,
        [Description("Login failed.")]
        disconnectReasonLoginFailed = 2055,
        [Description("License negotiation failed.")]
        disconnectReasonLicenseNegotiationFailed = 2056,
        [Description("The connection was closed.")]
        disconnectReasonSocketClosed = 2308,
        [Description("Licensing timed out.")]
        disconnectReasonLicensingTimeout = 2312,
        [Description("Decryption error.")]
        disconnectReasonDecryptionError = 3078
    }

    /// <summary>
    /// The value of RdpController.ProxyMode ("proxy-mode", /proxy-mode); only MODE_DIRECT is told
    /// apart, any other value connects through the proxy servers given.
    /// </summary>
    public enum ProxyModeType
    {
        MODE_DIRECT = 0,
        MODE_AUTO = 1,
        MODE_MANUAL = 2
    }

    /// <summary>
    /// Which side supplies a handshake parameter; parameters with the Server bit serialize their
    /// value.
    /// </summary>
    [Flags]
    public enum HandshakeParamRole
    {
        Client = 1,
        Server = 2,
        Both = Client | Server
    }

    /// <summary>
    /// Status code of the Secure Gateway handshake (parameter 7); 0 is success.
    /// </summary>
    public enum HandshakeErrorCode
    {
        Success = 0
    }

    /// <summary>
    /// Message id of the Secure Gateway's handshake answer. Handshake keeps the id as read and
    /// tells none apart, so no id is named here.
    /// </summary>
    public enum HandshakeMessageId
    {
    }

    /// <summary>
    /// The side that ended a failed Secure Gateway handshake.
    /// </summary>
    public enum Terminator
    {
        Client,
        Gateway
    }
}
