/*
 * Ties the connection window to an RDP session and to drive letters mapped for redirected folders.
 * Before a session starts, MapDirectories maps those folders to free drive letters while holding a
 * machine-wide named mutex, and takes a slot in a named semaphore for each mapped drive.
 * ReleaseMappedDrive then unmaps a drive only when no other holder of that semaphore remains. The
 * settings constructor builds the RdpController and subscribes to its events; Connect must be
 * called after it. Those events set the status properties, and each setter raises PropertyChanged
 * for the derived SessionVisibility and ConnectingVisibility. Dispose releases the drives, then
 * the timer, controller, semaphores and pipe client.
 */
namespace IxleTo
{
    using Lorsalia.Utilities.Generic;
    using MSTSCLib;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Markup;
    using System.Windows.Threading;

    public class IxleToVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// One-shot timer created on login in remote application mode; Dispose stops it.
        /// </summary>
        System.Threading.Timer m_AppStartTimer;
        NamedPipeClient m_client;
        /// <summary>
        /// Named semaphores are shared across processes, so every instance mapping the same folder
        /// kind counts against the same slots.
        /// </summary>
        Semaphore m_MapDesktopSemaphore;
        Semaphore m_MapMyDocumentsSemaphore;
        /// <summary>
        /// A value of 0 means this instance holds no mapping, and ReleaseMappedDrive then does
        /// nothing for it.
        /// </summary>
        char m_MyDesktopDrive;
        char m_MyDocumentsDrive;

        /// <summary>
        /// This named mutex makes mapping and unmapping in separate processes take turns, so two
        /// processes cannot pick the same free letter.
        /// </summary>
        string m_MutexName = "IxleToMutex";
        string m_MyDocsSemaphoreName = "IxleToDocsSemaphore";
        string m_MyDesktopSemaphoreName = "IxleToDesktopSemaphore";
        /// <summary>
        /// Both semaphores are created full, so every slot taken by a mapping lowers the count
        /// below this value.
        /// </summary>
        int m_SemaphoreCapacity = 100;

        /// <summary>
        /// No controller is created here, so SessionVisibility must treat a null Controller as not
        /// being in remote application mode.
        /// </summary>
        public IxleToVM()
        {
            ConnectingState = "Connecting";
            ConnectingDetail = "This is a random status message to be displayed.  This is a random status message to be displayed.  This is a random status message to be displayed.";
        }
        internal RdpController Controller { get; set; }
        internal bool UseAllMonitors { get; set; }

        /// <summary>
        /// Gives back this instance's slot and unmaps the drive if no holder is left; the caller
        /// must hold the mutex.
        /// </summary>
        internal void ReleaseMappedDrive(Semaphore s, char drive, string label)
        {
            if (drive != 0 && s != null)
            {
                // Semaphore.Release returns the count from before the release, so with a capacity
                // of 100 a return of 99 means the count is full again and no other holder remains.
                int count = s.Release();
                DebuggingEx.VerboseDebugMessage(string.Format("Semaphore count {0} dk={1}", label, count));
                if (count == m_SemaphoreCapacity - 1)
                {
                    try
                    {
                        DebuggingEx.VerboseDebugMessage(string.Format("Unmap {0}: {1}",drive, label));
                        // An unmap failure is ignored, so disposal continues with the next drive.
                        SubstDrive.UnmapDrive(drive);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// If the mutex is not acquired within five seconds, no drive is released or unmapped.
        /// </summary>
        internal void ReleaseMappedDrives()
        {
            using (Mutex m = new Mutex(false, m_MutexName))
            {
                if (m.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    try
                    {
                        ReleaseMappedDrive(m_MapDesktopSemaphore, m_MyDesktopDrive, "Desktop");
                        ReleaseMappedDrive(m_MapMyDocumentsSemaphore, m_MyDocumentsDrive, "MyDocuments");
                    }
                    finally
                    {
                        m.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Picks free drive letters for the current-user and user data folders, maps each one, then
        /// takes a semaphore slot so other instances can see the drive is in use.
        /// </summary>
        internal void MapDirectories(string directoriesToRedirect)
        {
            RdpController.AnalyzeDirectoriesToRedirect(directoriesToRedirect, out string userData, out char userDataDrive, out string currentUserData, out char currentUserDataDrive);
            // Neither folder needs redirecting, so no mutex is taken and no semaphore is created.
            if (userData == null && currentUserData == null)
                return;

            // The current-user folder is mapped first, so the search starts one letter earlier
            // when it is present.
            var firstCandidateDriveLetter = currentUserData != null ? 'M' : 'N';
            const int NumberDriveLetters = 'Z' - 'A' + 1;
            using (Mutex m = new Mutex(false, m_MutexName))
            {
                if (m.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    // Each of the 26 letters is tried once, and at most one mapping is made per
                    // free letter.
                    for (int i = 0; i < NumberDriveLetters; i++)
                    {
                        // A failure on one letter moves the search to the next letter.
                        try
                        { 
                            // The modulo wraps past Z; starting at 'M', i=13 gives 'Z' and i=14
                            // gives (12+14)%26=0, which is 'A'.
                            char driveCandidate = (char)(((firstCandidateDriveLetter- 'A' + i) % NumberDriveLetters) + 'A');
                            // An empty mapping result means the letter is free.
                            if (string.IsNullOrEmpty(SubstDrive.GetDriveMapping(driveCandidate, true)))
                            {
                                // A drive value that is already nonzero, as returned by the
                                // analysis, keeps that folder from being mapped again.
                                if (currentUserData != null && currentUserDataDrive == 0)
                                {
                                    SubstDrive.MapDrive(driveCandidate, currentUserData);
                                    currentUserDataDrive = driveCandidate;
                                }
                                else if (userData != null && userDataDrive == 0)
                                {
                                    SubstDrive.MapDrive(driveCandidate, userData);
                                    userDataDrive = driveCandidate;
                                }
                            }
                        }
                        catch { }
                    }
                    // Creating a named semaphore that already exists opens the existing one, so
                    // the full initial count applies only to the first creator.
                    if (currentUserData != null && currentUserDataDrive != 0)
                    {
                        m_MapMyDocumentsSemaphore = new Semaphore(m_SemaphoreCapacity, m_SemaphoreCapacity, m_MyDocsSemaphoreName);
                        // The drive is recorded only if a slot is acquired; otherwise it stays 0
                        // and ReleaseMappedDrive skips it.
                        if (m_MapMyDocumentsSemaphore.WaitOne(TimeSpan.FromSeconds(15)))
                        {
                            m_MyDocumentsDrive = currentUserDataDrive;
                        }
                    }
                    if (userData != null && userDataDrive != 0)
                    {
                        m_MapDesktopSemaphore = new Semaphore(m_SemaphoreCapacity, m_SemaphoreCapacity, m_MyDesktopSemaphoreName);
                        if (m_MapDesktopSemaphore.WaitOne(TimeSpan.FromSeconds(15)))
                        {
                            m_MyDesktopDrive = userDataDrive;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Drives are mapped before the controller reads the settings file, and the event handlers
        /// are attached before Connect can start a session.
        /// </summary>
        internal IxleToVM(BlazeSettings settings, Rect virtualScreen)
        {
            if (!string.IsNullOrEmpty(settings.DirectoriesToRedirect))
            {
                MapDirectories(settings.DirectoriesToRedirect);
            }

            Controller = new RdpController(virtualScreen);
            Controller.SetBlazeFileContent(settings);

            // The spinner thread runs until ConnectingVisibility turns hidden, which happens once
            // the handlers below make the session visible.
            StartRotateAngleThread();

            // In remote application mode, a login starts a 30-second wait for the seamless launch
            // request.
            Controller.OnLoggedIn += (s, e) =>
            {
                LoggedIn = true;
                if (Controller.RemoteApplicationMode)
                {
                    ConnectingState = "Launching application ... ";

                    DebuggingEx.VerboseDebugMessage("*** Start Seamless launch timer");

                    // A period of -1 milliseconds disables repeating, so the callback runs once,
                    // 30 seconds after login.
                    m_AppStartTimer = new System.Threading.Timer(delegate (object state)
                    {
                        try
                        {
                            WeakReference<IxleToVM> weak = (WeakReference<IxleToVM>)state;
                            IxleToVM rdpVM;
                            if (weak.TryGetTarget(out rdpVM))
                            {
                                DebuggingEx.VerboseDebugMessage(string.Format("*** Seamless launch timer {0}", rdpVM.SeamlessLaunchRequested));
                                // If the request has arrived, nothing changes; otherwise the
                                // connecting view shows the error and stops the spinner.
                                if (!rdpVM.SeamlessLaunchRequested)
                                {
                                    SeamlessLaunchRequestExpired = true;
                                    ConnectingState = "Error";
                                    ConnectingDetail = "Unable to launch application.";
                                    ConnectingSpinnerVisibility = Visibility.Hidden;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions on the timer thread are only logged.
                            Debugging.DebugMessage("*** " + ex.Message);
                        }

                    }, new WeakReference<IxleToVM>(this), TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(-1));
                }
            };

            // Each flag setter also raises SessionVisibility and ConnectingVisibility, which
            // switches the view between the session and the connecting screen.
            Controller.OnLoggedInError += (s, e) => { LoginError = true; };
            Controller.OnRemoteProgramDisplayed += (s, e) => { RemoteProgramDisplayed = true; };
            Controller.OnSeamlessLaunchRequest += (s, e) => { SeamlessLaunchRequested = true; };
            Controller.OnConnected += (s, e) => { ConnectingState = "Logging in ... "; Connected = true; };

            Controller.OnDisconnect += HandleDisconnect;

            Controller.OnRemoteProgramResult += HandleRemoteProgramResult;

            // Spanning is allowed only when every screen shares the first screen's height and top
            // edge (a row) or its width and left edge (a column).
            int h = Screen.AllScreens.First().Bounds.Height;
            int t = Screen.AllScreens.First().Bounds.Top;
            int w = Screen.AllScreens.First().Bounds.Width;
            int l = Screen.AllScreens.First().Bounds.Left;
            // With a single screen, neither UseAll nor SpanAll is kept.
            bool multiMon = Screen.AllScreens.Count() > 1;
            // Two 1920x1080 screens at top 0 with left edges 0 and 1920 match as a row; a screen
            // stacked below with the same width and left edge 0 matches as a column.
            bool match = Screen.AllScreens.All(s => s.Bounds.Height == h && s.Bounds.Top == t)
                || Screen.AllScreens.All(s => s.Bounds.Width == w && s.Bounds.Left == l);
            bool spanMonitors = Controller.UseMultiMon == MonitorForRemoteSession.SpanAll|| Controller.UseMultiMon == MonitorForRemoteSession.UseAll;
            DebuggingEx.VerboseDebugMessage($"{Controller.UseMultiMon} {multiMon} {match} {spanMonitors}");
            // UseAll is kept whenever several screens exist, SpanAll only when they also line up,
            // and either request otherwise falls back to Current; other modes are left as they are
            // and UseAllMonitors stays false.
            if (Controller.UseMultiMon == MonitorForRemoteSession.UseAll && multiMon)
            {
                UseAllMonitors = true;
                Controller.UseMultiMon = MonitorForRemoteSession.UseAll;
            }
            else if (Controller.UseMultiMon == MonitorForRemoteSession.SpanAll && multiMon && match)
            {
                UseAllMonitors = false;
                Controller.UseMultiMon = MonitorForRemoteSession.SpanAll;
            }
            else if (spanMonitors)
            {
                UseAllMonitors = false;
                Controller.UseMultiMon = MonitorForRemoteSession.Current;
            }
        }

        /// <summary>
        /// Sets the full-screen session size before initializing, so it must run after the settings
        /// constructor.
        /// </summary>
        internal void Connect(MainWindow win)
        {
            if (Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen)
            {
                if (!UseAllMonitors)
                {
                    // When not using all monitors, the session takes the pixel size of the screen
                    // that holds the window.
                    Rectangle rect = win.CurrentScreenBoundsPixels();
                    Controller.InitialSessionWidth = rect.Width;
                    Controller.InitialSessionHeight = rect.Height;
                }
                else
                {
                    // Spanning uses the controller's VirtualScreenPixels size, truncated to whole
                    // pixels.
                    Controller.InitialSessionWidth = (int)Controller.VirtualScreenPixels.Width;
                    Controller.InitialSessionHeight = (int)Controller.VirtualScreenPixels.Height;
                }
            }


            Traced.Message(string.Format("Connect initial size: {0} {1}", 
                Controller.InitialSessionWidth, Controller.InitialSessionHeight));
            // Full screen is offered when the session starts full screen or auto-resize is on.
            CanFullScreen = Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen || Controller.AutoResizeEnabled;
            Initialize(win);
        }

        /// <summary>
        /// Runs the controller's Init, SetUpListener and SetupDataConnection in that order, passing
        /// the window only to Init.
        /// </summary>
        public void Initialize(MainWindow parent)
        {
            Controller.Init(parent);

            Controller.SetUpListener();

            Controller.SetupDataConnection();
        }
        private void StartRotateAngleThread()
        {
            // Marked as background so the spinner thread does not keep the process alive on exit.
            new Thread(() =>
            {
                int rotateStepMs = 50;
                int rotateCycleMs = 1000;

                Stopwatch sw = Stopwatch.StartNew();
                while (ConnectingVisibility == Visibility.Visible)
                {
                    // The angle is not wrapped: after 1500 ms it is (1500/1000)*360 = 540 degrees,
                    // set every 50 ms from this worker thread.
                    RotateAngle = ((double)(sw.ElapsedMilliseconds) / (double)(rotateCycleMs)) * 360.0;
                    Thread.Sleep(rotateStepMs);
                }
            })
            { IsBackground = true }.Start();
        }

        internal bool CanFullScreen { get; set; }

        /// <summary>
        /// In remote application mode the session shows on a login error or after both login and a
        /// seamless launch request; otherwise it shows once Connected is true.
        /// </summary>
        public Visibility SessionVisibility
        {
            get
            {
                return (Controller?.RemoteApplicationMode ?? false)
                    ? ((LoginError || (LoggedIn && SeamlessLaunchRequested)) 
                        ? Visibility.Visible : Visibility.Hidden)
                    : (Connected 
                        ? Visibility.Visible : Visibility.Hidden);
            }
        }

        string m_CloseConnectingText = "Cancel";
        /// <summary>
        /// Changes to "Close" on disconnect; unlike the other setters, this one raises
        /// PropertyChanged even when the value is unchanged.
        /// </summary>
        public string CloseConnectingText
        {
            get { return m_CloseConnectingText; }
            set
            {
                m_CloseConnectingText = value;
                OnPropertyChanged("CloseConnectingText");
            }
        }

        /// <summary>
        /// Always the opposite of SessionVisibility, and it also decides how long the spinner
        /// thread keeps running.
        /// </summary>
        public Visibility ConnectingVisibility { get { return SessionVisibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible; } }

        Visibility m_ConnectingSpinnerVisibility = Visibility.Visible;
        public Visibility ConnectingSpinnerVisibility
        {
            get { return m_ConnectingSpinnerVisibility; }
            set
            {
                if (m_ConnectingSpinnerVisibility != value)
                {
                    m_ConnectingSpinnerVisibility = value;
                    OnPropertyChanged("ConnectingSpinnerVisibility");
                }
            }
        }
        /// <summary>
        /// Hands the alternate shell's program, arguments and directory to another session over the
        /// controller's named pipe. It returns false outside remote application mode or when
        /// sending fails. The client is kept so Dispose can release it.
        /// </summary>
        internal bool LaunchSeamlessInOtherSession()
        {
            if (Controller.RemoteApplicationMode)
            {
                m_client = new NamedPipeClient(Controller.m_PipeName);
                // The program and its arguments are split out of the single alternate-shell
                // command line.
                string exeName = CommandLineParser.CommandLineProgram(Controller.AlternateShell);
                string args = CommandLineParser.CommandLineArgs(Controller.AlternateShell);
                string dir = Controller.AlternateShellDir;
                string connectionName = Controller.RDP_WCConnectionName;
                if (m_client.SendSeamlessDataOnNamedPipe(exeName, args, dir, connectionName))
                {
                    return true;
                }
            }
            return false;
        }
        string m_ConnectingDetail = "";
        /// <summary>
        /// Like the other status setters, this raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public string ConnectingDetail
        {
            get
            {
                return m_ConnectingDetail;
            }
            set
            {
                if (m_ConnectingDetail != value)
                {
                    m_ConnectingDetail = value;
                    OnPropertyChanged("ConnectingDetail");
                }
            }
        }
        string m_ConnectingState = "Unknown";
        public string ConnectingState
        {
            get
            {
                return m_ConnectingState;
            }
            set
            {
                if (m_ConnectingState != value)
                {
                    m_ConnectingState = value;
                    OnPropertyChanged("ConnectingState");
                }
            }
        }

        double m_RotateAngle;
        public double RotateAngle
        {
            get { return m_RotateAngle; }
            set
            {
                if (m_RotateAngle != value)
                {
                    m_RotateAngle = value;
                    OnPropertyChanged("RotateAngle");
                }
            }
        }

        /// <summary>
        /// Raising the two visibility names as well is needed because their getters read this flag
        /// and have no setters of their own.
        /// </summary>
        bool m_Connected;
        public bool Connected
        {
            get { return m_Connected; }
            set
            {
                if (value != m_Connected)
                {
                    m_Connected = value;
                    OnPropertyChanged("Connected");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");
                }
            }
        }

        bool m_LoggedIn;
        public bool LoggedIn
        {
            get { return m_LoggedIn; }
            set
            {
                if (value != m_LoggedIn)
                {
                    m_LoggedIn = value;
                    OnPropertyChanged("LoggedIn");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");
                }
            }
        }

        bool m_LoggedInError;
        public bool LoginError
        {
            get { return m_LoggedInError; }
            set
            {
                if (value != m_LoggedInError)
                {
                    Debugging.DebugMessage(string.Format("Set login error {0}", value));
                    m_LoggedInError = value;
                    OnPropertyChanged("LoginError");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");
                }
            }
        }

        bool m_RemoteProgramDisplayed;
        public bool RemoteProgramDisplayed
        {
            get { return m_RemoteProgramDisplayed; }
            set
            {
                if (value != m_RemoteProgramDisplayed)
                {
                    m_RemoteProgramDisplayed = value;
                    OnPropertyChanged("RemoteProgramDisplayed");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");
                }
            }
        }

        bool m_SeamlessLaunchRequest;
        public bool SeamlessLaunchRequested
        {
            get { return m_SeamlessLaunchRequest; }
            set
            {
                if (value != m_SeamlessLaunchRequest)
                {
                    DebuggingEx.VerboseDebugMessage("*** seamless launch requested");
                    m_SeamlessLaunchRequest = value;
                    OnPropertyChanged("SeamlessLaunchRequested");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");
                }
            }
        }

        /// <summary>
        /// The log line is written on every assignment, even when the value is unchanged.
        /// </summary>
        bool m_SeamlessLaunchRequestExpired;
        public bool SeamlessLaunchRequestExpired
        {
            get
            {
                return m_SeamlessLaunchRequestExpired;
            }
            set
            {
                DebuggingEx.VerboseDebugMessage("*** seamless launch expired");
                if (value != m_SeamlessLaunchRequestExpired)
                {
                    m_SeamlessLaunchRequestExpired = value;
                    OnPropertyChanged("SeamlessLaunchRequestExpired");
                    OnPropertyChanged("SessionVisibility");
                    OnPropertyChanged("ConnectingVisibility");

                }
            }
        }

        bool m_sessionSwitch;   //Set to true if user has switched session in multi-session desktops
        /// <summary>
        /// A plain flag with no change notification, unlike the status flags around it.
        /// </summary>
        public bool SessionSwitched
        {
            get { return m_sessionSwitch; }
            set { m_sessionSwitch = value; }
        }

        /// <summary>
        /// When nothing subscribes, a quiet disconnect ends the process with exit code 0.
        /// </summary>
        internal event EventHandler CloseApp;
        /// <summary>
        /// A result of 0 is success and leaves the view as it is; any other code shows a launch
        /// error and stops the spinner.
        /// </summary>
        void HandleRemoteProgramResult(object sender, AxMSTSCLib.IMsTscAxEvents_OnRemoteProgramResultEvent e)
        {
            if (e.lError != 0)
            {
                if (Controller.RemoteApplicationMode)
                {
                    ConnectingState = "Unable to start application";
                    // These two results get a message about the installation; other codes show
                    // their numeric value.
                    if (e.lError == RemoteProgramResult.remoteAppResultNotInWhitelist ||
                        e.lError == RemoteProgramResult.remoteAppResultFileNotFound)
                    {
                        ConnectingDetail = "AccessServer (pttsagent) is not properly installed";
                    }
                    else
                    {
                        ConnectingDetail = string.Format("{0}", e.lError);
                    }

                }
                else
                {
                    ConnectingState = "Launch failed";
                    ConnectingDetail = string.Format("{0}", e.lError);
                }
                ConnectingSpinnerVisibility = Visibility.Hidden;
                // Clearing Connected hides the session in desktop mode; in remote application mode
                // visibility depends on the other flags.
                Connected = false;
            }
        }
        /// <summary>
        /// Shows a connect error with a checklist; the third item appears only if no connection was
        /// ever made.
        /// </summary>
        void HandleDisconnectWithErrorShown(DisconnectReason reason, ExtendedDisconnectReasonCode ext)
        {
            Traced.Message(string.Format("Have disconnect reason {0} {1}", reason, ext));
            bool wasConnected = Connected;
            ConnectingSpinnerVisibility = Visibility.Hidden;
            ConnectingState = "Could not connect to ";
            // With proxy mode not direct and UseESG set, the three lines give "Proxy/Lorsalia
            // Secure Gateway " before the checklist; with direct mode and no gateway, nothing is
            // inserted.
            ConnectingState += (Controller.ProxyMode != (int)ProxyModeType.MODE_DIRECT ? "Proxy" : "");
            ConnectingState += (Controller.ProxyMode != (int)ProxyModeType.MODE_DIRECT && Controller.UseESG ? "/" : "");
            ConnectingState += (Controller.UseESG ? "Lorsalia Secure Gateway " : "");
            ConnectingState += " Server Check:\n1. Network connectivity\n2. servers are running";
            ConnectingState += (!wasConnected ? "\n3.IPs / Ports are correctly configured" : "");

            // A reason supplied by the controller replaces the checklist entirely, but the generic
            // internal-error text counts as no reason.
            string fromService = StringUtilities.EmptyAsNull(Controller.GetDisconnectReason(reason, ext));
            if (fromService == "An internal error has occurred.")
                fromService = null;
            if (fromService != null)
                ConnectingState = null;
            string desc = StringUtilities.EmptyAsNull(EnumUtilities.GetDescription(reason, true));
            string unknown = string.Format("Unknown error: {0}", reason);

            // The detail falls back from the controller's text to the enum description, then to
            // the raw reason name.
            ConnectingDetail = fromService ?? desc ?? unknown;
            Connected = false;
        }
        /// <summary>
        /// Closes through CloseApp when it has subscribers; otherwise the process exits.
        /// </summary>
        void HandleDisconnectWithNoErrorShown(DisconnectReason reason, ExtendedDisconnectReasonCode ext)
        {
            if (CloseApp != null)
            {
                CloseApp(this, new EventArgs());
            }
            else
            {
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Local non-error disconnects and rejected certificates close quietly whatever extended
        /// code they carry.
        /// </summary>
        HashSet<DisconnectReason> m_DisconnectReasonsToIgnore = new HashSet<DisconnectReason>()
        {
            DisconnectReason.disconnectReasonLocalNotError,
            DisconnectReason.disconnectReasonCertificateRejected,
            DisconnectReason.disconnectReasonRejectCertificateWithNla
        };
        /// <summary>
        /// These extended codes are ignored only together with disconnectReasonByServer.
        /// </summary>
        List<ExtendedDisconnectReasonCode> m_ServerDisconnectsToIgnore = new List<ExtendedDisconnectReasonCode>()
        {
            ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedDisconnect,
            ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedLogoff
        };
        /// <summary>
        /// These extended codes are ignored only together with disconnectReasonRemoteByUser.
        /// </summary>
        List<ExtendedDisconnectReasonCode> m_DisconnectsByUserToIgnore = new List<ExtendedDisconnectReasonCode>()
        {
            ExtendedDisconnectReasonCode.exDiscReasonRpcInitiatedDisconnectByUser,
            ExtendedDisconnectReasonCode.exDiscReasonLogoffByUser,
            ExtendedDisconnectReasonCode.exDiscReasonNoInfo
        };
        /// <summary>
        /// When true, a disconnect only changes the close button text.
        /// </summary>
        bool m_SuppressDisconnectEvent = false;
        /// <summary>
        /// For example, disconnectReasonByServer with exDiscReasonAPIInitiatedLogoff closes
        /// quietly, while the same reason with another extended code shows the error text;
        /// SuppressDialogs forces the quiet path.
        /// </summary>
        private void HandleDisconnect(object sender, AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEvent ev)
        {
            DisconnectReason discReason = (DisconnectReason)ev.discReason;
            ExtendedDisconnectReasonCode ext = Controller.ExtendedDisconnectReason();
            Traced.Message(string.Format("*** Have disconnect reason {0} {1}", discReason, ext));
            // Set before the suppression check, so the button reads "Close" after any disconnect.
            CloseConnectingText = "Close";
            if (!m_SuppressDisconnectEvent)
            {
                if (m_DisconnectReasonsToIgnore.Contains(discReason) ||
                    (discReason == DisconnectReason.disconnectReasonByServer && m_ServerDisconnectsToIgnore.Contains(ext)) ||
                    (discReason == DisconnectReason.disconnectReasonRemoteByUser && m_DisconnectsByUserToIgnore.Contains(ext)) ||
                    (Controller?.SuppressDialogs ?? false))
                {
                    HandleDisconnectWithNoErrorShown(discReason, ext);
                }
                else
                {
                    HandleDisconnectWithErrorShown(discReason, ext);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller passes the property name explicitly, so CallerMemberName only fills in a
        /// name when none is given.
        /// </summary>
        void OnPropertyChanged([CallerMemberName]String name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        /// <summary>
        /// Suppressing finalization stops the finalizer from releasing the drives a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            // This also runs from the finalizer, so this instance's drive slots are given back
            // even without a Dispose call.
            ReleaseMappedDrives();
            if (m_AppStartTimer != null)
            {
                m_AppStartTimer.Dispose();
                m_AppStartTimer = null;
            }
            if (Controller != null)
            {
                Controller.Dispose();
                Controller = null;
            }
            // The semaphores are disposed after ReleaseMappedDrives, which uses them.
            if (disposing)
            {
                m_MapDesktopSemaphore?.Dispose();
                m_MapDesktopSemaphore = null;
                m_MapMyDocumentsSemaphore?.Dispose();
                m_MapMyDocumentsSemaphore = null;
                m_client?.Dispose();
                m_client = null;
            }
        }
        /// <summary>
        /// The finalizer path releases drives, the timer and the controller, but leaves the
        /// semaphores and pipe client alone.
        /// </summary>
        ~IxleToVM()
        {
            Dispose(false);
        }
    }
}
