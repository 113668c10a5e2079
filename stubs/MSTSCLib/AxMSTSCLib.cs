// Stand-in for the Windows Remote Desktop ActiveX control (mstscax): the AxHost wrappers with
// their events, event-args classes and delegates. Written from the callers only; it speaks no
// RDP. There is no ActiveX window: CreateHandle creates none, and GetOcx returns the managed
// client object (MSTSCLib.MsRdpClient*NotSafeForScripting). What only the server causes is
// raised through the public Raise... methods, which a test or a try calls in the server's place.

using System;
using System.Windows.Forms;
using MSTSCLib;

namespace AxMSTSCLib;

#region Event args and delegates

public class IMsTscAxEvents_OnAutoReconnectingEvent
{
    public int disconnectReason;
    public int attemptCount;

    public IMsTscAxEvents_OnAutoReconnectingEvent(int disconnectReason, int attemptCount)
    {
        this.disconnectReason = disconnectReason;
        this.attemptCount = attemptCount;
    }
}

public class IMsTscAxEvents_OnAutoReconnecting2Event
{
    public int disconnectReason;
    public bool networkAvailable;
    public int attemptCount;

    public IMsTscAxEvents_OnAutoReconnecting2Event(int disconnectReason, bool networkAvailable, int attemptCount)
    {
        this.disconnectReason = disconnectReason;
        this.networkAvailable = networkAvailable;
        this.attemptCount = attemptCount;
    }
}

public class IMsTscAxEvents_OnChannelReceivedDataEvent
{
    public string chanName;
    public string data;

    public IMsTscAxEvents_OnChannelReceivedDataEvent(string chanName, string data)
    {
        this.chanName = chanName;
        this.data = data;
    }
}

public class IMsTscAxEvents_OnConfirmCloseEvent
{
}

public class IMsTscAxEvents_OnDisconnectedEvent
{
    public int discReason;

    public IMsTscAxEvents_OnDisconnectedEvent(int discReason)
    {
        this.discReason = discReason;
    }
}

public class IMsTscAxEvents_OnFatalErrorEvent
{
    public int errorCode;
}

public class IMsTscAxEvents_OnFocusReleasedEvent
{
    public int iDirection;
}

public class IMsTscAxEvents_OnLogonErrorEvent
{
    public int lError;

    public IMsTscAxEvents_OnLogonErrorEvent(int lError)
    {
        this.lError = lError;
    }
}

public class IMsTscAxEvents_OnMouseInputModeChangedEvent
{
    public bool fMouseModeRelative;
}

public class IMsTscAxEvents_OnNetworkStatusChangedEvent
{
    public uint qualityLevel;
    public int bandwidth;
    public int rtt;
}

public class IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent
{
    public int width;
    public int height;

    public IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent(int width, int height)
    {
        this.width = width;
        this.height = height;
    }
}

public class IMsTscAxEvents_OnRemoteProgramDisplayedEvent
{
    public bool vbDisplayed;
    public uint uDisplayInformation;

    public IMsTscAxEvents_OnRemoteProgramDisplayedEvent(bool vbDisplayed, uint uDisplayInformation)
    {
        this.vbDisplayed = vbDisplayed;
        this.uDisplayInformation = uDisplayInformation;
    }
}

public class IMsTscAxEvents_OnRemoteProgramResultEvent
{
    public string bstrRemoteProgram;
    public RemoteProgramResult lError;
    public bool vbIsExecutable;

    public IMsTscAxEvents_OnRemoteProgramResultEvent(string bstrRemoteProgram, RemoteProgramResult lError, bool vbIsExecutable)
    {
        this.bstrRemoteProgram = bstrRemoteProgram;
        this.lError = lError;
        this.vbIsExecutable = vbIsExecutable;
    }
}

public class IMsTscAxEvents_OnRemoteWindowDisplayedEvent
{
    public bool vbDisplayed;
    public _RemotableHandle hwnd;
    public int windowAttribute;
}

public class IMsTscAxEvents_OnServiceMessageReceivedEvent
{
    public string serviceMessage;
}

public class IMsTscAxEvents_OnUserNameAcquiredEvent
{
    public string bstrUserName;
}

public class IMsTscAxEvents_OnWarningEvent
{
    public int warningCode;
}

// The callers' handlers for OnAutoReconnecting and OnConfirmClose return a value, so these two
// delegates do too.
public delegate AutoReconnectContinueState IMsTscAxEvents_OnAutoReconnectingEventHandler(object sender, IMsTscAxEvents_OnAutoReconnectingEvent e);
public delegate void IMsTscAxEvents_OnAutoReconnecting2EventHandler(object sender, IMsTscAxEvents_OnAutoReconnecting2Event e);
public delegate void IMsTscAxEvents_OnChannelReceivedDataEventHandler(object sender, IMsTscAxEvents_OnChannelReceivedDataEvent e);
public delegate bool IMsTscAxEvents_OnConfirmCloseEventHandler(object sender, IMsTscAxEvents_OnConfirmCloseEvent e);
public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);
public delegate void IMsTscAxEvents_OnFatalErrorEventHandler(object sender, IMsTscAxEvents_OnFatalErrorEvent e);
public delegate void IMsTscAxEvents_OnFocusReleasedEventHandler(object sender, IMsTscAxEvents_OnFocusReleasedEvent e);
public delegate void IMsTscAxEvents_OnLogonErrorEventHandler(object sender, IMsTscAxEvents_OnLogonErrorEvent e);
public delegate void IMsTscAxEvents_OnMouseInputModeChangedEventHandler(object sender, IMsTscAxEvents_OnMouseInputModeChangedEvent e);
public delegate void IMsTscAxEvents_OnNetworkStatusChangedEventHandler(object sender, IMsTscAxEvents_OnNetworkStatusChangedEvent e);
public delegate void IMsTscAxEvents_OnRemoteDesktopSizeChangeEventHandler(object sender, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e);
public delegate void IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler(object sender, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e);
public delegate void IMsTscAxEvents_OnRemoteProgramResultEventHandler(object sender, IMsTscAxEvents_OnRemoteProgramResultEvent e);
public delegate void IMsTscAxEvents_OnRemoteWindowDisplayedEventHandler(object sender, IMsTscAxEvents_OnRemoteWindowDisplayedEvent e);
public delegate void IMsTscAxEvents_OnServiceMessageReceivedEventHandler(object sender, IMsTscAxEvents_OnServiceMessageReceivedEvent e);
public delegate void IMsTscAxEvents_OnUserNameAcquiredEventHandler(object sender, IMsTscAxEvents_OnUserNameAcquiredEvent e);
public delegate void IMsTscAxEvents_OnWarningEventHandler(object sender, IMsTscAxEvents_OnWarningEvent e);

#endregion

/// <summary>
/// What the three AxMsRdpClient*NotSafeForScripting classes share. Events are raised on the
/// thread of the nearest control (this or a parent) that has a window handle, through
/// BeginInvoke; when there is none (e.g. in a test), they are raised directly on the calling
/// thread, which for connection events is a thread-pool thread.
/// </summary>
public abstract class AxMsRdpClientNotSafeForScriptingBase : AxHost
{
    protected AxMsRdpClientNotSafeForScriptingBase() : base("4eb2f086-c818-447e-b32c-c51ce2b30d31")
    {
    }

    /// <summary>The client object that GetOcx returns; set by the derived class.</summary>
    protected MsRdpClient7NotSafeForScripting m_Client;

    /// <summary>
    /// This hides AxHost.GetOcx rather than overriding it, because that method is not virtual. A
    /// call made through this type or a derived type gets the managed client. A call made through
    /// an AxHost reference runs AxHost's own method instead.
    /// </summary>
    public new object GetOcx()
    {
        return m_Client;
    }

    /// <summary>There is no ActiveX control to create a window for (Mono's AxHost would throw).</summary>
    protected override void CreateHandle()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_Client.EndConnection(m_Client.Connection, 1, ExtendedDisconnectReasonCode.exDiscReasonNoInfo, raise: false);
        }
        base.Dispose(disposing);
    }

    #region Events

    /// <summary>
    /// Only the events that have a Raise method in this class ever fire in this stub. The others,
    /// such as OnFatalError, OnWarning, OnRequestGoFullScreen and OnUserNameAcquired, are never
    /// raised, whereas the real control raises them when the session gives cause.
    /// </summary>
    public event EventHandler OnAutoReconnected;
    public event IMsTscAxEvents_OnAutoReconnectingEventHandler OnAutoReconnecting;
    public event IMsTscAxEvents_OnAutoReconnecting2EventHandler OnAutoReconnecting2;
    public event IMsTscAxEvents_OnChannelReceivedDataEventHandler OnChannelReceivedData;
    public event IMsTscAxEvents_OnConfirmCloseEventHandler OnConfirmClose;
    public event EventHandler OnConnected;
    public event EventHandler OnConnecting;
    public event EventHandler OnConnectionBarPullDown;
    public event EventHandler OnDevicesButtonPressed;
    public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;
    public event EventHandler OnEnterFullScreenMode;
    public event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;
    public event IMsTscAxEvents_OnFocusReleasedEventHandler OnFocusReleased;
    public event EventHandler OnIdleTimeoutNotification;
    public event EventHandler OnLeaveFullScreenMode;
    public event EventHandler OnLoginComplete;
    public event IMsTscAxEvents_OnLogonErrorEventHandler OnLogonError;
    public event IMsTscAxEvents_OnMouseInputModeChangedEventHandler OnMouseInputModeChanged;
    public event IMsTscAxEvents_OnNetworkStatusChangedEventHandler OnNetworkStatusChanged;
    public event IMsTscAxEvents_OnRemoteDesktopSizeChangeEventHandler OnRemoteDesktopSizeChange;
    public event IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler OnRemoteProgramDisplayed;
    public event IMsTscAxEvents_OnRemoteProgramResultEventHandler OnRemoteProgramResult;
    public event IMsTscAxEvents_OnRemoteWindowDisplayedEventHandler OnRemoteWindowDisplayed;
    public event EventHandler OnRequestContainerMinimize;
    public event EventHandler OnRequestGoFullScreen;
    public event EventHandler OnRequestLeaveFullScreen;
    public event IMsTscAxEvents_OnServiceMessageReceivedEventHandler OnServiceMessageReceived;
    public event IMsTscAxEvents_OnUserNameAcquiredEventHandler OnUserNameAcquired;
    public event IMsTscAxEvents_OnWarningEventHandler OnWarning;
    public event EventHandler OnAuthenticationWarningDisplayed;
    public event EventHandler OnAuthenticationWarningDismissed;

    #endregion

    private void Raise(Action raise)
    {
        Control marshaler = this;
        while (marshaler != null && !marshaler.IsHandleCreated)
        {
            marshaler = marshaler.Parent;
        }
        if (marshaler != null)
        {
            marshaler.BeginInvoke(raise);
        }
        else
        {
            raise();
        }
    }

    internal void RaiseConnecting()
    {
        Raise(() => OnConnecting?.Invoke(this, EventArgs.Empty));
    }

    internal void RaiseConnected()
    {
        Raise(() => OnConnected?.Invoke(this, EventArgs.Empty));
    }

    internal void RaiseDisconnected(int discReason)
    {
        Raise(() => OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(discReason)));
    }

    #region What the server causes

    public void RaiseChannelReceivedData(string chanName, string data)
    {
        Raise(() => OnChannelReceivedData?.Invoke(this, new IMsTscAxEvents_OnChannelReceivedDataEvent(chanName, data)));
    }

    public void RaiseLoginComplete()
    {
        Raise(() => OnLoginComplete?.Invoke(this, EventArgs.Empty));
    }

    public void RaiseLogonError(int lError)
    {
        Raise(() => OnLogonError?.Invoke(this, new IMsTscAxEvents_OnLogonErrorEvent(lError)));
    }

    public void RaiseRemoteProgramDisplayed(bool vbDisplayed, uint uDisplayInformation)
    {
        Raise(() => OnRemoteProgramDisplayed?.Invoke(this, new IMsTscAxEvents_OnRemoteProgramDisplayedEvent(vbDisplayed, uDisplayInformation)));
    }

    public void RaiseRemoteProgramResult(string bstrRemoteProgram, RemoteProgramResult lError, bool vbIsExecutable)
    {
        Raise(() => OnRemoteProgramResult?.Invoke(this, new IMsTscAxEvents_OnRemoteProgramResultEvent(bstrRemoteProgram, lError, vbIsExecutable)));
    }

    public void RaiseRemoteDesktopSizeChange(int width, int height)
    {
        Raise(() => OnRemoteDesktopSizeChange?.Invoke(this, new IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent(width, height)));
    }

    public void RaiseAutoReconnecting(int disconnectReason, int attemptCount)
    {
        Raise(() => OnAutoReconnecting?.Invoke(this, new IMsTscAxEvents_OnAutoReconnectingEvent(disconnectReason, attemptCount)));
    }

    public void RaiseAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount)
    {
        Raise(() => OnAutoReconnecting2?.Invoke(this, new IMsTscAxEvents_OnAutoReconnecting2Event(disconnectReason, networkAvailable, attemptCount)));
    }

    public void RaiseAutoReconnected()
    {
        Raise(() => OnAutoReconnected?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// The server ends the session: closes the connection, sets ExtendedDisconnectReason and
    /// raises OnDisconnected with discReason (e.g. 3 by server, 2 by the remote user). Does
    /// nothing while not connected.
    /// </summary>
    public void RaiseDisconnectedByServer(int discReason, ExtendedDisconnectReasonCode ext)
    {
        m_Client.EndConnection(m_Client.Connection, discReason, ext);
    }

    #endregion

    /// <summary>
    /// Asks the container through OnConfirmClose (on the calling thread) while connected, and
    /// disconnects when it allows the close.
    /// </summary>
    protected void RequestCloseCore()
    {
        if (m_Client.Connected != 0 && (OnConfirmClose?.Invoke(this, new IMsTscAxEvents_OnConfirmCloseEvent()) ?? true))
        {
            m_Client.Disconnect();
        }
    }
}

/// <summary>
/// Unlike the real 7 and 8 wrappers, which expose the control's Disconnect, this class and the 8
/// class offer none. Their callers reach Disconnect through the client object that GetOcx returns.
/// </summary>
public class AxMsRdpClient7NotSafeForScripting : AxMsRdpClientNotSafeForScriptingBase
{
    public AxMsRdpClient7NotSafeForScripting()
    {
        m_Client = new MsRdpClient7NotSafeForScripting(this);
    }
}

public class AxMsRdpClient8NotSafeForScripting : AxMsRdpClientNotSafeForScriptingBase
{
    public AxMsRdpClient8NotSafeForScripting()
    {
        m_Client = new MsRdpClient8NotSafeForScripting(this);
    }
}

public class AxMsRdpClient9NotSafeForScripting : AxMsRdpClientNotSafeForScriptingBase
{
    public AxMsRdpClient9NotSafeForScripting()
    {
        m_Client = new MsRdpClient9NotSafeForScripting(this);
    }

    /// <summary>
    /// This returns nothing in this stub, whereas the real control's RequestClose returns a
    /// ControlCloseStatus.
    /// </summary>
    public void RequestClose()
    {
        RequestCloseCore();
    }

    public void Disconnect()
    {
        m_Client.Disconnect();
    }
}
