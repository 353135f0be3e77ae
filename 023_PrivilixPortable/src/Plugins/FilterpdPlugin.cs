/*
 * Treats FILTERPD devices like CDM devices, additionally allowing VLF PD online measurement.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;

using Privilix.Portable.DataModel;


namespace Privilix.Portable.Plugins
{
    public class FilterpdPlugin : CDM6153045Plugin
    {
        public override string DeviceType => "FILTERPD";

        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.VLFPDOnline:
                    return true;
            }

            return base.SupportsAction(mode);
        }
    }
}
