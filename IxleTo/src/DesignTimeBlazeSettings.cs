/*
 * Settings that start the UI as a desktop application and set the gateway mode to use gateway
 * credentials.
 */
namespace IxleTo
{
    public class DesignTimeBlazeSettings : BlazeSettings
    {
        public DesignTimeBlazeSettings()
        {
            UiProgramStart = UiProgramStartType.DesktopApplication;
            GatewayMode = UiGatewayMode.UseGatewayCredentials;
        }
    }
}
