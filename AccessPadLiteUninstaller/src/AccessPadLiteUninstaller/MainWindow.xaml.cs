/*
 * Drives the uninstall from the window. Once the window loads, it checks that any folder given on
 * the command line matches the installer's folder, then runs the uninstall on a BackgroundWorker.
 * Messages from the installer collect in a StringWriter on the worker thread and are shown only if
 * the uninstall fails; on success the window closes after two seconds. Each call to
 * Uninstaller.CreateInstaller repeats the runtime prerequisite check, and the window creates two
 * installers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using AccessPadLiteInstaller;
using Lorsalia.Utilities.Generic;

namespace AccessPadLiteUninstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        BackgroundWorker Worker = new BackgroundWorker();
        /// <summary>
        /// Stays false if Uninstall throws, so an exception is reported as a failed uninstall.
        /// </summary>
        bool m_Ok = false;
        StringWriter m_InstallationLog;
        const int CloseDelaySec = 2;

        public MainWindow()
        {
            InitializeComponent();
            Worker.DoWork += Worker_DoWork;
            Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MessageText.Text = "Removing ...";
            m_InstallationLog = new StringWriter();
            // Get install location from command line if provided
            string installLocation = Environment.GetCommandLineArgs().Where(a => (!a.StartsWith("/") && Directory.Exists(a))).FirstOrDefault();
            var installer = Uninstaller.CreateInstaller();
            // A mismatch, compared ignoring case, returns before the worker starts, so the window
            // stays open showing the message.
            if ((installLocation != null) && (!installer.m_InstallationFolder.Equals(installLocation, StringComparison.CurrentCultureIgnoreCase)))
            {
                MessageText.Text = "Please uninstall via the “Control Panel”";
                return;
            }
            Worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var installer = Uninstaller.CreateInstaller();
                // The handler writes to m_InstallationLog, which Window_Loaded creates before
                // starting the worker.
                installer.AddMsg += (m) => { m_InstallationLog.WriteLine(m); };
                m_Ok = installer.Uninstall(this, true);
            }
            catch (Exception ex)
            {
                m_InstallationLog.WriteLine($"Error: {ex.Message}");
                // Stack traces are logged only when /techsupport was passed.
                if (Environment.GetCommandLineArgs().Contains("/techsupport", StringComparer.CurrentCultureIgnoreCase)) 
                {
                    m_InstallationLog.WriteLine(ex.StackTrace);
                }
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (m_Ok)
            {
                MessageText.Text = "Uninstall succeeded";
                // Close runs on the first tick, two seconds after success.
                DispatcherTimer closeTimer = new DispatcherTimer();
                closeTimer.Tick += (s, ev) => { Close(); };
                closeTimer.Interval = TimeSpan.FromSeconds(CloseDelaySec);
                closeTimer.Start();
            }
            else
            {
                // On failure, the collected log and a failure line are appended to the existing
                // text. Exit code 1 is set for when the user closes the window.
                MessageText.Text += $"\r\n{m_InstallationLog.ToString()}Uninstall failed";
                MessageText.ScrollToEnd();
                Environment.ExitCode = 1;
            }
        }

    }

}
