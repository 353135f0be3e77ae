/*
 * Rebuilds blocks of any type T into Block values, or into one LZMA byte array. Three selectors
 * read each block's bytes, number and compressed flag.
 */
using System.Collections.Generic;
using static JalvaRel.Data.CommonDataModel.DeviceMeasurement;

namespace JalvaRel.Server.PostProcessors
{
    interface IDatasetOptimizer
    {
        string[] SupportedDevices { get; }
        IEnumerable<Block> Optimize<T>(IEnumerable<T> blocks, System.Func<T, byte[]> dataSelector, System.Func<T, int> numberSelector, System.Func<T, bool> compressedSelector);

        byte[] LZMA<T>(IEnumerable<T> blocks, System.Func<T, byte[]> dataSelector, System.Func<T, int> numberSelector, System.Func<T, bool> compressedSelector);
        bool LZMAAllowed { get; }
    }
}
