using System.Diagnostics;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Debug lines go to System.Diagnostics.Trace.
    /// </summary>
    public static class Debugging
    {
        /// <summary>
        /// The text is formatted only when arguments are given, so text holding braces and no
        /// arguments is written as it is.
        /// </summary>
        public static void DebugMessage(string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args));
        }

        internal static string Format(string format, object[] args)
        {
            return args != null && args.Length > 0 ? string.Format(format, args) : format;
        }
    }
}
