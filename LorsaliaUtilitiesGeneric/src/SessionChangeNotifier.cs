/*
 * A hidden Windows Forms window that registers for terminal server session-change notifications
 * once its handle exists, wakes a waiting thread through a ManualResetEvent, and forwards each
 * session-change message to the TerminalServerInfoWindows object. Closing the window unregisters
 * it. A registration failure is stored, not thrown.
 */
using System;
using System.Threading;
using Lorsalia.Network.Sessions;

namespace Lorsalia.Utilities.Generic{
    class SessionChangeNotifier : System.Windows.Forms.Form
    {
        private System.Threading.ManualResetEvent m_creationEvent = null;

        private TerminalServerInfoWindows m_ts = null;

        /// <summary>
        /// Set on the window's thread when registration throws, and readable once the creation
        /// event is signalled.
        /// </summary>
        internal Exception m_RegistrationException = null;

        SessionChangeNotifier mInstance = null;

        public const int WM_WTSSESSION_CHANGE = 0x2B1;
        public SessionChangeNotifier(TerminalServerInfoWindows ts, ManualResetEvent creationEvent){
            m_creationEvent = creationEvent;
            m_ts = ts;
        }

        protected override void SetVisibleCore(bool value){
            if (mInstance == null)
            {
                CreateHandle();
            }
            mInstance = this;
            // Forcing false keeps the form hidden, while CreateHandle above still gives it a
            // handle for messages.
            value = false;
            base.SetVisibleCore(value);
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x0001 && m_creationEvent != null){
                try
                {                    
                    m_ts.WTSRegisterSessionNotificationEx(this.Handle);
                }
                catch (Exception ex){
                    m_RegistrationException = ex;
                }
                this.m_creationEvent.Set();
                // Clearing the event makes this branch run at most once, so registration and Set
                // happen once.
                this.m_creationEvent = null;
            }
            // If it's a session notification, which is denoted by message code WM_WTSSESSION_CHANGE,
            // process the notification.
            else if (m.Msg == WM_WTSSESSION_CHANGE){
                // WParam is cast to the change kind and LParam passed as an int.
                m_ts.OnNotify((SessionChangeEvents)m.WParam.ToInt32(), m.LParam.ToInt32());                
            }
            base.WndProc(ref m);
        }


        protected override void OnClosed(EventArgs e){
            m_ts.WTSUnRegisterSessionNotificationEx(this.Handle);
            
            base.OnClosed(e);
        }
    }
}
