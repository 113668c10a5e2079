/*
 * Passes debug lines to Debugging.DebugMessage, so they share its Trace output and its rule of
 * formatting only when arguments are given; verbose lines also need a switch.
 */
namespace Lorsalia.Utilities.Generic
{
    public static class DebuggingEx
    {
        /// <summary>
        /// While this is off, VerboseDebugMessage writes nothing.
        /// </summary>
        public static bool VerboseDebugging { get; set; }

        public static void DebugMessage(string format, params object[] args)
        {
            Debugging.DebugMessage(format, args);
        }

        public static void VerboseDebugMessage(string format, params object[] args)
        {
            // The switch is checked on each call, so changing it takes effect from the next
            // message.
            if (VerboseDebugging)
            {
                Debugging.DebugMessage(format, args);
            }
        }
    }
}
