using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Lorsalia.Utilities.Generic;

namespace Lorsalia.Network.Sessions
{
    /// <summary>
    /// Reports the session changes of this session (connect, lock, logoff, ...). Start runs a hidden
    /// SessionChangeNotifier window with its own message loop on a thread of its own and registers
    /// it with wtsapi32; SessionChanged is raised on that thread for each WM_WTSSESSION_CHANGE.
    /// </summary>
    public class TerminalServerInfoWindows
    {
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int NOTIFY_FOR_THIS_SESSION = 0;

        [DllImport("wtsapi32.dll", EntryPoint = "WTSRegisterSessionNotificationEx", SetLastError = true)]
        private static extern bool RegisterSessionNotificationEx(IntPtr hServer, IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSUnRegisterSessionNotificationEx", SetLastError = true)]
        private static extern bool UnRegisterSessionNotificationEx(IntPtr hServer, IntPtr hWnd);

        private SessionChangeNotifier m_Notifier;

        private Thread m_Thread;

        private bool m_Registered;

        /// <summary>
        /// The kind of change and the id of the session it concerns.
        /// </summary>
        public event Action<SessionChangeEvents, int> SessionChanged;

        /// <summary>
        /// Starts the notifier window and waits until it exists. When the registration failed, its
        /// exception is thrown here; the window still runs then (it receives no session changes
        /// from the system) and Stop ends it.
        /// </summary>
        public void Start()
        {
            using (ManualResetEvent creationEvent = new ManualResetEvent(false))
            {
                m_Notifier = new SessionChangeNotifier(this, creationEvent);
                m_Thread = new Thread(() => Application.Run(m_Notifier))
                {
                    Name = "SessionChangeNotifier",
                    IsBackground = true
                };
                m_Thread.SetApartmentState(ApartmentState.STA);
                m_Thread.Start();
                creationEvent.WaitOne();
            }
            if (m_Notifier.m_RegistrationException != null)
            {
                throw m_Notifier.m_RegistrationException;
            }
        }

        /// <summary>
        /// Closes the notifier window, which unregisters it, and waits for its thread to end.
        /// </summary>
        public void Stop()
        {
            if (m_Notifier == null)
            {
                return;
            }
            m_Notifier.Invoke(new Action(m_Notifier.Close));
            m_Thread.Join();
            m_Notifier = null;
            m_Thread = null;
        }

        internal void WTSRegisterSessionNotificationEx(IntPtr hWnd)
        {
            if (!RegisterSessionNotificationEx(WTS_CURRENT_SERVER_HANDLE, hWnd, NOTIFY_FOR_THIS_SESSION))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            m_Registered = true;
        }

        /// <summary>
        /// Unregisters the window if its registration succeeded.
        /// </summary>
        internal void WTSUnRegisterSessionNotificationEx(IntPtr hWnd)
        {
            if (m_Registered)
            {
                UnRegisterSessionNotificationEx(WTS_CURRENT_SERVER_HANDLE, hWnd);
                m_Registered = false;
            }
        }

        internal void OnNotify(SessionChangeEvents changeEvent, int sessionId)
        {
            SessionChanged?.Invoke(changeEvent, sessionId);
        }
    }
}
