using System.Diagnostics;
using System.Threading;

namespace Lorsalia.Utilities.Generic
{
    public static class ThreadUtilities
    {
        /// <summary>
        /// Sleeps the whole time: an interrupt of the thread does not end the sleep early.
        /// </summary>
        public static void GuaranteedSleep(int milliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            long remaining;
            while ((remaining = milliseconds - stopwatch.ElapsedMilliseconds) > 0)
            {
                try
                {
                    Thread.Sleep((int)remaining);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }
    }
}
