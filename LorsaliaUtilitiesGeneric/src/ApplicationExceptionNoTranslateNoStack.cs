namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// An ApplicationExceptionNoStack whose message is shown as it is, untranslated.
    /// </summary>
    public class ApplicationExceptionNoTranslateNoStack : ApplicationExceptionNoStack
    {
        public ApplicationExceptionNoTranslateNoStack(string message)
            : base(message)
        {
        }
    }
}
