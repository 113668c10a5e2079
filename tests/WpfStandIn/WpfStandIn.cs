// Test helper: stand-in for the WPF types that Mono has to load before the tests can call IxleTo's code whose
// signatures name them (RdpController.Init(MainWindow), App's start-up steps, Uninstaller.CreateInstaller).
namespace System.Windows
{
    public class Window
    {
        // Named by App.ValidateServerCertficate's prompt, which the tests don't reach.
        public bool? ShowDialog() => null;
    }

    public class Application
    {
        // Named by App.ValidateServerCertficate's prompt, which the tests don't reach.
        public static Application Current { get; }

        public ShutdownMode ShutdownMode { get; set; }
    }

    public enum ShutdownMode
    {
    }

    // Named by Uninstaller.CreateInstaller's 32-bit branch, which the tests don't reach.
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) => MessageBoxResult.None;
    }

    public enum MessageBoxResult
    {
        None
    }

    public enum MessageBoxButton
    {
        OK
    }

    public enum MessageBoxImage
    {
        Hand
    }
}
