// Test helper: stand-in for the WPF types that Mono has to load before the tests can call IxleTo's code whose
// signatures name them (RdpController.Init(MainWindow), App's start-up steps).
namespace System.Windows
{
    public class Window
    {
    }

    public class Application
    {
    }
}
