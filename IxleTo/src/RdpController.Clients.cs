namespace IxleTo
{
    /// <summary>
    /// The newest control version and what the client supports, both from this computer's OS
    /// version. The field initializer runs before the constructor, which picks the control by it.
    /// </summary>
    public partial class RdpController
    {
        internal AxMSTSCLib.AxMsRdpClient9NotSafeForScripting m_MsClient9;

        private SupportedApis m_ClientSide = new SupportedApis(OsVersion);
    }
}
