namespace Lorsalia.Utilities.Generic
{
    public static class ActiveDirectoryHelper
    {
        /// <summary>
        /// The domain of a user principal name ("bob@corp.com" gives "corp.com"); null when there
        /// is no '@'.
        /// </summary>
        public static string GetDomainName(string userPrincipalName)
        {
            int at = userPrincipalName?.LastIndexOf('@') ?? -1;
            return at < 0 ? null : userPrincipalName.Substring(at + 1);
        }

        /// <summary>
        /// The user part of a user principal name ("bob@corp.com" gives "bob"); the whole text when
        /// there is no '@'.
        /// </summary>
        public static string GetUserName(string userPrincipalName)
        {
            int at = userPrincipalName?.LastIndexOf('@') ?? -1;
            return at < 0 ? userPrincipalName : userPrincipalName.Substring(0, at);
        }
    }
}
