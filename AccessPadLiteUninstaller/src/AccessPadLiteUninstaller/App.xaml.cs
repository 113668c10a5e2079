/*
 * Lets the uninstaller remove its own executable. The first launch copies the executable into the
 * temp folder, restarts that copy with /nocopy plus the original arguments, and exits. The copy,
 * unless given /nodelete, starts a hidden cmd.exe on exit that waits about five seconds and then
 * deletes the copy's file. The switch checks ignore case.
 */
using System;
using System.Linq;
using System.Windows;

namespace AccessPadLiteUninstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only in the restarted copy's startup, and read by Application_Exit.
        /// </summary>
        bool m_SelfDelete = false;
        const string NO_COPY = "/nocopy";
        const string NO_DELETE = "/nodelete";

        void Application_Startup(object sender, StartupEventArgs e)
        {
            // copy self to temp location
            if (!e.Args.Contains(NO_COPY, StringComparer.CurrentCultureIgnoreCase))
            {
                string runningLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string tempLocation = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(runningLocation));
                // Overwrites any earlier copy left in the temp folder under the same file name.
                System.IO.File.Copy(runningLocation, tempLocation, true);
                var newArgs = new System.Text.StringBuilder();
                newArgs.Append(NO_COPY);
                foreach (string arg in e.Args)
                {
                    string newArg = arg;
                    // Arguments containing spaces are wrapped in quotes so the restarted copy sees
                    // each as one argument, e.g. C:\My Apps becomes "C:\My Apps".
                    if (arg.Contains(" "))
                    {
                        newArg = $"\"{arg}\"";
                    }
                    newArgs.Append(" ");
                    newArgs.Append(newArg);
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() 
                { 
                    Arguments = newArgs.ToString(),
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    FileName = tempLocation
                });
                // The first process ends here with code 0; only the temp copy carries on.
                Environment.Exit(0);
            }
            m_SelfDelete = !e.Args.Contains(NO_DELETE, StringComparer.CurrentCultureIgnoreCase);
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
            if (m_SelfDelete)
            {
                // delete self
                string runningLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // A running executable's file cannot be deleted, so cmd.exe does it instead. The
                // choice command waits five seconds, defaulting to Y, which gives this process
                // time to end before del runs.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    Arguments = "/C choice /C Y /N /D Y /T 5 & del /f \"" + runningLocation + "\"",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = "cmd.exe"
                });
            }
        }
    }
}
