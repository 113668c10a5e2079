// Test helper: stand-in for the WPF types that Mono has to load before RdpController.Init(null) can run.
namespace System.Windows
{
    public class Window
    {
    }
}
