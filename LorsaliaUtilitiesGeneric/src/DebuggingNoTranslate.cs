using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Assertions that stay in release builds. The message is used as it is, untranslated.
    /// </summary>
    public static class DebuggingNoTranslate
    {
        /// <summary>
        /// A false condition throws an exception whose stack trace is kept for the error log.
        /// </summary>
        public static void AlwaysAssert(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// A false condition throws an exception that is shown to the user by its message alone.
        /// </summary>
        public static void AlwaysAssertNoStack(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationExceptionNoTranslateNoStack(message);
            }
        }
    }
}
