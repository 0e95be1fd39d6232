using System;
using System.Diagnostics;

namespace RedisAssistant.Utils
{
    public static class Common
    {
        /// <summary>
        /// Lower-case hex text of the bytes, two digits a byte.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            return bytes == null ? string.Empty : Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// True when both arrays hold the same bytes, or both are null.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            return a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Opens the address in the user's default browser.
        /// </summary>
        public static void OpenUrl(this string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
