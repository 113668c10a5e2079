/*
 * Talks to an agent in the remote session over two RDP virtual channels. Start asks the server to
 * run the agent executable, and Receive takes raw channel text. Every reply is framed and sent on
 * ChannelC. Incoming text becomes ASCII, is split into lines and then into ';' fields; field 0
 * must be "g", and field 1 picks the command. A hello gets a hello back, screen metrics and, once
 * per controller, the startup program launch. Variable requests are answered only for RDP_ names,
 * and "S" with "1" can end the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Lorsalia.Utilities.Generic;

namespace IxleTo;

internal class TsAgentController
{
    #region Constructors

    public TsAgentController(RdpController rdpController)
    {
        RdpClient = rdpController;
    }

    #endregion

    #region Properties

    public RdpController RdpClient { get; set; }

    #endregion

    #region Fields

    private const string ChannelA = "ERICOMA";
    private const string ChannelC = "ERICOMC";
    /// <summary>
    /// Set after the first startup program request and never cleared, so later hellos on this
    /// controller launch nothing.
    /// </summary>
    private bool m_StartupApplicationLaunched;

    #endregion

    #region Enums

    private enum SeamlessMode
    {
        Lorsalia = 0,
        NoSeamless = 1,
        ReverseSeamless = 2,
        Microsoft = 3,
        DefaultSeamless = -1,
    }

    [Flags]
    private enum TsAgentVirtualChannelFlags
    {
        Middle = 0,
        First = 1,
        Last = 2
    }

    #endregion

    #region Public Methods

    public bool IsValid(string channelName)
    {
        return channelName == ChannelA || channelName == ChannelC;
    }

    public void Start()
    {
        string program = @"c:\Program Files\Lorsalia Software\Lorsalia Access Server\PtTsAgent.exe";
        string args = "-rdp6";
        Traced.Message("Launch " + program + " " + args);
        RdpClient.Client7.RemoteProgram.ServerStartProgram(program, "", @"c:\", false, args, false);
    }

    #endregion

    public string ChannelList => ChannelA + "," + ChannelC;

    #region Receive

    public void Receive(string unicodeMessage)
    {
        ProcessMessages(StringUtilities.UnicodeToAscii(unicodeMessage));
    }

    #endregion

    #region Send

    private void Send(List<string> args)
    {
        string message;
        string frame = Frame(args, out message);
        DebuggingEx.VerboseDebugMessage("send to tsagent " + message);
        RdpClient.Client7.SendOnVirtualChannel(ChannelC, frame);
    }

    /// <summary>
    /// The framing of Send, shared with SsoAuthenticationController's channel; message is the
    /// padded body.
    /// </summary>
    internal static string Frame(List<string> args, out string message)
    {
        // Each argument is quoted by QuoteForTsagent, and the results are joined with ';', so
        // three arguments give three fields separated by two semicolons.
        message =
            ListUtilities.ConcatenateToString(args.Select(arg => StringUtilities.QuoteForTsagent(arg)), ";");

        int messageLength = Encoding.UTF8.GetByteCount(message);
        // Padding makes the body's byte count even: an odd count gets "\n" (+1) and an even count
        // gets ";\n" (+2), so 5 bytes become 6 and 6 become 8. With the 8-byte header the total
        // stays even for the UTF-16 conversion below.
        if (messageLength % 2 == 0)
        {
            message += ";\n";
            messageLength += 2;
        }
        else
        {
            message += "\n";
            messageLength++;
        }

        int flags = (int)(TsAgentVirtualChannelFlags.First | TsAgentVirtualChannelFlags.Last);
        byte[] bMessage = new byte[messageLength + 8];
        // Bytes 0-3 hold the padded body length and bytes 4-7 hold the flags (First | Last = 3),
        // both in the machine's byte order. The length matches the encoded body because ';' and
        // '\n' are one byte each.
        BitConverter.GetBytes(messageLength).CopyTo(bMessage, 0);
        BitConverter.GetBytes(flags).CopyTo(bMessage, 4);
        Encoding.UTF8.GetBytes(message).CopyTo(bMessage, 8);

        // Each byte pair becomes one UTF-16 char, so a 6-byte body yields (6 + 8) / 2 = 7 chars.
        return Encoding.Unicode.GetString(bMessage);
    }

    #endregion

    #region Process Messages

    private void ProcessMessages(string message)
    {
        string[] messages = message.Split('\n');
        foreach (string onemessage in messages)
        {
            if (!onemessage.IsNullOrWhiteSpace())
            {
                ProcessTsAgentMessage(onemessage);
            }
        }
    }

    private void ProcessTsAgentMessage(string message)
    {
        string[] args = message.Split(';');
        // The exception leaves ProcessMessages too, so lines after a malformed one in the same
        // batch are not handled.
        if (args.Length < 2)
            throw new ApplicationException("Invalid TsAgent message: " + message);

        DebuggingEx.VerboseDebugMessage("Receive message from tsagent " + message);

        string channelName = args[0];
        string tsagentMessage = args[1];

        if (channelName == "g")
        {
            switch (tsagentMessage)
            {
                case "h": // tsagent hello
                    // Metrics and the startup launch follow the hello outside remote-application
                    // mode, or in that mode only when the message lacks "-vdi".
                    bool visible = !message.Contains("-vdi"); //sessionid is the first PtTsAgent argument if it is visible
                    SendHello(RdpClient.RemoteApplicationMode);
                    if (!RdpClient.RemoteApplicationMode || visible)
                    {
                        SendMonitorMetrics();
                        // Remote-application mode launches the alternate shell in its directory;
                        // otherwise a non-empty desktop application is launched with an empty
                        // start directory.
                        if (RdpClient.RemoteApplicationMode && !m_StartupApplicationLaunched)
                        {
                            var program = CommandLineParser.CommandLineProgram(RdpClient.AlternateShell);
                            var args2 = CommandLineParser.CommandLineArgs(RdpClient.AlternateShell);
                            SendExecute(program, args2, RdpClient.AlternateShellDir, true, RdpClient.RDP_WCConnectionName);
                            m_StartupApplicationLaunched = true;
                        }
                        else if (!string.IsNullOrEmpty(RdpClient.DesktopApplication) && !m_StartupApplicationLaunched)
                        {
                            var program = CommandLineParser.CommandLineProgram(RdpClient.DesktopApplication);
                            var args2 = CommandLineParser.CommandLineArgs(RdpClient.DesktopApplication);
                            SendExecute(program, args2, "", true, RdpClient.RDP_WCConnectionName);
                            m_StartupApplicationLaunched = true;
                        }
                    }
                    return;
                case "q": // tsagent requests variable
                    string varName = args.ElementAtOrDefault(2);
                    // With only two fields, ElementAtOrDefault gives null and nothing is sent, as
                    // happens for names not starting with "RDP_". A null value is sent as
                    // "#NULL#".
                    if (varName?.StartsWith("RDP_") == true)
                    {
                        string varValue = RdpClient.GetTsAgentVariable(varName) ?? "#NULL#";
                        SendVariable(varName, varValue);
                    }
                    return;
                case "S":
                    // Explicit check on seamless disconnection where:
                    // RC is in seamless mode, AND
                    // seamless app was executed, AND
                    // seamless app exits
                    // Standard disconnection cases (explicit disconnect, user logoff)
                    // do not require special handling and are taken care of within
                    // RC and Windows respectively.
                    var onOff = args.ElementAt(2);
                    // ElementAt above throws if the third field is missing. Any value but "1" does
                    // nothing, and "1" disposes the controller and exits with code 0 only after a
                    // startup launch in remote-application mode.
                    if (onOff == "0")
                    {
                    }
                    else if (onOff == "1")
                    {
                        if (RdpClient.RemoteApplicationMode && m_StartupApplicationLaunched)
                        {
                            RdpClient.Dispose();
                            Environment.Exit(0);
                        }
                    }
                    return;
            }

            Traced.Message("Unknown TsAgent message: " + message);
        }
        else
        {
            Traced.Message("Unknown TsAgent message: " + message);
        }
    }

    #endregion

    #region Commands 

    private void SendHello(bool seamlessSession)
    {
        // Sent as its integer: 3 for a remote-application session, otherwise 1.
        SeamlessMode seamlessMode = SeamlessMode.NoSeamless;
        if (seamlessSession)
            seamlessMode = SeamlessMode.Microsoft;

        Version version = Assembly.GetEntryAssembly().GetName().Version;
        if (version.Major < 7)
            version = new Version(7, 6, 1, 0);

        string successMessage = "IxleTo client for Windows on " +
                                Environment.OSVersion.ToString() +
                                " started successfully " +
                                DateTime.UtcNow.ToString();

        List<string> args = new();
        args.Add("h");
        args.Add(successMessage);
        args.Add(9.ToString());
        args.Add(((int) UiClientOS.Windows).ToString());
        args.Add(((int) seamlessMode).ToString());
        args.Add(version.Major.ToString());
        args.Add(version.Minor.ToString());
        args.Add(version.Build.ToString());
        args.Add(version.Revision.ToString());

        Send(args);
    }

    private void SendMonitorMetrics()
    {
        {
            // Fields are "D", the screen count, then X, Y, width and height per screen in
            // AllScreens order, so two screens give 10 fields.
            int numberOfScreens = Screen.AllScreens.Count();
            List<string> args = new();
            args.Add("D");
            args.Add(numberOfScreens.ToString());

            foreach (Screen screen in Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                args.Add(bounds.X.ToString());
                args.Add(bounds.Y.ToString());
                args.Add(bounds.Width.ToString());
                args.Add(bounds.Height.ToString());
            }

            Send(args);
        }
    }

    public void SendExecute(string program, string cmdArgs, string startDir, bool isFirstApp,
        string connectionName)
    {
        DebuggingEx.VerboseDebugMessage("*** Request seamless app start " + program);
        string requestMininalTaskbar = 1.ToString(/* For KCEF-9012, all sessions will now request to behave like seamless/RemoteApp. This may change in the future pending changes to upstream tsagent, which may request differently. Current differences: seamless sessions use a cutdown external TaskBar, RemoteApp and desktop sessions us the full one.*/);
        List<string> args = new();
        args.Add(isFirstApp ? "X" : "x");
        args.Add(program);
        args.Add(cmdArgs);
        args.Add(startDir);
        args.Add(requestMininalTaskbar);
        args.Add(connectionName);
        Send(args);

        // The launch event is raised only after the frame is sent, with the controller as sender.
        RdpClient.HandleSeamlessLaunchRequested(RdpClient, new EventArgs());
    }

    public void SendVariable(string variable, string value)
    {
        var args = new List<string> { "v", variable, value };
        Send(args);
    }

    #endregion
}
