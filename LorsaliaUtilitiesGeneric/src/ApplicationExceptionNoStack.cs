using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// An error meant for the user, told by its message alone: neither StackTrace nor ToString
    /// carries a stack, and App.ShowException writes no stack log for it.
    /// </summary>
    public class ApplicationExceptionNoStack : ApplicationException
    {
        public ApplicationExceptionNoStack(string message)
            : base(message)
        {
        }

        public override string StackTrace => null;

        public override string ToString()
        {
            return GetType().FullName + ": " + Message;
        }
    }
}
