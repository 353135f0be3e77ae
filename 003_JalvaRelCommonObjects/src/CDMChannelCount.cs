/*
 * Reports the enabled channel count for devices of the type named by DeviceType by reading address
 * 40000 through DataSourceAdapter.Current. The first returned value is cast to int, dropping any
 * fraction; an empty result gives null.
 */
using JalvaRel.CommonObjects;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    public class CDMChannelCount : IInternalChannelCount
    {
        public string DeviceType => "CDM-6/15/30/45";

        public int? GetEnabledChannels(long deviceUniqueNumber)
        {
            var result = DataSourceAdapter.Current.GetDeviceValuesByAddrs(deviceUniqueNumber, new[] { 40000 });
            var r1 = result.FirstOrDefault();
            if (r1 != null)
                return (int)r1.Value;
            return null;
        }
    }
}
