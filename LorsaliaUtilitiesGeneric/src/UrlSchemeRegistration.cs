namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Where UriScheme.RegisterUriScheme registers a URL protocol: Default registers nothing,
    /// CurrentUser under HKEY_CURRENT_USER, LocalMachine under HKEY_LOCAL_MACHINE.
    /// </summary>
    public enum UrlSchemeRegistration
    {
        Default = 0,
        CurrentUser = 1,
        LocalMachine = 2
    }
}
