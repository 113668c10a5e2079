using AxMSTSCLib;
using MSTSCLib;
using Lorsalia.RdpWebConnector.OtherAdmin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using Lorsalia;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
  /// <summary>
  /// Drives the connecting overlay and session visibility from controller events. It shares
  /// drive-letter mappings with other instances through a named mutex and counting semaphores.
  /// </summary>
  public class IxleToVM : INotifyPropertyChanged, IDisposable
  {
    internal RdpController Controller { get; set; }
    System.Threading.Timer m_AppStartTimer;
    NamedPipeClient m_client;

    string m_MutexName = "IxleToMutex"; // this one cannot be localized !!!
    /// <summary>
    /// Like the mutex name, the semaphore names are seen by other processes. They must match in
    /// every instance that shares the mappings.
    /// </summary>
    string m_MyDocsSemaphoreName = "IxleToDocsSemaphore";
    string m_MyDesktopSemaphoreName = "IxleToDesktopSemaphore";
    /// <summary>
    /// Each instance holding a mapping takes one slot. A count back at 100 means no holder is left.
    /// </summary>
    int m_SemaphoreCapacity = 100;

    Semaphore m_MapDesktopSemaphore;
    Semaphore m_MapMyDocumentsSemaphore;
    char m_MyDesktopDrive;
    char m_MyDocumentsDrive;

    /// <summary>
    /// Gives back this instance's slot. Release returns the count before the call, so a result of
    /// capacity - 1 means this was the last holder and the drive is unmapped. Example: two holders
    /// leave the count at 98; the releases return 98 and then 99, and only the second one unmaps.
    /// </summary>
    internal void ReleaseMappedDrive(Semaphore s, char drive, string label)
    {
      // A '\0' drive means no slot was taken, so nothing is released.
      if (drive != '\0' && s != null)
      {
        int dk = s.Release();
        DebuggingEx.VerboseDebugMessage("Semaphore count {0} dk={1}", label, dk);
        if (dk == m_SemaphoreCapacity - 1)
        {
          try
          {
            DebuggingEx.VerboseDebugMessage("Unmap {0}: {1}", drive, label);

            SubstDrive.UnmapDrive(drive);
          } catch { }
        }
      }
    }

    /// <summary>
    /// Holds the same mutex as MapDirectories, so mapping and unmapping in different processes
    /// never interleave. If the mutex is not obtained within 5 seconds, nothing is released.
    /// </summary>
    internal void ReleaseMappedDrives()
    {
      using (var mutex = new Mutex(false, m_MutexName))
      {
        if (mutex.WaitOne(TimeSpan.FromSeconds(5)))
        {
          try
          {
            ReleaseMappedDrive(m_MapDesktopSemaphore, m_MyDesktopDrive, "Desktop");
            ReleaseMappedDrive(m_MapMyDocumentsSemaphore, m_MyDocumentsDrive, "MyDocuments");
          }
          finally
          {
            mutex.ReleaseMutex();
          }
        }
      }
    }

    /// <summary>
    /// Maps the documents and desktop folders to free drive letters and takes a slot on each
    /// drive's semaphore. Nothing is mapped if the mutex is not obtained within 5 seconds.
    /// </summary>
    internal void MapDirectories(string directoriesToRedirect)
    {
      string desktopDir;
      char desktopDrive;
      string myDocsDir;
      char myDocsDrive;
      RdpController.AnalyzeDirectoriesToRedirect(directoriesToRedirect,
          out desktopDir, out desktopDrive, out myDocsDir, out myDocsDrive);

      if (desktopDir == null && myDocsDir == null)
      {
        return; // nothing to do...
      }
      // The scan starts at M when documents are wanted and at N for the desktop alone, and wraps
      // over all 26 letters.
      int idealDrive = myDocsDir != null ? 'M' : 'N';
      int relMax = 'Z' - 'A' + 1;
      using (var mutex = new Mutex(false, m_MutexName))
      {
        if (mutex.WaitOne(TimeSpan.FromSeconds(5)))
        {
          for (int i = 0; i < relMax; i++)
          {
            // A failure on one letter is swallowed, so the scan moves on to the next.
            try
            {
              // Example: starting at 'M' (12), i = 14 gives (12 + 14) % 26 = 0, which is 'A'.
              char chRel = (char)(((idealDrive - 'A' + i) % relMax) + 'A');
              // Only letters with no existing mapping are used. Documents take the first free one
              // and the desktop takes the next.
              var Existing = SubstDrive.GetDriveMapping(chRel, true);
              if (string.IsNullOrEmpty(Existing))
              {
                // A drive already set by AnalyzeDirectoriesToRedirect is kept and not mapped
                // again.
                if (myDocsDir != null && myDocsDrive == '\0')
                {
                  SubstDrive.MapDrive(chRel, myDocsDir);
                  myDocsDrive = chRel;
                }
                else if (desktopDir != null && desktopDrive == '\0')
                {
                  SubstDrive.MapDrive(chRel, desktopDir);
                  desktopDrive = chRel;
                }
              }
            }
            catch { }
          }

          if (myDocsDir != null && myDocsDrive != '\0')
          {
            // Opens the semaphore if another instance created it, or creates it full. The drive is
            // recorded only after a slot is taken, which ReleaseMappedDrive relies on.
            m_MapMyDocumentsSemaphore = new Semaphore(m_SemaphoreCapacity, m_SemaphoreCapacity, m_MyDocsSemaphoreName);
            if (m_MapMyDocumentsSemaphore.WaitOne(TimeSpan.FromSeconds(15)))
            {
              m_MyDocumentsDrive = myDocsDrive;
            }
          }
          if (desktopDir != null && desktopDrive != '\0')
          {
            m_MapDesktopSemaphore = new Semaphore(m_SemaphoreCapacity, m_SemaphoreCapacity, m_MyDesktopSemaphoreName);
            if (m_MapDesktopSemaphore.WaitOne(TimeSpan.FromSeconds(15)))
            {
              m_MyDesktopDrive = desktopDrive;
            }
          }
        }
      }
    }

    public IxleToVM()
    {
      // Only sets display text. Controller stays null, which SessionVisibility tolerates.
      ConnectingState = "Connecting";
      ConnectingDetail = "This is a random status message to be displayed.  This is a random status message to be displayed.  This is a random status message to be displayed.";
    }

    internal IxleToVM(BlazeSettings settings, Rect virtualScreen)
    {
      // A null or empty setting maps nothing.
      if (!string.IsNullOrEmpty(settings.DirectoriesToRedirect))
      {
        MapDirectories(settings.DirectoriesToRedirect);
      }
      Controller = new RdpController(virtualScreen);
      Controller.SetBlazeFileContent(settings);

      // The spinner thread runs until the connecting overlay is hidden.
      StartRotateAngleThread();
      Controller.OnLoggedIn += (s, e) =>
        {
          LoggedIn = true;
          if (Controller.RemoteApplicationMode)
          {
            ConnectingState = $"Launching application ... ";
            DebuggingEx.VerboseDebugMessage("*** Start Seamless launch timer");
            // Fires once after 30 seconds, and the -1 ms period disables repeats. If no seamless
            // launch was requested by then, the overlay shows an error and the spinner stops.
            m_AppStartTimer = new System.Threading.Timer((state) =>
            {
              try
              {
                if (((WeakReference<IxleToVM>)state).TryGetTarget(out IxleToVM vm))
                {
                  DebuggingEx.VerboseDebugMessage("*** Seamless launch timer {0}", vm.SeamlessLaunchRequested);
                  if (!vm.SeamlessLaunchRequested)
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
                Debugging.DebugMessage($"*** {ex.Message}");
              }
            }, new WeakReference<IxleToVM>(this), TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(-1));
          }
        };
      Controller.OnLoggedInError += (s, e) =>
        {
          LoginError = true;
        };
      Controller.OnRemoteProgramDisplayed += (s, e) =>
        {
          RemoteProgramDisplayed = true;
        };

      Controller.OnSeamlessLaunchRequest += (s, e) =>
        {
          SeamlessLaunchRequested = true;
        };

      Controller.OnConnected += (s, e) =>
        {
          ConnectingState = "Logging in ... ";
          Connected = true;
        };

      Controller.OnDisconnect += HandleDisconnect;
      Controller.OnRemoteProgramResult += HandleRemoteProgramResult;

      // The first screen is the reference. spantest is true when every screen shares its height
      // and top (a row) or its width and left (a column).
      var minRefHeight = System.Windows.Forms.Screen.AllScreens.First().Bounds.Height;
      var minRefTop = System.Windows.Forms.Screen.AllScreens.First().Bounds.Top;
      var minRefWidth = System.Windows.Forms.Screen.AllScreens.First().Bounds.Width;
      var minRefLeft = System.Windows.Forms.Screen.AllScreens.First().Bounds.Left;
      var multimon = System.Windows.Forms.Screen.AllScreens.Count() > 1;
      var spantest = System.Windows.Forms.Screen.AllScreens.All(s => s.Bounds.Height == minRefHeight && s.Bounds.Top == minRefTop)
          ||
                      System.Windows.Forms.Screen.AllScreens.All(s => s.Bounds.Width == minRefWidth && s.Bounds.Left == minRefLeft);
      // single is true for either multi-monitor mode. It is reached only when that mode cannot be
      // honoured, meaning one screen, or SpanAll with screens not lined up, and then the mode
      // falls back to Current. Other modes are left as they are.
      var single = Controller.UseMultiMon == MonitorForRemoteSession.SpanAll || Controller.UseMultiMon == MonitorForRemoteSession.UseAll;

      DebuggingEx.VerboseDebugMessage("{0} {1} {2} {3}", Controller.UseMultiMon, multimon, spantest, single);

      if (Controller.UseMultiMon == MonitorForRemoteSession.UseAll && multimon)
      {
        UseAllMonitors = true;
        Controller.UseMultiMon = MonitorForRemoteSession.UseAll;
        return;
      }
      if (Controller.UseMultiMon == MonitorForRemoteSession.SpanAll && multimon && spantest)
      {
        UseAllMonitors = false;
        Controller.UseMultiMon = MonitorForRemoteSession.SpanAll;
        return;
      }
      if (single)
      {
        UseAllMonitors = false;
        Controller.UseMultiMon = MonitorForRemoteSession.Current;
        return;
      }
    }

    internal bool UseAllMonitors { get; set; }

    internal void Connect(MainWindow win)
    {
      // For full screen, the session size is the current screen's pixel bounds, or the whole
      // virtual screen when all monitors are used. Other modes keep the configured size.
      if (Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen)
      {
        if (!UseAllMonitors)
        {
          var scaledBounds = win.CurrentScreenBoundsPixels();
          Controller.InitialSessionWidth = scaledBounds.Width;
          Controller.InitialSessionHeight = scaledBounds.Height;
        }
        else
        {
          Controller.InitialSessionWidth = (int)Controller.VirtualScreenPixels.Width;
          Controller.InitialSessionHeight = (int)Controller.VirtualScreenPixels.Height;
        }
      }
      Traced.Message($"Connect initial size: {Controller.InitialSessionWidth} {Controller.InitialSessionHeight}");
      CanFullScreen = (Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen) ||
          Controller.AutoResizeEnabled;
      Initialize(win);
    }
    internal bool CanFullScreen { get; set; }

    public Visibility SessionVisibility
    {
      get
      {
        // In remote application mode the session shows once login failed, or once login finished
        // and a seamless launch was requested; otherwise it shows once connected. A null
        // Controller counts as desktop mode.
        return (Controller?.RemoteApplicationMode ?? false ? (LoginError || ((LoggedIn && SeamlessLaunchRequested))) : Connected) ?
          Visibility.Visible : Visibility.Hidden;
      }
    }

    string m_CloseConnectingText = "Cancel";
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
    /// Always the inverse of SessionVisibility. Both are computed, so the setters of the flags they
    /// read raise change events for them.
    /// </summary>
    public Visibility ConnectingVisibility
    {
      get
      {
        return SessionVisibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
      }
    }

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
    /// Returns false when not in remote application mode or when the pipe send fails. The client is
    /// kept so Dispose can release it.
    /// </summary>
    internal bool LaunchSeamlessInOtherSession()
    {
      if (Controller.RemoteApplicationMode)
      {
        m_client = new NamedPipeClient(Controller.m_PipeName);
        var application = CommandLineParser.CommandLineProgram(Controller.AlternateShell);
        var arguments = CommandLineParser.CommandLineArgs(Controller.AlternateShell);
        var directory = Controller.AlternateShellDir;
        var connection = Controller.RDP_WCConnectionName;
        if (m_client.SendSeamlessDataOnNamedPipe(application, arguments, directory, connection))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// RotateAngle grows by 360 degrees per second without wrapping, for example 900 after 2.5
    /// seconds. It is updated every 50 ms from a background thread until the connecting overlay is
    /// hidden.
    /// </summary>
    void StartRotateAngleThread()
    {
      const int timeoutMS = 50;
      new Thread(() =>
      {
        Stopwatch sw = Stopwatch.StartNew();
        while ((ConnectingVisibility == Visibility.Visible))
        {
          RotateAngle = (sw.ElapsedMilliseconds / 1000.0) * 360;
          Thread.Sleep(timeoutMS);
        }
      })
      { IsBackground = true }.Start();
    }

    string m_ConnectingDetail = "";
    public string ConnectingDetail
    {
      get { return m_ConnectingDetail; }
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
      get { return m_ConnectingState; }
      set
      {
        if (m_ConnectingState != value)
        {
          m_ConnectingState = value;
          OnPropertyChanged("ConnectingState");
        }
      }
    }
    double m_RotateAngle = 0;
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
    bool m_Connected = false;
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
          Debugging.DebugMessage("Set login error {0}", value);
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
    bool m_SeamlessLaunchRequestExpired = false;
    public bool SeamlessLaunchRequestExpired
    {
      get { return m_SeamlessLaunchRequestExpired; }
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
    public bool SessionSwitched
    {
      get { return m_sessionSwitch; }
      set { m_sessionSwitch = value; }
    }

    internal event EventHandler CloseApp;
    /// <summary>
    /// Any result other than OK ends the attempt: the spinner stops and Connected is cleared. In
    /// remote application mode, whitelist and file-not-found results are reported as an agent
    /// installation problem.
    /// </summary>
    private void HandleRemoteProgramResult(object sender, IMsTscAxEvents_OnRemoteProgramResultEvent e)
    {
      if (e.lError != RemoteProgramResult.remoteAppResultOk)
      {
        if (Controller.RemoteApplicationMode)
        {
          ConnectingState = "Unable to start application";
          if (e.lError == RemoteProgramResult.remoteAppResultNotInWhitelist
            || e.lError == RemoteProgramResult.remoteAppResultFileNotFound)
          {
            ConnectingDetail = $"AccessServer (pttsagent) is not properly installed";
          }
          else
          {
            ConnectingDetail = $"{e.lError}";
          }
        }
        else
        {
          ConnectingState = "Launch failed";
          ConnectingDetail = $"{e.lError}";
        }
        ConnectingSpinnerVisibility = Visibility.Hidden;
        Connected = false;
      }
    }

    /// <summary>
    /// The checklist names the proxy and gateway only when they are in use. It adds the address
    /// hint only if the connection was never established, which is why Connected is read before it
    /// is cleared.
    /// </summary>
    private void HandleDisconnectWithErrorShown(DisconnectReason reason, ExtendedDisconnectReasonCode ext)
    {
      Traced.Message($"Have disconnect reason {reason} {ext}");
      var WasConnected = Connected;
      ConnectingSpinnerVisibility = Visibility.Hidden;
      ConnectingState = "Could not connect to ";
      ConnectingState += Controller.ProxyMode != ClientProxyMode.DirectConnectionToServer ? "Proxy" : "";
      ConnectingState += Controller.ProxyMode != ClientProxyMode.DirectConnectionToServer && Controller.UseESG ? "/" : "";
      ConnectingState += Controller.UseESG ? "Lorsalia Secure Gateway " : "";
      ConnectingState += " Server Check:\n1. Network connectivity\n2. servers are running";
      ConnectingState += !WasConnected ? "\n3.IPs / Ports are correctly configured" : "";
      var ExtString = StringUtilities.EmptyAsNull(Controller.GetDisconnectReason(reason, ext));

      // The generic internal error text is treated as no text, so the checklist is shown instead.
      const string InternalErrorMessage = "An internal error has occurred.";
      ExtString = ExtString == InternalErrorMessage ? null : ExtString; // Translate End users concern

      // A specific extended reason replaces the checklist: the state is cleared and the reason
      // becomes the detail. The detail falls back to the reason's description, then to the unknown
      // error text.
      ConnectingState = ExtString != null ? null : ConnectingState;
      var reasonString = StringUtilities.EmptyAsNull(reason.GetDescription(true));
      var unknownString = $"Unknown error: {reason}";
      ConnectingDetail = ExtString ?? reasonString ?? unknownString;
      Connected = false; // In case user tries to start connecting again after disconnect
    }
    /// <summary>
    /// Closing is left to a CloseApp subscriber. Only when there is none does the process exit with
    /// code 0.
    /// </summary>
    private void HandleDisconnectWithNoErrorShown(DisconnectReason reason, ExtendedDisconnectReasonCode ext)
    {
      if (CloseApp != null)
      {
        CloseApp(this, new EventArgs());
        return;
      }
      Environment.Exit(0);
    }

    /// <summary>
    /// The extended code is read as soon as the event arrives. The button text changes to Close for
    /// every disconnect, even when the event is suppressed.
    /// </summary>
    private void HandleDisconnect(object sender, IMsTscAxEvents_OnDisconnectedEvent ev)
    {
      DisconnectReason reason = (DisconnectReason)ev.discReason;
      var extcode = Controller.ExtendedDisconnectReason();
      Traced.Message($"*** Have disconnect reason {reason} {extcode}");

      CloseConnectingText = "Close";
      if (!m_SuppressDisconnectEvent)
      {
        // Expected endings and suppressed dialogs close quietly; every other disconnect shows the
        // error text.
        if (m_DisconnectReasonsToIgnore.Contains(reason)                // we don't care as user had some problem we will show dialog to him...
            || (reason == DisconnectReason.disconnectReasonByServer
                    && m_ServerDisconnectsToIgnore.Contains(extcode)    // we will not rely on console info
                )
            || (reason == DisconnectReason.disconnectReasonRemoteByUser
                    && m_DisconnectsByUserToIgnore.Contains(extcode)    // we will not rely on console info
                )
            || ( Controller?.SuppressDialogs??false)
            
            )
        {
          HandleDisconnectWithNoErrorShown(reason, extcode);
        }
        else
        {
          HandleDisconnectWithErrorShown(reason, extcode);
        }
      }
    }

    HashSet<DisconnectReason> m_DisconnectReasonsToIgnore = new HashSet<DisconnectReason>()
        {
            DisconnectReason.disconnectReasonLocalNotError,
            DisconnectReason.disconnectReasonCertificateRejected,
            DisconnectReason.disconnectReasonRejectCertificateWithNla,
        };
    /// <summary>
    /// Extended codes count only with their matching reason: server codes with
    /// disconnectReasonByServer, user codes with disconnectReasonRemoteByUser.
    /// </summary>
    List<ExtendedDisconnectReasonCode> m_ServerDisconnectsToIgnore = new List<ExtendedDisconnectReasonCode>()
        {
            ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedDisconnect,
            ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedLogoff,
        };

    List<ExtendedDisconnectReasonCode> m_DisconnectsByUserToIgnore = new List<ExtendedDisconnectReasonCode>()
        {
            ExtendedDisconnectReasonCode.exDiscReasonRpcInitiatedDisconnectByUser,
            ExtendedDisconnectReasonCode.exDiscReasonLogoffByUser,
            ExtendedDisconnectReasonCode.exDiscReasonNoInfo, // this means launch process failed,... and timer fired
        };

    bool m_SuppressDisconnectEvent = false;

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected virtual void Dispose(bool disposing)
    {
      // Drives are released before the semaphores are disposed, because releasing uses them. The
      // finalizer passes false and does nothing, so mappings are released only through Dispose().
      if (disposing)
      {
        ReleaseMappedDrives();
        Controller?.Dispose();
        Controller = null;
        m_AppStartTimer?.Dispose();
        m_AppStartTimer = null;
        m_MapDesktopSemaphore?.Dispose();
        m_MapDesktopSemaphore = null;
        m_MapMyDocumentsSemaphore?.Dispose();
        m_MapMyDocumentsSemaphore = null;
        m_client?.Dispose();
        m_client = null;
      }
    }
    public void Dispose()
    {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }
    ~IxleToVM()
    {
      Dispose(disposing: false);
    }

    public void Initialize(MainWindow parent)
    {
      Controller.Init(parent);
      Controller.SetUpListener();
      Controller.SetupDataConnection();
    }

  }
}
