using System;

namespace Lorsalia.Utilities.Generic
{
    public static class SystemInformationEx
    {
        /// <summary>
        /// The running system's version (Environment.OSVersion; under Mono the kernel's): only
        /// Major.Minor, or all of it with includeBuild.
        /// </summary>
        public static Version OsVersion(bool includeBuild)
        {
            Version version = Environment.OSVersion.Version;
            return includeBuild ? version : new Version(version.Major, version.Minor);
        }
    }
}
