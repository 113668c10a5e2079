using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Expiration time and signatures of a blaze file.
    /// The expiration time is written as seconds since 1970-01-01 UTC (decimal). Both signatures
    /// are HMAC-SHA256 with the secret over the fields joined with '\n' (null as empty):
    /// v1 over user name, full address, alternate shell and expiration, as base64;
    /// v2 over version, share code, user name, full address, alternate shell and expiration, as
    /// lowercase hexadecimal.
    /// </summary>
    public static class ConnectAccessSharedUtils
    {
        private const string Secret = "<blaze-sign-key>";

        /// <summary>
        /// The UTC time the expiration text names; DateTime.MinValue (already expired) when it is
        /// missing or not a number.
        /// </summary>
        public static DateTime BlazeSignDateDecode(string expirationTime)
        {
            if (!long.TryParse(expirationTime, NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds)
                || seconds < 0 || seconds > 253402300799L)
            {
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }

        /// <summary>
        /// The two signature forms of the fields: Item1 is v1, Item2 is v2 (see the class).
        /// </summary>
        public static Tuple<string, string> BlazeSign(string version, string shareCode, string userName, string fullAddress, string alternateShell, DateTime expiration)
        {
            string expirationText = new DateTimeOffset(DateTime.SpecifyKind(expiration, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            byte[] v1 = Sign(userName, fullAddress, alternateShell, expirationText);
            byte[] v2 = Sign(version, shareCode, userName, fullAddress, alternateShell, expirationText);
            return Tuple.Create(Convert.ToBase64String(v1), BitConverter.ToString(v2).Replace("-", "").ToLowerInvariant());
        }

        private static byte[] Sign(params string[] fields)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", fields)));
            }
        }
    }
}
