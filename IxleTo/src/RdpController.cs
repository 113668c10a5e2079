/*
 * Hosts a Microsoft RDP ActiveX control (version 9, 8 or 7, picked in the constructor by client
 * capability) and drives one remote session from a loaded settings object. Calls depend on this
 * order: construct, SetBlazeFileContent to load settings, Init to create the control and push
 * every setting into it, SetUpListener, then SetupDataConnection, which ends in Connect.
 * SetupDataConnection either aims the control straight at the server or at a loopback listener
 * that a proxy or secure-gateway relay serves. SetEventHandlers hooks the control's events and
 * re-raises them as this class's own events. A virtual-channel exchange reports what the server
 * supports, and that gates in-session resizing. Shared state lives in m_BlazeSettings, the
 * override fields, the m_Ocx interface object and session flags that are cleared when resize calls
 * fail.
 */
using AxMSTSCLib;
using Lorsalia.Utilities.Generic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml.Linq;

namespace IxleTo
{
    public partial class RdpController : IDisposable
    {
        ////// REMOTE AGENT
        private const string RemoteAgentChannel = "ERICOMZ";
        /// <summary>
        /// TruncateToRdpSessionIncrement cuts session widths and heights down to a multiple of this
        /// value before they are used as initial sizes.
        /// </summary>
        internal const int RDP_SESSION_ROUND_TO_SIZE_MULTIPLE = 4;
        #region Properties
        /// <summary>
        /// Each Init call creates a new one, and it is null before the first call.
        /// HandleOnChannelReceivedData passes it data from the channels it claims. In remote-app
        /// mode it also starts the remote agent after a connect.
        /// </summary>
        internal TsAgentController TsController { get; set; }
        /// <summary>
        /// Init also creates this one. Its channel list is registered with the control, and an
        /// extra option bit is OR-ed into those channels' options.
        /// </summary>
        internal SsoAuthenticationController SsoController { get; set; }
        /// <summary>
        /// SetBlazeFileContent sets this. Nearly every property in this region reads through it, so
        /// they throw NullReferenceException until settings have been loaded.
        /// </summary>
        private BlazeSettings m_BlazeSettings;
        /// <summary>
        /// Returns the override when one is set, else the settings' address. SetBlazeFileContent
        /// clears the override and then sets it again when the settings carry an RdpPort, so an
        /// explicit port replaces whatever port the address had.
        /// </summary>
        internal string FullAddress
        {
            get { return m_OverrideFullAddress ?? m_BlazeSettings.FullAddress; }
            set { m_OverrideFullAddress = value; }
        }
        internal bool DisableMenuBarIcons
        {
            get { return m_BlazeSettings.DisableMenuBarIcons; }
        }
        internal bool UseESG
        {
            get { return m_BlazeSettings.UseESG; }
        }
        internal ESGMode UseSecureGWCredentials
        {
            get { return m_BlazeSettings.UseSecureGatewayCredentials; }
        }
        internal string ESGFullAddress
        {
            get { return m_BlazeSettings.ESGFullAddress; }
        }
        internal string EsgAuthenticationTicketClientId
        {
            get { return m_BlazeSettings.EsgAuthenticationTicketClientId; }
        }
        internal int DesktopWidth
        {
            get { return m_BlazeSettings.DesktopWidth; }
        }
        internal int DesktopHeight
        {
            get { return m_BlazeSettings.DesktopHeight; }
        }
        /// <summary>
        /// The value can turn false mid-session, because a failed resize call clears a session flag
        /// that the capability checks read. With ESG only the in-place display update counts, which
        /// matches ResizeRdpSession: under ESG it returns false before trying Reconnect.
        /// </summary>
        internal bool AutoResizeEnabled
        {
            // ESG resize tends to fail at the reconnect stage; no good user experience
            get { return m_BlazeSettings.AutoResizeEnabled && ReconnectCanBeUsed && (!UseESG || UpdateDisplaySettingsCanBeUsed); }
        }
        internal MsRdpAudioMode AudioMode
        {
            get { return m_BlazeSettings.AudioMode; }
        }
        internal MsRdpAudioCaptureMode AudioCaptureMode
        {
            get { return m_BlazeSettings.AudioCaptureMode; }
        }
        internal string Username
        {
            get { return m_BlazeSettings.Username; }
        }
        /// <summary>
        /// This is the encrypted form of the password, and XteaEncryptor decrypts it wherever it is
        /// used. Init prefers it over UserPassword whenever it is non-null; the ESG credential
        /// branch does so only when it is non-empty.
        /// </summary>
        internal string XPassword
        {
            get { return m_BlazeSettings.XPassword; }
        }
        internal string UserPassword
        {
            get { return m_BlazeSettings.UserPassword; }
        }
        internal string HtmlPassword
        {
            get { return m_BlazeSettings.HtmlPassword; }
        }
        internal bool SuppressDialogs
        {
            get { return m_BlazeSettings.SuppressDialogs; }
        }
        internal string DrivesToRedirect
        {
            get { return m_BlazeSettings.DrivesToRedirect; }
        }
        internal int SessionBpp
        {
            // 8, 15, 16, 24, or 32
            get { return m_BlazeSettings.SessionBpp; }
        }
        /// <summary>
        /// Sent to the server agent in the channel reply, as -1 when null. When
        /// SendClientBuildInPerformanceFlags is set, Init also writes it over the control's
        /// PerformanceFlags.
        /// </summary>
        internal int? ClientBuild
        {
            get { return m_BlazeSettings.ClientBuild; }
        }
        internal int? TeamId
        {
            // Sent to the server agent in the channel reply, as 0 when null.
            get { return m_BlazeSettings.TeamId; }
        }
        internal bool RedirectSmartCards
        {
            get { return m_BlazeSettings.RedirectSmartCards; }
        }
        internal bool RedirectClipboard
        {
            get { return m_BlazeSettings.RedirectClipboard; }
        }
        /// <summary>
        /// Comma-separated list of add-in registry subkey names, matched without regard to case, or
        /// "*" for all of them; see ProcessAddins.
        /// </summary>
        internal string AddinsFromServer
        {
            get { return m_BlazeSettings.AddinsFromServer; }
        }
        internal bool EnableCredSspSupport
        {
            get { return m_BlazeSettings.EnableCredSspSupport; }
        }
        internal string DesktopApplication
        {
            get { return m_BlazeSettings.DesktopApplication; }
        }
        internal MsRdpDisplayConnectionBar DisplayConnectionBar
        {
            get { return m_BlazeSettings.DisplayConnectionBar; }
        }
        internal RdpRedirectPrinters RedirectPrinters
        {
            get { return m_BlazeSettings.RedirectPrinters; }
        }
        internal bool RedirectPorts
        {
            get { return m_BlazeSettings.RedirectPorts; }
        }
        internal int? RdpPort
        {
            get { return m_BlazeSettings.RdpPort; }
        }
        internal bool WcClient
        {
            get { return m_BlazeSettings.WcClient; }
        }
        internal bool RedirectDevices
        {
            get { return m_BlazeSettings.RedirectDevices; }
        }
        internal bool ConnectToConsole
        {
            get { return m_BlazeSettings.ConnectToConsole; }
        }
        /// <summary>
        /// The Seamless Window case
        /// </summary>
        public bool RemoteApplicationMode
        {
            // A non-empty XrdpAlternateShell turns seamless mode off even when the setting asks
            // for it. That shell is then returned by AlternateShell and set as the start program
            // in Init's desktop branch.
            get { return String.IsNullOrEmpty(m_BlazeSettings.XrdpAlternateShell) && m_BlazeSettings.RemoteApplicationMode; }
        }

        public bool RemoteAppWithoutTsAgent
        {
            get { return m_BlazeSettings.RemoteAppWithoutTsAgent; }
        }

        public string AlternateShell
        {
            // Empty strings count as missing. AlternateShell is returned when it is non-empty;
            // otherwise XrdpAlternateShell; and null when both are empty.
            get { return (m_BlazeSettings.AlternateShell.EmptyAsNull() ?? m_BlazeSettings.XrdpAlternateShell.EmptyAsNull()); }
        }

        public string RDP_WCConnectionName
        {
            get { return m_BlazeSettings.RDP_WCConnectionName; }
        }

        public string AlternateShellDir
        {
            get { return m_BlazeSettings.AlternateShellDir; }
        }

        public string SsoKerberosSPN
        {
            get { return m_BlazeSettings.SsoKerberosSPN; }
        }

        public string SsoKerberosT1
        {
            get { return m_BlazeSettings.SsoKerberosT1; }
        }

        public string SsoKerberosT2
        {
            get { return m_BlazeSettings.SsoKerberosT2; }
        }

        public string SsoOAuthT1
        {
            get { return m_BlazeSettings.SsoOAuthT1; }
        }

        public string SsoOAuthT2
        {
            get { return m_BlazeSettings.SsoOAuthT2; }
        }

        public string SsoOAuthUsernameClaim
        {
            get { return m_BlazeSettings.SsoOAuthUsernameClaim; }
        }

        public string SsoSamlT1
        {
            get { return m_BlazeSettings.SsoSamlT1; }
        }

        public string SsoSamlT2
        {
            get { return m_BlazeSettings.SsoSamlT2; }
        }
        public bool KerberosMode
        {
            get { return m_BlazeSettings.KerberosMode; }
        }
        /// <summary>
        /// Init applies this only when ESG is off; with ESG, Init forces NoAuthentication instead.
        /// </summary>
        MsRdpAuthenticationLevel AuthenticationLevel
        {
            get { return m_BlazeSettings.AuthenticationLevel; }
        }

        internal string GetTsAgentVariable(string variableName)
        {
            return m_BlazeSettings.GetTsAgentVariable(variableName);
        }

        public string ProxyServer
        {
            get { return m_BlazeSettings.ProxyServer; }
        }
        public string ProxyUser
        {
            get { return m_BlazeSettings.ProxyUser; }
        }
        public string ProxyPassword
        {
            get { return m_BlazeSettings.ProxyPassword; }
        }
        /// <summary>
        /// Compared against ProxyModeType.MODE_DIRECT throughout; any other value routes traffic
        /// through the loopback listener and a relay.
        /// </summary>
        public int ProxyMode
        {
            get { return m_BlazeSettings.ProxyMode; }
        }
        public bool BlockScreenShots
        {
            get { return m_BlazeSettings.BlockScreenShots; }
        }

        /// <summary>
        /// Resolved in priority order: the explicit override, then UseAll in remote-app mode, then
        /// the setting itself, except that SpanAll is reported as UseAll. So without an override
        /// the getter never returns SpanAll, and Init turns UseAll into UseMultimon = true.
        /// </summary>
        internal MonitorForRemoteSession UseMultiMon
        {
            get
            {
                if (m_OverrideUseMultiMon.HasValue)
                {
                    return m_OverrideUseMultiMon.Value;
                }
                if (RemoteApplicationMode)
                {
                    return MonitorForRemoteSession.UseAll;
                }
                if (m_BlazeSettings.UseMultiMon != MonitorForRemoteSession.SpanAll)
                {
                    return m_BlazeSettings.UseMultiMon;
                }
                return MonitorForRemoteSession.UseAll;
            }
            // A value set here holds until SetBlazeFileContent clears it.
            set { m_OverrideUseMultiMon = value; }
        }

        /// <summary>
        /// Returns the override first, else the setting. SetBlazeFileContent writes a FullScreen
        /// override whenever the resolved UseMultiMon is SpanAll or UseAll.
        /// </summary>
        public MsRdpScreenModeId InitialScreenMode
        {
            get { return m_OverrideScreenMode ?? m_BlazeSettings.ScreenMode; }
            set { m_OverrideScreenMode = value; }
        }

        /// <summary>
        /// Records the mode this class last put the control into. GoFullScreen, GoNonFullScreen and
        /// the full-screen request handlers test this value instead of asking the control.
        /// </summary>
        public MsRdpScreenModeId CurrentScreenMode { get; set; } = MsRdpScreenModeId.Normal;

        #endregion

        #region ForScripting

        /// <summary>
        /// The hosted control, which is one of the three typed fields below. Every successful
        /// resize sets its Width and Height directly, and Dispose disposes it.
        /// </summary>
        public AxHost RdpAxControl { get; set; }
        /// <summary>
        /// The constructor assigns only one of the version 9, 8 and 7 control fields. Init and
        /// SetEventHandlers use whichever one is non-null, checking in that order.
        /// </summary>
        internal AxMSTSCLib.AxMsRdpClient8NotSafeForScripting m_MsClient8;
        internal AxMSTSCLib.AxMsRdpClient7NotSafeForScripting m_MsClient7;

        /// <summary>
        /// The typed views over m_Ocx use 'as', so each is null when the created control lacks that
        /// interface or when Init has not yet fetched m_Ocx.
        /// </summary>
        private MSTSCLib.IMsRdpClient9 Client9
        {
            get { return m_Ocx as MSTSCLib.IMsRdpClient9; }
        }
        private MSTSCLib.IMsRdpClient8 Client8
        {
            get { return m_Ocx as MSTSCLib.IMsRdpClient8; }
        }
        public MSTSCLib.IMsRdpClient7 Client7
        {
            get { return m_Ocx as MSTSCLib.IMsRdpClient7; }
        }
        /// <summary>
        /// The non-scriptable views use a hard cast instead. They throw InvalidCastException when
        /// the interface is missing, but still give null while m_Ocx is null, which lets
        /// GetRemoteMonitorsBoundingBox guard with '?.'.
        /// </summary>
        private MSTSCLib.IMsRdpClientNonScriptable5 ClientNs5
        {
            get { return (MSTSCLib.IMsRdpClientNonScriptable5)m_Ocx; }
        }
        private MSTSCLib.IMsRdpClientNonScriptable3 ClientNs3
        {
            get { return (MSTSCLib.IMsRdpClientNonScriptable3)m_Ocx; }
        }
        private MSTSCLib.IMsRdpClientNonScriptable7 ClientNs7
        {
            get { return (MSTSCLib.IMsRdpClientNonScriptable7)m_Ocx; }
        }
        /// <summary>
        /// The raw COM object that Init fetches after CreateControl. Every Client and ClientNs view
        /// reads it, so none of them work before Init.
        /// </summary>
        private object m_Ocx = null;

        /// <summary>
        /// Null until the remote agent reports its OS version over the agent channel. While it is
        /// null, the capability checks treat the server as supporting everything.
        /// </summary>
        private SupportedApis m_ServerSide;

        /// <summary>
        /// SetBlazeFileContent sets this to the settings' width, cut to a multiple of four. Init
        /// sizes the host control from it and, outside remote-app mode, the remote desktop too.
        /// </summary>
        public int InitialSessionWidth { get; set; }

        public int InitialSessionHeight { get; set; }
        
        /// <summary>
        /// HandleDisconnect raises this. The constructor subscribes to it so that a disconnect also
        /// stops the session-sharing pipe host.
        /// </summary>
        internal event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnect;

        /// <summary>
        /// Reads the control's extended disconnect reason. Pass it to GetDisconnectReason to get
        /// the control's description text.
        /// </summary>
        internal MSTSCLib.ExtendedDisconnectReasonCode ExtendedDisconnectReason()
        {
            return Client7.ExtendedDisconnectReason;
        }

        /// <summary>
        /// Hands both codes to the control as unsigned integers and returns the description string
        /// it produces.
        /// </summary>
        internal string GetDisconnectReason(DisconnectReason reason, MSTSCLib.ExtendedDisconnectReasonCode ext)
        {
            return Client7.GetErrorDescription((uint)reason, (uint)ext);
        }
        #endregion

        #region Supported APis
        // Both session flags start true and are cleared only when the call fails (ResizeRdpSession).
        private bool m_CurrentSessionSupportsUpdateDisplaySettings = true;

        /// <summary>
        /// True only when the client supports the call, this session has not failed it yet, and the
        /// server either supports it or has not reported. Example: client support, no agent report
        /// and no earlier failure give true. After one failed UpdateSessionDisplaySettings the
        /// result is false from then on, because nothing in this class sets the flag back to true.
        /// </summary>
        private bool UpdateDisplaySettingsCanBeUsed
        {
            get
            {
                return m_ClientSide.ClientSupportsUpdateSessionDisplaySettings &&
                    ((m_ServerSide != null && m_ServerSide.ServerSupportsUpdateSessionDisplaySettings && m_CurrentSessionSupportsUpdateDisplaySettings)
                        ||
                    (m_ServerSide == null && m_CurrentSessionSupportsUpdateDisplaySettings));
            }
        }

        private bool m_CurrentSessionSupportsReconnect = true;
        /// <summary>
        /// HandleOnLoginComplete sets this, and nothing in this class clears it. ResizeRdpSession
        /// does nothing until it is true.
        /// </summary>
        private bool m_LoggedIn;

        /// <summary>
        /// Same shape as UpdateDisplaySettingsCanBeUsed but for Client8.Reconnect: client support,
        /// no earlier failure, and either server support or no server report.
        /// </summary>
        private bool ReconnectCanBeUsed
        {
            get
            {
                return m_ClientSide.ClientSupportsReconnect && m_CurrentSessionSupportsReconnect &&
                    (m_ServerSide != null && m_ServerSide.ServerSupportsReconnect || m_ServerSide == null);
            }
        }

        #endregion

        #region ESG Specific

        /// <summary>
        /// Created by SetUpListener and handed to the proxy or ESG transfer object; Dispose stops
        /// it and clears it.
        /// </summary>
        private TcpListener global_listener_tcp = null;

        /// <summary>
        /// Must run before SetupDataConnection in ESG or proxy mode, because those paths hand this
        /// listener to the relay. In plain direct mode it does nothing and the field stays null.
        /// </summary>
        internal void SetUpListener()
        {
            if (UseESG || ProxyMode != (int)ProxyModeType.MODE_DIRECT)
            {
                try
                {
                    //Listener
                    global_listener_tcp = new TcpListener(IPAddress.Loopback, 0);
                    // Port 0 lets the OS pick a free port. The transfer object reports the chosen
                    // port, and ConnectionSettings(string) then gives that port to the control.
                    global_listener_tcp.Start();
                }
                catch (Exception ex)
                {
                    Debugging.DebugMessage(string.Format("Could not create TcpListener {0}", ex));
                    // Rethrown after logging, so a failure to bind stops connection setup in the
                    // caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Takes one of three paths. Direct mode (no ESG and a direct proxy mode) sets the real
        /// server on the control and connects. Proxy and ESG fill a transfer object, point the
        /// control at the loopback port it reports, connect, and then start the transfer's socket
        /// loop on the thread pool. HandleOnAutoReconnecting2 also calls this to rebuild the path
        /// when a version 9 control auto-reconnects.
        /// </summary>
        internal async void SetupDataConnection()
        {
            if (UseESG == false)
            {
                //No ESG Selected
                if (ProxyMode == (int)ProxyModeType.MODE_DIRECT)
                {
                    //Prepare mstsc
                    ConnectionSettings();
                    Connect();
                }
                else
                {
                    // The proxy relay gets the loopback listener, the proxy credentials and the
                    // proxy address list, plus the real RDP target parsed from FullAddress.
                    var pdt = new ProxyDataTransfer();
                    pdt.rdp_listener_tcp = global_listener_tcp;
                    pdt.m_proxyPassword = ProxyPassword;
                    pdt.m_proxyUsername = ProxyUser;
                    pdt.m_proxyAddressesWithPorts = ProxyServer;
                    //Split server and ipAddress
                    int theTargetServerPort;
                    NetworkUtilities.ParseHostAndPort(FullAddress, 0, out pdt.m_targetServerIP, out theTargetServerPort);
                    // A missing port parses as 0 and is replaced by the default RDP port. So 'srv'
                    // targets srv on the default port, while 'srv:3390' keeps 3390.
                    if (theTargetServerPort == 0)
                        theTargetServerPort = BlazeSettings.DEFAULT_RDP_PORT;
                    pdt.m_targetServerPort = theTargetServerPort.ToString();

                    try
                    {
                        // The local port must be known before ConnectionSettings(string) can point
                        // the control at the loopback relay.
                        pdt.RetrievePortFromEndpointForProxy();
                        ConnectionSettings(pdt.m_mstscLocalPort);
                        Connect();
                    }
                    catch (Exception ex)
                    {
                        Debugging.DebugMessage(string.Format("Proxy connection has been terminated top level {0}", ex));
                        // Rethrown, so when proxy setup fails the relay loop below is never
                        // started.
                        throw;
                    }
                    // Starts the relay loop on the thread pool after Connect has been issued, so
                    // this method returns without waiting for the loop.
                    Task.Run(() => pdt.ListenLocalSocket());
                }
            }

            else
            {
                //ESG Selected
                ESGDataTransfer dataTransfer = new ESGDataTransfer();
                // The ESG address is kept both whole and split into host and port; a missing port
                // becomes the default ESG port.
                dataTransfer.esgConnectionInfo = ESGFullAddress;
                dataTransfer.listener_tcp = global_listener_tcp;
                dataTransfer.m_wcClient = WcClient;
                //Split server and ipAddress
                int thePort;
                NetworkUtilities.ParseHostAndPort(ESGFullAddress, 0, out dataTransfer.esgAddress, out thePort);
                if (thePort == 0)
                    thePort = BlazeSettings.DEFAULT_ESG_PORT;
                dataTransfer.esgPort = thePort.ToString();
                // The proxy mode is always passed on; the proxy server list and credentials are
                // passed only when the mode is not direct.
                dataTransfer.ProxyMode = ProxyMode;
                if (ProxyMode != (int)ProxyModeType.MODE_DIRECT)
                {
                    dataTransfer.dataTransfer_ProxyServers = ProxyServer;
                    dataTransfer.dataTransfer_ProxyUser = ProxyUser;
                    dataTransfer.dataTransfer_ProxyPassword = ProxyPassword;
                }
                int theIpPort;
                // The RDP server behind the gateway is parsed from FullAddress, using the same
                // default-port rule as the proxy path.
                NetworkUtilities.ParseHostAndPort(FullAddress, 0, out dataTransfer.rdpServerIP, out theIpPort);
                if (theIpPort == 0)
                    theIpPort = BlazeSettings.DEFAULT_RDP_PORT;
                dataTransfer.rdpServerPort = theIpPort.ToString();
                // Gateway credentials are chosen by priority. A reconnect token comes first: Token
                // for a WC client, SessionKey otherwise. Next comes the authentication ticket
                // client id, then the gateway user and password, then the session's own user and
                // password. With any other ESGMode and neither token, no credentials are set on
                // the transfer.
                if (StringUtilities.IsNullOrEmpty(ReconnectClass.Token) == false)
                {
                    dataTransfer.Username = Username;
                    if (dataTransfer.m_wcClient)
                    {
                        dataTransfer.ConnectToken = ReconnectClass.Token;
                    }
                    else
                    {
                        dataTransfer.ConnectToken = ReconnectClass.SessionKey;
                    }
                }
                else if (StringUtilities.IsNullOrEmpty(EsgAuthenticationTicketClientId) == false)
                {
                    dataTransfer.Username = Username;
                    dataTransfer.ConnectToken = EsgAuthenticationTicketClientId;
                }
                else if (m_BlazeSettings.UseSecureGatewayCredentials == ESGMode.EnabledWithGWUserNamePassword)
                {
                    dataTransfer.Username = m_BlazeSettings.GatewayUser.EmptyAsNull();
                    dataTransfer.Password = m_BlazeSettings.GatewayPassword.EmptyAsNull();
                }
                else if (m_BlazeSettings.UseSecureGatewayCredentials == ESGMode.EnabledWithUserNamePassword)
                {
                    dataTransfer.Username = m_BlazeSettings.Username.EmptyAsNull();
                    if (!string.IsNullOrEmpty(m_BlazeSettings.XPassword))
                    {
                        // Decrypted here when present; otherwise the plain UserPassword is used,
                        // with an empty value treated as null.
                        dataTransfer.Password = XteaEncryptor.Decrypt(m_BlazeSettings.XPassword);
                    }
                    else
                    {
                        dataTransfer.Password = m_BlazeSettings.UserPassword.EmptyAsNull();
                    }
                }
                try
                {
                    // Fills localPort, and the control is aimed at that loopback port before
                    // Connect.
                    dataTransfer.RetrievePortFromLocalEndpoint();
                    ConnectionSettings(dataTransfer.localPort);
                    Connect();
                }
                catch (Exception ex)
                {
                    Debugging.DebugMessage(string.Format("ESG connection has been terminated top level {0}", ex));
                    // Unlike the proxy path, this failure is not rethrown. The control is
                    // reinitialised through DisConnectionESG, and the relay loop below still
                    // starts.
                    DisConnectionESG();
                }
                Task.Run(() => dataTransfer.ListenLocalSocket());
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Requires Init to have created TsController. Forwards the launch to the remote agent with
        /// the fourth argument set to false.
        /// </summary>
        internal void StartNewSeamlessApplication(string program, string args, string workingDir, string connectionName)
        {
            TsController.SendExecute(program, args, workingDir, false, connectionName);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// The minimum client version that BlazeFileSupported accepts.
        /// </summary>
        static public Version Windows7 = new Version("6.1");

        /// <summary>
        /// Integer division truncates toward zero. So 1366 gives 341 * 4 = 1364, 1024 stays 1024,
        /// and -5 gives -4.
        /// </summary>
        internal static int TruncateToRdpSessionIncrement(int sz)
        {
            return (sz / RDP_SESSION_ROUND_TO_SIZE_MULTIPLE) * RDP_SESSION_ROUND_TO_SIZE_MULTIPLE;
        }

        /// <summary>
        /// Must run before Init and before most property reads. It clears all three overrides
        /// before recomputing them, so overrides from an earlier settings object do not carry over
        /// to the new one.
        /// </summary>
        internal void SetBlazeFileContent(BlazeSettings content)
        {
            m_BlazeSettings = content;
            m_OverrideFullAddress = null;
            m_OverrideUseMultiMon = null;
            m_OverrideScreenMode = null;
            // Checked after the overrides are cleared, so it tests only the address from the new
            // settings.
            DebuggingNoTranslate.AlwaysAssertNoStack(this.FullAddress != null, "'full address' must be present in the blaze file");
            this.InitialSessionWidth = TruncateToRdpSessionIncrement(m_BlazeSettings.DesktopWidth);
            this.InitialSessionHeight = TruncateToRdpSessionIncrement(m_BlazeSettings.DesktopHeight);

            if (m_BlazeSettings.RdpPort != null)
            {
                // Example: FullAddress 'srv:3389' with RdpPort 4000 makes FullAddress return host
                // 'srv' combined with port 4000. The settings' own address is left unchanged.
                this.FullAddress = NetworkUtilities.CombineHostAndPort(NetworkUtilities.ParseHost(m_BlazeSettings.FullAddress), m_BlazeSettings.RdpPort.Value);
            }
            // Reads the resolved UseMultiMon, which after the reset comes from the settings or
            // from remote-app mode, with SpanAll already folded into UseAll.
            if (UseMultiMon == MonitorForRemoteSession.SpanAll || UseMultiMon == MonitorForRemoteSession.UseAll)
            {
                this.InitialScreenMode = MsRdpScreenModeId.FullScreen;
            }
            // Null parts vanish in string concatenation. Example: session 1, address 'SRV', no
            // ESG, user 'Bob' and drives '*' give '1srvbob*'. Two controllers in the same Windows
            // session with the same target, gateway, user and drives therefore get the same pipe
            // name.
            m_PipeName = (Process.GetCurrentProcess().SessionId + FullAddress?.ToLowerInvariant() + ESGFullAddress?.ToLowerInvariant() + Username?.ToLowerInvariant() + DrivesToRedirect);

        }

        /// <summary>
        /// Compares against OsVersion, so any client at version 6.0 or above qualifies.
        /// </summary>
        public static bool ClientSupportsESG
        {
            get
            {
                return OsVersion >= new Version("6.0");
            }
        }

        /// <summary>
        /// Needs OS version 6.2 or above, compared the same way as ClientSupportsESG.
        /// </summary>
        public static bool ClientSupportsResize
        {
            get
            {
                return OsVersion >= new Version("6.2");
            }
        }

        /// <summary>
        /// Read once when the type is initialised and shared by every instance. The version checks
        /// above and BlazeFileSupported compare against it.
        /// </summary>
        internal static Version OsVersion = SystemInformationEx.OsVersion(false);

        /// <summary>
        /// Rejects three cases, in this order: a client older than Windows 7; settings with a
        /// BlazePassword but no XPassword; and ESG combined with either redirection-server-name or
        /// load-balance info. Each rejection logs its reason and returns false; anything else
        /// returns true.
        /// </summary>
        internal bool BlazeFileSupported()
        {
            if (OsVersion < Windows7)
            {
                Debugging.DebugMessage(string.Format("Cannot use IxleTo because the client is pre-Windows7. Client OS={0}; Win7={1}", OsVersion, Windows7));
                return false;
            }
            if (!String.IsNullOrEmpty(m_BlazeSettings.BlazePassword) && String.IsNullOrEmpty(m_BlazeSettings.XPassword))
            {
                Debugging.DebugMessage("Cannot use IxleTo with WebConnect because the AccessPad is too old");
                return false;
            }
            if ((m_BlazeSettings.UseRedirectionServerName || !String.IsNullOrEmpty(m_BlazeSettings.LoadBalanceInfo)) && m_BlazeSettings.UseESG)
            {
                Debugging.DebugMessage("Cannot use IxleTo with Farms and ESG");
                return false;
            }
            Debugging.DebugMessage("Blaze file can be used by IxleTo");

            return true;
        }

        /// <summary>
        /// The outputs are zeroed first, so callers get an all-zero box when m_Ocx is still null
        /// and the control is never asked.
        /// </summary>
        internal void GetRemoteMonitorsBoundingBox(out int left, out int top, out int right, out int bottom)
        {
            left = top = right = bottom = 0;
            ClientNs5?.GetRemoteMonitorsBoundingBox(out left, out top, out right, out bottom);
        }

        /// <summary>
        /// Runs on every OnLoggedIn through the constructor's subscription, and acts only in
        /// remote-app mode with a pipe name. The host is built around this controller. Its connect
        /// result is only logged, so a failed pipe does not stop the session.
        /// </summary>
        private void StartSessionSharingListener()
        {
            if (RemoteApplicationMode && String.IsNullOrEmpty(m_PipeName) == false)
            {
                // A second login (e.g. after auto-reconnect) would otherwise leave the first host
                // listening, unreachable for the disconnect that stops only the newest one.
                m_serviceHost?.Shutdown(false);
                m_serviceHost = new NamedPipeHost(m_PipeName, this);
                bool isConnected = m_serviceHost.ConnectToPipe();
                if (isConnected)
                {
                    DebuggingEx.VerboseDebugMessage("Server NamedPipe created");
                }
                else
                {
                    DebuggingEx.VerboseDebugMessage("Create Server failed");
                }
            }
        }

        private void StopSessionSharingListener()
        {
            // Leaves m_serviceHost assigned after shutting it down; StartSessionSharingListener
            // shuts down whatever host is still assigned before it creates a new one.
            m_serviceHost?.Shutdown(false);
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The named-pipe host for sharing this session. It is created on login in remote-app mode
        /// and shut down on disconnect or Dispose.
        /// </summary>
        public NamedPipeHost m_serviceHost;
        public string m_PipeName;

        /// <summary>
        /// Dispose and the finalizer both use this teardown: the pipe host, then the loopback
        /// listener, then the hosted control. Exceptions from the listener and the control are
        /// swallowed so the later steps still run. The listener and control references are cleared
        /// afterwards.
        /// </summary>
        private void Dispose(bool disposing)
        {
            StopSessionSharingListener();
            try
            {
                global_listener_tcp?.Stop();
                global_listener_tcp = null;
            }
            catch { }
            try
            {
                RdpAxControl?.Dispose();
            }
            catch { }
            RdpAxControl = null;
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running the same teardown again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        ~RdpController()
        {
            Dispose(false);
        }
        #endregion

        #region HTML5 Resize

        /// <summary>
        /// Bit values for the control's PerformanceFlags setting; Init ORs in
        /// TS_PERF_ENABLE_FONT_SMOOTHING.
        /// </summary>
        [Flags]
        enum PerformanceFlags
        {
#pragma warning disable CA2217 // Do not mark enums with FlagsAttribute
            TS_PERF_DISABLE_NOTHING = 0x00000000,
            TS_PERF_DISABLE_WALLPAPER = 0x00000001,
            TS_PERF_DISABLE_FULLWINDOWDRAG = 0x00000002,
            TS_PERF_DISABLE_MENUANIMATIONS = 0x00000004,
            TS_PERF_DISABLE_THEMING = 0x00000008,
            TS_PERF_ENABLE_ENHANCED_GRAPHICS = 0x00000010,
            TS_PERF_DISABLE_CURSOR_SHADOW = 0x00000020,
            TS_PERF_DISABLE_CURSORSETTINGS = 0x00000040,
            TS_PERF_ENABLE_FONT_SMOOTHING = 0x00000080,
            TS_PERF_ENABLE_DESKTOP_COMPOSITION = 0x00000100,
            TS_PERF_DEFAULT_NONPERFCLIENT_SETTING = 0x40000000,
#pragma warning restore CA2217 // Do not mark enums with FlagsAttribute
        }

        enum ConnectType : uint
        {
            CONNECTION_TYPE_MODEM = 1,
            CONNECTION_TYPE_BROADBAND_LOW = 2,
            CONNECTION_TYPE_SATELLITE = 3,
            CONNECTION_TYPE_BROADBAND_HIGH = 4,
            CONNECTION_TYPE_WAN = 5,
            CONNECTION_TYPE_LAN = 6,
            CONNECTION_TYPE_AUTODETECT = 7
        };

        #endregion

        #region LogonError
        /// <summary>
        /// Codes the control reports through OnLogonError. HandleOnLogonError treats only
        /// ARBITRATION_CODE_CONTINUE_LOGON specially; every other value is passed on.
        /// </summary>
        enum LogonErrorId
        {
            // https://msdn.microsoft.com/en-us/library/aa380567.aspx

            LOGON_FAILED_OTHER = 0x00000002,
            LOGON_FAILED_BAD_PASSWORD = 0x00000000,
            LOGON_FAILED_UPDATE_PASSWORD = 0x00000001,
            /// <summary>
            /// unchecked lets the 32-bit pattern 0xC0000224 be stored as the negative int that the
            /// control reports; without it the constant would not compile as an int.
            /// </summary>
            STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224),
            STATUS_LOGON_FAILURE = unchecked((int)0xC000006D),
            STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E),
            LOGON_WARNING = 0x00000003,

            // https://msdn.microsoft.com/en-us/library/aa384627.aspx

            ARBITRATION_CODE_CONTINUE_LOGON = -2,
            ARBITRATION_CODE_CONTINUE_TERMINATE = -3,
            ARBITRATION_CODE_RECONN_OPTIONS = -4,
            ARBITRATION_CODE_BUMP_OPTIONS = -5,
            ARBITRATION_CODE_NOPERM_DIALOG = -6,
            ARBITRATION_CODE_REFUSED_DIALOG = -7,

            // https://msdn.microsoft.com/en-us/library/aa378883.aspx

            ERROR_CODE_ACCESS_DENIED = -1,
        };
        #endregion

        #region Factory methods

        internal void SetParentWin(MainWindow win)
        {
        }
        #endregion

        #region Connection
        /// <summary>
        /// Copies the memory at the given pointer into a _RemotableHandle structure, so the pointer
        /// must address memory laid out as that structure.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806", Justification = "<Pending>")]
        private MSTSCLib._RemotableHandle HWND2RemotableHandle(IntPtr handle)
        {
            return (MSTSCLib._RemotableHandle)Marshal.PtrToStructure(handle, typeof(MSTSCLib._RemotableHandle));
        }

        /// <summary>
        /// Acts only with ESG. It asks the version 9 control to close and disconnects it, and swaps
        /// in a fresh control when version 9 is supported. It then runs Init with no parent
        /// directly, and once more through DisConnectionESG.
        /// </summary>
        private void OnAutoReconnecting2()
        {
            DebuggingEx.VerboseDebugMessage("OnAutoReconnecting2");
            if (UseESG)
            {
                m_MsClient9.RequestClose();
                m_MsClient9.Disconnect();
                // RdpAxControl must be repointed at the new control, because Init sizes
                // RdpAxControl and picks the typed field to create.
                if (m_ClientSide.SupportsClient9)
                {
                    m_MsClient9 = null;
                    m_MsClient9 = new AxMsRdpClient9NotSafeForScripting();
                    RdpAxControl = m_MsClient9;
                }
                Init(null);
                DisConnectionESG();
            }
        }
        /// <summary>
        /// Tries the cheapest option that works. If the session already has this size, only the
        /// host control is resized. Otherwise it tries UpdateSessionDisplaySettings, and then,
        /// outside ESG, a Reconnect at the new size. Each failure clears its session flag so later
        /// calls skip that option. Returns false when not logged in, while auto-reconnecting, or
        /// when no option succeeded.
        /// </summary>
        public bool ResizeRdpSession(int width, int height)
        {
            using (Traced.Block(string.Format("UpdateSessionDisplaySettings (request) New={0}/{1} Current={2}/{3} {4} {5} {6} {7}", width, height, Client7.DesktopWidth, Client7.DesktopHeight, UpdateDisplaySettingsCanBeUsed, ReconnectCanBeUsed, m_CurrentSessionSupportsUpdateDisplaySettings, m_CurrentSessionSupportsReconnect)))
            {
                if (m_LoggedIn && !Reconnecting)
                {
                    // Compares against the remote desktop size the control reports, not the host
                    // control's size.
                    if ((Client7.DesktopWidth == width && Client7.DesktopHeight == height))
                    {
                        RdpAxControl.Width = width;
                        RdpAxControl.Height = height;
                        return true;
                    }
                    if (UpdateDisplaySettingsCanBeUsed)
                    {
                        using (Traced.Block(string.Format("********* UpdateSessionDisplaySettings (change session) {0} {1}", width, height)))
                        {
                            try
                            {
                                // Passes the same width and height as both desktop and physical
                                // size, with orientation 0. If the control lacks the version 9
                                // interface, Client9 is null, and the resulting exception lands in
                                // the catch below and clears the flag.
                                Client9.UpdateSessionDisplaySettings((UInt32)width, (UInt32)height, (UInt32)width, (UInt32)height, 0, 1, 1);
                                RdpAxControl.Width = width;
                                RdpAxControl.Height = height;
                                return true;
                            }
                            catch (Exception e)
                            {
                                Traced.Message("**** UpdateSessionDisplaySettings error " + e.Message);
                                // Once this is cleared, UpdateDisplaySettingsCanBeUsed stays
                                // false, and under ESG AutoResizeEnabled turns false with it.
                                m_CurrentSessionSupportsUpdateDisplaySettings = false;
                            }
                        }
                    }
                    Debugging.DebugMessage("eee");
                    // Under ESG no Reconnect is tried and the caller just gets false.
                    if (UseESG) return false;
                    if (ReconnectCanBeUsed)
                    {
                        using (Traced.Block(string.Format("********* UpdateSessionDisplaySettings (change session -reconnect) {0} {1}", width, height)))
                        {
                            try
                            {
                                // The host control is resized only after Reconnect returns without
                                // throwing.
                                Client8.Reconnect((uint)width, (uint)height);
                                RdpAxControl.Width = width;
                                RdpAxControl.Height = height;
                                return true;
                            }
                            catch (Exception e)
                            {
                                // Once this is cleared, ReconnectCanBeUsed, and with it
                                // AutoResizeEnabled, stay false.
                                m_CurrentSessionSupportsReconnect = false;
                                Traced.Message("UpdateSessionDisplaySettings error " + e.Message);
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Used for direct connections; it does nothing once the control is connected. Example:
        /// 'srv:3390' sets Server 'srv' and RDPPort 3390. Plain 'srv', or 'srv' with the default
        /// port, sets only Server and leaves RDPPort as it was.
        /// </summary>
        public void ConnectionSettings()
        {
            if (Client7.Connected != 0)
                return;
            //Split the ip and port
            string theServer;
            int thePort;
            NetworkUtilities.ParseHostAndPort(FullAddress, 0, out theServer, out thePort);
            Client7.Server = theServer;
            if ((thePort != BlazeSettings.DEFAULT_RDP_PORT) && (thePort != 0))
            {
                Client7.AdvancedSettings2.RDPPort = thePort;
            }
        }
        /// <summary>
        /// Re-runs Init with no parent, which pushes all settings into the current control again;
        /// it does not call Disconnect.
        /// </summary>
        public void DisConnectionESG()
        {
            DebuggingEx.VerboseDebugMessage("DisconnectionESG");
            Init(parent: null);
        }

        /// <summary>
        /// Used for proxy and ESG, where the relay listens on loopback. The port text must be a
        /// valid integer or Convert.ToInt32 throws. A control that is already connected is left
        /// untouched.
        /// </summary>
        public void ConnectionSettings(string port)
        {
            if (Client7.Connected == 0)
            {
                Client7.Server = IPAddress.Loopback.ToString();   // ESG will be used, so we connect to the loopback
                Client7.AdvancedSettings2.RDPPort = Convert.ToInt32(port);
            }
        }


        /// <summary>
        /// First writes an optional trace record, then connects only if the control is not already
        /// connected, so a second call during a connection does nothing.
        /// </summary>
        public void Connect()
        {
            using (Traced.Block("Connect"))
            {
                DebuggingEx.VerboseDebugMessage("*** Start RDP Connect");
                //Trace last connect attempt
                try
                {
                    // Tracing happens only when this environment variable names an existing
                    // folder. The file name carries the resolved IP address, so each target has
                    // its own file, which each attempt overwrites. Under ESG the domain-qualified
                    // host name is resolved instead of the address part.
                    string itModeFolder = EnvironmentVariableUtils.GetSystemEnvironmentVariable("EC_ERDP_IT_MODE_FOLDER", "", true);
                    if (!String.IsNullOrEmpty(itModeFolder) && Directory.Exists(itModeFolder))
                    {
                        string hostname = NetworkUtilities.ParseHost(FullAddress);
                        if (m_BlazeSettings.UseESG)
                        {
                            hostname = m_BlazeSettings.DomainQualifiedHostName;
                        }
                        IPAddress addr = NetworkUtilities.GetPreferredIpViaDns(hostname);
                        if (addr != null)
                        {
                            File.WriteAllText(Path.Combine(itModeFolder, "erdp-start-" + addr.ToString() + ".text"), String.Format("{0}; ip={1}; user={2}; build={3};\r\n", DateTime.Now, addr, Username, ClientBuild));
                        }
                    }
                }
                catch
                {
                }
                // Any tracing error was swallowed above, so it cannot prevent this connection
                // attempt.
                if (Client7.Connected == 0)
                    Client7.Connect();
            }
        }
        public void Disconnect()
        {
            using (Traced.Block("Disconnect"))
            {
                Client7.Disconnect();
            }
        }
        /// <summary>
        /// Re-raises the control's disconnect as OnDisconnect, which also stops the session-sharing
        /// pipe through the constructor's subscription.
        /// </summary>
        private void HandleDisconnect(object s, IMsTscAxEvents_OnDisconnectedEvent e)
        {
            DisconnectReason disconnectCode = (DisconnectReason)e.discReason;
            Traced.Message(string.Format("Event OnDisconnected {0}", disconnectCode));
            OnDisconnect?.Invoke(this, e);
        }

        /// <summary>
        /// HandleOnConnected raises this after it starts a remote program directly, without the
        /// agent. Because it is internal, other code can call it as well.
        /// </summary>
        internal void HandleSeamlessLaunchRequested(object s, EventArgs e)
        {
            Traced.Message(string.Format("Event OnSeamlessLaunchRequest"));
            OnSeamlessLaunchRequest?.Invoke(this, e);
        }
        /// <summary>
        /// Routes channel data by channel name. The remote agent channel triggers a version
        /// handshake. Other names go to TsController or SsoController, whichever claims them,
        /// checked in that order. Unknown names are only logged.
        /// </summary>
        private void HandleOnChannelReceivedData(object sender, IMsTscAxEvents_OnChannelReceivedDataEvent e)
        {
            try
            {
                using (Traced.Block("HandleOnChannelReceivedData " + e.chanName))
                {
                    if (e.chanName == RemoteAgentChannel)
                    {
                        try
                        {
                            // The reply goes out before the incoming data is parsed, so it is sent
                            // even if parsing fails. It is an IxleTo root holding Version 1.0,
                            // ClientBuild (-1 when null) and TeamId (0 when null).
                            string xmlData = new XDocument(new XElement("IxleTo",
                                new XElement("Version", "1.0"),
                                new XElement("ClientBuild", ClientBuild ?? -1),
                                new XElement("TeamId", TeamId ?? 0))).ToString();
                            Client7.SendOnVirtualChannel(RemoteAgentChannel, xmlData);

                            // Takes the first OSVersion element anywhere in the data. A missing
                            // element, or a value System.Version cannot parse such as '10', throws
                            // and leaves m_ServerSide as it was. Example: '6.3' becomes Version
                            // 6.3 and is passed to SupportedApis.
                            XElement elOSVersion = XDocument.Parse(e.data).Descendants("OSVersion").First();
                            m_ServerSide = new SupportedApis(new Version(elOSVersion.Value));
                        }
                        catch (Exception ex)
                        {
                            Traced.Message("Error in HandleOnChannelReceivedData " + ex.Message + " " + e.data);
                        }
                    }
                    else if (TsController.IsValid(e.chanName))
                    {
                        TsController.Receive(e.data);
                    }
                    else if (SsoController.IsValid(e.chanName))
                    {
                        SsoController.Receive(e.data);
                    }
                    else
                    {
                        Traced.Message("Error in HandleOnChannelReceivedData: unknown channel " + e.chanName);
                    }
                }
            }
            catch (Exception ex)
            {
                DebuggingEx.DebugMessage(string.Format("Exception thrown from HandleOnChannelReceivedData: {0}", ex));
                // Rethrown after logging, so exceptions from the agent or SSO controllers
                // propagate out of the event handler.
                throw;
            }
        }

        private void HandleOnAuthenticationWarningDisplayed(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnAuthenticationWarningDisplayed"))
            {
                // The flag stays set after the event, because nothing in this class resets it.
                HadAuthenticationWarningDisplayed = true;
                OnAuthenticationWarningDisplayed?.Invoke(sender, e);
            }
        }

        private void HandleOnAuthenticationWarningDismissed(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnAuthenticationWarningDismissed"))
            {
                HadAuthenticationWarningDismissed = true;
                OnAuthenticationWarningDismissed?.Invoke(sender, e);
            }
        }

        public bool HadAuthenticationWarningDisplayed { get; set; }

        public bool HadAuthenticationWarningDismissed { get; set; }

        /// <summary>
        /// The control's auto-reconnecting events set this to true and its auto-reconnected event
        /// sets it to false (see SetEventHandlers). ResizeRdpSession refuses to act while it is
        /// true.
        /// </summary>
        public bool Reconnecting { get; set; }

        private void HandleOnRemoteProgramResult(object sender, IMsTscAxEvents_OnRemoteProgramResultEvent e)
        {
            using (Traced.Block("HandleOnRemoteProgramResult"))
            {
                OnRemoteProgramResult?.Invoke(sender, e);
            }
        }

        private void HandleOnRemoteProgramDisplayed(object sender, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e)
        {
            using (Traced.Block("HandleOnRemoteProgramDisplayed"))
            {
                OnRemoteProgramDisplayed?.Invoke(sender, e);
            }
        }

        private void HandleOnWarning(object sender, IMsTscAxEvents_OnWarningEvent e)
        {
            using (Traced.Block("HandleOnWarning"))
            {
            }
        }

        /// <summary>
        /// Raises OnConnected first. Then, in remote-app mode, it either starts the alternate shell
        /// directly, split into program and arguments and run in AlternateShellDir, or hands over
        /// to the remote agent through TsController.Start.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806", Justification = "<Pending>")]
        private void HandleOnConnected(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnConnected"))
            {
                OnConnected?.Invoke(this, null);
                if (RemoteApplicationMode)
                {
                    if (RemoteAppWithoutTsAgent)
                    {
                        string program = CommandLineParser.CommandLineProgram(AlternateShell);
                        string args = CommandLineParser.CommandLineArgs(AlternateShell);
                        Traced.Message("Launch w/o TsAgent " + program + " " + args);
                        // The launch is announced through HandleSeamlessLaunchRequested right
                        // after this call, without waiting for OnRemoteProgramResult.
                        Client7.RemoteProgram.ServerStartProgram(program, "", AlternateShellDir, false, args, false);
                        HandleSeamlessLaunchRequested(this, new EventArgs());
                    }
                    else
                    {
                        TsController.Start();
                    }
                }
            }
        }

        /// <summary>
        /// After an auto-reconnect in remote-app mode, only the agent is restarted; no program is
        /// launched directly here.
        /// </summary>
        private void HandleOnAutoReconnected(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnAutoReconnected"))
            {
                OnAutoReconnected?.Invoke(this, null);
                if (RemoteApplicationMode)
                {
                    TsController.Start();
                }
            }
        }
        /// <summary>
        /// Raised only while CurrentScreenMode is FullScreen. Init sets ContainerHandledFullScreen,
        /// so leaving full screen is up to the subscriber.
        /// </summary>
        public void HandleOnRequestLeaveFullScreen(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnRequestLeaveFullScreen"))
            {
                if (CurrentScreenMode == MsRdpScreenModeId.FullScreen)
                {
                    OnRequestLeaveFullScreenMode?.Invoke(this, e);
                }
            }
        }
        /// <summary>
        /// Forwarded only in full-screen mode, the same rule as the leave request.
        /// </summary>
        public void HandleOnRequestConnectionBarPullDown(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnRequestConnectionBarPullDown"))
            {
                if (CurrentScreenMode == MsRdpScreenModeId.FullScreen)
                {
                    OnConnectionBarPullDown?.Invoke(this, e);
                }
            }
        }
        /// <summary>
        /// Acts only from Normal, so a second call is ignored; CurrentScreenMode and the control's
        /// FullScreen change together.
        /// </summary>
        public void GoFullScreen()
        {
            using (Traced.Block(string.Format("GoFullScreen: was {0} {1}", Client7.FullScreen, ClientNs5.UseMultimon)))
            {
                if (CurrentScreenMode == MsRdpScreenModeId.Normal)
                {
                    CurrentScreenMode = MsRdpScreenModeId.FullScreen;
                    Client7.FullScreen = true;
                }
            }
        }
        /// <summary>
        /// force sets FullScreen false on the control even when CurrentScreenMode already reads
        /// Normal.
        /// </summary>
        public void GoNonFullScreen(bool force = false)
        {
            using (Traced.Block(string.Format("GoFullScreen: was {0} {1}", Client7.FullScreen, ClientNs5.UseMultimon)))
            {
                if (force || CurrentScreenMode == MsRdpScreenModeId.FullScreen)
                {
                    CurrentScreenMode = MsRdpScreenModeId.Normal;
                    Client7.FullScreen = false;
                }
            }
        }
        private void HandleOnRequestContainerMinimizeMode(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnRequestContainerMinimizeMode"))
            {
                OnRequestMinimize?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Only logs the old and new sizes; no state changes here.
        /// </summary>
        private void HandleOnRemoteDesktopSizeChange(object sender, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e)
        {
            using (Traced.Block("HandleOnRemoteDesktopSizeChange"))
            {
                Traced.Message(string.Format("DesktopSizeChange {0}  {1} => {2} {3}", Client7.DesktopWidth, Client7.DesktopHeight, e.width, e.height));
            }
        }

        private void HandleOnFatalError(object sender, IMsTscAxEvents_OnFatalErrorEvent e)
        {
            using (Traced.Block("HandleOnFatalError"))
            {
            }
        }

        /// <summary>
        /// ARBITRATION_CODE_CONTINUE_LOGON is logged and then dropped. Every other code, including
        /// values outside LogonErrorId, goes to OnLoggedInError.
        /// </summary>
        private void HandleOnLogonError(object sender, IMsTscAxEvents_OnLogonErrorEvent e)
        {
            using (Traced.Block("HandleOnLogonError"))
            {
                LogonErrorId lError = (LogonErrorId)e.lError;
                Traced.Message(string.Format("HandleOnLogonError {0}", lError));
                switch (lError)
                {
                    case LogonErrorId.ARBITRATION_CODE_CONTINUE_LOGON:
                        break;
                    default:
                        OnLoggedInError?.Invoke(sender, e);
                        break;
                }
            }
        }
        /// <summary>
        /// Sets m_LoggedIn before raising OnLoggedIn. So subscribers, including the session-sharing
        /// listener started through the constructor's subscription, already see the logged-in
        /// state.
        /// </summary>
        private void HandleOnLoginComplete(object sender, EventArgs e)
        {
            using (Traced.Block("HandleOnLoginComplete"))
            {
                m_LoggedIn = true;
                OnLoggedIn?.Invoke(sender, e);
            }
        }
        #endregion

        #region Event handling
        /// <summary>
        /// OnConnected and OnAutoReconnected pass this controller as sender and null args; the
        /// other events pass on the control's sender and event data.
        /// </summary>
        public event EventHandler OnConnected;
        public event EventHandler OnAutoReconnected;

        public event EventHandler OnLoggedIn;
        public event IMsTscAxEvents_OnLogonErrorEventHandler OnLoggedInError;
        public event EventHandler OnRequestLeaveFullScreenMode;
        public event EventHandler OnRequestMinimize;
        public event EventHandler OnConnectionBarPullDown;
        public event EventHandler OnAuthenticationWarningDisplayed;
        public event EventHandler OnAuthenticationWarningDismissed;
        public event IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler OnRemoteProgramDisplayed;
        public event IMsTscAxEvents_OnRemoteProgramResultEventHandler OnRemoteProgramResult;
        public event EventHandler OnSeamlessLaunchRequest;

        #endregion

        #region Internal variables

        static System.Net.Security.RemoteCertificateValidationCallback sm_ServerCertificateValidationCallback  = new RemoteCertificateValidationCallback(ServerCertificateValidationCallback);

        /// <summary>
        /// SetBlazeFileContent resets all three overrides to null, and null means the settings
        /// value is used.
        /// </summary>
        private string m_OverrideFullAddress;
        private MonitorForRemoteSession? m_OverrideUseMultiMon;
        private MsRdpScreenModeId? m_OverrideScreenMode;

        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors. The
        /// constructor registers it process-wide.
        /// </summary>
        static bool ServicePointCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #endregion

        #region Init
        /// <summary>
        /// Init uses this as the remote desktop size in remote-app mode, instead of the initial
        /// session size.
        /// </summary>
        internal Rect VirtualScreenPixels { get; set; }

        /// <summary>
        /// Creates only one control: the newest version the client supports, checked as 9, then 8,
        /// then 7. Settings are not read here, so SetBlazeFileContent and Init must follow.
        /// </summary>
        public RdpController(Rect virtualScreen)
        {
            this.VirtualScreenPixels = virtualScreen;
            // ServicePointManager is process-wide. The callback is added once for every controller
            // constructed, and the revocation-list check is turned off for the whole process.
            ServicePointManager.ServerCertificateValidationCallback += ServicePointCertificateValidationCallback;
            ServicePointManager.CheckCertificateRevocationList = false;

            if (m_ClientSide.SupportsClient9)
            {
                DebuggingEx.VerboseDebugMessage("Using AxMsRdpClient9NotSafeForScripting");
                m_MsClient9 = new AxMSTSCLib.AxMsRdpClient9NotSafeForScripting();
                RdpAxControl = m_MsClient9;
            }
            else if (m_ClientSide.SupportsClient8)
            {
                DebuggingEx.VerboseDebugMessage("Using AxMsRdpClient8NotSafeForScripting");
                m_MsClient8 = new AxMSTSCLib.AxMsRdpClient8NotSafeForScripting();
                RdpAxControl = m_MsClient8;
            }
            else if (m_ClientSide.SupportsClient7)
            {
                DebuggingEx.VerboseDebugMessage("Using AxMsRdpClient7NotSafeForScripting");
                m_MsClient7 = new AxMSTSCLib.AxMsRdpClient7NotSafeForScripting();
                RdpAxControl = m_MsClient7;
            }
            else
            {
                DebuggingNoTranslate.AlwaysAssert(false, "No supported AxMsRdpClient");
            }
            // Ties the session-sharing pipe host to login and disconnect.
            this.OnLoggedIn += (s, e) => { StartSessionSharingListener(); };
            this.OnDisconnect += (s, e) => { StopSessionSharingListener(); };
        }

        /// <summary>
        /// Requires settings to be loaded. It creates the control's window, fetches m_Ocx and then
        /// writes every setting into the control. All Client7 and ClientNs calls read m_Ocx, so
        /// CreateControl and GetOcx must come first. Each call registers the virtual channels,
        /// creates new TsController and SsoController objects and subscribes the event handlers.
        /// </summary>
        public void Init(MainWindow parent)
        {
            // Width and height come from SetBlazeFileContent, already cut to a multiple of four.
            RdpAxControl.Width = InitialSessionWidth;
            RdpAxControl.Height = InitialSessionHeight;
            using (Traced.Block("Init"))
            {
                if (m_MsClient9 != null)
                {
                    // CreateControl comes before GetOcx, because the AxHost wrapper exposes its
                    // OCX object only after the control has been created.
                    m_MsClient9.CreateControl();
                    m_Ocx = m_MsClient9.GetOcx();
                }
                else if (m_MsClient8 != null)
                {
                    m_MsClient8.CreateControl();
                    m_Ocx = m_MsClient8.GetOcx();
                }
                else if (m_MsClient7 != null)
                {
                    m_MsClient7.CreateControl();
                    m_Ocx = m_MsClient7.GetOcx();
                }
                else
                {
                    DebuggingNoTranslate.AlwaysAssert(false, "no MsClient");
                }
                if (parent != null)
                {
                    SetParentWin(parent);
                }
                RdpAxControl.Width = InitialSessionWidth;
                RdpAxControl.Height = InitialSessionHeight;

                // Credentials are set only when a user name exists. The password is the decrypted
                // XPassword if non-null, else UserPassword, else HtmlPassword, else an empty
                // string.
                if (Username != null)
                {
                    Client7.UserName = Username;
                    if (XPassword != null)
                    {
                        Client7.AdvancedSettings2.ClearTextPassword = XteaEncryptor.Decrypt(XPassword);
                    }
                    else
                    {
                        Client7.AdvancedSettings2.ClearTextPassword = UserPassword ?? HtmlPassword ?? "";
                    }
                }
                DebuggingEx.VerboseDebugMessage(string.Format("EnableWindowsKey {0}", Client7.AdvancedSettings8.EnableWindowsKey));
                DebuggingEx.VerboseDebugMessage(string.Format("allowBackgroundInput {0}", Client7.AdvancedSettings8.allowBackgroundInput));
                DebuggingEx.VerboseDebugMessage(string.Format("AcceleratorPassthrough {0}", Client7.AdvancedSettings8.AcceleratorPassthrough));
                DebuggingEx.VerboseDebugMessage(string.Format("Compress {0}", Client7.AdvancedSettings.Compress));

                Client7.AdvancedSettings2.RedirectSmartCards = RedirectSmartCards;
                // Any printer mode other than Off turns printer redirection on, because the
                // control setting is only on or off.
                Client7.AdvancedSettings2.RedirectPrinters = RedirectPrinters != RdpRedirectPrinters.Off;
                Client7.AdvancedSettings2.RedirectPorts = RedirectPorts;
                Client7.AdvancedSettings2.SmartSizing = false;
                Client7.AdvancedSettings6.RedirectClipboard = RedirectClipboard;
                Client7.AdvancedSettings6.AudioRedirectionMode = (uint)AudioMode;
                // Only RecordLocal turns on audio capture redirection; every other capture mode
                // leaves it off.
                Client7.AdvancedSettings8.AudioCaptureRedirectionMode = AudioCaptureMode == MsRdpAudioCaptureMode.RecordLocal;
                Client7.AdvancedSettings6.RedirectDevices = RedirectDevices;
                // Auto-reconnect is turned off in Kerberos mode.
                Client7.AdvancedSettings6.EnableAutoReconnect = !KerberosMode;

                if (m_BlazeSettings.UseRedirectionServerName)
                {
                    (m_Ocx as MSTSCLib.IMsRdpPreferredRedirectionInfo).UseRedirectionServerName = true;
                }
                if (!String.IsNullOrEmpty(m_BlazeSettings.LoadBalanceInfo))
                {
                    Client7.AdvancedSettings6.LoadBalanceInfo = HackLoadBalanceInfoValue(m_BlazeSettings.LoadBalanceInfo);
                }

                // The OR keeps any flags already set on the control. When the next assignment
                // applies, it replaces the whole value with ClientBuild, and the font-smoothing
                // bit is lost.
                Client7.AdvancedSettings2.PerformanceFlags |= (int)PerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING;
                if (m_BlazeSettings.SendClientBuildInPerformanceFlags && ClientBuild.HasValue)
                {
                    Client7.AdvancedSettings2.PerformanceFlags = ClientBuild.Value;
                }

                // Must run after m_Ocx is fetched, because it walks the control's drive
                // collection.
                ProcessDriveRedirection();

                Client7.ColorDepth = SessionBpp;
                // With 1 the container, not the control, handles full-screen switching; see
                // HandleOnRequestLeaveFullScreen.
                Client7.AdvancedSettings2.ContainerHandledFullScreen = 1;
                Client7.AdvancedSettings7.ConnectToAdministerServer = ConnectToConsole;
                Client7.FullScreenTitle = "Lorsalia";

                // Add-ins are looked up only when the server named some; a blank result leaves
                // PluginDlls unset.
                if (!StringUtilities.IsNullOrEmpty(AddinsFromServer))
                {
                    string addins = GetAddinsList();
                    if (!String.IsNullOrWhiteSpace(addins))
                    {
                        Client7.AdvancedSettings.PluginDlls = addins;
                        Debugging.DebugMessage("Setting addins: ---" + addins + "---");
                    }
                }

                // The connection bar text is the WindowTitle result. The bar is shown for any
                // non-zero mode and pinned only for Pinned.
                ClientNs5.ConnectionBarText = WindowTitle;
                Client7.AdvancedSettings6.DisplayConnectionBar = DisplayConnectionBar != 0;
                Client7.AdvancedSettings6.PinConnectionBar = DisplayConnectionBar == MsRdpDisplayConnectionBar.Pinned;

                try
                {
                    // Camera setup can fail without harm to the rest of Init: any exception here,
                    // including InvalidCastException from the hard cast, is swallowed. '*'
                    // redirects all cameras by default and an empty value redirects none.
                    if (ClientNs7 != null)
                    {
                        if (m_BlazeSettings.CamerasToRedirect == "*")
                        {
                            ClientNs7.CameraRedirConfigCollection.RedirectByDefault = true;
                        }
                        else if (String.IsNullOrEmpty(m_BlazeSettings.CamerasToRedirect))
                        {
                            ClientNs7.CameraRedirConfigCollection.RedirectByDefault = false;
                        }
                        else
                        {
                            for (uint i = 0; i < ClientNs7.CameraRedirConfigCollection.Count; i++)
                            {
                                _ = ClientNs7.CameraRedirConfigCollection[i];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Multi-monitor is on only for UseAll, which without an override also covers
                // SpanAll settings and remote-app mode.
                ClientNs5.UseMultimon = UseMultiMon == MonitorForRemoteSession.UseAll;
                // Remote-app sessions take the size of the local virtual screen. Desktop sessions
                // use the initial size and may start an alternate shell in its working folder.
                if (RemoteApplicationMode)
                {
                    Client7.RemoteProgram.RemoteProgramMode = RemoteApplicationMode;
                    Client7.DesktopWidth = (int)VirtualScreenPixels.Width;
                    Client7.DesktopHeight = (int)VirtualScreenPixels.Height;
                }
                else
                {
                    Client7.DesktopWidth = InitialSessionWidth;
                    Client7.DesktopHeight = InitialSessionHeight;
                    if (!String.IsNullOrWhiteSpace(AlternateShell))
                    {
                        Client7.SecuredSettings.StartProgram = AlternateShell;
                        if (!String.IsNullOrEmpty(AlternateShellDir))
                        {
                            Client7.SecuredSettings.WorkDir = AlternateShellDir;
                        }
                    }
                }

                Client7.SecuredSettings3.KeyboardHookMode = (int)m_BlazeSettings.KeyboardHookMode;
                Debugging.DebugMessage(string.Format("Set KeyboardHookMode to {0}", m_BlazeSettings.KeyboardHookMode));

                // The control talks to the loopback relay when ESG is used, and authentication is
                // then set to NoAuthentication; otherwise the configured level applies.
                if (UseESG)
                {
                    Client7.AdvancedSettings7.AuthenticationLevel = (uint)MsRdpAuthenticationLevel.NoAuthentication;
                }
                else
                {
                    Client7.AdvancedSettings7.AuthenticationLevel = (uint)AuthenticationLevel;
                }
                if (EnableCredSspSupport)
                {
                    Client7.AdvancedSettings7.EnableCredSspSupport = true;
                }

                TsController = new TsAgentController(this);
                SsoController = new SsoAuthenticationController(this);
                // Channel names are joined with commas: agent channels first, then SSO channels,
                // then the remote agent channel. They must be created before the control connects.
                string channels = TsController.ChannelList + "," + SsoController.ChannelList + "," + RemoteAgentChannel;
                Client7.CreateVirtualChannels(channels);
                // This bit is OR-ed onto the options the control reports for the SSO channels, so
                // the existing options are kept.
                int extraChannelOption = 0x00200000;
                int channelOptions = Client7.GetVirtualChannelOptions(SsoController.ChannelList);
                Client7.SetVirtualChannelOptions(SsoController.ChannelList, channelOptions | extraChannelOption);

                // Bandwidth detection is enabled only when the control exposes the version 8
                // interface.
                if (Client8 != null)
                {
                    Client8.AdvancedSettings9.BandwidthDetection = true;
                }

                // Hooks the handler overload that matches the created control type, checking in
                // the same 9, 8, 7 order as above.
                if (m_MsClient9 != null)
                {
                    SetEventHandlers(m_MsClient9);
                }
                else if (m_MsClient8 != null)
                {
                    SetEventHandlers(m_MsClient8);
                }
                else if (m_MsClient7 != null)
                {
                    SetEventHandlers(m_MsClient7);
                }
                else
                {
                    DebuggingNoTranslate.AlwaysAssert(false, "no client set");
                }
            }
        }

        /// <summary>
        /// Packs the text's UTF-8 bytes two to each UTF-16 character, after padding to an even
        /// length and adding CRLF. The padding keeps the byte count even whenever every character
        /// is a single UTF-8 byte. Example: 'abc' becomes 'abc ', then 'abc ' plus CRLF, which is
        /// six bytes returned as a three-character string.
        /// </summary>
        private string HackLoadBalanceInfoValue(string lbi)
        {
            if (lbi.Length % 2 == 1)
            {
                lbi += " ";
            }
            lbi += "\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(lbi);
            lbi = Encoding.Unicode.GetString(bytes);
            return lbi;
        }

        /// <summary>
        /// '*' turns on redirection of all drives. Otherwise the drive letters listed in
        /// DrivesToRedirect are collected, plus any substituted drives behind the desktop or
        /// documents folders. Each drive in the control's collection is then switched on or off
        /// depending on whether its letter is in that set. When no letters are found at all, drive
        /// redirection is turned off.
        /// </summary>
        private void ProcessDriveRedirection()
        {
            if (DrivesToRedirect == "*")
            {
                Client7.AdvancedSettings2.RedirectDrives = true;
                return;
            }
            List<char> drivesToRedirect = new List<char>();
            if (!String.IsNullOrEmpty(DrivesToRedirect))
            {
                foreach (string drive in DrivesToRedirect.Split(',', ';'))
                {
                    // Example: 'c:;D:,x' yields C and D, and entries without a letter and colon
                    // are skipped. IgnoreCase lets lower-case letters match, and they are
                    // upper-cased afterwards.
                    Match match = Regex.Match(drive, "([A-Z]):", RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        drivesToRedirect.Add(match.Groups[1].Value.ToUpper()[0]);
                    }
                }
            }

            string myDesktopDir;
            char myDesktopDrive;
            string myDocumentsDir;
            char myDocumentsDrive;
            AnalyzeDirectoriesToRedirect(m_BlazeSettings.DirectoriesToRedirect, out myDesktopDir, out myDesktopDrive, out myDocumentsDir, out myDocumentsDrive);
            if (myDesktopDrive != '\0')
            {
                drivesToRedirect.Add(myDesktopDrive);
            }
            if (myDocumentsDrive != '\0')
            {
                drivesToRedirect.Add(myDocumentsDrive);
            }

            if (drivesToRedirect.Any())
            {
                DebuggingEx.VerboseDebugMessage("Drives to redirect = " + ListUtilities.CslString(drivesToRedirect));
                for (uint i = 0; i < ClientNs5.DriveCollection.DriveCount; i++)
                {
                    MSTSCLib.IMsRdpDrive rdpDrive = ClientNs5.DriveCollection[i];
                    string driveName = rdpDrive.Name;
                    char driveLetter = '\0';
                    // Drive names either start with the letter, such as 'C:\', or carry it in
                    // parentheses, such as 'Data (E:)'. Both patterns are case-sensitive and match
                    // only upper-case letters.
                    if (Regex.IsMatch(driveName, "^[A-Z]:"))
                    {
                        driveLetter = driveName[0];
                    }
                    else
                    {
                        Match match = Regex.Match(driveName, "[(]([A-Z]):[)]");
                        if (match.Success)
                        {
                            driveLetter = match.Groups[1].Value[0];
                        }
                    }
                    // A drive whose letter cannot be found keeps its current redirection state.
                    if (driveLetter == '\0')
                    {
                        DebuggingEx.VerboseDebugMessage("Cannot identify drive letter in " + driveName);
                    }
                    else if (drivesToRedirect.Contains(driveLetter))
                    {
                        DebuggingEx.VerboseDebugMessage(string.Format("Redirect {0} ({1})", driveName, driveLetter));
                        rdpDrive.RedirectionState = true;
                    }
                    else
                    {
                        DebuggingEx.VerboseDebugMessage(string.Format("Do not redirect {0}  ({1})", driveName, driveLetter));
                        rdpDrive.RedirectionState = false;
                    }
                }
                // RedirectDrives is not set on this path; only the per-drive states set above are.
                return;
            }
            Client7.AdvancedSettings2.RedirectDrives = false;
        }

        /// <summary>
        /// Entries are split on commas or semicolons, then trimmed and lower-cased. 'my documents',
        /// 'desktop' or '*' select the matching special folders. Then each letter from A to Z is
        /// checked for a substitute mapping equal to a selected folder, ignoring case. '\0' means
        /// no drive matched.
        /// </summary>
        internal static void AnalyzeDirectoriesToRedirect(string directoriesToRedirect, out string myDesktopDir, out char myDesktopDrive, out string myDocumentsDir, out char myDocumentsDrive)
        {
            myDesktopDir = myDocumentsDir = null;
            myDesktopDrive = myDocumentsDrive = '\0';
            // A null list counts as empty, so no folder is selected and the method returns early.
            string[] directories = (directoriesToRedirect ?? "").Split(',', ';').Select(x => x.ToLower().Trim()).ToArray();
            if (directories.Contains("my documents") || directories.Contains("*"))
            {
                myDocumentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            if (directories.Contains("desktop") || directories.Contains("*"))
            {
                myDesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            if (myDesktopDir == null && myDocumentsDir == null)
            {
                return;
            }
            // The loop does not stop at the first match, so if two letters map to the same folder,
            // the later letter is kept.
            for (char drive = 'A'; drive <= 'Z'; drive++)
            {
                string mapping = SubstDrive.GetDriveMapping(drive, false);
                if (StringUtilities.EqualsInvariantIgnoreCase(mapping, myDesktopDir))
                {
                    myDesktopDrive = drive;
                }
                if (StringUtilities.EqualsInvariantIgnoreCase(mapping, myDocumentsDir))
                {
                    myDocumentsDrive = drive;
                }
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Despite its name, returns true only when there are no policy errors, the same rule as
        /// the other two certificate callbacks.
        /// </summary>
        static internal bool TrustAllCertificatesCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        static private bool ServerCertificateValidationCallback(
            Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Does nothing for a null key. For each subkey whose name appears in AddinsFromServer
        /// (ignoring case), or for every subkey when the list holds '*', it reads the DLL path from
        /// the 'Name' value. The path is added lower-cased when the file exists and is not listed
        /// yet.
        /// </summary>
        private void ProcessAddins(Microsoft.Win32.RegistryKey rk, List<string> addinDllsToUse)
        {
            if (rk != null)
            {
                // Split on commas only, unlike the drive and folder lists, which also accept
                // semicolons.
                string[] addinsFromServer = AddinsFromServer.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray();
                foreach (string addinGuid in rk.GetSubKeyNames().Where(kk => addinsFromServer.Contains("*") || addinsFromServer.Contains(kk.ToLowerInvariant())))
                {
                    using (Microsoft.Win32.RegistryKey addinPlace = rk.OpenSubKey(addinGuid))
                    {
                        if (addinPlace != null)
                        {
                            string dllPath = (string)addinPlace.GetValue("Name");
                            if (!String.IsNullOrEmpty(dllPath))
                            {
                                if (File.Exists(dllPath))
                                {
                                    if (!addinDllsToUse.Contains(dllPath.ToLower()))
                                    {
                                        addinDllsToUse.Add(dllPath.ToLower());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Machine-wide entries are read before per-user ones, so a DLL listed in both keeps its
        /// machine-wide position; the result is the list joined with commas.
        /// </summary>
        public string GetAddinsList()
        {
            List<string> addinDllsToUse = new List<string>();
            string registryPath = @"Software\Microsoft\Terminal Server Client\Default\Addins";
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath))
            {
                ProcessAddins(key, addinDllsToUse);
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
            {
                ProcessAddins(key, addinDllsToUse);
            }
            return ListUtilities.ConcatenateToString(addinDllsToUse, ",");
        }

        /// <summary>
        /// An explicit ConnectionBarText wins. Otherwise "+" marks ESG and "&gt;" marks a proxy.
        /// Example: ESG through a proxy to host.dom gives "+&gt;host.dom - IxleTo".
        /// </summary>
        public string WindowTitle
        {
            get
            {
                string result = m_BlazeSettings.ConnectionBarText;
                if (!String.IsNullOrWhiteSpace(result))
                {
                    return result;
                }
                string prefixForEsg = UseESG ? "+" : "";
                string prefixForProxy = (ProxyMode != (int)ProxyModeType.MODE_DIRECT) ? ">" : "";
                return prefixForEsg + prefixForProxy + m_BlazeSettings.DomainQualifiedHostName + " - IxleTo";
            }
        }

        /// <summary>
        /// Three groups are hooked in this order: lambdas that only log, the Reconnecting flag
        /// updates, then the forwarding handlers. A multicast event calls handlers in subscription
        /// order, so Reconnecting is already false when HandleOnAutoReconnected runs. For
        /// OnAutoReconnecting, whose handlers return a value, the last handler's result counts, and
        /// every handler here returns automatic continuation.
        /// </summary>
        void SetEventHandlers(AxMsRdpClient9NotSafeForScripting client)
        {
            client.OnAutoReconnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnAutoReconnected");
            };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting {0} {1}", e.attemptCount, (DisconnectReason)e.disconnectReason));
                return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic;
            };
            // Only the version 9 control forwards OnAutoReconnecting2 to HandleOnAutoReconnecting2.
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting2 {0} {1} {2}", e.attemptCount, (DisconnectReason)e.disconnectReason, e.networkAvailable));
                HandleOnAutoReconnecting2(s, e);
            };
            client.OnChannelReceivedData += (object s, IMsTscAxEvents_OnChannelReceivedDataEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnChannelReceivedData");
            };
            // Answers every close confirmation with true.
            client.OnConfirmClose += (object s, IMsTscAxEvents_OnConfirmCloseEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConfirmClose");
                return true;
            };
            client.OnConnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnected");
            };
            client.OnConnecting += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnecting");
            };
            client.OnConnectionBarPullDown += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnectionBarPullDown");
            };
            client.OnDevicesButtonPressed += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnDevicesButtonPressed");
            };
            client.OnDisconnected += (object s, IMsTscAxEvents_OnDisconnectedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnDisconnected {0}", e.discReason));
            };
            client.OnEnterFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnEnterFullScreenMode");
            };
            client.OnFatalError += (object s, IMsTscAxEvents_OnFatalErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFatalError {0}", e.errorCode));
            };
            client.OnFocusReleased += (object s, IMsTscAxEvents_OnFocusReleasedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFocusReleased {0}", e.iDirection));
            };
            client.OnIdleTimeoutNotification += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnIdleTimeoutNotification");
            };
            client.OnLeaveFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLeaveFullScreenMode");
            };
            client.OnLoginComplete += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLoginComplete");
            };
            client.OnLogonError += (object s, IMsTscAxEvents_OnLogonErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnLogonError {0}", e.lError));
            };
            client.OnMouseInputModeChanged += (object s, IMsTscAxEvents_OnMouseInputModeChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnMouseInputModeChanged {0}", e.fMouseModeRelative));
            };
            client.OnNetworkStatusChanged += (object s, IMsTscAxEvents_OnNetworkStatusChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnNetworkStatusChanged bandwidth={0} quality={1} latency={2}", e.bandwidth, e.qualityLevel, e.rtt));
            };
            client.OnRemoteDesktopSizeChange += (object s, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteDesktopSizeChange {0} {1}", e.width, e.height));
            };
            client.OnRemoteProgramDisplayed += (object s, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramDisplayed {0} {1}", e.vbDisplayed, e.uDisplayInformation));
            };
            client.OnRemoteProgramResult += (object s, IMsTscAxEvents_OnRemoteProgramResultEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramResult {0} {1} {2}", e.bstrRemoteProgram, e.lError, e.vbIsExecutable));
            };
            client.OnRemoteWindowDisplayed += (object s, IMsTscAxEvents_OnRemoteWindowDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteWindowDisplayed {0} {1} {2}", e.hwnd, e.vbDisplayed, e.windowAttribute));
            };
            client.OnRequestContainerMinimize += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestContainerMinimize");
            };
            client.OnRequestGoFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestGoFullScreen");
            };
            client.OnRequestLeaveFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestLeaveFullScreen");
            };
            client.OnServiceMessageReceived += (object s, IMsTscAxEvents_OnServiceMessageReceivedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnServiceMessageReceived " + e.serviceMessage);
            };
            client.OnUserNameAcquired += (object s, IMsTscAxEvents_OnUserNameAcquiredEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnUserNameAcquired " + e.bstrUserName);
            };
            client.OnWarning += (object s, IMsTscAxEvents_OnWarningEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnWarning {0}", e.warningCode));
            };

            // Reconnecting stays true for the whole auto-reconnect, so ResizeRdpSession stays idle
            // until it finishes.
            client.OnAutoReconnected += (object s, EventArgs e) => { Reconnecting = false; };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) => { Reconnecting = true; return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic; };
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) => { Reconnecting = true; };

            client.OnLoginComplete += HandleOnLoginComplete;
            client.OnLogonError += HandleOnLogonError;
            client.OnFatalError += HandleOnFatalError;
            client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
            client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
            client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
            client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
            client.OnConnected += HandleOnConnected;
            client.OnAutoReconnected += HandleOnAutoReconnected;
            client.OnWarning += HandleOnWarning;
            client.OnDisconnected += HandleDisconnect;
            client.OnChannelReceivedData += HandleOnChannelReceivedData;
            client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
            client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
            client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
            client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
        }
        /// <summary>
        /// Only the version 9 overload hooks this. It rebuilds the direct, proxy or ESG data path
        /// through SetupDataConnection on each reconnecting notice.
        /// </summary>
        private void HandleOnAutoReconnecting2(object s, IMsTscAxEvents_OnAutoReconnecting2Event e)
        {
            SetupDataConnection();
        }
        /// <summary>
        /// Same hooks as the version 9 overload, except that OnAutoReconnecting2 only logs and sets
        /// Reconnecting, so no data path is rebuilt.
        /// </summary>
        void SetEventHandlers(AxMsRdpClient8NotSafeForScripting client)
        {
            client.OnAutoReconnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnAutoReconnected");
            };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting {0} {1}", e.attemptCount, (DisconnectReason)e.disconnectReason));
                return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic;
            };
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting2 {0} {1} {2}", e.attemptCount, (DisconnectReason)e.disconnectReason, e.networkAvailable));
            };
            client.OnChannelReceivedData += (object s, IMsTscAxEvents_OnChannelReceivedDataEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnChannelReceivedData");
            };
            client.OnConfirmClose += (object s, IMsTscAxEvents_OnConfirmCloseEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConfirmClose");
                return true;
            };
            client.OnConnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnected");
            };
            client.OnConnecting += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnecting");
            };
            client.OnConnectionBarPullDown += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnectionBarPullDown");
            };
            client.OnDevicesButtonPressed += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnDevicesButtonPressed");
            };
            client.OnDisconnected += (object s, IMsTscAxEvents_OnDisconnectedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnDisconnected {0}", e.discReason));
            };
            client.OnEnterFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnEnterFullScreenMode");
            };
            client.OnFatalError += (object s, IMsTscAxEvents_OnFatalErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFatalError {0}", e.errorCode));
            };
            client.OnFocusReleased += (object s, IMsTscAxEvents_OnFocusReleasedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFocusReleased {0}", e.iDirection));
            };
            client.OnIdleTimeoutNotification += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnIdleTimeoutNotification");
            };
            client.OnLeaveFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLeaveFullScreenMode");
            };
            client.OnLoginComplete += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLoginComplete");
            };
            client.OnLogonError += (object s, IMsTscAxEvents_OnLogonErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnLogonError {0}", e.lError));
            };
            client.OnMouseInputModeChanged += (object s, IMsTscAxEvents_OnMouseInputModeChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnMouseInputModeChanged {0}", e.fMouseModeRelative));
            };
            client.OnNetworkStatusChanged += (object s, IMsTscAxEvents_OnNetworkStatusChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnNetworkStatusChanged {0} {1} {2}", e.bandwidth, e.rtt, e.qualityLevel));
            };
            client.OnRemoteDesktopSizeChange += (object s, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteDesktopSizeChange {0} {1}", e.width, e.height));
            };
            client.OnRemoteProgramDisplayed += (object s, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramDisplayed {0} {1}", e.vbDisplayed, e.uDisplayInformation));
            };
            client.OnRemoteProgramResult += (object s, IMsTscAxEvents_OnRemoteProgramResultEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramResult {0} {1} {2}", e.bstrRemoteProgram, e.lError, e.vbIsExecutable));
            };
            client.OnRemoteWindowDisplayed += (object s, IMsTscAxEvents_OnRemoteWindowDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteWindowDisplayed {0} {1} {2}", e.hwnd, e.vbDisplayed, e.windowAttribute));
            };
            client.OnRequestContainerMinimize += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestContainerMinimize");
            };
            client.OnRequestGoFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestGoFullScreen");
            };
            client.OnRequestLeaveFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestLeaveFullScreen");
            };
            client.OnServiceMessageReceived += (object s, IMsTscAxEvents_OnServiceMessageReceivedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnServiceMessageReceived " + e.serviceMessage);
            };
            client.OnUserNameAcquired += (object s, IMsTscAxEvents_OnUserNameAcquiredEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnUserNameAcquired " + e.bstrUserName);
            };
            client.OnWarning += (object s, IMsTscAxEvents_OnWarningEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnWarning {0}", e.warningCode));
            };

            client.OnAutoReconnected += (object s, EventArgs e) => { Reconnecting = false; };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) => { Reconnecting = true; return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic; };
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) => { Reconnecting = true; };

            client.OnLoginComplete += HandleOnLoginComplete;
            client.OnLogonError += HandleOnLogonError;
            client.OnFatalError += HandleOnFatalError;
            client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
            client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
            client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
            client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
            client.OnConnected += HandleOnConnected;
            client.OnAutoReconnected += HandleOnAutoReconnected;
            client.OnWarning += HandleOnWarning;
            client.OnDisconnected += HandleDisconnect;
            client.OnChannelReceivedData += HandleOnChannelReceivedData;
            client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
            client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
            client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
            client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
        }
        /// <summary>
        /// Same hooks as the version 8 overload, for the version 7 control.
        /// </summary>
        void SetEventHandlers(AxMsRdpClient7NotSafeForScripting client)
        {
            client.OnAutoReconnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnAutoReconnected");
            };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting {0} {1}", e.attemptCount, (DisconnectReason)e.disconnectReason));
                return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic;
            };
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnAutoReconnecting2 {0} {1} {2}", e.attemptCount, (DisconnectReason)e.disconnectReason, e.networkAvailable));
            };
            client.OnChannelReceivedData += (object s, IMsTscAxEvents_OnChannelReceivedDataEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnChannelReceivedData");
            };
            client.OnConfirmClose += (object s, IMsTscAxEvents_OnConfirmCloseEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConfirmClose");
                return true;
            };
            client.OnConnected += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnected");
            };
            client.OnConnecting += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnecting");
            };
            client.OnConnectionBarPullDown += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnConnectionBarPullDown");
            };
            client.OnDevicesButtonPressed += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnDevicesButtonPressed");
            };
            client.OnDisconnected += (object s, IMsTscAxEvents_OnDisconnectedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnDisconnected {0}", e.discReason));
            };
            client.OnEnterFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnEnterFullScreenMode");
            };
            client.OnFatalError += (object s, IMsTscAxEvents_OnFatalErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFatalError {0}", e.errorCode));
            };
            client.OnFocusReleased += (object s, IMsTscAxEvents_OnFocusReleasedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnFocusReleased {0}", e.iDirection));
            };
            client.OnIdleTimeoutNotification += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnIdleTimeoutNotification");
            };
            client.OnLeaveFullScreenMode += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLeaveFullScreenMode");
            };
            client.OnLoginComplete += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnLoginComplete");
            };
            client.OnLogonError += (object s, IMsTscAxEvents_OnLogonErrorEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnLogonError {0}", e.lError));
            };
            client.OnMouseInputModeChanged += (object s, IMsTscAxEvents_OnMouseInputModeChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnMouseInputModeChanged {0}", e.fMouseModeRelative));
            };
            client.OnNetworkStatusChanged += (object s, IMsTscAxEvents_OnNetworkStatusChangedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnNetworkStatusChanged {0} {1} {2}", e.bandwidth, e.rtt, e.qualityLevel));
            };
            client.OnRemoteDesktopSizeChange += (object s, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteDesktopSizeChange {0} {1}", e.width, e.height));
            };
            client.OnRemoteProgramDisplayed += (object s, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramDisplayed {0} {1}", e.vbDisplayed, e.uDisplayInformation));
            };
            client.OnRemoteProgramResult += (object s, IMsTscAxEvents_OnRemoteProgramResultEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteProgramResult {0} {1} {2}", e.bstrRemoteProgram, e.lError, e.vbIsExecutable));
            };
            client.OnRemoteWindowDisplayed += (object s, IMsTscAxEvents_OnRemoteWindowDisplayedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnRemoteWindowDisplayed {0} {1} {2}", e.hwnd, e.vbDisplayed, e.windowAttribute));
            };
            client.OnRequestContainerMinimize += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestContainerMinimize");
            };
            client.OnRequestGoFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestGoFullScreen");
            };
            client.OnRequestLeaveFullScreen += (object s, EventArgs e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnRequestLeaveFullScreen");
            };
            client.OnServiceMessageReceived += (object s, IMsTscAxEvents_OnServiceMessageReceivedEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnServiceMessageReceived " + e.serviceMessage);
            };
            client.OnUserNameAcquired += (object s, IMsTscAxEvents_OnUserNameAcquiredEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage("OnUserNameAcquired " + e.bstrUserName);
            };
            client.OnWarning += (object s, IMsTscAxEvents_OnWarningEvent e) =>
            {
                DebuggingEx.VerboseDebugMessage(string.Format("OnWarning {0}", e.warningCode));
            };

            client.OnAutoReconnected += (object s, EventArgs e) => { Reconnecting = false; };
            client.OnAutoReconnecting += (object s, IMsTscAxEvents_OnAutoReconnectingEvent e) => { Reconnecting = true; return MSTSCLib.AutoReconnectContinueState.autoReconnectContinueAutomatic; };
            client.OnAutoReconnecting2 += (object s, IMsTscAxEvents_OnAutoReconnecting2Event e) => { Reconnecting = true; };

            client.OnLoginComplete += HandleOnLoginComplete;
            client.OnLogonError += HandleOnLogonError;
            client.OnFatalError += HandleOnFatalError;
            client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
            client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
            client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
            client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
            client.OnConnected += HandleOnConnected;
            client.OnAutoReconnected += HandleOnAutoReconnected;
            client.OnWarning += HandleOnWarning;
            client.OnDisconnected += HandleDisconnect;
            client.OnChannelReceivedData += HandleOnChannelReceivedData;
            client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
            client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
            client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
            client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
        }

        #endregion
    }
}
