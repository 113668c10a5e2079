using System.Windows;
using Xunit;

namespace IxleTo.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void InitPutsTheBlazeFileOnTheControl()
        {
            var controller = new RdpController(new Rect(0, 0, 1920, 1080));
            var settings = new BlazeSettings();
            settings.SetBlazeFileContent("full address:s:127.0.0.1:3390\r\nusername:s:bob\r\ndesktopwidth:i:1022\r\ndesktopheight:i:767\r\n");
            controller.SetBlazeFileContent(settings);
            controller.Init(null);
            Assert.Equal("bob", controller.Client7.UserName);
        }
    }
}
