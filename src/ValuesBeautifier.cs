using System;
using TalviLor.Properties;

namespace TalviLor
{
    /// <summary>
    /// Sizes, speeds and durations as the window shows them: a number and its unit, asked for
    /// separately, so both are chosen by the same threshold.
    /// </summary>
    public static class ValuesBeautifier
    {
        private static Int32 SizeUnitIndex(Int64 bytes)
        {
            Int32 unit = 0;

            for (Double value = bytes; (value >= 1024) && (unit < 3); value /= 1024)
            {
                unit++;
            }

            return unit;
        }

        public static String GetDisplaySizeShortString(Int64 bytes)
        {
            return String.Format("{0:0.#}", bytes / Math.Pow(1024, SizeUnitIndex(bytes)));
        }

        public static String GetDisplaySizeShortMeasure(Int64 bytes)
        {
            String[] units = { Resources.SizeBytesShort, Resources.SizeKilobytesShort, Resources.SizeMegabytesShort, Resources.SizeGigabytesShort };

            return units[SizeUnitIndex(bytes)];
        }

        public static String GetDisplaySpeedShortString(Int64 bytesPerSecond)
        {
            return GetDisplaySizeShortString(bytesPerSecond);
        }

        public static String GetDisplaySpeedShortMeasure(Int64 bytesPerSecond)
        {
            return String.Format(Resources.PerSecondTemplate, GetDisplaySizeShortMeasure(bytesPerSecond));
        }

        /// <summary>
        /// A video's duration: "mm:ss", or "h:mm:ss" from an hour on.
        /// </summary>
        public static String GetDisplayTimeShortString(Int64 seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);

            return (time.TotalHours >= 1)
                ? String.Format("{0}:{1:00}:{2:00}", (Int64)time.TotalHours, time.Minutes, time.Seconds)
                : String.Format("{0:00}:{1:00}", time.Minutes, time.Seconds);
        }
    }
}
