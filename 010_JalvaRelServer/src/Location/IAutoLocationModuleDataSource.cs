/*
 * Returns, for a device key, a list of time-stamped pulse channel collections.
 */
using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.Server.Location
{
    public interface IAutoLocationModuleDataSource
    {
        List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>> GetDeviceData(long deviceKey);
    }
}
