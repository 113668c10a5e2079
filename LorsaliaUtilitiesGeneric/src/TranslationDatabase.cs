using System;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    public static class TranslationDatabase
    {
        /// <summary>
        /// The messages of the exception and its inner exceptions, one line each. With
        /// renderStackTrace each line also names the exception type and is followed by its stack
        /// trace (none for an ApplicationExceptionNoStack). No translations are held here, so
        /// messages are given as they are whatever context and cultureName say.
        /// </summary>
        public static string Render(Exception ex, object context = null, string cultureName = null, bool renderStackTrace = false)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (renderStackTrace)
                {
                    sb.Append(e.GetType().FullName).Append(": ");
                }
                sb.AppendLine(e.Message);
                if (renderStackTrace && e.StackTrace != null)
                {
                    sb.AppendLine(e.StackTrace);
                }
            }
            return sb.ToString();
        }
    }
}
