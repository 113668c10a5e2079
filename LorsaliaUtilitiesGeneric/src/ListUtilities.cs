using System.Collections.Generic;

namespace Lorsalia.Utilities.Generic
{
    public static class ListUtilities
    {
        /// <summary>
        /// The items joined with ", "; null gives "".
        /// </summary>
        public static string CslString<T>(this IEnumerable<T> items)
        {
            return items == null ? "" : string.Join(", ", items);
        }

        /// <summary>
        /// The items joined with the separator; null gives "".
        /// </summary>
        public static string ConcatenateToString(IEnumerable<string> items, string separator)
        {
            return items == null ? "" : string.Join(separator, items);
        }
    }
}
