/*
 * Resolves time zone IDs against a tz database loaded once, in the static constructor, from the
 * assembly's first embedded resource whose name ends in ".nzd". Lookups go through a cache built
 * over that source.
 */
using NodaTime;
using NodaTime.TimeZones;
using System;
using System.Reflection;

namespace Mirotix.Shared.Report
{
    public class DateTimeUtil
    {
        /// <summary>
        /// Tries the ID as a tz ID first, then as a Windows zone ID.
        /// </summary>
        public static DateTimeZone GetTimeZoneFromID(string id)
        {
            DateTimeZone tz = null;
            if ((tz = m_tzProvider.GetZoneOrNull(id)) != null)
            {
                return tz;
            }

            string winID = null;
            // If the ID is not a key of the Windows-to-tz primary mapping, TryGetValue leaves
            // winID null and the method returns null.
            m_tzSource.WindowsMapping.PrimaryMapping.TryGetValue(id, out winID);
            if (winID != null)
            {
                if ((tz = m_tzProvider.GetZoneOrNull(winID)) != null)
                {
                    return tz;
                }
            }

            return null;
        }

        static DateTimeUtil()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fileList = assembly.GetManifestResourceNames();
            var id = "";
            foreach (var resFileName in fileList)
            {
                if (resFileName.EndsWith(".nzd"))
                {
                    id = resFileName;
                    break;
                }
            }
            using (var st = assembly.GetManifestResourceStream(id))
            {
                m_tzSource = TzdbDateTimeZoneSource.FromStream(st);
                m_tzProvider = new DateTimeZoneCache(m_tzSource);
            }
        }

        private static DateTimeZoneCache m_tzProvider;
        private static TzdbDateTimeZoneSource m_tzSource;
    }
}
