namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Win32 WM_SYSCOMMAND commands (the wParam of the message).
    /// </summary>
    public enum WindowSubCommands
    {
        SC_SIZE = 0xF000,
        SC_MOVE = 0xF010,
        SC_MINIMIZE = 0xF020,
        SC_MAXIMIZE = 0xF030,
        SC_CLOSE = 0xF060,
        SC_RESTORE = 0xF120
    }
}
