/*
 * Brackets a named block with debug messages: the TracedBlock that Block returns sends "Begin
 * name" through Message when it is made and "End name" on Dispose, so a using statement logs both
 * ends of the block.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    public static class Traced
    {
        /// <summary>
        /// Logs the start of the block now and its end when the result is disposed.
        /// </summary>
        public static IDisposable Block(string name)
        {
            return new TracedBlock(name);
        }

        public static void Message(string message)
        {
            // Every trace line, Begin and End included, goes through this one call.
            Debugging.DebugMessage(message);
        }

        private sealed class TracedBlock : IDisposable
        {
            private readonly string m_Name;

            private bool m_Disposed;

            public TracedBlock(string name)
            {
                m_Name = name;
                Message("Begin " + m_Name);
            }

            public void Dispose()
            {
                // Repeated Dispose calls log End only once.
                if (!m_Disposed)
                {
                    m_Disposed = true;
                    Message("End " + m_Name);
                }
            }
        }
    }
}
