using System;
using System.Collections.Generic;
using Lorsalia.Utilities.Generic;

namespace IxleTo;

/// <summary>
/// Answers the single sign-on requests of the session on its own virtual channel with the Sso*
/// values of the blaze file.
/// Framing, both ways, as TsAgentController's: an 8-byte header (Int32 body length, Int32 flags
/// First|Last = 3), then the UTF-8 body padded to an even length, carried as UTF-16 chars. The
/// body is fields quoted by QuoteForTsagent, joined with ';' and ended by '\n'.
/// Messages: the session asks "s;kerberos", "s;oauth" or "s;saml"; the answer repeats the two
/// fields and adds the values, a missing value as an empty field:
///   s;kerberos;spn;t1;t2     s;oauth;t1;t2;username claim     s;saml;t1;t2
/// </summary>
internal class SsoAuthenticationController
{
    public SsoAuthenticationController(RdpController rdpController)
    {
        RdpClient = rdpController;
    }

    public RdpController RdpClient { get; set; }

    private const string ChannelS = "IXLTSSO";

    public string ChannelList => ChannelS;

    public bool IsValid(string channelName)
    {
        return channelName == ChannelS;
    }

    public void Receive(string unicodeMessage)
    {
        foreach (string message in StringUtilities.UnicodeToAscii(unicodeMessage).Split('\n'))
        {
            if (!message.IsNullOrWhiteSpace())
            {
                ProcessSsoMessage(message);
            }
        }
    }

    private void ProcessSsoMessage(string message)
    {
        string[] args = message.Split(';');
        if (args.Length < 2)
            throw new ApplicationException("Invalid SSO message: " + message);

        DebuggingEx.VerboseDebugMessage("Receive SSO request " + message);
        if (args[0] == "s")
        {
            switch (args[1])
            {
                case "kerberos":
                    Send(new List<string> { "s", "kerberos", RdpClient.SsoKerberosSPN, RdpClient.SsoKerberosT1, RdpClient.SsoKerberosT2 });
                    return;
                case "oauth":
                    Send(new List<string> { "s", "oauth", RdpClient.SsoOAuthT1, RdpClient.SsoOAuthT2, RdpClient.SsoOAuthUsernameClaim });
                    return;
                case "saml":
                    Send(new List<string> { "s", "saml", RdpClient.SsoSamlT1, RdpClient.SsoSamlT2 });
                    return;
            }
        }
        Traced.Message("Unknown SSO message: " + message);
    }

    private void Send(List<string> args)
    {
        // The values are credentials, so only the mechanism is logged.
        DebuggingEx.VerboseDebugMessage("send SSO answer " + args[1]);
        RdpClient.Client7.SendOnVirtualChannel(ChannelS, TsAgentController.Frame(args, out _));
    }
}
