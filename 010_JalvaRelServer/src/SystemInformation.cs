/*
 * A battery snapshot stamped with the time it was created; the placeholder provider returns one
 * with charge NaN and status 0, which prints as "Charge: NaN%; status=0".
 */
using System;

namespace JalvaRel.Server
{
    public class SystemInformation
    {
        public DateTime Time { get; } = DateTime.Now;
        public double BatteryCharge { get; set; } = double.NaN;
        public int BatteryStatus { get; set; }

        public override string ToString()
        {
            return $"Charge: {BatteryCharge}%; status={BatteryStatus}";
        }
    }

    class SystemInformationPlaceholder : ISystemInformation
    {
        public SystemInformation GetSystemInformation()
        {
            return new SystemInformation();
        }
    }
}
