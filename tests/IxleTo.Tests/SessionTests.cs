/*
 * Checks the session-change notifier and the session log under Mono. Start fails to register, yet
 * the notifier window keeps running, so the first test fetches that private form and delivers a
 * lock message to it on its own thread. SessionChanged must then report the event and session id
 * carried in the message. The log tests find their own lines by a fresh GUID and check the
 * timestamp prefix and that text without arguments isn't formatted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lorsalia.Network.Sessions;
using Lorsalia.RdpWebConnector.OtherAdmin;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class SessionTests
    {
        [Fact]
        public void NotifierReportsItsFailedRegistrationAndRaisesTheSessionChangesSentToIt()
        {
            var sessions = new TerminalServerInfoWindows();
            // Starting from 0 lets the assertions show that the handler actually ran.
            SessionChangeEvents change = 0;
            int sessionId = 0;
            sessions.SessionChanged += (c, id) => { change = c; sessionId = id; };
            // Mono has no wtsapi32: the window runs, unregistered.
            Assert.Throws<DllNotFoundException>(() => sessions.Start());
            try
            {
                var notifier = (Form)typeof(TerminalServerInfoWindows).GetField("m_Notifier", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sessions);
                // What the system sends on a lock, through Mono's internal SendMessage on the window's own thread.
                MethodInfo send = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")
                    .GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m => m.Name == "SendMessage" && m.GetParameters().Length == 4);
                // XplatUI's SendMessage takes the message as an enum, so the constant is converted
                // to that parameter's type.
                object message = Enum.ToObject(send.GetParameters()[1].ParameterType, SessionChangeNotifier.WM_WTSSESSION_CHANGE);
                // The event goes in wParam and session id 3 in lParam. Invoke waits for the
                // window's thread, so the handler has run before Stop.
                notifier.Invoke(new Action(() => send.Invoke(null, new object[] { notifier.Handle, message, (IntPtr)SessionChangeEvents.WTS_SESSION_LOCK, (IntPtr)3 })));
            }
            finally
            {
                sessions.Stop();
            }
            Assert.Equal(SessionChangeEvents.WTS_SESSION_LOCK, change);
            Assert.Equal(3, sessionId);
        }

        [Fact]
        public void LogAppendsTimestampedLinesToTheSessionLog()
        {
            // The log file keeps lines from other runs and tests, so only lines carrying this GUID
            // are counted.
            string id = Guid.NewGuid().ToString();
            RdpWcLog.Log("{0} connecting to {1}:{2}", id, "host", 3389);
            RdpWcLog.Log("{0} connected", id);
            string[] lines = File.ReadAllLines(RdpWcUtils.SessionLogFileFullName).Where(l => l.Contains(id)).ToArray();
            Assert.Equal(2, lines.Length);
            // Each line starts with a time to the millisecond, then a space, then the formatted
            // message.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} " + id + " connecting to host:3389$", lines[0]);
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} " + id + " connected$", lines[1]);
        }

        [Fact]
        public void LogWritesTextWithBracesAndNoArgumentsAsIs()
        {
            // With no arguments, "{0}" and the braced GUID must be written unchanged rather than
            // formatted.
            string text = "{" + Guid.NewGuid() + "} {0}";
            RdpWcLog.Log(text);
            Assert.Contains(File.ReadAllLines(RdpWcLog.LogFile), l => l.EndsWith(" " + text));
        }
    }
}
