using System.Globalization;

namespace BraroLio.Connectors.SQL
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Reads a duration that a database gave as text: a number is seconds ("90" is 00:01:30),
        /// hours:minutes:seconds may pass 23 hours ("25:30:00", as interval text does), and
        /// anything else is read as TimeSpan text ("1.02:03:04"). Throws when none fits.
        /// </summary>
        public static TimeSpan ParseCustom(string value)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                return TimeSpan.FromSeconds(seconds);
            }

            string[] parts = value.Trim().Split(':');
            if (parts.Length == 3 && int.TryParse(parts[0], out int hours) && int.TryParse(parts[1], out int minutes)
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                return new TimeSpan(hours, minutes, 0) + TimeSpan.FromSeconds(seconds);
            }

            return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
