// Namespaces that files import but take nothing from (MainWindow.xaml.cs, DesignTimeBlazeSettings.cs).
namespace GenericComponents
{
}

namespace IxleToClientConfiguration
{
}
