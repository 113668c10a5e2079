using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    /// <summary>
    /// The connection settings of the configuration window. A setting's name is its full address
    /// (BlazeSettings.SettingNames lists them); they are kept in
    /// %LOCALAPPDATA%\Lorsalia Software\IxleTo as
    ///   &lt;name&gt;.blaze   one file per setting, its blaze text (BlazeSettings.GetBlazeFileContent),
    ///                  the name escaped with Uri.EscapeDataString (no ':' in file names);
    ///   Current.txt    the name of the current setting.
    /// A setting without a full address has no name and is not saved. The entries are written as
    /// they are, so a gateway password entered in the window is kept in plain text.
    /// </summary>
    public class SavedSettings
    {
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsalia Software", "IxleTo");
        private const string BlazeExtension = ".blaze";
        private const string CurrentFileName = "Current.txt";

        private BlazeSettings m_Current;

        public List<BlazeSettings> Settings { get; } = new List<BlazeSettings>();

        public BlazeSettings Current
        {
            get { return m_Current; }
            set
            {
                m_Current = value;
                if (value != null)
                {
                    value.GetSettingsNames = Names;
                }
            }
        }

        public void Load()
        {
            Settings.Clear();
            Current = null;
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string currentFile = Path.Combine(Folder, CurrentFileName);
            string currentName = File.Exists(currentFile) ? File.ReadAllText(currentFile).Trim() : null;
            foreach (string file in Directory.GetFiles(Folder, "*" + BlazeExtension))
            {
                BlazeSettings settings = new BlazeSettings();
                try
                {
                    settings.SetBlazeFileContent(File.ReadAllText(file));
                }
                catch (Exception ex)
                {
                    Debugging.DebugMessage("Ignoring saved settings " + file + ": " + ex.Message);
                    continue;
                }
                RestoreProgramStart(settings);
                settings.GetSettingsNames = Names;
                Settings.Add(settings);
                if (IsNamed(settings, currentName))
                {
                    Current = settings;
                }
            }
        }

        /// <summary>
        /// A current setting that is not in the list replaces the saved one of the same name.
        /// Files of settings no longer in the list are deleted.
        /// </summary>
        public void Save()
        {
            if (Current != null && !Settings.Contains(Current))
            {
                Settings.RemoveAll(settings => IsNamed(settings, Current.FullAddress));
                Settings.Add(Current);
            }
            Directory.CreateDirectory(Folder);
            HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BlazeSettings settings in Settings.Where(settings => !string.IsNullOrEmpty(settings.FullAddress)))
            {
                string file = Path.Combine(Folder, Uri.EscapeDataString(settings.FullAddress) + BlazeExtension);
                File.WriteAllText(file, settings.GetBlazeFileContent());
                written.Add(file);
            }
            foreach (string file in Directory.GetFiles(Folder, "*" + BlazeExtension).Where(file => !written.Contains(file)))
            {
                file.DeleteFileIfPossible();
            }
            File.WriteAllText(Path.Combine(Folder, CurrentFileName), Current?.FullAddress ?? "");
        }

        /// <summary>
        /// BlazeSettings.UiProgramStart is kept only in memory; without this a saved seamless or
        /// application setting would show as "Desktop" while still starting its program. It is read
        /// back from the entries its setter wrote, and the program text is moved into place again.
        /// </summary>
        private static void RestoreProgramStart(BlazeSettings settings)
        {
            string program = settings.DesktopApplication ?? settings.AlternateShell;
            settings.UiProgramStart = settings.DesktopApplication != null ? UiProgramStartType.DesktopApplication
                : settings.RemoteAppWithoutTsAgent ? UiProgramStartType.RemoteApp
                : settings.RemoteApplicationMode ? UiProgramStartType.Seamless
                : settings.AlternateShell != null ? UiProgramStartType.AlternateShell
                : UiProgramStartType.None;
            settings.UiAlternateShell = program;
        }

        private static bool IsNamed(BlazeSettings settings, string name)
        {
            return !string.IsNullOrEmpty(name) && string.Equals(settings.FullAddress, name, StringComparison.OrdinalIgnoreCase);
        }

        private List<string> Names()
        {
            return Settings.Select(settings => settings.FullAddress)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
