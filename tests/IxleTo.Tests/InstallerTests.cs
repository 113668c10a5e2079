extern alias Uninstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Uninstaller::Lorsalia.Utilities.Generic;
using Microsoft.Win32;
using Xunit;

namespace IxleTo.Tests
{
    // Under Mono the local application data and the desktop come from XDG_DATA_HOME and XDG_DESKTOP_DIR; each test
    // points them at a temp folder of its own (test classes run one at a time, xunit.runner.json) and restores them.
    public class InstallerTests : IDisposable
    {
        const string UninstallEntry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{B1B44423-AA28-4C85-B62F-73E506E6689E}";
        const string SchemeKey = @"Software\Classes\estp";
        // The runtime Uninstaller.CreateInstaller checks for; present, so that nothing is downloaded.
        const string RuntimeKey = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
        readonly bool m_RuntimeKeyCreated = Registry.LocalMachine.OpenSubKey(RuntimeKey) == null;
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "InstallerTests-" + Guid.NewGuid().ToString("N"));
        readonly string m_DataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string m_DesktopDir = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        readonly string m_Shortcut;
        readonly List<string> m_Messages = new List<string>();

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(m_Root, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(m_Root, "Desktop"));
            m_Shortcut = Path.Combine(m_Root, "Desktop", "AccessPad Lite.lnk");
            Registry.LocalMachine.CreateSubKey(RuntimeKey).Dispose();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_DataHome);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", m_DesktopDir);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallEntry, false);
            Registry.CurrentUser.DeleteSubKeyTree(SchemeKey, false);
            if (m_RuntimeKeyCreated)
            {
                Registry.LocalMachine.DeleteSubKeyTree(RuntimeKey, false);
            }
            Directory.Delete(m_Root, true);
        }

        // The uninstaller's own installer (Uninstaller is internal to the uninstaller program, which compiles
        // LightWeightInstaller in; hence the alias on its reference).
        static LightWeightInstaller CreateInstaller()
        {
            return (LightWeightInstaller)typeof(Uninstaller::AccessPadLiteUninstaller.App).Assembly.GetType("AccessPadLiteInstaller.Uninstaller")
                .GetMethod("CreateInstaller", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        // Laid out as an installation leaves it: binaries and unpacked program, shortcut, Uninstall entry, scheme.
        LightWeightInstaller LayOutInstallation(LightWeightInstaller installer)
        {
            installer.AddMsg += m_Messages.Add;
            Directory.CreateDirectory(installer.m_InstallationFolder);
            foreach (string name in new[] { "AccessPad64.zip", "GaldeRo.exe", "AccessPad.exe" })
            {
                File.WriteAllText(Path.Combine(installer.m_InstallationFolder, name), name);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_Shortcut));
            File.WriteAllText(m_Shortcut, "shortcut");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallEntry))
            {
                key.SetValue("DisplayName", "Lorsalia AccessPad Lite");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SchemeKey + @"\shell\open\command"))
            {
                key.SetValue("", "\"AccessPad.exe\" \"-accesspad\" \"%1\"");
            }
            return installer;
        }

        // As the uninstaller's window calls it (quiet, as it shows the progress itself); through reflection because the
        // compiler sees the tests' PresentationFramework stand-in in place of WPF's.
        static bool Uninstall(LightWeightInstaller installer)
        {
            return (bool)typeof(LightWeightInstaller).GetMethod("Uninstall").Invoke(installer, new object[] { null, true });
        }

        void AssertRemoved(LightWeightInstaller installer)
        {
            Assert.False(Directory.Exists(installer.m_InstallationFolder));
            Assert.False(File.Exists(m_Shortcut));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallEntry));
            Assert.Null(Registry.CurrentUser.OpenSubKey(SchemeKey));
        }

        [Fact]
        public void UninstallRemovesTheWholeInstallation()
        {
            LightWeightInstaller installer = LayOutInstallation(CreateInstaller());
            Assert.True(Uninstall(installer));
            AssertRemoved(installer);
        }

        [Fact]
        public void WhatIsAlreadyMissingIsReportedAndIsNoFailure()
        {
            LightWeightInstaller installer = LayOutInstallation(CreateInstaller());
            File.Delete(m_Shortcut);
            Registry.CurrentUser.DeleteSubKeyTree(SchemeKey);
            Assert.True(Uninstall(installer));
            Assert.Contains("Not found: " + m_Shortcut, m_Messages);
            AssertRemoved(installer);
        }

        [Fact]
        public void AFileThatCannotBeDeletedFailsTheUninstallAfterTheRestIsRemoved()
        {
            // Tests may run as root, whom read-only folders don't stop; nobody can unlink a procfs file, and
            // Path.Combine keeps an absolute binary path as it is.
            LightWeightInstaller installer = LayOutInstallation(new LightWeightInstaller("{B1B44423-AA28-4C85-B62F-73E506E6689E}",
                "Lorsalia AccessPad Lite", Path.Combine("Lorsalia Software", "Lorsalia AccessPad Lite"), "AccessPad.exe", "GaldeRo.exe",
                "Lorsalia Software", new[] { "AccessPad64.zip", "/proc/version", "GaldeRo.exe" }, "AccessPad Lite", "estp",
                "Lorsalia AccessPad Lite", "\"-accesspad\" \"%1\""));
            Assert.False(Uninstall(installer));
            Assert.Contains(m_Messages, m => m.StartsWith("Cannot delete /proc/version"));
            AssertRemoved(installer);
        }
    }
}
