/*
 * Extension methods that turn a byte count, or an age in seconds, into short display text.
 */
namespace Drarovia.Scatter
{
    public static class StringUtil
    {
        public static string GetFileSizeString(this long size)
        {
            if (size >= 500000000L) // 500M
                return (int)(size / 1000000000f * 10) / 10f + " GB";

            if (size >= 500000) // 500K
                return (int)(size / 1000000f * 10) / 10f + " MB";

            if (size >= 500) // 500B
                return (int)(size / 1000f * 10) / 10f + " KB";

            return size + " B";
        }

        public static string GetAgeString(this long age)
        {
            if (age >= 2000000000)
                return "ever";
            if (age >= 31536000) // 1 year
                return "1 year";
            if (age >= 8035200) // 3 months
                return "3 months";
            if (age >= 2678400) // 1 month
                return "1 month";
            if (age >= 604800) // 1 week
                return "1 week";
            if (age >= 86400) // 1 day
                return "1 day";
            if (age >= 3600)
                return "1 hour";
            // Under an hour there is no label, and every other case names only the largest bucket
            // reached.
            return "";
        }
    }
}
