/*
 * Holds a calendar date and time as eight 16-bit fields, from year down to milliseconds, including
 * day of week.
 */
namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Системное время
    /// </summary>
    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }
}
