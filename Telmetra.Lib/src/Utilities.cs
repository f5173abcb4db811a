using System;
using Microsoft.Win32;

namespace Telmetra.Lib
{
    /// <summary>
    /// Times are seconds since the Unix epoch, as the settings and the server keep them.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Every program ships with this library, so its version is the product's.
        /// </summary>
        public static string GetApplicationVersion()
        {
            return typeof(Utilities).Assembly.GetName().Version.ToString();
        }

        public static long CurrentTime()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// The local time of a Unix time.
        /// </summary>
        public static DateTime GetDateTime(long time)
        {
            return DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;
        }

        /// <summary>
        /// The Unix time of a local (or UTC) DateTime.
        /// </summary>
        public static long MakeTime(DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// True on a server edition of Windows; workstations have the product type "WinNT".
        /// Elsewhere the value is missing and the answer is false.
        /// </summary>
        public static bool IsServer()
        {
            object productType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null);

            return productType != null && (string)productType != "WinNT";
        }
    }
}
