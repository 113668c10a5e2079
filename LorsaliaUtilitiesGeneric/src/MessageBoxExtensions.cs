using System.Windows;

namespace Lorsalia.Utilities.Generic
{
    public static class MessageBoxExtensions
    {
        /// <summary>
        /// Shows the text in a message box that stays above a topmost splash screen. The box has no
        /// owner window (DefaultDesktopOnly makes it topmost), so no WPF window is created or closed
        /// and the application's shutdown rules are not touched.
        /// </summary>
        public static MessageBoxResult MessageBoxForSplashScreen(this string text, string caption = null,
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return MessageBox.Show(text, caption ?? "", button, icon, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
