using System.Collections.Generic;
using System.Linq;
namespace JalvaRel.Data
{
    public static class ComplexPulseTools
    {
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
            return ShiftPhase(phase, 120.0 * ((int)from - (int)to));
        }
}
}
