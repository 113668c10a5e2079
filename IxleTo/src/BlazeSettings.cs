/*
 * Holds one connection-settings file in memory as a dictionary from key name to a typed value
 * string, where "s:" marks text and "i:" marks an integer. Each setting is exposed as a typed
 * property for code and for WPF data binding. Text comes in through SetBlazeFileContent, which
 * parses it line by line with a regular expression, and goes out through GetBlazeFileContent.
 * Every property reads and writes through the BlazeString, BlazeInt and BlazeBool helpers and
 * their setters, and each setter raises PropertyChanged for the calling property. The Ui*
 * properties map one user-facing choice (gateway, audio, screen size, program start) onto several
 * keys and raise extra notifications for the properties that depend on them. The IDataErrorInfo
 * indexer validates a fixed list of field names, and ReadyToGo is true only when every one of them
 * reports no error.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;


namespace IxleTo
{
    public class BlazeSettings : INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Defaults named by their protocol: 3389 is the standard RDP port, 443 the HTTPS port, and
        /// 3128 a port commonly used by HTTP proxies.
        /// </summary>
        internal const int DEFAULT_RDP_PORT = 3389;
        internal const int DEFAULT_ESG_PORT = 443;
        internal const int DEFAULT_PROXY_PORT = 3128;
        /// <summary>
        /// A Description value that marks an enum member as hidden; EnumSelection drops any member
        /// whose description equals it, so UiScreenModeType.Span never appears in ScreenModeItems.
        /// </summary>
        const string EXCLUDE_ENUM = "ExcludeEnumValue";
        /// <summary>
        /// Values keep their two-character type prefix, for example "full address" maps to
        /// "s:srv01:3389". Lookups use the default case-sensitive comparer, so "AP_ID" and "ap_id"
        /// would be different keys. Loading replaces the whole dictionary.
        /// </summary>
        Dictionary<string, string> m_BlazeDict = new Dictionary<string, string>();

        /// <summary>
        /// Each pick list is built once, when the instance is created, from the enum's Description
        /// attributes. Each list holds only the members that are not hidden.
        /// </summary>
        public IList<EnumDisplayInfo> PrinterModeItems { get; } = EnumSelection<RdpRedirectPrinters>();
        public IList<EnumDisplayInfo> ScreenModeItems { get; } = EnumSelection<UiScreenModeType>();
        public IList<EnumDisplayInfo> StartupTypeItems { get; } = EnumSelection<RdpRedirectPrinters>();
        public IList<EnumDisplayInfo> ProgramStartTypeItems { get; } = EnumSelection<UiProgramStartType>();
        public IList<EnumDisplayInfo> GatewayTypeItems { get; } = EnumSelection<UiGatewayMode>();
        public IList<EnumDisplayInfo> UiAudioModeItems { get; } = EnumSelection<UiAudioModeType>();

        /// <summary>
        /// The program-start choice lives only in this field and not in the dictionary, so loading
        /// a file leaves it unchanged, and a new instance starts at the enum's zero value.
        /// </summary>
        UiProgramStartType m_UiProgramStart;
        /// <summary>
        /// Carries the program path across a change of UiProgramStart, so the path can be written
        /// back under whichever key the new mode uses.
        /// </summary>
        string m_SaveUiAltShell;
        /// <summary>
        /// Starts as true. When false, UiPluginsToolTip shows a message and the indexer reports an
        /// error for UiEnablePlugins while plugins are enabled.
        /// </summary>
        bool m_UiPluginsCanBeSet = true;
        /// <summary>
        /// These are the only names the IDataErrorInfo indexer accepts. ReadyToGo checks each of
        /// them, and any other name trips the indexer's assertion.
        /// </summary>
        string[] m_FieldsToCheck ={"FullAddress", "UiAlternateShell",
            "ESGFullAddress", "GatewayUser", "GwPasswordExtra", "UiEnablePlugins"};

        public BlazeSettings()
        {
            // No "full address" is set here, so FullAddress reads null and its validation reports
            // "required" until a value is assigned.
            SetDefaultTsagentSettings();
        }

        /// <summary>
        /// Stores both variables as "s:" strings. SetBlazeFileContent calls this before it parses
        /// the file, so a line in the file with the same key overrides these defaults.
        /// </summary>
        void SetDefaultTsagentSettings()
        {
            SetTsAgentVariable("RDP_DisableLorsaliaEndSessionLogicForMicrosoftSeamless", "0");
            SetTsAgentVariable("RDP_LogoffDelaySeconds", "3");
        }

        public BlazeSettings(string fileName)
        {
            // Also restores the tsagent defaults, because SetBlazeFileContent calls
            // SetDefaultTsagentSettings. Exceptions from reading the file propagate out of the
            // constructor.
            LoadBlazeFile(fileName);
        }

        public void LoadBlazeFile(string fileName)
        {
            SetBlazeFileContent(File.ReadAllText(fileName));
        }

        #region Blaze settings

        ///“full address”
        public string FullAddress
        {
            // This value must be present after a load, as the assertion in SetBlazeFileContent
            // checks, and the indexer validates it as a host with an optional port.
            get { return BlazeString("full address"); }
            set { SetBlazeString("full address", value); }
        }

        //“use lorsalia secure gateway”
        internal bool UseESG
        {
            // A missing key, or a value that is not an "i:" integer, gives a null from BlazeBool,
            // and null == true is false, so the setting reads as off.
            get { return BlazeBool("use lorsalia secure gateway") == true; }
            set { SetBlazeBool("use lorsalia secure gateway", value); }
        }

        //“use secure gateway creds”
        internal ESGMode UseSecureGatewayCredentials
        {
            // A missing or non-integer value reads as NotEnabled. Any stored integer is cast
            // straight to the enum, even one that matches no declared member.
            get { return BlazeInt("use secure gateway creds") == null ? ESGMode.NotEnabled : (ESGMode)BlazeInt("use secure gateway creds").Value; }
            set { SetBlazeInt("use secure gateway creds", (int)value); }
        }

        //“keyboardhook”
        internal MsRdpKbdHookMode KeyboardHookMode
        {
            get { return BlazeInt("keyboardhook") == null ? MsRdpKbdHookMode.FullScreen : (MsRdpKbdHookMode)BlazeInt("keyboardhook").Value; }
            set { SetBlazeInt("keyboardhook", (int)value); }
        }

        internal string DomainQualifiedHostName
        {
            // Falls back to FullAddress when EmptyAsNull turns the "host dns name" string into
            // null, for example when the key is absent.
            get { return BlazeString("host dns name").EmptyAsNull() ?? FullAddress; }
        }

        //“secure gateway hostname”
        public string ESGFullAddress
        {
            get { return BlazeString("secure gateway hostname"); }
            set { SetBlazeString("secure gateway hostname", value); }
        }

        //“send client build in performance flags”
        public bool SendClientBuildInPerformanceFlags
        {
            get { return BlazeBool("send client build in performance flags") == true; }
        }

        //“authentication ticket client id”
        internal string EsgAuthenticationTicketClientId
        {
            get { return BlazeString("authentication ticket client id"); }
        }

        //“gwusername”
        public string GatewayUser
        {
            get { return BlazeString("gwusername"); }
            set { SetBlazeString("gwusername", value); }
        }

        //“gwpassword”
        public string GatewayPassword
        {
            get { return BlazeString("gwpassword"); }
            set
            {
                // Raises a change on GwPasswordExtra as well, because the indexer validates the
                // password under that name. Without it, the bound error indicator would not
                // refresh.
                SetBlazeString("gwpassword", value);
                OnPropertyChanged("GwPasswordExtra");
            }
        }

        //“desktopwidth”
        internal int DesktopWidth
        {
            get
            {
                // An absent, non-integer, zero or negative width gives 800. For example "i:-5"
                // parses to -5, which fails the > 0 test and returns 800.
                var width = BlazeInt("desktopwidth") ?? 800;
                return width > 0 ? width : 800;
            }
            set { SetBlazeInt("desktopwidth", value); }
        }

        //“desktopheight”
        internal int DesktopHeight
        {
            get
            {
                // Uses the same rule as DesktopWidth, with 600 as the fallback.
                var height = BlazeInt("desktopheight") ?? 600;
                return height > 0 ? height : 600;
            }
            set { SetBlazeInt("desktopheight", value); }
        }

        //“auto resize”
        public bool AutoResizeEnabled
        {
            get { return BlazeBool("auto resize") == true; }
            set { SetBlazeBool("auto resize", value); }
        }

        //“authentication level”
        public MsRdpAuthenticationLevel AuthenticationLevel
        {
            get
            {
                // A missing value means NoAuthentication. The pick list for this property comes
                // from AuthenticationLevelItems.
                return BlazeInt("authentication level") == null ? MsRdpAuthenticationLevel.NoAuthentication : (MsRdpAuthenticationLevel)BlazeInt("authentication level").Value;
            }
            set { SetBlazeInt("authentication level", (int)value); }
        }

        //“screen mode id”
        internal MsRdpScreenModeId ScreenMode
        {
            get { return BlazeInt("screen mode id") == null ? MsRdpScreenModeId.Normal : (MsRdpScreenModeId)BlazeInt("screen mode id").Value; }
            set { SetBlazeInt("screen mode id", (int)value); }
        }

        //“audiomode”
        internal MsRdpAudioMode AudioMode
        {
            get { return BlazeInt("audiomode") == null ? MsRdpAudioMode.DontPlay : (MsRdpAudioMode)BlazeInt("audiomode").Value; }
            set { SetBlazeInt("audiomode", (int)value); }
        }

        //“audiocapturemode”
        internal MsRdpAudioCaptureMode AudioCaptureMode
        {
            get { return BlazeInt("audiocapturemode") == null ? MsRdpAudioCaptureMode.DontRecord : (MsRdpAudioCaptureMode)BlazeInt("audiocapturemode").Value; }
            set { SetBlazeInt("audiocapturemode", (int)value); }
        }

        //“username”
        public string Username
        {
            get { return BlazeString("username").EmptyAsNull(); }
            set { SetBlazeString("username", value); }
        }

        //“user password”
        public string UserPassword
        {
            get { return BlazeString("user password").EmptyAsNull(); }
            set { SetBlazeString("user password", value); }
        }

        //“x password”
        internal string XPassword
        {
            get { return BlazeString("x password").EmptyAsNull(); }
        }

        //“html password”
        internal string HtmlPassword
        {
            get { return BlazeString("html password").EmptyAsNull(); }
        }

        //“blaze password”
        internal string BlazePassword
        {
            get { return BlazeString("blaze password").EmptyAsNull(); }
        }

        //“drivestoredirect”
        public string DrivesToRedirect
        {
            //null - do not redirect
            //“*” - redirect all
            //empty line - do not redirect
            //“C:;D:” - separated list - redirect only these drives
            get { return BlazeString("drivestoredirect").EmptyAsNull(); }
            set
            {
                SetBlazeString("drivestoredirect", value); OnPropertyChanged("DrivesToRedirect");
                // UiRedirectDrives is derived from this value, so its binding is told to re-read.
                OnPropertyChanged("UiRedirectDrives");
            }
        }

        //“camerastoredirect”
        public string CamerasToRedirect
        {
            //null - do not redirect
            //“*” - redirect all
            //empty line - do not redirect
            //“tsprox:;MyWebcam” - separated list - redirect only these cameras
            get { return BlazeString("camerastoredirect"); }
            set
            {
                SetBlazeString("camerastoredirect", value); 
                OnPropertyChanged("CamerasToRedirect"); 
                // UiRedirectCameras is derived from this value and needs its own notification.
                OnPropertyChanged("UiRedirectCameras");
            }
        }

        //“dirstoredirect”
        public string DirectoriesToRedirect
        {
            //null - do not redirect
            //“*” - redirect all
            //“C:\Users\user\Pictures;C:\Users\user\Documents” - semicolon separated  list - redirect only these directories
            get { return BlazeString("dirstoredirect").EmptyAsNull(); }
            set { SetBlazeString("dirstoredirect", value); }
        }

        //“cc id”
        public string CC_ID
        {
            get { return BlazeString("cc id").EmptyAsNull(); }
            set { SetBlazeString("cc id", value); }
        }

        //“session bpp”
        internal int SessionBpp
        {
            // Read-only. Defaults to 32 when the key is absent or is not an "i:" integer.
            get { return BlazeInt("session bpp") ?? 32; }
        }

        internal int? ClientBuild
        {
            get
            {
                // An explicit "client build" integer wins. Only when it is missing is a hex build
                // number taken from the end of "cc id". For example "xyzCC#1A2B" matches "1A2B",
                // and Convert.ToInt32 with base 16 gives 6699. More than eight hex digits make
                // Convert.ToInt32 throw an OverflowException. A "cc id" with no match leaves the
                // result null.
                var result = BlazeInt("client build");
                var cc_id = BlazeString("cc id");
                if (result == null && cc_id != null)
                {
                    // if ClientBuild is not set, then parse CC value.
                    var pattern = @"CC#([A-Fa-f0-9]+)$";
                    Match m = Regex.Match(cc_id, pattern);
                    if (m.Success)
                        result = Convert.ToInt32(m.Groups[1].Value, 16);
                }
                return result;
            }
        }

        //“team id”
        internal int? TeamId
        {
            // Null when the key is absent or does not hold a parsable "i:" integer; the caller
            // must handle that case.
            get { return BlazeInt("team id"); }
        }

        //“redirectsmartcards”
        public bool RedirectSmartCards
        {
            get { return BlazeBool("redirectsmartcards") == true; }
            set { SetBlazeBool("redirectsmartcards", value); }
        }

        //“redirectclipboard”
        public bool RedirectClipboard
        {
            get { return BlazeBool("redirectclipboard") == true; }
            set { SetBlazeBool("redirectclipboard", value); }
        }

        //“addins to use”
        internal string AddinsFromServer
        {
            get { return BlazeString("addins to use").EmptyAsNull(); }
            // The value passes through EmptyAsNull before it is stored, and SetBlazeString removes
            // the key when it receives null.
            set { SetBlazeString("addins to use", value.EmptyAsNull()); }
        }

        //“enablecredsspsupport”
        public bool EnableCredSspSupport
        {
            // This is the only boolean here that defaults to true when the key is missing or not
            // an integer.
            get { return BlazeBool("enablecredsspsupport") ?? true; }
            set { SetBlazeBool("enablecredsspsupport", value); }
        }

        //“desktop application”
        internal string DesktopApplication
        {
            get { return BlazeString("desktop application"); }
            set { SetBlazeString("desktop application", value); }
        }

        //“connectionbartext”
        internal string ConnectionBarText
        {
            get { return BlazeString("connectionbartext").EmptyAsNull(); }
        }

        //“suppress dialogs”
        internal bool SuppressDialogs
        {
            get { return BlazeBool("suppress dialogs") == true; }
        }

        //“disable menu bar icons”
        internal bool DisableMenuBarIcons
        {
            get { return BlazeBool("disable menu bar icons") == true; }
        }

        //“displayconnectionbar”
        internal MsRdpDisplayConnectionBar DisplayConnectionBar
        {
            get { return BlazeInt("displayconnectionbar") == null ? MsRdpDisplayConnectionBar.Yes : (MsRdpDisplayConnectionBar)BlazeInt("displayconnectionbar").Value; }
            set { SetBlazeInt("displayconnectionbar", (int)value); }
        }

        //“redirectprinters”
        public RdpRedirectPrinters RedirectPrinters
        {
            // A missing value means Off.
            get { return BlazeInt("redirectprinters") == null ? RdpRedirectPrinters.Off : (RdpRedirectPrinters)BlazeInt("redirectprinters").Value; }
            set { SetBlazeInt("redirectprinters", (int)value); }
        }

        //“redirectcomports”
        public bool RedirectPorts
        {
            get { return BlazeBool("redirectcomports") == true; }
            set { SetBlazeBool("redirectcomports", value); }
        }

        //“rdp port”
        internal int? RdpPort
        {
            // Null when absent, so the caller chooses the fallback port.
            get { return BlazeInt("rdp port"); }
        }

        //“wc client”
        internal bool WcClient
        {
            get { return BlazeBool("wc client") == true; }
            set { SetBlazeBool("wc client", value); }
        }

        public bool RedirectDevices
        {
            get { return BlazeBool("redirectdevices") == true; }
            set
            {
                SetBlazeBool("redirectdevices", value);
            }
        }

        internal string AccessPadId
        {
            // The "AP" keys use mixed case and must match the file exactly, because dictionary
            // lookups are case-sensitive.
            get { return BlazeString("AP_ID").EmptyAsNull(); }
        }

        internal string AccessPadHost
        {
            get { return BlazeString("AP host").EmptyAsNull(); }
        }

        internal string AccessPadUser
        {
            get { return BlazeString("AP user").EmptyAsNull(); }
        }

        internal string AccessPadPid
        {
            get { return BlazeString("AP pid").EmptyAsNull(); }
        }

        internal string AccessPadConnection
        {
            get { return BlazeString("AP connection").EmptyAsNull(); }
        }

        internal string AccessPadConnectionTarget
        {
            get { return BlazeString("AP connection target").EmptyAsNull(); }
        }

        //“use redirection server name”
        internal bool UseRedirectionServerName
        {
            get { return BlazeBool("use redirection server name") == true; }
        }

        //“loadbalanceinfo”
        internal string LoadBalanceInfo
        {
            get { return BlazeString("loadbalanceinfo"); }
        }

        //“connect to console”
        public bool ConnectToConsole
        {
            get { return BlazeBool("connect to console") == true; }
            set { SetBlazeBool("connect to console", value); }
        }

        //“remoteapplicationmode”
        public bool RemoteApplicationMode
        {
            // Also written by the UiProgramStart setter, which sets it to true for the Seamless
            // and RemoteApp modes.
            get { return BlazeBool("remoteapplicationmode") == true; }
            set { SetBlazeBool("remoteapplicationmode", value); }
        }
        
        public bool RemoteAppWithoutTsAgent
        {
            // Also written by the UiProgramStart setter, which sets it to true only for RemoteApp.
            get { return BlazeBool("remoteapplicationwithouttsagent") == true; }
            set { SetBlazeBool("remoteapplicationwithouttsagent", value); }
        }

        //“alternate shell”
        public string AlternateShell
        {
            get { return BlazeString("alternate shell"); }
            set { SetBlazeString("alternate shell", value); }
        }

        //“xrdp alternate shell”
        public string XrdpAlternateShell
        {
            get { return BlazeString("xrdp alternate shell"); }
            set { SetBlazeString("xrdp alternate shell", value); }
        }

        public string RDP_WCConnectionName
        {
            get
            {
                // Uses the explicit name when it is non-empty. Otherwise it uses the file name of
                // the program that CommandLineProgram extracts from AlternateShell, so
                // "C:\Apps\tool.exe" would give "tool.exe". With no shell at all, the name is
                // "unnamed".
                var result = BlazeString("RDP_WCConnectionName");
                if (String.IsNullOrEmpty(result))
                {
                    if (!String.IsNullOrEmpty(AlternateShell))
                        result = Path.GetFileName(AlternateShell.CommandLineProgram());
                    else
                        result = "unnamed";
                }
                return result;
            }
        }

        //“shell working directory”
        public string AlternateShellDir
        {
            get { return BlazeString("shell working directory"); }
            set { SetBlazeString("shell working directory", value); }
        }

        //“use multimon”
        public MonitorForRemoteSession UseMultiMon
        {
            // A missing value means Current; UiScreenMode reads this before it looks at
            // ScreenMode.
            get { return BlazeInt("use multimon") == null ? MonitorForRemoteSession.Current : (MonitorForRemoteSession)BlazeInt("use multimon").Value; }
            set { SetBlazeInt("use multimon", (int)value); }
        }

        //“sso kerberos spn”
        public string SsoKerberosSPN
        {
            get { return BlazeString("sso kerberos spn"); }
        }

        //“sso kerberos t1”
        public string SsoKerberosT1
        {
            get { return BlazeString("sso kerberos t1"); }
        }

        //“sso kerberos t2”
        public string SsoKerberosT2
        {
            get { return BlazeString("sso kerberos t2"); }
        }

        //“sso oauth t1”
        public string SsoOAuthT1
        {
            get { return BlazeString("sso oauth t1"); }
        }

        //“sso oauth t2”
        public string SsoOAuthT2
        {
            get { return BlazeString("sso oauth t2"); }
        }

        //“sso oauth username claim”
        public string SsoOAuthUsernameClaim
        {
            get { return BlazeString("sso oauth username claim"); }
        }

        //“sso saml t1”
        public string SsoSamlT1
        {
            get { return BlazeString("sso saml t1"); }
        }

        //“sso saml t2”
        public string SsoSamlT2
        {
            get { return BlazeString("sso saml t2"); }
        }

        public bool KerberosMode
        {
            get { return BlazeBool("sso kerberos mode") == true; }
            set { SetBlazeBool("sso kerberos mode", value); }
        }

        //“proxy-server”
        public string ProxyServer
        {
            get { return BlazeString("proxy-server"); }
            set { SetBlazeString("proxy-server", value); }
        }

        ///“proxy-user”
        public string ProxyUser
        {
            get { return BlazeString("proxy-user"); }
            set { SetBlazeString("proxy-user", value); }
        }

        ///“proxy-password”
        public string ProxyPassword
        {
            get { return BlazeString("proxy-password"); }
            set { SetBlazeString("proxy-password", value); }
        }

        ///“proxy-mode”
        public int ProxyMode
        {
            // Absent or non-integer values read as 0.
            get { return BlazeInt("proxy-mode") ?? 0; }
            set { SetBlazeInt("proxy-mode", value); }
        }

        public bool BlockScreenShots
        {
            get { return BlazeBool("atg screen capture blocking") == true; }
            set { SetBlazeBool("atg screen capture blocking", value); }
        }

        public string ExpirationTime
        {
            get { return BlazeString("expiration time"); }
        }

        public string DigitalSignature
        {
            get { return BlazeString("digital signature"); }
        }

        public string DigitalSignature2
        {
            get { return BlazeString("digital signature2"); }
        }

        public string DigitalSignatureVersion
        {
            get { return BlazeString("digital signature version"); }
        }
        #endregion

        public void SetBlazeFileContent(string content)
        {
            // Each line needs the form key:t:value, where t is one lowercase letter. The lazy key
            // group stops at the first colon that is followed by a letter and a colon. So "full
            // address:s:srv01:3389" gives the key "full address" and the value "s:srv01:3389".
            // Multiline makes ^ and $ work per line, and \r? keeps the CR of CRLF endings out of
            // the value. Lines that do not match, including those with an uppercase type letter,
            // are skipped without error.
            var pat = "^(.+?):([a-z]:.*?)\\r?$";
            var rgx = new Regex(pat, RegexOptions.Multiline);
            m_BlazeDict = new Dictionary<string, string>();
            // The defaults are added before the loop, so any entry in the file overrides them.
            SetDefaultTsagentSettings();
            foreach (Match m in rgx.Matches(content).Cast<Match>())
            {
                // If a key appears twice, the later line wins.
                m_BlazeDict[m.Groups[1].Value] = m.Groups[2].Value;
            }

            // The address must be stored as an "s:" string. An "i:" value under "full address"
            // still reads as null here.
            DebuggingNoTranslate.AlwaysAssertNoStack(FullAddress != null,
                "'full address' must be present in the blaze file");
        }

        /// <summary>
        /// The inverse of SetBlazeFileContent: one "key:t:value" line per entry, CRLF-ended.
        /// </summary>
        public string GetBlazeFileContent()
        {
            // Values already carry their type prefix, so only the key and one colon are added. The
            // tsagent defaults are written out too.
            return string.Concat(m_BlazeDict.Select(entry => entry.Key + ":" + entry.Value + "\r\n"));
        }

        /// <summary>
        /// Strips the first two characters whatever the prefix is, so an "i:5" entry returns "5". A
        /// missing key returns null.
        /// </summary>
        internal string GetTsAgentVariable(string variableName)
        {
            string value;
            if (m_BlazeDict.TryGetValue(variableName, out value))
            {
                // remove 's:' prefix
                return value.Substring(2);
            }
            return null;
        }

        /// <summary>
        /// The value is always stored as a string. A null value becomes the bare "s:", which reads
        /// back as an empty string.
        /// </summary>
        internal void SetTsAgentVariable(string variableName, string value)
        {
            // add s: prefix
            m_BlazeDict[variableName] = "s:" + value;
        }

        string BlazeString(string key)
        {
            string x;
            // Only "s:" entries count, so an integer stored under a string key reads as null.
            if (m_BlazeDict.TryGetValue(key, out x) && x.StartsWith("s:"))
                return x.Substring(2);
            return null;
        }

        int? BlazeInt(string key)
        {
            string x;
            int y;
            // The value must carry the "i:" prefix and parse as an Int32. "i:abc" and
            // "i:99999999999" both give null instead of an exception.
            if (m_BlazeDict.TryGetValue(key, out x) && x.StartsWith("i:") && Int32.TryParse(x.Substring(2), out y))
                return y;
            return null;
        }

        /// <summary>
        /// No separate boolean type exists in the file format. Any non-zero integer is true, so
        /// "i:2" reads as true, and a missing or non-integer value gives null.
        /// </summary>
        bool? BlazeBool(string key)
        {
            var asInt = BlazeInt(key);
            if (asInt != null)
                return asInt.Value != 0;
            return null;
        }

        /// <summary>
        /// A null value removes the key. CallerMemberName fills in the name of the property whose
        /// setter made the call, so each property raises its own name. The event fires even when
        /// the value does not change.
        /// </summary>
        void SetBlazeInt(string key, int? value, [CallerMemberName] string name = null)
        {
            if (value == null)
                m_BlazeDict.Remove(key);
            else
                m_BlazeDict[key] = "i:" + value.Value;

            OnPropertyChanged(name);
        }

        void SetBlazeString(string key, string value, [CallerMemberName] string name = null)
        {
            if (value == null)
                m_BlazeDict.Remove(key);
            else
                m_BlazeDict[key] = "s:" + value;
            OnPropertyChanged(name);
        }

        void SetBlazeBool(string key, bool? value, [CallerMemberName] string name = null)
        {
            if (value == null)
                m_BlazeDict.Remove(key);
            else
                m_BlazeDict[key] = "i:" + (value.Value ? 1 : 0);

            OnPropertyChanged(name);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The handler is copied into a local first, so an unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        static IList<EnumDisplayInfo> EnumSelection<T>()
        {
            // Value holds the boxed enum member for binding, and Label holds its description.
            // Entries follow Enum.GetValues order, which is the order of the underlying values.
            return Enum.GetValues(typeof(T)).Cast<T>()
                .Where(v => v.GetDescription() != EXCLUDE_ENUM)
                .Select(v => new EnumDisplayInfo { Value = v, Label = v.GetDescription() })
                .ToList();
        }

        public IList<EnumDisplayInfo> AuthenticationLevelItems
        {
            // A new list is built on every read, unlike the pick lists that are built once at
            // construction.
            get { return EnumSelection<MsRdpAuthenticationLevel>(); }
        }

        public string LimitedAuthenticationLevel
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services"))
                {
                    // A missing policy key gives a null key, and a value that is not an int fails
                    // the "as int?" cast; both cases use -1. Only a value that is a declared
                    // MsRdpAuthenticationLevel member produces the restriction text; anything else
                    // returns null.
                    var gpValue = (MsRdpAuthenticationLevel)(key?.GetValue("AuthenticationLevel", -1) as int? ?? -1);
                    if (!Enum.GetValues(typeof(MsRdpAuthenticationLevel)).Cast<MsRdpAuthenticationLevel>().Contains(gpValue))
                        return null;
                    return $"Restricted by GPO to “{gpValue.GetDescription()}”";
                }
            }
        }

        public UiGatewayMode GatewayMode
        {
            get
            {
                // ESG must be on before the credential mode is looked at. ESG turned on with
                // NotEnabled, or with any other credential value, still reads as None.
                if (!UseESG)
                    return UiGatewayMode.None;
                if (UseSecureGatewayCredentials == ESGMode.EnabledWithUserNamePassword)
                    return UiGatewayMode.UseLogonSettings;
                if (UseSecureGatewayCredentials == ESGMode.EnabledWithGWUserNamePassword)
                    return UiGatewayMode.UseGatewayCredentials;
                return UiGatewayMode.None;
            }
            set
            {
                // Both keys are written every time, and each write raises its own notification. A
                // value that matches no branch writes nothing.
                if (value == UiGatewayMode.None)
                {
                    UseESG = false;
                    UseSecureGatewayCredentials = ESGMode.NotEnabled;
                }
                else if (value == UiGatewayMode.UseLogonSettings)
                {
                    UseESG = true;
                    UseSecureGatewayCredentials = ESGMode.EnabledWithUserNamePassword;
                }
                else if (value == UiGatewayMode.UseGatewayCredentials)
                {
                    UseESG = true;
                    UseSecureGatewayCredentials = ESGMode.EnabledWithGWUserNamePassword;
                }
                // These notifications make the gateway fields re-validate, because whether
                // ESGFullAddress, GatewayUser and the password are required depends on the mode.
                OnPropertyChanged("GatewayMode");
                OnPropertyChanged("ESGFullAddress");
                OnPropertyChanged("GatewayUser");
                OnPropertyChanged("GwPasswordExtra");
                OnPropertyChanged("UseSecureGatewayCredentials");
                OnPropertyChanged("UseESG");
            }
        }

        public enum UiAudioModeType
        {
            [Description("No audio")]
            None,
            [Description("Play")]
            Play,
            [Description("Play and record")]
            PlayAndRecord
        }

        public UiAudioModeType UiAudioMode
        {
            get
            {
                // Only three combinations are recognized. Any other, such as recording without
                // playback or an unknown stored integer, reads as None.
                if (AudioMode == MsRdpAudioMode.DontPlay && AudioCaptureMode == MsRdpAudioCaptureMode.DontRecord)
                    return UiAudioModeType.None;
                if (AudioMode == MsRdpAudioMode.PlayOnClient && AudioCaptureMode == MsRdpAudioCaptureMode.DontRecord)
                    return UiAudioModeType.Play;
                if (AudioMode == MsRdpAudioMode.PlayOnClient && AudioCaptureMode == MsRdpAudioCaptureMode.RecordLocal)
                    return UiAudioModeType.PlayAndRecord;
                return UiAudioModeType.None;
            }
            set
            {
                // Any value other than None or Play is treated as PlayAndRecord.
                if (value == UiAudioModeType.None)
                {
                    AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
                    AudioMode = MsRdpAudioMode.DontPlay;
                }
                else if (value == UiAudioModeType.Play)
                {
                    AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
                    AudioMode = MsRdpAudioMode.PlayOnClient;
                }
                else
                {
                    AudioCaptureMode = MsRdpAudioCaptureMode.RecordLocal;
                    AudioMode = MsRdpAudioMode.PlayOnClient;
                }
                OnPropertyChanged("UiAudioMode");
            }
        }

        /// <summary>
        /// Resolutions are parsed from the description text by GetScreenModeSize. Editing a label
        /// such as "Medium (1024x768)" therefore changes the size that gets written.
        /// </summary>
        public enum UiScreenModeType
        {
            [Description("Full Screen")]
            FullScreen,
            [Description("Multi Monitor")]
            MultiMonitor,
            [Description(EXCLUDE_ENUM)]
            Span,
            [Description("Small (800x600)")]
            Small,
            [Description("Medium (1024x768)")]
            Medium,
            [Description("Large (1600x900)")]
            Large,
            [Description("4K (3840x2160)")]
            HighRes,
        }

        Size? GetScreenModeSize(UiScreenModeType tp)
        {
            // Takes the first "digits x digits" pair from the description. "Large (1600x900)"
            // gives 1600 by 900, while "Full Screen" has no such pair and gives null.
            var info = EnumUtilities.GetDescription(tp, true);
            if (info == null)
                return null;
            var m = Regex.Match(info, @"(\d+)x(\d+)");
            if (!m.Success)
                return null;
            return new Size(
                int.Parse(m.Groups[1].Value),
                int.Parse(m.Groups[2].Value));
        }

        public UiScreenModeType UiScreenMode
        {
            get
            {
                // The checks run in order: spanning first, then all monitors, then full screen.
                // Only after that is the window size considered.
                if (UseMultiMon == MonitorForRemoteSession.SpanAll)
                    return UiScreenModeType.Span;
                if (UseMultiMon == MonitorForRemoteSession.UseAll)
                    return UiScreenModeType.MultiMonitor;
                if (ScreenMode == MsRdpScreenModeId.FullScreen)
                    return UiScreenModeType.FullScreen;
                // Returns the first sized mode, in declaration order, whose width is at least
                // DesktopWidth. Height is ignored. A width of 1280 skips Small (800) and Medium
                // (1024) and lands on Large (1600). An absent width reads as 800 and gives Small.
                // Any width above 3840 ends the loop and falls through to HighRes.
                foreach (UiScreenModeType scrValue in Enum.GetValues(typeof(UiScreenModeType)))
                {
                    var size = GetScreenModeSize(scrValue);
                    if (size != null)
                        if (DesktopWidth <= size.Value.Width)
                            return scrValue;

                }
                return UiScreenModeType.HighRes;
            }
            set
            {
                // The full-screen choices leave DesktopWidth and DesktopHeight as they were. Only
                // the sized choices overwrite them.
                if (value == UiScreenModeType.FullScreen)
                {
                    ScreenMode = MsRdpScreenModeId.FullScreen;
                    UseMultiMon = MonitorForRemoteSession.Current;
                }
                else if (value == UiScreenModeType.MultiMonitor)
                {
                    ScreenMode = MsRdpScreenModeId.FullScreen;
                    UseMultiMon = MonitorForRemoteSession.UseAll;
                }
                else if (value == UiScreenModeType.Span)
                {
                    ScreenMode = MsRdpScreenModeId.FullScreen;
                    UseMultiMon = MonitorForRemoteSession.SpanAll;
                }
                else
                {
                    // A value with no parsable size, such as an undefined cast integer, gets
                    // Medium's 1024 by 768.
                    Size size = GetScreenModeSize(value) ?? GetScreenModeSize(UiScreenModeType.Medium).Value;
                    ScreenMode = MsRdpScreenModeId.Normal;
                    UseMultiMon = MonitorForRemoteSession.Current;
                    DesktopWidth = (int)size.Width;
                    DesktopHeight = (int)size.Height;
                }
                OnPropertyChanged("UiScreenMode");
            }
        }

        public string UiAlternateShell
        {
            get
            {
                // The result depends on the in-memory m_UiProgramStart and not on anything in the
                // file. DesktopApplication mode reads "desktop application", and the other three
                // modes read "alternate shell".
                switch (UiProgramStart)
                {
                    case UiProgramStartType.DesktopApplication:
                        return DesktopApplication;
                    case UiProgramStartType.Seamless:
                    case UiProgramStartType.AlternateShell:
                    case UiProgramStartType.RemoteApp:
                        return AlternateShell;
                    case UiProgramStartType.None:
                    default:
                        return null;
                }
            }
            set
            {
                // Clears the key that the current mode does not use, so the path is stored under
                // only one of the two keys. In None mode both keys are cleared and the value is
                // ignored.
                switch (UiProgramStart)
                {
                    case UiProgramStartType.DesktopApplication:
                        DesktopApplication = value;
                        AlternateShell = null;
                        break;
                    case UiProgramStartType.Seamless:
                    case UiProgramStartType.AlternateShell:
                    case UiProgramStartType.RemoteApp:
                        DesktopApplication = null;
                        AlternateShell = value;
                        break;
                    case UiProgramStartType.None:
                    default:
                        DesktopApplication = null;
                        AlternateShell = null;
                        break;
                }
                OnPropertyChanged("UiAlternateShell");
            }
        }

        public UiProgramStartType UiProgramStart
        {
            get
            {
                return m_UiProgramStart;
            }
            set
            {
                // Order matters here. The path is saved by reading UiAlternateShell while the old
                // mode is still set, and it is written back only after the mode changes. So moving
                // from DesktopApplication with "notepad.exe" to RemoteApp moves the path into
                // "alternate shell" and clears "desktop application". Leaving None does not save
                // anything, so the path saved before None came in is restored.
                if (UiProgramStart != UiProgramStartType.None)
                    m_SaveUiAltShell = UiAlternateShell;
                m_UiProgramStart = value;
                // The two remote-app flags are derived from the mode, and only from here.
                RemoteApplicationMode = (m_UiProgramStart == UiProgramStartType.Seamless || m_UiProgramStart == UiProgramStartType.RemoteApp);
                RemoteAppWithoutTsAgent = (m_UiProgramStart == UiProgramStartType.RemoteApp);
                OnPropertyChanged("UiProgramStart");
                UiAlternateShell = m_SaveUiAltShell;
            }
        }

        public bool UiRedirectDrives
        {
            get
            {
                // Any non-empty list, not only "*", counts as on.
                return !String.IsNullOrEmpty(DrivesToRedirect);
            }
            set
            {
                // The checkbox only switches between "*" and no redirection. A specific list such
                // as "C:;D:" is left untouched whichever way the box is set.
                if (DrivesToRedirect == "*" || String.IsNullOrEmpty(DrivesToRedirect))
                    DrivesToRedirect = (value ? "*" : null);
            }
        }

        public bool UiRedirectCameras
        {
            get
            {
                return !String.IsNullOrEmpty(CamerasToRedirect);
            }
            set
            {
                // Uses the same rule as UiRedirectDrives: an explicit camera list is not
                // overwritten by the checkbox.
                if (CamerasToRedirect == "*" || String.IsNullOrEmpty(CamerasToRedirect))
                    CamerasToRedirect = (value ? "*" : null);
            }
        }

        public bool UiEnablePlugins
        {
            get
            {
                // Only the exact value "*" counts as enabled. Turning the option off removes the
                // "addins to use" key.
                return AddinsFromServer == "*";
            }
            set
            {
                AddinsFromServer = (value ? "*" : null);
            }
        }
        /// <summary>
        /// Reads the static flag each time it is accessed; no change notification is raised for it.
        /// </summary>
        public bool EsgIsSupported => RdpController.ClientSupportsESG;

        public bool UiPluginsCanBeSet
        {
            get
            {
                return m_UiPluginsCanBeSet;
            }
            set
            {
                // The tooltip is derived from this flag, so both names are raised.
                m_UiPluginsCanBeSet = value;
                OnPropertyChanged("UiPluginsCanBeSet");
                OnPropertyChanged("UiPluginsToolTip");
            }
        }

        public string UiPluginsToolTip
        {
            get
            {
                if (!UiPluginsCanBeSet)
                    return "Plugins can only be used in the first session.  You must restart IxleTo";
                return null;
            }
        }

        public string Error
        {
            get
            {
                // Returning null means the object reports no error as a whole; errors are reported
                // only per field, through the indexer.
                return null;
            }
        }

        /// <summary>
        /// Returns "" rather than null for "no error". ReadyToGo's IsNullOrEmpty test accepts both.
        /// </summary>
        string RequiredError(string value, bool required)
        {
            if (required && value.IsNullOrWhiteSpace())
                return "required";
            return "";
        }

        /// <summary>
        /// This name appears in m_FieldsToCheck so the binding has a target. The indexer validates
        /// GatewayPassword under this name and never reads this property.
        /// </summary>
        public string GwPasswordExtra { get; set; }

        string CheckHostOptionalPort(string val, bool required)
        {
            // An empty value is fine (null) when the field is optional, and "required" otherwise.
            if (String.IsNullOrEmpty(val))
            {
                if (!required)
                    return null;
                return "required";
            }
            string host;
            int port;
            // The parsed host must be a host-name form that Uri.CheckHostName recognizes, and the
            // port must fall in 0 to 65535. A valid value returns "".
            NetworkUtilities.ParseHostAndPort(val, 1, out host, out port);
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown || 0 > port || port > 65535)
                return "Not a host name";
            return "";
        }

        public bool ReadyToGo
        {
            get
            {
                // Runs the indexer for every listed field and requires each result to be null or
                // empty. Because the required flags depend on the gateway and program-start modes,
                // the answer changes with them.
                return m_FieldsToCheck.All(m => this[m].IsNullOrEmpty());
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Any name not in m_FieldsToCheck fails this assertion. It also falls past every
                // branch and returns null.
                DebuggingNoTranslate.AlwaysAssert(m_FieldsToCheck.Contains(columnName),
                    "Unhandled validation request for " + columnName);
                if (columnName == "FullAddress")
                    return CheckHostOptionalPort(FullAddress, true);
                if (columnName == "UiAlternateShell")
                    return RequiredError(UiAlternateShell, UiProgramStart != UiProgramStartType.None);
                if (columnName == "ESGFullAddress")
                    return CheckHostOptionalPort(ESGFullAddress, GatewayMode != UiGatewayMode.None);
                if (columnName == "GatewayUser")
                    return RequiredError(GatewayUser, GatewayMode == UiGatewayMode.UseGatewayCredentials);
                if (columnName == "GwPasswordExtra")
                    return RequiredError(GatewayPassword, GatewayMode == UiGatewayMode.UseGatewayCredentials);
                if (columnName == "UiEnablePlugins")
                    return UiEnablePlugins && !UiPluginsCanBeSet ? "error" : "";
                DebuggingNoTranslate.AlwaysAssert(false, "Unhandled validation request for " + columnName);
                return null;
            }
        }

        public string UiBuildLabel
        {
            get
            {
                // The text is rebuilt on every read from ReflectionUtilities2.GetProductVersion.
                return "Version: " + ReflectionUtilities2.GetProductVersion(true, new Version(9, 5, 0, 0));
            }
        }

        public Func<List<string>> GetSettingsNames { get; set; }
        /// <summary>
        /// Calls the delegate on every read. When no delegate is assigned it returns a new empty
        /// list instead of null.
        /// </summary>
        public List<string> SettingNames => GetSettingsNames?.Invoke() ?? new List<string>();

        /// <summary>
        /// Lets a combo box bind its selected value to Value while it shows Label.
        /// </summary>
        public class EnumDisplayInfo
        {
            public object Value { get; set; }
            public string Label { get; set; }
        }
    }
}
