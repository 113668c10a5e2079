using System.ComponentModel;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    public static class EnumUtilities
    {
        /// <summary>
        /// The text of the value's [Description] attribute. Without one, the value's name is given,
        /// or null when nullIfNoDescription is set (callers then fall back to their own text).
        /// </summary>
        public static string GetDescription<T>(this T value, bool nullIfNoDescription = false)
        {
            if (value == null)
            {
                return null;
            }
            string name = value.ToString();
            DescriptionAttribute attribute = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>();
            if (attribute != null)
            {
                return attribute.Description;
            }
            return nullIfNoDescription ? null : name;
        }
    }
}
