/*
 * Process-wide time offset that starts at zero. It is stored as given, with no range check, and
 * shared by all readers.
 */
using System;

namespace JalvaRel.CommonObjects
{
    public static class GlobalTimeShift
    {
        static TimeSpan serverDifference = TimeSpan.FromHours(0);

        public static TimeSpan ServerDifference
        {
            get
            {
                return serverDifference;
            }

            set
            {
                serverDifference = value;
            }
        }
    }
}
