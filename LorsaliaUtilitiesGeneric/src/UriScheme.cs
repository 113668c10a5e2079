using Microsoft.Win32;

namespace Lorsalia.Utilities.Generic
{
    public static class UriScheme
    {
        /// <summary>
        /// Registers the URL protocol scheme under Software\Classes\scheme of the hive that
        /// registration names, so that scheme: links start "exePath" commandArgs. Default
        /// registers nothing.
        /// </summary>
        public static void RegisterUriScheme(UrlSchemeRegistration registration, string scheme, string friendlyName, string exePath, string commandArgs)
        {
            if (registration == UrlSchemeRegistration.Default)
            {
                return;
            }
            RegistryKey hive = registration == UrlSchemeRegistration.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey key = hive.CreateSubKey(@"Software\Classes\" + scheme))
            {
                key.SetValue("", "URL:" + friendlyName);
                key.SetValue("URL Protocol", "");
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                {
                    command.SetValue("", "\"" + exePath + "\" " + commandArgs);
                }
            }
        }
    }
}
