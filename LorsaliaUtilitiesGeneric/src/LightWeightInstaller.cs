using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A per-user installation without MSI: binaries in a folder under the user's local application
    /// data, a desktop shortcut, an entry under HKCU ...\CurrentVersion\Uninstall\{product GUID} and
    /// a URL-protocol scheme under HKCU Software\Classes. Uninstall removes all of these.
    /// </summary>
    public class LightWeightInstaller
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        private const string ClassesKey = @"Software\Classes\";

        /// <summary>
        /// Full path of the installation folder (local application data + the relative folder).
        /// </summary>
        public readonly string m_InstallationFolder;

        private readonly string m_ProductGuid;

        private readonly string m_ProductDisplayName;

        private readonly string[] m_Binaries;

        private readonly string m_DesktopShortCutName;

        private readonly string m_UriScheme;

        /// <summary>
        /// Progress and error messages, one line each.
        /// </summary>
        public event Action<string> AddMsg;

        /// <param name="relativeInstallFolder">Folder under the user's local application data.</param>
        /// <param name="exeName">The product's program in the folder.</param>
        /// <param name="uninstallerName">The uninstaller in the folder, named by the Uninstall entry.</param>
        /// <param name="binaries">Files of the folder that the installer writes.</param>
        /// <param name="desktopShortCutName">Name of the desktop shortcut without ".lnk".</param>
        /// <param name="uriSchemeCommandArgs">Arguments the scheme starts the program with.</param>
        /// <remarks>
        /// Uninstalling needs the folder, the binaries, the shortcut, the GUID and the scheme; the
        /// program, uninstaller, publisher and scheme texts describe what an installation writes.
        /// </remarks>
        public LightWeightInstaller(string productGuid, string productDisplayName, string relativeInstallFolder, string exeName, string uninstallerName, string publisher, string[] binaries, string desktopShortCutName, string uriScheme, string uriSchemeFriendlyName, string uriSchemeCommandArgs)
        {
            m_ProductGuid = productGuid;
            m_ProductDisplayName = productDisplayName;
            m_InstallationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relativeInstallFolder);
            m_Binaries = binaries;
            m_DesktopShortCutName = desktopShortCutName;
            m_UriScheme = uriScheme;
        }

        /// <summary>
        /// Removes the installation: binaries, installation folder, desktop shortcut, URL-protocol
        /// keys and the Uninstall entry, reporting each step through AddMsg, which the caller shows
        /// as it likes (the uninstaller's window passes itself and quiet).
        /// Something already missing is reported and does not count as a failure. False when a
        /// step failed.
        /// </summary>
        public bool Uninstall(Window owner, bool quiet)
        {
            Report($"Removing {m_ProductDisplayName} from {m_InstallationFolder}");
            bool ok = true;
            foreach (string binary in m_Binaries)
            {
                ok &= DeleteFile(Path.Combine(m_InstallationFolder, binary));
            }
            ok &= DeleteFolder(m_InstallationFolder);
            ok &= DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), m_DesktopShortCutName + ".lnk"));
            ok &= DeleteKey(ClassesKey + m_UriScheme);
            ok &= DeleteKey(UninstallKey + m_ProductGuid);
            Report(ok ? "Uninstall complete" : "Uninstall incomplete");
            return ok;
        }

        private bool DeleteFile(string path)
        {
            return Delete(path, File.Exists, File.Delete);
        }

        private bool DeleteFolder(string path)
        {
            return Delete(path, Directory.Exists, folder => Directory.Delete(folder, true));
        }

        private bool Delete(string path, Func<string, bool> exists, Action<string> delete)
        {
            if (!exists(path))
            {
                Report($"Not found: {path}");
                return true;
            }
            try
            {
                delete(path);
                Report($"Deleted {path}");
                return true;
            }
            catch (Exception ex)
            {
                Report($"Cannot delete {path}: {ex.Message}");
                return false;
            }
        }

        private bool DeleteKey(string subKey)
        {
            string name = @"HKEY_CURRENT_USER\" + subKey;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        Report($"Not found: {name}");
                        return true;
                    }
                }
                Registry.CurrentUser.DeleteSubKeyTree(subKey);
                Report($"Deleted {name}");
                return true;
            }
            catch (Exception ex)
            {
                Report($"Cannot delete {name}: {ex.Message}");
                return false;
            }
        }

        private void Report(string message)
        {
            AddMsg?.Invoke(message);
        }
    }
}
