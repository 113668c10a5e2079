using System;
using System.ComponentModel;

namespace Lorsalia.Utilities.Generic
{
    public static class EnvironmentVariableUtils
    {
        /// <summary>
        /// The environment variable's value parsed to the type of defaultValue; defaultValue when
        /// the variable is unset or does not parse. A bool also accepts a number (non-zero is true),
        /// so a numeric variable can be read as a switch. With expandVariables set, %NAME%
        /// references in the value are expanded first.
        /// </summary>
        public static T GetSystemEnvironmentVariable<T>(string name, T defaultValue, bool expandVariables = false)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value == null)
            {
                return defaultValue;
            }
            if (expandVariables)
            {
                value = Environment.ExpandEnvironmentVariables(value);
            }
            value = value.Trim();
            if (typeof(T) == typeof(bool) && long.TryParse(value, out long number))
            {
                return (T)(object)(number != 0);
            }
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
