/*
 * Turns a byte count into text. It divides by 1024 while the next quotient still exceeds
 * roundLimit, then formats with precision decimals and a unit. For example, 5,000,000 bytes with
 * roundLimit 1000 and precision 2 gives "4882.81 KB".
 */
namespace RealimgTiny
{
    using System.Globalization;

    public static class Utils
    {
        public static string FormatDataSize(ulong dataSize, int roundLimit, int precision)
        {
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB" };
            int index = 0;
            double size = dataSize;
            while ((size / 1024.0) > roundLimit)
            {
                size /= 1024.0;
                index++;
            }
            return ((index <= 4) ? (size.ToString("0." + new string('0', precision)) + " " + units[index]) : size.ToString(CultureInfo.InvariantCulture));
        }
    }
}
