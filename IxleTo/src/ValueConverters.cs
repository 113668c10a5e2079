/*
 * WPF binding converters that map UI enum and string values to visibility or enabled flags.
 * OneWayValueConverter reduces IValueConverter.Convert to a one-argument Convert, and its
 * ConvertBack throws NotSupportedException, so these suit one-way bindings only. The enum
 * converters test with 'as' on a nullable type, so null or a value of another type matches no case
 * and falls to the other result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace IxleTo
{
    public abstract class OneWayValueConverter : IValueConverter
    {
        protected abstract object Convert(object value);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Any value other than None, including null, gives Visible.
    /// </summary>
    [ValueConversion(typeof (UiGatewayMode), typeof (Visibility))]
    public class GatewayModeToESGAddressVisibility : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return (mode as UiGatewayMode? == UiGatewayMode.None) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Only UseGatewayCredentials gives Visible; every other value, null included, gives Collapsed.
    /// </summary>
    [ValueConversion(typeof (UiGatewayMode), typeof (Visibility))]
    public class GatewayModeToESGCredentialsVisibility : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return (mode as UiGatewayMode? == UiGatewayMode.UseGatewayCredentials)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    [ValueConversion(typeof(UiProgramStartType), typeof(Visibility))]
    public class UiProgramStartToAppVisibility : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return (mode as UiProgramStartType? == UiProgramStartType.None) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Null, empty or whitespace text gives Visible, and other text gives Hidden, which still keeps
    /// its layout space, unlike EmptyToCollapsed.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class EmptyToVisible : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return string.IsNullOrWhiteSpace(mode as string) ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Seamless and RemoteApp give false; every other mode returns
    /// RdpController.ClientSupportsResize as read at conversion time.
    /// </summary>
    [ValueConversion(typeof(UiProgramStartType), typeof(bool))]
    public class UiProgramStartToResizeEnabled : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return
                (mode as UiProgramStartType? == UiProgramStartType.Seamless ||
                 mode as UiProgramStartType? == UiProgramStartType.RemoteApp)
                    ? false
                    : RdpController.ClientSupportsResize;
        }
    }

    [ValueConversion(typeof(UiProgramStartType), typeof(bool))]
    public class UiProgramStartToMonitorSizeIsEnabled : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return
                (mode as UiProgramStartType? == UiProgramStartType.Seamless ||
                 mode as UiProgramStartType? == UiProgramStartType.RemoteApp)
                    ? false 
                    : true;
        }
    }

    /// <summary>
    /// Uses IsNullOrEmpty, so only null, "" or exactly "*" give true; a lone space gives false.
    /// </summary>
    [ValueConversion(typeof(string), typeof(bool))]
    public class UiStarOrBlankEnabled : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            string s = mode as string;
            return string.IsNullOrEmpty(s) || s == "*";
        }
    }

    [ValueConversion(typeof(string), typeof(Visibility))]
    public class EmptyToCollapsed : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return string.IsNullOrWhiteSpace(mode as string) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// A cast, not 'as', so a non-string value throws InvalidCastException, while null yields just
    /// "xxx".
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class ExpanderTitle : OneWayValueConverter
    {
        protected override object Convert(object mode)
        {
            return ((string)mode) + "xxx";
        }
    }
}
