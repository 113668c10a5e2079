using System;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    public static class ReflectionUtilities2
    {
        /// <summary>
        /// The version of the running program (its entry assembly), all four parts with
        /// includeBuild, else Major.Minor. Where there is no entry assembly (e.g. in a designer)
        /// the given fallback version is used, or this library's version when none is given.
        /// </summary>
        public static string GetProductVersion(bool includeBuild, Version fallback = null)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            Version version = entry?.GetName().Version ?? fallback ?? typeof(ReflectionUtilities2).Assembly.GetName().Version;
            return includeBuild ? version.ToString() : version.ToString(2);
        }
    }
}
