namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Win32 window message numbers.
    /// </summary>
    public enum WindowMessage
    {
        WM_MOUSEACTIVATE = 0x0021,
        WM_NCLBUTTONDBLCLK = 0x00A3,
        WM_SYSCOMMAND = 0x0112,
        WM_EXITSIZEMOVE = 0x0232
    }
}
