/*
 * Asynchronously merges separated decimation data into a list, for the device types it names.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace JalvaRel.Server.Decimation
{
    interface IDatasetMergePlugin
    {
        string[] DeviceTypes { get; }
        Task<List<DeviceDecimationData>> MergeAsync(DeviceDecimationDataSeparated source);
    }
}
