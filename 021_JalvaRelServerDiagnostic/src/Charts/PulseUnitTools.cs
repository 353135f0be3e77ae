/*
 * Maps a measurement type, together with nC and UHF flags, to an amplitude multiplier and a unit
 * label for PRPD and PRPS charts. The extension methods read these flags from the chart controls
 * and pass them to two shared methods. In both methods NotSet is first resolved to RPCMX for UHF
 * or EMIMX otherwise. Only EMIMX without nC scales amplitudes, by 1000. Every other case uses 1.
 */
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;

    public static class PulseUnitTools
    {
        public static double GetAmpFactor(this PRPDControl prpd)
            => GetAmpFactor(prpd.MeasurementType, prpd.IsAmplitudeInNc, prpd.IsUHf);

        public static string GetUnits(this PRPDControl prpd)
            => GetUnits(prpd.MeasurementType, prpd.IsAmplitudeInNc, prpd.IsUHf);

        public static double GetAmpFactor(this Channel3DAnimated prps)
            => GetAmpFactor(prps.MeasurementType, prps.IsAmplitudeInNc, prps.IsUHf);

        /// <summary>
        /// Only the 3D control passes IsAmplitudeInPc, so only it can get the pC label.
        /// </summary>
        public static string GetUnits(this Channel3DAnimated prps)
            => GetUnits(prps.MeasurementType, prps.IsAmplitudeInNc, prps.IsUHf, prps.IsAmplitudeInPc);

        public static double GetAmpFactor(MeasurementType type, bool useNcls, bool isUhf)
        {
            var rtype = type;
            if (rtype == MeasurementType.NotSet)
            {
                if (isUhf)
                    rtype = MeasurementType.RPCMX;
                else
                    rtype = MeasurementType.EMIMX;
            }

            switch(rtype)
            {
                case MeasurementType.EMIMX:
                    // Example: EMIMX shown in mV gives 1000. The same type in nC, or any other
                    // type, gives 1.
                    if (!useNcls)
                        return 1000;
                    else
                        return 1;
                default:
                    return 1;
            }
        }

        public static string GetUnits(MeasurementType type, bool useNcls, bool isUhf, bool forcePcls = false)
        {
            var rtype = type;
            if (rtype == MeasurementType.NotSet)
            {
                if (isUhf)
                    rtype = MeasurementType.RPCMX;
                else
                    rtype = MeasurementType.EMIMX;
            }
            // dBm is the label for every type without its own case below.
            string r = Properties.Resources.DBMs;
            switch (rtype)
            {
                case MeasurementType.EMIMX:
                    // For EMIMX, pC takes precedence over nC, which takes precedence over mV.
                    // GetAmpFactor ignores pC, so EMIMX forced to pC without nC still gets a
                    // factor of 1000.
                    if (forcePcls)
                        r = Properties.Resources.PC;
                    else if (useNcls)
                        r = Properties.Resources.Ncls;
                    else
                        r = Properties.Resources.mV;
                    break;
                case MeasurementType.RPCMX:
                    r = Properties.Resources.DBMs;
                    break;
                case MeasurementType.UHFPC:
                    r = Properties.Resources.DBAE;
                    break;
                case MeasurementType.UHFR:
                    r = Properties.Resources.Volts;
                    break;
                case MeasurementType.UHFmV:
                    r = Properties.Resources.mV;
                    break;
                case MeasurementType.UHFdBmV:
                    r = Properties.Resources.DBmV;
                    break;
                case MeasurementType.I3:
                    r = Properties.Resources.I3Unit_dBuV;
                    break;
            }
            return r;
        }
    }
}
