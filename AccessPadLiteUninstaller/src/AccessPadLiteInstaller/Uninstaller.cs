/*
 * Builds the LightWeightInstaller description of AccessPad Lite and, before returning it, makes
 * sure the 64-bit Visual C++ runtime is present. CreateInstaller stops on 32-bit systems and then
 * calls InstallPrerequisites. InstallPrerequisites asks CheckRuntimeNeedsToBeInstalled about a
 * registry key. If the key is absent, DownloadAndInstallPrerequisite fetches the redistributable
 * into the temp folder, runs it through LaunchCommandLineApp and deletes it. Each step writes to
 * one log file in the temp folder, and several failures end the process with exit code 1.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;

namespace AccessPadLiteInstaller
{
    internal static class Uninstaller
    {
        internal const string LorsaliaAppDataInstallFolder = "Lorsalia Software";
        internal const string ProductGuid = "{B1B44423-AA28-4C85-B62F-73E506E6689E}";
        internal const string ProductDisplayName = "Lorsalia AccessPad Lite";
        internal const string Publisher = "Lorsalia Software";
        internal const string ExeName = "AccessPad.exe";
        internal const string UninstallerName = "GaldeRo.exe";
        internal const string DesktopShortCutName = "AccessPad Lite";
        internal const string EstpScheme = "estp";
        internal const string EstpFriendlyName = "Lorsalia AccessPad Lite";

        /// <summary>
        /// Every call runs InstallPrerequisites, so each installer created here repeats the runtime
        /// check and possibly the download.
        /// </summary>
        internal static LightWeightInstaller CreateInstaller()
        {
            // The empty array never reaches the constructor, because on a 32-bit system the else
            // branch exits the process first.
            string[] binaries = new string[0];

            if (Environment.Is64BitOperatingSystem)
            {
                binaries = new string[] { "AccessPad64.zip" , UninstallerName};
            }
            else
            {
                MessageBox.Show("Only runs on 64 bit Operating Sytems", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                // Environment.Exit does not return, so a 32-bit system never reaches the
                // prerequisite check or the installer.
                Environment.Exit(1);
            }
            InstallPrerequisites();
            // The install folder is the relative path "Lorsalia Software\Lorsalia AccessPad Lite".
            // The last argument is passed as a quoted command line whose %1 placeholder is not
            // expanded here.
            return new LightWeightInstaller(ProductGuid,
                                                ProductDisplayName,
                                                Path.Combine(LorsaliaAppDataInstallFolder,ProductDisplayName),
                                                ExeName,
                                                UninstallerName,
                                                Publisher,
                                                binaries,
                                                DesktopShortCutName,
                                                EstpScheme,
                                                EstpFriendlyName,
                                                "\"-accesspad\" \"%1\"");
        }

        internal static void InstallPrerequisites()
        {
            // Prerequisites
            // https://aka.ms/vs/16/release
            const string runtimeDownloadUrl = "https://aka.ms/vs/16/release";
            const string runtimeFileName = "VC_redist.x64.exe";
            const string runtimeRegistryKey = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
            string commandLineArgs = "  /install /quiet";
            Log("****************************************************************************************************************************************************");
            Log("starting checks for all prerequisites");
            Log("****************************************************************************************************************************************************");
            // Only the presence of the key decides; no value under it is read.
            if (CheckRuntimeNeedsToBeInstalled(runtimeRegistryKey))
            {
                Log("runtime VC 15 is not installed");
                // The same name serves both as the file appended to the download URL and as the
                // local file name in the temp folder.
                DownloadAndInstallPrerequisite(runtimeDownloadUrl, runtimeFileName, runtimeFileName, commandLineArgs);
            }
            else
            {
                Log("runtime VC 15 is already installed");
            }
            Log("****************************************************************************************************************************************************");
        }

        /// <summary>
        /// Appends one line per call: the local timestamp in current-culture format, six spaces,
        /// the message and CRLF. File.AppendAllText creates the file on first use.
        /// </summary>
        internal static void Log(string message)
        {
            var dateTime = DateTime.Now;
            var logFileName = "accesspadlight_Prerequisites.log";
            File.AppendAllText(Path.Combine(Path.GetTempPath(), logFileName), dateTime.ToString() + "      " + message + "\r\n");
        }

        /// <summary>
        /// Returns true unless the given path exists under HKLM in the 64-bit registry view, where
        /// the path is opened exactly as written.
        /// </summary>
        internal static bool CheckRuntimeNeedsToBeInstalled(string runtimeRegistryKey)
        {
            var install = true;
            Log("Begin Check CheckRuntime15NeedsToBeInstalled");
            try
            {
                using (var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    if (localKey != null)
                    {
                        Log(string.Format("log key {0} opened", localKey));

                        using (var subKey = localKey.OpenSubKey(runtimeRegistryKey))
                        {
                            Log(string.Format("sublocalKey key {0} opened", subKey));

                            if (subKey != null)
                            {
                                Log("runtime 15 installed");
                                install = false;
                            }
                            else
                            {
                                Log("runtime 15 not installed");
                            }
                        }
                    }
                    else
                    {
                        Log("localKey not found");
                    }
                }
            }
            catch (Exception e)
            {
                Log("exception:  " + e.ToString());
                // Any registry exception ends the process with exit code 1 instead of returning a
                // result.
                Environment.Exit(1);
            }
            return install;
        }

        /// <summary>
        /// Starts the file directly rather than through the shell and waits at most one hour. After
        /// that wait the method returns even if the process is still running, and the exit code is
        /// never read.
        /// </summary>
        static void LaunchCommandLineApp(string exeFile, string additionalCommands = null)
        {
            Log("exeFile run " + exeFile + "  additional commands " + additionalCommands);
            var cmd = new System.Diagnostics.ProcessStartInfo();
            cmd.CreateNoWindow = false;
            cmd.UseShellExecute = false;
            cmd.FileName = exeFile;
            cmd.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            cmd.Arguments = additionalCommands;

            try
            {
                using (var process = System.Diagnostics.Process.Start(cmd))
                {
                    process.WaitForExit(60 * 60 * 1000); // should not last longer than an hour
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("Error in running command: {0}", ex));
                // A failure to start the process ends the whole program with exit code 1.
                Environment.Exit(1);
            }
        }

        static void DownloadAndInstallPrerequisite(string urlPath, string fileName, string commandLine, string commandLineArgs)
        {
            Log("Downloading from " + urlPath + " the file " + fileName + " . Running with command " + commandLine + " and arguments " + commandLineArgs);
            // These ServicePointManager settings are process-wide, so every later web request in
            // this process also uses only TLS 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The commandLine parameter is used only as the local file name under the temp folder.
            var localTempFilePath = Path.Combine(Path.GetTempPath(), commandLine);
            // Path.Combine joins the URL and the file name with the path separator; a null
            // fileName means urlPath itself is downloaded.
            var prerequisiteUri = fileName != null ? Path.Combine(urlPath, fileName) : urlPath;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(prerequisiteUri, localTempFilePath);
                }
                // DownloadFile throws on failure, so a failed download skips the launch and goes
                // to the catch below.
                LaunchCommandLineApp(localTempFilePath, commandLineArgs);
            }
            catch (Exception e)
            {
                // The uninstall itself does not need the runtime, so a failed download only goes to the log.
                Log(string.Format("exception: '{0}', {1} ", prerequisiteUri, e));
            }
            // Deletion is attempted even after a failed download. File.Delete does not throw for a
            // missing file, but a file that is still locked, for example by an installer
            // outlasting the one-hour wait, ends the process with exit code 1.
            try
            {
                File.Delete(localTempFilePath);
            }
            catch (Exception e)
            {
                Log(string.Format("exception: '{0}', {1} ", prerequisiteUri, e));
                Environment.Exit(1);
            }
        }
    }
}
