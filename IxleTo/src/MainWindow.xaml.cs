/*
 * Hosts a Remote Desktop ActiveX control inside a WPF window and keeps the window, its host
 * container and the remote session size in step across windowed and full-screen modes. Loading the
 * window hooks its Win32 message loop, wires the controller's session events to handlers and then
 * starts the connection. Maximize requests, the end of a drag-resize and display changes decide
 * whether the remote desktop is resized to fit the window, the window is resized to fit the
 * desktop, or only the container follows. A shared flag mutes the window's own size-change
 * handling while these steps change sizes. When screenshot blocking is enabled, display affinity
 * is applied to this window, and in seamless mode to every visible window of the process on a
 * repeating timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using Lorsalia.Utilities.Generic;
using System.Xml.Linq;
using System.Windows.Forms;
using AxMSTSCLib;
using System.Drawing;
using System.Windows.Media;
using Win32 = Microsoft.Win32;
using WinMessages = Lorsalia.Utilities.Generic.WindowMessage;

namespace IxleTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : IDisposable
    {
        /// <summary>
        /// Display affinity settings for SetWindowDisplayAffinity; WDA_MONITOR asks that the
        /// window's content appear only on a monitor and not in screen captures, and WDA_NONE also
        /// serves as the zero value that call returns on failure.
        /// </summary>
        private const uint WDA_NONE = 0x00000000;
        private const uint WDA_MONITOR = 0x00000001;

        /// <summary>
        /// For top and left to be set first
        /// </summary>
        public int InitialTop { get; set; } = int.MinValue;

        /// <summary>
        /// For top and left to be set first
        /// </summary>
        public int InitialLeft { get; set; } = int.MinValue;

        /// <summary>
        /// Window bounds in WPF units to return to when leaving full screen; set by OnMaximize,
        /// shrunk by display changes, and filled with an 800 by 600 default by DoExitFullScreen
        /// when still empty.
        /// </summary>
        private Rect m_RestoreToRect = Rect.Empty;

        /// <summary>
        /// While true, MainWindowSizeChanged returns at once, so size changes made by the resize
        /// helpers do not feed back into another resize.
        /// </summary>
        private bool m_MainWindowSizeChangedDisabled = false;

        /// <summary>
        /// Tracks whether the hidden remote-application window is currently shown for a remote
        /// program, so RdpRemoteProgramDisplayed alternates between showing and hiding it.
        /// </summary>
        private bool m_InUAC = false;

        /// <summary>
        /// Created at most once by BlockScreenShotSeamlessWindow and released in Dispose.
        /// </summary>
        System.Threading.Timer m_BlockScreenShotSeamlessTimer = null;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Computed once when the type is initialized, so later monitor changes are not reflected
        /// here.
        /// </summary>
        internal static Rect VirtualScreenPixels { get; } = new Rect(
            SystemInformation.VirtualScreen.Left,
            SystemInformation.VirtualScreen.Top,
            SystemInformation.VirtualScreen.Width,
            SystemInformation.VirtualScreen.Height);

        /// <summary>
        /// Virtual screen in WPF units, converted with the primary screen's ratio at type
        /// initialization; used as the full-screen box when all monitors are in use.
        /// </summary>
        internal static Rect VirtualScreenWpf { get; } = new Rect(
 PixelToWpf(SystemInformation.VirtualScreen.Left),
 PixelToWpf(SystemInformation.VirtualScreen.Top),
 PixelToWpf(SystemInformation.VirtualScreen.Width),
 PixelToWpf(SystemInformation.VirtualScreen.Height));

        /// <summary>
        /// Bound in the constructor to close the window; it can always execute.
        /// </summary>
        public static RoutedCommand CloseConnecting = new RoutedCommand();

        public MainWindow(IxleToVM vm)
        {
            InitializeComponent();
            // Lets the view model close the window through the normal Close path, which raises
            // Window_Closed.
            vm.CloseApp += (s, e) => Close();
            DataContext = vm;
            Title = vm.Controller.WindowTitle;
            // SystemEvents is static and holds a reference to this handler, so Window_Closed
            // removes it again.
            Win32.SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
            // Only a change of the connecting overlay's visibility triggers the layout switch;
            // other property changes are ignored here.
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ViewModel.ConnectingVisibility))
                {
                    HandleConnectingVisibilityChanged();
                }
            };
            ViewModel.ConnectingState = "Connecting ...";
            CommandBindings.Add(new CommandBinding(CloseConnecting,
                (s, e) =>
                {
                    Close();
                },
                (s, e) =>
                {
                    e.CanExecute = true;
                }));
        }

        /// <summary>
        /// After DataContext is cleared the ViewModel property returns null, which is why several
        /// handlers reach it through null-conditional access.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Win32.SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
            ViewModel?.Dispose();
            DataContext = null;
        }

        /// <summary>
        /// Reads the view model from DataContext on each access instead of keeping a copy.
        /// </summary>
        private IxleToVM ViewModel { get => (IxleToVM)DataContext; }

        [DllImport("user32.dll")]
        public static extern UInt32 SetWindowDisplayAffinity(IntPtr hwnd, UInt32 dwAffinity);

        /// <summary>
        /// Clearing WS_MAXIMIZEBOX from the current style removes the title bar's maximize button.
        /// </summary>
        private void DisableMaximizeBox()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
        }
        /// <summary>
        /// Clearing WS_SYSMENU removes the system menu and with it the caption's close button;
        /// Window_Loaded calls this when menu bar icons are disabled.
        /// </summary>
        private void DisableCloseBox()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
        }

        /// <summary>
        /// Clears the given bits in the window's style, leaving the rest as they are.
        /// </summary>
        void DisableWindowLong(int val)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~val);
        }
        /// <summary>
        /// Sets the given bits in the window's style; this overload takes only the bits and fills
        /// in the handle and GWL_STYLE itself.
        /// </summary>
        void SetWindowLong(int val)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style | val);
        }

        /// <summary>
        /// The 32-bit user32 exports only GetWindowLong, so two entry points are declared and the
        /// wrappers below choose between them by pointer size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        /// <summary>
        /// The 32-bit setter takes and returns an int, so the wrapper narrows the value and widens
        /// the result.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, IntPtr windowTitle);

        /// <summary>
        /// Offsets accepted by the pointer-sized getter and setter wrappers below.
        /// </summary>
        public enum GWL
        {
            GWL_WNDPROC = (-4),
            GWL_HINSTANCE = (-6),
            GWL_HWNDPARENT = (-8),
            GWL_STYLE = (-16),
            GWL_EXSTYLE = (-20),
            GWL_USERDATA = (-21),
            GWL_ID = (-12),
        }

        private const uint WS_EX_TOOLWINDOW = 0x00000080;
        private const uint WS_EX_LAYERED = 0x00080000;
        private const uint WS_VISIBLE = 0x10000000;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_THIN_BORDER = 0x00040000;
        private const int WS_SYSMENU = 0x00080000;

        /// <summary>
        /// An 8-byte IntPtr means a 64-bit process, which calls GetWindowLongPtr; otherwise the
        /// GetWindowLong entry point is used.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, GWL nIndex)
        {
            if (IntPtr.Size == 8)
                return GetWindowLongPtr64(hWnd, (int)nIndex);
            else
                return GetWindowLongPtr32(hWnd, (int)nIndex);
        }

        /// <summary>
        /// Picks the entry point the same way as GetWindowLongPtr; on 32-bit the new value goes
        /// through ToInt32 and the int result is wrapped back into an IntPtr.
        /// </summary>
        public static IntPtr SetWindowLongPtr(IntPtr hWnd, GWL nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
                return SetWindowLongPtr64(hWnd, (int)nIndex, dwNewLong);
            else
                return new IntPtr(SetWindowLong32(hWnd, (int)nIndex, dwNewLong.ToInt32()));
        }
        /// <summary>
        /// Callback for EnumThreadWindows; returning true keeps the enumeration going.
        /// </summary>
        delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn,
            IntPtr lParam);


        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Always reports false.
        /// </summary>
        internal bool UseTopMost { get => false; }

        /// <summary>
        /// Runs once the window has a Win32 handle, which the hook, style changes and display
        /// affinity all need.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;

            var hwndSource = HwndSource.FromHwnd(hwnd);
            // Adds WndProc ahead of WPF's own handling so maximize requests can be intercepted.
            hwndSource.AddHook(WndProc);

            // Affinity is set on this window before the session content is hosted in it.
            if (ViewModel.Controller.BlockScreenShots)
            {
                BlockScreenShotDesktopWindow();
            }
            if (ViewModel.Controller.DisableMenuBarIcons)
            {
                DisableCloseBox();
            }
            // The controller's Windows Forms ActiveX control is placed into the WPF tree through a
            // WindowsFormsHost inside AxContainer.
            var axHost = new WindowsFormsHost();
            axHost.Child = ViewModel.Controller.RdpAxControl;
            AxContainer.Children.Add(axHost);
            ViewModel.Controller.OnConnected += RdpSessionConnected;
            ViewModel.Controller.OnAutoReconnected += RdpSessionAutoReconnected;
            ViewModel.Controller.OnLoggedIn += RdpSessionLoggedIn;
            ViewModel.Controller.OnLoggedInError += RdpSessionLoggedInError;
            ViewModel.Controller.OnRemoteProgramDisplayed += RdpRemoteProgramDisplayed;
            ViewModel.Controller.OnSeamlessLaunchRequest += RdpSeamlessLaunchRequest;
            ViewModel.Controller.OnRequestLeaveFullScreenMode += RdpExitFullScreen;
            ViewModel.Controller.OnConnectionBarPullDown += RdpConnectionBarPullDown;
            ViewModel.Controller.OnRequestMinimize += (s, ev) => WindowState = WindowState.Minimized;
            ViewModel.Controller.OnAuthenticationWarningDisplayed += RdpAuthenticationWindowDisplayed;
            ViewModel.Controller.OnAuthenticationWarningDismissed += RdpAuthenticationWindowDismissd;

            // Window size changes go through MainWindowSizeChanged with exitSizeMove false, which
            // only resizes the container.
            SizeChanged += (s, ee) => MainWindowSizeChanged();

            // InitialTop and InitialLeft keep int.MinValue as "not set"; both must be set to be
            // used, otherwise the window is centered on the screen chosen by
            // InitialScreenBoundsWpf.
            var rect = InitialScreenBoundsWpf();
            if (InitialTop != int.MinValue && InitialLeft != int.MinValue)
            {
                this.Left = InitialLeft;
                this.Top = InitialTop;
            }
            else
            {
                this.Left = rect.Left + (rect.Width - this.Width) / 2;
                this.Top = rect.Top + (rect.Height - this.Height) / 2;
            }
            // The connection starts only after every controller event above has its handler
            // attached.
            ViewModel.Connect(this);
        }

        /// <summary>
        /// Sets the size-changed mute flag while an instance is alive and clears it when disposed,
        /// for use in a using block.
        /// </summary>
        internal class MainWindowSizeDisabledHelper : IDisposable
        {
            private MainWindow m_Mw;
            private bool m_Saved;

            internal MainWindowSizeDisabledHelper(MainWindow mw)
            {
                m_Mw = mw;
                m_Saved = mw.m_MainWindowSizeChangedDisabled;
                m_Mw.m_MainWindowSizeChangedDisabled = true;
            }
            public void Dispose()
            {
                m_Mw.m_MainWindowSizeChangedDisabled = false;
            }
        }
        /// <summary>
        /// Used in using blocks by DoExitFullScreen, SetToFullScreen and SetToNonFullScreen.
        /// </summary>
        private IDisposable WithMainWindowSizeChangedDisabled()
        {
            return new MainWindowSizeDisabledHelper(this);
        }

        private void AxControlSizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// With both sizes given, sets the ActiveX control in pixels and the container in WPF
        /// units; with either one missing, the container is sized from the control's current pixel
        /// size.
        /// </summary>
        private void SetAxContainerSize(double? widthWpf = null, double? heightWpf = null)
        {
            using (Traced.Block($"SetAxContainerSize (request) New={widthWpf}/{heightWpf} Current={ViewModel.Controller.RdpAxControl.Width}/{ViewModel.Controller.RdpAxControl.Height}"))
            {
                if (widthWpf != null && heightWpf != null)
                {
                    ViewModel.Controller.RdpAxControl.Width = WpfToPixel((double)widthWpf);
                    ViewModel.Controller.RdpAxControl.Height = WpfToPixel((double)heightWpf);
                    AxContainer.Width = (double)widthWpf;
                    AxContainer.Height = (double)heightWpf;
                }
                else
                {
                    AxContainer.Width = PixelToWpf(ViewModel.Controller.RdpAxControl.Width);
                    AxContainer.Height = PixelToWpf(ViewModel.Controller.RdpAxControl.Height);
                }
            }
        }

        /// <summary>
        /// Hooked onto the window's HwndSource; it always returns zero and marks a message handled
        /// only when it takes over a maximize.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;
            var wm = (WindowMessage)msg;
            // The low 32 bits of wParam carry the WM_SYSCOMMAND code that is compared against
            // SC_MAXIMIZE.
            var wsc = (WindowSubCommands)(int)(uint)wParam.ToInt64();

            // A double-click on the non-client area is handled as a maximize request and marked
            // handled so the default maximize does not also run.
            if (wm == WindowMessage.WM_NCLBUTTONDBLCLK)
            {
                OnMaximize();
                handled = true;
            }
            else if (wm == WindowMessage.WM_EXITSIZEMOVE)
            {
                // WM_EXITSIZEMOVE arrives when a drag-move or drag-resize ends, which is when an
                // auto-resizing session is resized to the new window size.
                MainWindowSizeChanged(true);
            }
            else if (wm == WindowMessage.WM_SYSCOMMAND && wsc == WindowSubCommands.SC_MAXIMIZE)
            {
                OnMaximize();
                handled = true;
            }
            else if (wm == WindowMessage.WM_MOUSEACTIVATE)
            {
                // A mouse click that activates the window moves keyboard focus into the remote
                // session if it is not already there.
                if (ViewModel?.Controller?.RdpAxControl.ContainsFocus == false)
                {
                    ViewModel.Controller.RdpAxControl.Focus();
                }
            }
            return IntPtr.Zero;
        }

        private void FocusOnIxleTo()
        {
            ViewModel.Controller.RdpAxControl.Focus();
        }

        /// <summary>
        /// Picks the screen under the middle of the window's top edge, converted to pixels; for
        /// Left 100 and Width 801 the x value is 100 + 400 = 500 before conversion.
        /// </summary>
        private Screen FindCurrentScreen()
        {
            return Screen.FromPoint(new
                System.Drawing.Point(
                    WpfToPixel((int)Left + (int)this.Width / 2),
                    WpfToPixel(Top)));
        }

        public System.Drawing.Rectangle CurrentScreenBoundsPixels()
        {
            return FindCurrentScreen().Bounds;
        }

        /// <summary>
        /// UseMultiMon picks the screen: a negative value is a one-based index negated, zero is the
        /// screen under the mouse, and any positive value or an out-of-range index falls back to
        /// the screen the window is on.
        /// </summary>
        public System.Drawing.Rectangle InitialScreenBoundsPixels()
        {
            var multi = ViewModel.Controller.UseMultiMon;
            Screen screen = null;
            if (multi < 0)
            {
                // For example -1 selects AllScreens[0] and -3 selects AllScreens[2].
                var screenIdx = -(int)multi - 1;
                if (screenIdx < Screen.AllScreens.Length)
                {
                    screen = Screen.AllScreens[screenIdx];
                }
            }
            else if (multi == 0)
            {
                screen = Screen.FromPoint(Control.MousePosition);
            }

            if (screen != null)
            {
                return screen.Bounds;
            }

            return CurrentScreenBoundsPixels();
        }

        private Rect InitialScreenBoundsWpf()
        {
            var r = InitialScreenBoundsPixels();
            return new Rect(
                PixelToWpf(r.Left),
                PixelToWpf(r.Top),
                PixelToWpf(r.Width),
                PixelToWpf(r.Height));
        }

        private Rect CurrentScreenBoundsWpf()
        {
            var screen = FindCurrentScreen();
            return new Rect(
                PixelToWpf(screen.Bounds.Left),
                PixelToWpf(screen.Bounds.Top),
                PixelToWpf(screen.Bounds.Width),
                PixelToWpf(screen.Bounds.Height));
        }

        private Rect CurrentScreenWorkAreaWpf()
        {
            var screen = FindCurrentScreen();
            return new Rect(
                PixelToWpf(screen.WorkingArea.Left),
                PixelToWpf(screen.WorkingArea.Top),
                PixelToWpf(screen.WorkingArea.Width),
                PixelToWpf(screen.WorkingArea.Height));
        }

        /// <summary>
        /// Display changes matter only when logged in, not minimized, and either in full screen or
        /// borderless; the window then leaves full screen and re-enters it on the current screen.
        /// </summary>
        private void DisplaySettingsChanged(object sender, EventArgs args)
        {
            if (ViewModel?.LoggedIn == true)
            {
                if (WindowState != WindowState.Minimized)
                {
                    if (ViewModel.Controller.Client7.FullScreen || WindowStyle == WindowStyle.None)
                    {
                        if (!m_RestoreToRect.IsEmpty)
                        {
                            Debugging.DebugMessage($"Display settings changed {m_RestoreToRect} {Width} {Height}");
                            // Keeps the restore size below the current window size: a 1600-wide
                            // restore rect with Width 1280 becomes 1230, never below 200.
                            if (m_RestoreToRect.Width > Width) m_RestoreToRect.Width = Math.Max(Width - 50, 200);
                            if (m_RestoreToRect.Height > Height) m_RestoreToRect.Height = Math.Max(Height - 50, 200);
                        }
                        // Forced, so the exit runs even if the controller does not report
                        // full-screen mode.
                        DoExitFullScreen(ExitFullScreenType.ExitFullScreen, true);
                        SetToFullScreen(false);
                    }
                }
            }
        }

        /// <summary>
        /// When the connecting overlay appears, the window leaves full screen and shrinks to fit
        /// the connecting content instead of the session size.
        /// </summary>
        private void HandleConnectingVisibilityChanged()
        {
            var showSession = ViewModel.SessionVisibility;
            if (ViewModel.ConnectingVisibility == Visibility.Visible)
            {
                DoExitFullScreen(ExitFullScreenType.ExitFullScreen, false);
                UpdateLayout();
                // Minimums drop to 10 so the smaller connecting layout is not held open by earlier
                // session minimums.
                MinWidth =
                    MinHeight =
                    AxContainer.MinHeight =
                    AxContainer.MinWidth =
                10;
                AxContainer.Height = ConnectingGrid.MinHeight;
                AxContainer.Width = ConnectingGrid.MinWidth;
                // NaN sizes clear explicit Width and Height so SizeToContent can size the window
                // from its content.
                Width = double.NaN;
                Height = double.NaN;
                SizeToContent = SizeToContent.WidthAndHeight;
                UpdateLayout();
            }
        }

        private void RdpAuthenticationWindowDisplayed(object sender, EventArgs e)
        {
        }

        private void RdpAuthenticationWindowDismissd(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// In remote application mode a logon error puts the window into full screen on the initial
        /// screen.
        /// </summary>
        private void RdpSessionLoggedInError(object sender, IMsTscAxEvents_OnLogonErrorEvent e)
        {
            if (ViewModel.Controller.RemoteApplicationMode)
            {
                UpdateLayout();
                SetToFullScreen(true);
            }
        }

        /// <summary>
        /// Remote application mode skips this layout work; RdpSeamlessLaunchRequest handles that
        /// window instead.
        /// </summary>
        private void RdpSessionConnected(object sender, EventArgs e)
        {
            if (ViewModel.Controller.RemoteApplicationMode)
            {
                return;
            }
            DebuggingEx.VerboseDebugMessage("RdpSessionConnected");
            UpdateLayout();
            MinWidth = 220;
            MinHeight = 240;

            if (ViewModel.Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen)
            {
                SetToFullScreen(true);
            }
            else
            {
                // In windowed mode the window is sized to the session desktop, its maximum is held
                // at that size, and it is centered on the initial screen unless initial
                // coordinates were given.
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
                // RdpSessionLoggedIn removes these maximums again when auto-resize is enabled.
                MaxWidth = this.Width;
                MaxHeight = this.Height;
                var winsize = InitialScreenBoundsWpf();
                if (InitialLeft != int.MinValue && InitialTop != int.MinValue)
                {
                    Left = InitialLeft;
                    Top = InitialTop;
                }
                else
                {
                    Left = winsize.Left + (winsize.Width - this.Width) / 2;
                    Top = winsize.Top + (winsize.Height - this.Height) / 2;
                }
            }
        }

        private void RdpSessionAutoReconnected(object sender, EventArgs args)
        {
            //
            // There is no I/F that we can call to force the 
            // session to connect in full screen so we have to simulate it.
            //
            if (ViewModel.Controller.CurrentScreenMode == MsRdpScreenModeId.FullScreen)
            {
                ViewModel.Controller.GoNonFullScreen(false);
                ViewModel.Controller.GoFullScreen();
            }
            else if (ViewModel.Controller.AutoResizeEnabled)
            {
                // Windowed auto-resize sessions get the window sized to the reconnected desktop
                // again.
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
            }
        }

        /// <summary>
        /// ConnectionDone is set before the remote-application check, so it is set on every logon.
        /// </summary>
        private void RdpSessionLoggedIn(object sender, EventArgs e)
        {
            ReconnectClass.ConnectionDone = true;
            if (ViewModel.Controller.RemoteApplicationMode)
            {
                return;
            }
            DebuggingEx.VerboseDebugMessage("RdpSessionLoggedIn");
            if (ViewModel.Controller?.AutoResizeEnabled == true)
            {
                // Auto-resize lets the window grow without the limits set on connect.
                this.MaxWidth = this.MaxHeight = double.PositiveInfinity;
            }
            if (ViewModel.Controller?.AutoResizeEnabled == true && ViewModel.Controller.CurrentScreenMode == MsRdpScreenModeId.Normal)
            {
                // A background thread waits one second and then queues the resize on the
                // dispatcher, because the resize touches WPF objects and must run on the UI
                // thread.
                var t = new Thread(new ThreadStart(() =>
                {
                    //
                    // We want to ignore extra resize events from RDP.
                    // Currently we have no way to know
                    // if RDP calmed down or not because we don't get all the events.
                    //
                    ThreadUtilities.GuaranteedSleep(1000);
                    this.Dispatcher.BeginInvoke(new Action(() => SetToNonFullScreen(ResizeOption.ResizeRdpToFitWindow)));
                }))
                { IsBackground = true };
                t.Start();
            }
            FocusOnIxleTo();
        }

        /// <summary>
        /// Ignored while resizes are muted or when not connected.
        /// </summary>
        private void MainWindowSizeChanged(bool exitSizeMove = false)
        {
            if (m_MainWindowSizeChangedDisabled) return;
            if (ViewModel?.Connected != true) return;
            ShowSizes("MainWindowSizeChanged");
            // Without auto-resize, or before logon, the container only follows the window and the
            // session keeps its size.
            if (ViewModel.Controller?.AutoResizeEnabled != true || !ViewModel.LoggedIn)
            {
                SetToNonFullScreen(ResizeOption.NoResize);
            }
            else
            {
                // With auto-resize, the session is resized only when a drag ends, not on each
                // intermediate SizeChanged.
                if (exitSizeMove)
                    SetToNonFullScreen(ResizeOption.ResizeRdpToFitWindow);
            }
        }

        /// <summary>
        /// Takes over maximize: the current bounds are saved as the restore rect, then the window
        /// goes full screen or snaps back to the session size.
        /// </summary>
        void OnMaximize()
        {
            if (!ViewModel.Connected) return;
            m_RestoreToRect = new Rect(Left, Top, Width, Height);
            var bb = ComputeFullScreenBoundingBox(false);
            var wpw = WpfToPixel(bb.Width);
            var wph = WpfToPixel(bb.Height);
            // Compares the session desktop with the full-screen box in pixels to detect a session
            // already at full-screen size.
            var isAlreadyFullScreen =
                ViewModel.Controller.Client7.DesktopWidth == wpw &&
                ViewModel.Controller.Client7.DesktopHeight == wph;
            // && binds tighter than ||, so full screen is chosen when full screen is allowed and
            // the user is logged in, or when the session already matches the screen size.
            if (ViewModel.CanFullScreen && ViewModel.LoggedIn || isAlreadyFullScreen)
            {
                SetToFullScreen(false);
            }
            else
            {
                SizeToContent = SizeToContent.WidthAndHeight;
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
            }
        }

        /// <summary>
        /// async void so it can await the window search without blocking the UI thread; the code
        /// after await runs back on the UI thread.
        /// </summary>
        private async void RdpSeamlessLaunchRequest(object sender, EventArgs e)
        {
            DebuggingEx.VerboseDebugMessage(nameof(RdpSeamlessLaunchRequest));
            if (ViewModel.Controller.RemoteApplicationMode)
            {
                // The main window is hidden in remote application mode and full screen is used
                // only to start the session.
                Hide();
                SetToFullScreen(true); //just to start RDP session
            }
            if (ViewModel.Controller.BlockScreenShots)
            {
                // The wait for the remote application's window runs off the UI thread.
                await System.Threading.Tasks.Task.Run(BlockScreenShotSeamlessWindow);
                // Repaints the control once affinity has been applied to the remote application
                // window.
                ViewModel?.Controller.RdpAxControl.Refresh();
            }
        }

        enum ExitFullScreenType
        {
            ExitFullScreen,
            ConnectionBarPullDown
        }

        /// <summary>
        /// In remote application mode, a not-displayed notification with display information 0
        /// shows the hidden window, and display information uint.MaxValue hides it again; m_InUAC
        /// keeps the two in alternation.
        /// </summary>
        private void RdpRemoteProgramDisplayed(object sender, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e)
        {
            if (!m_InUAC && ViewModel.Controller.RemoteApplicationMode 
                && !e.vbDisplayed && e.uDisplayInformation == 0)
            {
                DebuggingEx.VerboseDebugMessage("Show UAC");
                m_InUAC = true;
                Show();
            }
            else if (m_InUAC && e.uDisplayInformation == uint.MaxValue)
            {
                DebuggingEx.VerboseDebugMessage("Hide UAC");
                m_InUAC = false;
                Hide();
            }
        }
        private void RdpConnectionBarPullDown(object sender, EventArgs args)
        {
            DoExitFullScreen(ExitFullScreenType.ConnectionBarPullDown);
        }
        private void RdpExitFullScreen(object sender, EventArgs args)
        {
            DoExitFullScreen(ExitFullScreenType.ExitFullScreen);
        }

        /// <summary>
        /// Unless forced, nothing happens when the controller is not in full-screen mode;
        /// size-change handling is muted for the whole switch.
        /// </summary>
        private void DoExitFullScreen(ExitFullScreenType exitMode, bool force = false)
        {
            if (!force && ViewModel.Controller.CurrentScreenMode != MsRdpScreenModeId.FullScreen)
            {
                return;
            }
            using (Traced.Block(nameof(DoExitFullScreen)))
            {
                using (WithMainWindowSizeChangedDisabled())
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Normal;
                    SetWindowLong(WS_THIN_BORDER);
                    SizeToContent = SizeToContent.Manual;
                    // Without saved bounds, an 800 by 600 window is placed at the initial
                    // coordinates, or centered in the current screen's work area for any
                    // coordinate left unset.
                    if (m_RestoreToRect.IsEmpty)
                    {
                        //
                        // Probably not in AutoResize mode
                        // and we missed the maximize event
                        //
                        var bb = CurrentScreenWorkAreaWpf();
                        const double W = 800;
                        const double H = 600;
                        var l = InitialLeft != int.MinValue ? InitialLeft : bb.Left + (bb.Width - W) / 2;
                        var t = InitialTop != int.MinValue ? InitialTop : bb.Top + (bb.Height - H) / 2;
                        m_RestoreToRect = new Rect(l, t, W, H);
                    }
                    Width = m_RestoreToRect.Width;
                    Height = m_RestoreToRect.Height;
                    // A normal exit returns to the saved position; a connection bar pull-down
                    // centers the window horizontally on the mouse with its caption near the
                    // pointer.
                    if (exitMode == ExitFullScreenType.ExitFullScreen)
                    {
                        Left = m_RestoreToRect.Left;
                        Top = m_RestoreToRect.Top;
                    }
                    else
                    {
                        // For example at 150% scaling a mouse x of 1200 pixels gives PixelToWpf
                        // 800, so Left becomes 800 minus half the window width.
                        var mp = Control.MousePosition;
                        Left = PixelToWpf(mp.X) - this.Width / 2;
                        Top = PixelToWpf(mp.Y - SystemInformation.ToolWindowCaptionHeight / 2);
                    }
                    // Auto-resize sessions are resized to the restored window; otherwise only the
                    // container follows.
                    SetToNonFullScreen(ViewModel.Controller.AutoResizeEnabled ?
                        ResizeOption.ResizeRdpToFitWindow
                        : ResizeOption.NoResize, force);
                }
            }
        }

        /// <summary>
        /// Logs the ActiveX control size and then each FrameworkElement from AxContainer up its
        /// parent chain, naming only the first entry.
        /// </summary>
        private void ShowSizes(string msg)
        {
            var p = AxContainer as FrameworkElement;
            var id = "AxContainer";
            DebuggingEx.VerboseDebugMessage($"**** Sizes {msg}");
            DebuggingEx.VerboseDebugMessage($"RdpAxControl {ViewModel.Controller.RdpAxControl.Width} {ViewModel.Controller.RdpAxControl.Height}");
            while (p != null)
            {
                DebuggingEx.VerboseDebugMessage($"{id} {p.Width} {p.Height} - {p.ActualWidth} {p.ActualHeight}");
                p = p.Parent as FrameworkElement;
                id = "";
            }
        }

        /// <summary>
        /// All monitors use the virtual screen; otherwise the initial screen on first connect or
        /// the window's current screen afterwards.
        /// </summary>
        internal Rect ComputeFullScreenBoundingBox(bool isInitialConnect)
        {
            if (!ViewModel.UseAllMonitors)
            {
                if (isInitialConnect)
                {
                    return InitialScreenBoundsWpf();
                }
                return CurrentScreenBoundsWpf();
            }
            else
            {
                return VirtualScreenWpf;
            }
        }

        /// <summary>
        /// The session is resized to the box in pixels before the container and window are resized,
        /// and the controller's full-screen switch comes last, all with size-change handling muted.
        /// </summary>
        private void SetToFullScreen(bool isInitialConnect)
        {
            var bb = ComputeFullScreenBoundingBox(isInitialConnect);

            using (WithMainWindowSizeChangedDisabled())
            {
                SizeToContent = SizeToContent.Manual;
                ViewModel.Controller.ResizeRdpSession(
                    WpfToPixel(bb.Width), WpfToPixel(bb.Height));
                SetAxContainerSize(bb.Width, bb.Height);
                WindowStyle = WindowStyle.None;
                DisableWindowLong(WS_THIN_BORDER);
                Left = bb.Left;
                Top = bb.Top;
                Width = bb.Width;
                Height = bb.Height;
                ViewModel.Controller.GoFullScreen();
            }

            FocusOnIxleTo();
        }

        /// <summary>
        /// Converts WPF units to pixels with the ratio of the primary screen's working-area widths;
        /// at 150% scaling 1920 pixels against 1280 units turns 800 units into 1200 pixels.
        /// </summary>
        static int WpfToPixel(double p)
        {
            return (int)Math.Round(p * Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.WorkArea.Width);
        }

        /// <summary>
        /// Inverse of WpfToPixel, rounded to a whole number of units; at 150% scaling 1200 pixels
        /// become 800.
        /// </summary>
        static double PixelToWpf(double p)
        {
            return (int)Math.Round(p * SystemParameters.WorkArea.Width / Screen.PrimaryScreen.WorkingArea.Width);
        }

        /// <summary>
        /// NoResize sizes the container to the window, ResizeWindowToFitRdp sizes the container to
        /// the session desktop, and ResizeRdpToFitWindow resizes the session to the window.
        /// </summary>
        enum ResizeOption {
            NoResize,
            ResizeWindowToFitRdp,
            ResizeRdpToFitWindow
        }

        /// <summary>
        /// The content's rendered size in WPF units is the starting point for every option.
        /// </summary>
        private void SetToNonFullScreen(ResizeOption resizeOption, bool force = false)
        {
            using (WithMainWindowSizeChangedDisabled())
            {
                var w = (int)(Content as FrameworkElement).RenderSize.Width;
                var h = (int)(Content as FrameworkElement).RenderSize.Height;

                // A session resize is only attempted when logged in and not reconnecting;
                // otherwise it falls back to NoResize.
                if (resizeOption == ResizeOption.ResizeRdpToFitWindow)
                {
                    if (!ViewModel.LoggedIn || ViewModel.Controller.Reconnecting)
                    {
                        resizeOption = ResizeOption.NoResize;
                    }
                }

                if (resizeOption == ResizeOption.ResizeRdpToFitWindow)
                {
                    Debugging.DebugMessage("Resize MainWindow => RdpSession Resize");
                    SizeToContent = SizeToContent.Manual;
                    // Pixel sizes are truncated to what TruncateToRdpSessionIncrement returns,
                    // then converted back to find the window-size excess.
                    int targetWidth = RdpController.TruncateToRdpSessionIncrement(WpfToPixel(w));
                    int targetHeight = RdpController.TruncateToRdpSessionIncrement(WpfToPixel(h));
                    var wc = PixelToWpf(targetWidth);
                    var hc = PixelToWpf(targetHeight);
                    // The window shrinks by the truncated amount so the content exactly matches
                    // the session; if 1003 units truncate to 1000, Width drops by 3.
                    Width -= w - wc;
                    Height -= h - hc;
                    UpdateLayout();
                    ViewModel.Controller.ResizeRdpSession(targetWidth, targetHeight);
                    SetAxContainerSize(wc, hc);
                }
                else if (resizeOption == ResizeOption.NoResize)
                {
                    //
                    // This happens for instance when minimizing/restoring or when in multi-monitor mode
                    //
                    SetAxContainerSize(w, h);
                }
                else
                {
                    // The container takes the session desktop's size; whether the window follows
                    // depends on the SizeToContent mode callers set.
                    SetAxContainerSize(PixelToWpf(ViewModel.Controller.DesktopWidth), PixelToWpf(ViewModel.Controller.DesktopHeight));
                }
                UpdateLayout();
                // The controller's non-full-screen switch and the focus move run while the resize
                // mute is still active.
                ViewModel.Controller.GoNonFullScreen(force);
                FocusOnIxleTo();
            }
        }

        /// <summary>
        /// A zero return from SetWindowDisplayAffinity is treated as failure and raised as an
        /// exception during Window_Loaded.
        /// </summary>
        void BlockScreenShotDesktopWindow()
        {
            if (SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_MONITOR) == WDA_NONE)
            {
                throw new Exception("Failed to block screenshot in desktop");
            }
        }
        /// <summary>
        /// Returns whether display affinity was applied to the given window.
        /// </summary>
        public static bool BlockScreenShotWindow(IntPtr hwndMyWindow)
        {
            // SetWindowDisplayAffinity fails unless the WS_EX_LAYERED flag is removed.
            var p = GetWindowLongPtr(hwndMyWindow, GWL.GWL_EXSTYLE);
            if (((long)p & WS_EX_LAYERED) != 0)
            {
                IntPtr exStyle = (IntPtr)((long)p & ~WS_EX_LAYERED);

                // SetWindowLongPtr will clear the flags which were set by SetLayeredWindowAttributes (which is ok, because SetWindowLongPtr will ignore those flags)
                SetWindowLongPtr(hwndMyWindow, GWL.GWL_EXSTYLE, exStyle);
            }

            if (SetWindowDisplayAffinity(hwndMyWindow, WDA_MONITOR) != WDA_NONE)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Once any RAIL_WINDOW search ends, a timer re-applies the block to every visible window
        /// of this process each second, covering windows that appear later.
        /// </summary>
        void BlockScreenShotSeamlessWindow()
        {
            // Find window handle and remove properties which cause problems with SetWindowDisplayAffinity
            IntPtr hwndMyWindow = IntPtr.Zero;
            // Polls every 500 ms for up to 60 seconds on a thread-pool thread, waiting for the first
            // window of the named class. If none appears, only the timer below applies the block.
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(60))
            {
                hwndMyWindow = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "RAIL_WINDOW", IntPtr.Zero);
                if (hwndMyWindow != IntPtr.Zero)
                {
                    break;
                }
                ThreadUtilities.GuaranteedSleep(500);
            }

            if (hwndMyWindow != IntPtr.Zero)
            {
                BlockScreenShotWindow(hwndMyWindow);
            }
            // Only the first call creates the timer, so repeated launch requests do not start more
            // timers.
            if(m_BlockScreenShotSeamlessTimer == null)
            m_BlockScreenShotSeamlessTimer = new System.Threading.Timer((state) =>
            {
                BlockScreenShotOnAllSeamlessWindows();
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Collects the top-level windows of every thread in the process; EnumThreadWindows calls
        /// the lambda once for each window of a thread.
        /// </summary>
        private static IEnumerable<IntPtr> EnumerateProcessWindowHandles(int processId)
        {
            var handles = new List<IntPtr>();

            using (Process process = Process.GetProcessById(processId))
                foreach (ProcessThread thread in process.Threads)
                    EnumThreadWindows(thread.Id,
                       (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);

            return handles;
        }

        /// <summary>
        /// Runs on a timer thread-pool thread and applies the block to each visible window this
        /// process owns.
        /// </summary>
        private void BlockScreenShotOnAllSeamlessWindows()
        {
            using (var pid = Process.GetCurrentProcess())
            {
                var al = EnumerateProcessWindowHandles(pid.Id);
                foreach (var hld in al)
                {
                    if (IsVisibleWindows(hld))
                    {
                        BlockScreenShotWindow(hld);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the window's style and tests the WS_VISIBLE bit.
        /// </summary>
        private bool IsVisibleWindows(IntPtr windowsHandle)
        {
            if ((((long)GetWindowLongPtr(windowsHandle, GWL.GWL_STYLE) & WS_VISIBLE) != 0))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Only a disposing call releases the timer; the finalizer path leaves it alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_BlockScreenShotSeamlessTimer?.Dispose();
                m_BlockScreenShotSeamlessTimer = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Passes false, so finalization releases nothing.
        /// </summary>
        ~MainWindow()
        {
            Dispose(false);
        }
    }
}
