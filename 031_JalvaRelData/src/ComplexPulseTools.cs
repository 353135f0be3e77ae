using System.Collections.Generic;
using System.Linq;
namespace JalvaRel.Data
{
    public static class ComplexPulseTools
    {
        /// <summary>
        /// Angle of a mains phase (A 0, B 120, C 240) or line voltage (AB 60, BC 180, CA 300), degrees.
        /// </summary>
        public static double ToShift(ChannelPhase phase)
        {
            switch (phase)
            {
                case ChannelPhase.B:
                case ChannelPhase.ChanB:
                    return 120;
                case ChannelPhase.C:
                case ChannelPhase.ChanC:
                    return 240;
                case ChannelPhase.ChanAb:
                    return 60;
                case ChannelPhase.ChanBc:
                    return 180;
                case ChannelPhase.ChanCa:
                    return 300;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// phase moved by shift degrees, for a pulse that keeps its phase apart from its shift.
        /// </summary>
        public static double ShiftPhase(this IComplexPulse pulse, double phase, double shift)
        {
            return phase.ShiftPhase(shift);
        }

        /// <summary>
        /// The phase shift the dataset is shown with: the user's own value when set, else the device's.
        /// </summary>
        public static double GetPhaseShift(this IPdDevice<IComplexPulse> device)
        {
            return device.PhaseShiftCustom ?? device.PhaseShift;
        }

        /// <summary>
        /// With showFilteredOnly only the pulses the filters pass are used, else every pulse.
        /// </summary>
        public static bool CanUsePulseWithFilterConfition(this IComplexPulse pulse, bool showFilteredOnly)
        {
            return !showFilteredOnly || pulse.CanUsePulse();
        }

        // The filter state each pulse came with from the device, kept while the custom PD filters own the states.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IComplexPulse, object> DeviceStates =
            new System.Runtime.CompilerServices.ConditionalWeakTable<IComplexPulse, object>();

        /// <summary>
        /// Before the custom PD filters run: every pulse is made valid again, its device state kept for ResetFilters.
        /// </summary>
        public static void UnBlockAllFilters(IPdDevice<IComplexPulse> device)
        {
            foreach (var pulse in device.SelectMany(c => c))
            {
                DeviceStates.GetValue(pulse, p => p.FilterState);
                pulse.FilterState = FilterState.IS_VALID;
            }
        }

        /// <summary>
        /// Gives every pulse back the filter state the device gave it (undoes UnBlockAllFilters and the custom filters).
        /// </summary>
        public static void ResetFilters(IPdDevice<IComplexPulse> device)
        {
            foreach (var pulse in device.SelectMany(c => c))
            {
                if (DeviceStates.TryGetValue(pulse, out var state))
                {
                    pulse.FilterState = (FilterState)state;
                    DeviceStates.Remove(pulse);
                }
            }
        }

        /// <summary>
        /// A pulse is blocked when its channel's filter disabled it.
        /// </summary>
        public static bool IsNotBlocked(this IComplexPulse pulse)
        {
            return pulse.FilterState != FilterState.Disabled;
        }

        /// <summary>
        /// A pulse passes the filters when it is valid or selected.
        /// </summary>
        public static bool CanUsePulse(this IComplexPulse pulse)
        {
            return pulse.FilterState == FilterState.IS_VALID || pulse.FilterState == FilterState.Selected;
        }

        /// <summary>
        /// Adds shift degrees to phase and wraps the result into 0..360 (shift may be negative).
        /// </summary>
        public static double ShiftPhase(this double phase, double shift)
        {
            var result = (phase + shift) % 360;
            if (result < 0)
                result += 360;
            return result;
        }

        /// <summary>
        /// Re-references a phase measured against the voltage of phase from to the voltage of
        /// phase to. B lags A and C lags B by 120 degrees, so a pulse at 90 against A lies at
        /// 330 against B.
        /// </summary>
        public static double ShiftPhase(this double phase, ChannelPhase from, ChannelPhase to)
        {
            if (from == ChannelPhase.NotDefine || to == ChannelPhase.NotDefine)
                return phase;
            return ShiftPhase(phase, ToShift(from) - ToShift(to));
        }
}
}
