/*
 * Converts between second counts and HH:MM:SS strings.
 */
using System;

namespace zalnotor.Utils
{
    internal static class Time
    {
        internal const long epoch = 62135596800L;

        /// <summary>
        /// Hours are not wrapped at 24: 3725 gives "01:02:05" and 90000 gives "25:00:00".
        /// </summary>
        internal static string NumToStr(long seconds)
        {
            return string.Format("{0:00}:{1:00}:{2:00}", (seconds / 3600), (seconds / 60) % 60, seconds % 60);
        }

        /// <summary>
        /// "01:02:05" gives 3600 + 120 + 5 = 3725, and the seconds part is optional. Minutes and
        /// seconds must be two digits after each colon. Input with no colon or a leading colon
        /// returns 0, as does any parse failure.
        /// </summary>
        internal static long StrToNum(string cadtime)
        {
            long tmRes = 0;

            if (string.IsNullOrEmpty(cadtime))
            {
                return 0;
            }

            int p0 = cadtime.IndexOf(":");
            if (p0 > 0)
            {
                int p1 = cadtime.IndexOf(":", p0 + 1);
                try
                {
                    tmRes = int.Parse(cadtime.Substring(0, p0)) * 60 * 60;
                    tmRes += int.Parse(cadtime.Substring(p0 + 1, 2)) * 60;
                    if (p1 > 0)
                        tmRes += int.Parse(cadtime.Substring(p1 + 1, 2));
                }
                catch
                {
                    tmRes = 0;
                }
            }

            return tmRes;
        }

     

    }
}
