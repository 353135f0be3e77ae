using System;

namespace JalvaRel.IO
{
    /// <summary>
    /// How a device keeps time: Utc when its clock and dataset times are UTC, then shown in the zone TimeZoneId
    /// (empty: the computer's zone).
    /// </summary>
    public class DateSettings
    {
        public bool Utc { get; set; }

        public string TimeZoneId { get; set; }

        /// <summary>
        /// A device (UTC) time in the zone of TimeZoneId.
        /// </summary>
        public DateTime ConvertTime(DateTime time)
        {
            var zone = string.IsNullOrEmpty(TimeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time, DateTimeKind.Utc), zone);
        }
    }
}
