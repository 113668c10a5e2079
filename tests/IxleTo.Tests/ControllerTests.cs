/*
 * Reads blaze-file values through BlazeSettings' typed getters, then checks how Init and
 * ConnectionSettings put the address, user and desktop size on the control.
 */
using Xunit;
using static IxleTo.Tests.TestSetup;

namespace IxleTo.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void BlazeFileGettersReadTheirTypeAndFallBackToDefaults()
        {
            var settings = new BlazeSettings();
            // A line whose type letter does not match its getter counts as missing: username:i
            // gives null, proxy-mode:s gives 0, and the absent height gives 600.
            settings.SetBlazeFileContent("full address:s:srv01:3390\r\nusername:i:7\r\ndesktopwidth:i:1366\r\nproxy-mode:s:2\r\n");
            Assert.Equal("srv01:3390", settings.FullAddress);
            Assert.Null(settings.Username);
            Assert.Equal(1366, settings.DesktopWidth);
            Assert.Equal(600, settings.DesktopHeight);
            Assert.Equal(0, settings.ProxyMode);
        }

        [Fact]
        public void InitPutsTheBlazeFileOnTheControl()
        {
            var controller = Controller("full address:s:127.0.0.1:3390\r\nusername:s:bob\r\ndesktopwidth:i:1022\r\ndesktopheight:i:767\r\n");
            controller.Init(null);
            controller.ConnectionSettings();
            Assert.Equal("bob", controller.Client7.UserName);
            Assert.Equal("127.0.0.1", controller.Client7.Server);
            Assert.Equal(3390, controller.Client7.AdvancedSettings2.RDPPort);
            // Each size comes out as the largest multiple of 4 not above the file's value: 1022
            // gives 1020 and 767 gives 764.
            Assert.Equal(1020, controller.Client7.DesktopWidth);
            Assert.Equal(764, controller.Client7.DesktopHeight);
        }
    }
}
