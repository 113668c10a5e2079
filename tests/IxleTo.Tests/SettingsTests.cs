/*
 * Round-trips BlazeSettings through SavedSettings and through the blaze file text, and checks the
 * per-field error strings and the ReadyToGo flag that follow from each setting. The static
 * constructor points XDG_DATA_HOME at a folder unique to the run before any test touches
 * SavedSettings. Each instance asserts that the data folder resolves under that folder, and
 * Dispose deletes the folder after every test, so each test starts with no saved files. Saving
 * tests reload through Loaded, so each check reads what Save wrote to disk rather than the objects
 * still in memory.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IxleTo.Tests
{
    /// <summary>
    /// SavedSettings and the BlazeSettings rules the configuration window relies on. SavedSettings
    /// keeps its files under the local application data folder, which Mono takes from
    /// XDG_DATA_HOME: it is pointed at a temporary folder before SavedSettings is first used.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A new Guid per run keeps runs from sharing saved files. The field is static so the
        /// static constructor can use it before any instance exists.
        /// </summary>
        static readonly string DataHome = Path.Combine(Path.GetTempPath(), "IxleTo.SettingsTests." + Guid.NewGuid().ToString("N"));
        readonly string m_Folder;

        /// <summary>
        /// Runs once, before the first instance, so the variable is already set when the local
        /// application data folder is first looked up.
        /// </summary>
        static SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public SettingsTests()
        {
            // The folder where SavedSettings is expected to write its .blaze files. The assertion
            // fails at once if that folder did not follow XDG_DATA_HOME, instead of letting the
            // tests write into the real one.
            m_Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsalia Software", "IxleTo");
            Assert.StartsWith(DataHome, m_Folder);
        }

        /// <summary>
        /// xUnit builds one instance per test and disposes it afterwards, so deleting the folder
        /// recursively here empties the store before the next test.
        /// </summary>
        public void Dispose()
        {
            // A test that never saved leaves no folder, and Directory.Delete throws on a missing
            // path.
            if (Directory.Exists(DataHome))
            {
                Directory.Delete(DataHome, true);
            }
        }

        /// <summary>
        /// Builds a SavedSettings and fills it from disk. It gives both the starting state and the
        /// proof of what a Save actually wrote.
        /// </summary>
        static SavedSettings Loaded()
        {
            var saved = new SavedSettings();
            saved.Load();
            return saved;
        }

        [Fact]
        public void TwoNamedSettingsAndTheCurrentOneComeBack()
        {
            var saved = Loaded();
            // Nothing has been saved yet, so there is no current setting.
            Assert.Null(saved.Current);
            var gateway = new BlazeSettings { FullAddress = "host1:3390", GatewayMode = UiGatewayMode.UseGatewayCredentials, GatewayUser = "gw-user" };
            var seamless = new BlazeSettings { FullAddress = "[::1]:3391", UiProgramStart = UiProgramStartType.Seamless };
            seamless.UiAlternateShell = "notepad.exe";
            saved.Settings.Add(gateway);
            saved.Settings.Add(seamless);
            saved.Current = seamless;
            saved.Save();

            // The file name is FullAddress with the colon escaped: host1:3390 becomes
            // host1%3A3390.blaze, so an address with a port still gives a valid file name.
            Assert.True(File.Exists(Path.Combine(m_Folder, "host1%3A3390.blaze")));
            var reloaded = Loaded();
            Assert.Equal("[::1]:3391", reloaded.Current.FullAddress);
            // The names are sorted before comparing, so only the set of saved names is checked,
            // not their stored order.
            Assert.Equal(new[] { "[::1]:3391", "host1:3390" }, reloaded.Current.SettingNames.OrderBy(name => name));
            Assert.Equal(UiProgramStartType.Seamless, reloaded.Current.UiProgramStart);
            Assert.Equal("notepad.exe", reloaded.Current.UiAlternateShell);
            // Single also proves that exactly one setting besides Current came back.
            var other = reloaded.Settings.Single(settings => settings != reloaded.Current);
            Assert.Equal(UiGatewayMode.UseGatewayCredentials, other.GatewayMode);
            Assert.Equal("gw-user", other.GatewayUser);
        }

        [Fact]
        public void SaveReplacesTheSettingOfTheCurrentNameAndDropsDeletedOnes()
        {
            var saved = Loaded();
            saved.Settings.Add(new BlazeSettings { FullAddress = "host1" });
            saved.Settings.Add(new BlazeSettings { FullAddress = "host2" });
            saved.Current = saved.Settings[0];
            saved.Save();

            // App.RunViaUi: the setting of the window is put over a fresh load and saved.
            var edited = new BlazeSettings { FullAddress = "host2", Username = "carol" };
            // A new object whose FullAddress matches a saved name is set as Current on a fresh
            // load; on Save it takes that name's place.
            saved = Loaded();
            saved.Current = edited;
            saved.Save();
            saved = Loaded();
            // The count is two, not three, because the setting named host2 was replaced rather
            // than added.
            Assert.Equal(2, saved.Settings.Count);
            Assert.Equal("carol", saved.Current.Username);

            // The window's Delete: removed from the list, then saved.
            saved.Settings.Remove(saved.Current);
            // After host2 is removed only host1 is left. The reload shows that Save no longer
            // brings host2 back.
            saved.Current = saved.Settings[0];
            saved.Save();
            Assert.Equal(new[] { "host1" }, Loaded().Current.SettingNames);
        }

        [Theory]
        [InlineData(UiGatewayMode.None, "", "")]
        [InlineData(UiGatewayMode.UseLogonSettings, "required", "")]
        [InlineData(UiGatewayMode.UseGatewayCredentials, "required", "required")]
        public void GatewayModeIsKeptInTheEntriesAndDecidesTheRequiredFields(UiGatewayMode mode, string addressError, string credentialsError)
        {
            // Each mode is written to file text and read into a new object. The row's strings give
            // the expected errors: None requires nothing, UseLogonSettings requires a gateway
            // address, and UseGatewayCredentials also requires a user and a password.
            var settings = new BlazeSettings { FullAddress = "host1", GatewayMode = mode };
            var reread = new BlazeSettings();
            reread.SetBlazeFileContent(settings.GetBlazeFileContent());
            Assert.Equal(mode, reread.GatewayMode);
            // The gateway address error may come back null, so it is compared as an empty string.
            // The credential errors are compared directly, because they are "" when not required.
            Assert.Equal(addressError, reread["ESGFullAddress"] ?? "");
            Assert.Equal(credentialsError, reread["GatewayUser"]);
            Assert.Equal(credentialsError, reread["GwPasswordExtra"]);
            // ReadyToGo is true only when no field has an error. With the gateway fields empty,
            // that holds for None alone.
            Assert.Equal(mode == UiGatewayMode.None, reread.ReadyToGo);

            // Filling all three gateway fields clears every gateway error, whichever mode the row
            // uses.
            reread.ESGFullAddress = "gw.example:443";
            reread.GatewayUser = "gw-user";
            reread.GatewayPassword = "secret";
            Assert.True(reread.ReadyToGo);
        }

        [Theory]
        [InlineData(BlazeSettings.UiScreenModeType.FullScreen, 0, 0)]
        [InlineData(BlazeSettings.UiScreenModeType.MultiMonitor, 0, 0)]
        [InlineData(BlazeSettings.UiScreenModeType.Span, 0, 0)]
        [InlineData(BlazeSettings.UiScreenModeType.Small, 800, 600)]
        public void ScreenModeIsKeptInTheEntries(BlazeSettings.UiScreenModeType mode, int width, int height)
        {
            // The object starts from Medium, which is in no row, so every row sets a mode
            // different from the starting one.
            var settings = new BlazeSettings { FullAddress = "host1", UiScreenMode = BlazeSettings.UiScreenModeType.Medium };
            settings.UiScreenMode = mode;
            var reread = new BlazeSettings();
            reread.SetBlazeFileContent(settings.GetBlazeFileContent());
            Assert.Equal(mode, reread.UiScreenMode);
            // A width of 0 marks the full-screen rows: FullScreen, MultiMonitor and Span all read
            // back as the FullScreen screen mode id. Small reads back as Normal with an 800 by 600
            // desktop.
            if (width != 0)
            {
                Assert.Equal(MsRdpScreenModeId.Normal, reread.ScreenMode);
                Assert.Equal(width, reread.DesktopWidth);
                Assert.Equal(height, reread.DesktopHeight);
            }
            else
            {
                Assert.Equal(MsRdpScreenModeId.FullScreen, reread.ScreenMode);
            }
        }

        [Fact]
        public void ProgramStartMovesTheProgramToTheFieldOfTheNewChoice()
        {
            // Choosing DesktopApplication while no program is given makes UiAlternateShell
            // required, so the setting is not ready.
            var settings = new BlazeSettings { FullAddress = "host1", UiProgramStart = UiProgramStartType.DesktopApplication };
            Assert.Equal("required", settings["UiAlternateShell"]);
            Assert.False(settings.ReadyToGo);
            // UiAlternateShell writes into the field of the current choice: DesktopApplication
            // here, while AlternateShell stays null.
            settings.UiAlternateShell = "calc.exe";
            Assert.Equal("calc.exe", settings.DesktopApplication);
            Assert.Null(settings.AlternateShell);
            Assert.True(settings.ReadyToGo);

            // Switching to RemoteApp moves the program into AlternateShell and sets both remote
            // application flags.
            settings.UiProgramStart = UiProgramStartType.RemoteApp;
            Assert.Null(settings.DesktopApplication);
            Assert.Equal("calc.exe", settings.AlternateShell);
            Assert.True(settings.RemoteApplicationMode);
            Assert.True(settings.RemoteAppWithoutTsAgent);

            // None clears AlternateShell and the remote application mode. The program is no longer
            // required, so its error is empty.
            settings.UiProgramStart = UiProgramStartType.None;
            Assert.Null(settings.AlternateShell);
            Assert.False(settings.RemoteApplicationMode);
            Assert.Equal("", settings["UiAlternateShell"]);

            // Back from None, the program written before comes back.
            settings.UiProgramStart = UiProgramStartType.Seamless;
            // Seamless brings back the program kept from before None. Its only difference from
            // RemoteApp is that RemoteAppWithoutTsAgent is false.
            Assert.Equal("calc.exe", settings.AlternateShell);
            Assert.True(settings.RemoteApplicationMode);
            Assert.False(settings.RemoteAppWithoutTsAgent);
        }

        [Theory]
        [InlineData(null, "required")]
        [InlineData("host1", "")]
        [InlineData("10.0.0.1:3390", "")]
        [InlineData("[::1]:3390", "")]
        [InlineData("host1:abc", "Not a host name")]
        [InlineData("host1:70000", "Not a host name")]
        [InlineData("host 1", "Not a host name")]
        public void ComputerIsAHostWithAnOptionalPort(string address, string error)
        {
            // A null address is "required". A host, an IPv4 or bracketed IPv6 address, each with
            // an optional numeric port, gives no error. A non-numeric port, a port as large as
            // 70000, or a space gives "Not a host name". ReadyToGo is true exactly when the error
            // is empty.
            var settings = new BlazeSettings { FullAddress = address };
            Assert.Equal(error, settings["FullAddress"]);
            Assert.Equal(error == "", settings.ReadyToGo);
        }

        [Fact]
        public void PluginsAreAnErrorOnlyWhenTheyCanNoLongerBeSet()
        {
            // Enabled plugins count as an error only once UiPluginsCanBeSet is false. That state
            // also blocks ReadyToGo and sets a tooltip, and turning plugins off clears the error.
            var settings = new BlazeSettings { FullAddress = "host1", UiEnablePlugins = true };
            Assert.True(settings.ReadyToGo);
            settings.UiPluginsCanBeSet = false;
            Assert.Equal("error", settings["UiEnablePlugins"]);
            Assert.False(settings.ReadyToGo);
            Assert.NotNull(settings.UiPluginsToolTip);
            settings.UiEnablePlugins = false;
            Assert.True(settings.ReadyToGo);
        }
    }
}
