/*
 * Picks a dataset optimizer by device type string and applies it to measurement blocks before they
 * are saved. A static constructor builds the lookup table once. The one optimizer defined here
 * serves four device types. Its Optimize pass decompresses and repacks type-1 signal blocks
 * through GisDmPulseConverter and passes every other block through unchanged, and LZMA hands
 * blocks to BlockCompressor.Compress. Block fields are read through selector delegates, so the
 * same methods accept F73 blocks or the DeviceMeasurement blocks that Optimize returns. That lets
 * Optimize's output feed straight into LZMA.
 */
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data;
using RENVITOR.Data.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Server.PostProcessors
{
    internal static class DatasetOptimizer
    {
        static DatasetOptimizer()
        {
            // If any optimizer fails to construct, the catch below installs an empty table.
            // GetOptimizer then simply returns false instead of every access failing with a type
            // initialization error.
            try
            {
                IDatasetOptimizer[] optimizers = new IDatasetOptimizer[]
                {
                    new DatasetOptimizerGISDM()
                };

                Optimizers = new ConcurrentDictionary<string, IDatasetOptimizer>();
                foreach (var optimizer in optimizers)
                {
                    // When several optimizers list the same device type, the first one in the
                    // array keeps it and later ones are skipped.
                    foreach (var dt in optimizer.SupportedDevices)
                        if (!Optimizers.ContainsKey(dt))
                            Optimizers.TryAdd(dt, optimizer);
                }
            }
            catch
            {
                Optimizers = new ConcurrentDictionary<string, IDatasetOptimizer>();
            }
        }

        /// <summary>
        /// The static constructor always assigns this, so it is never null when read.
        /// </summary>
        private static ConcurrentDictionary<string, IDatasetOptimizer> Optimizers { get; }

        /// <summary>
        /// Получить оптимизатор для указанного устройства измерения 
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="optimizer"></param>
        /// <returns></returns>
        public static bool GetOptimizer(string deviceType, out IDatasetOptimizer optimizer)
        {
            // ConcurrentDictionary.TryGetValue throws on a null key, so a null deviceType raises
            // an exception here rather than returning false.
            if (Optimizers.TryGetValue(deviceType, out optimizer))
                return true;

            return false;
        }
    }

    internal class DatasetOptimizerGISDM : IDatasetOptimizer
    {
        public string[] SupportedDevices => new string[] { "MDR", "CDR" , "GIS-DM", "PDAnalyzer" };

        public bool LZMAAllowed => true;

        /// <summary>
        /// Gives the pulse converter its own array instead of the caller's block data, so the catch
        /// below can still fall back to the original bytes.
        /// </summary>
        private static byte[] Copy(byte[] data)
        {
            var result = new Byte[data.Length];
            data.CopyTo(result, 0);
            return result;
        }

        public byte[] LZMA<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector)
        {
            return BlockCompressor.Compress(blocks, dataSelector, numberSelector, compressedSelector);
        }

        /// <summary>
        /// Produces a new list with one entry per input block, in input order. Only type 1 blocks
        /// with non-empty data are transformed.
        /// </summary>
        public IEnumerable<DeviceMeasurement.Block> Optimize<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector)
        {
            var result = new List<DeviceMeasurement.Block>();

            foreach (var block in blocks)
            {
                var type   = numberSelector.Invoke(block);
                var data   = dataSelector.Invoke(block);
                var isPack = compressedSelector.Invoke(block);

                if (type == 1 && data != null && data.Length > 0)
                {
                    // Преобразование блока сигнала, распаковка волн
                    try
                    {
                        // A compressed block is inflated first, and the repacked result is stored
                        // uncompressed, which is why IsArchived is false here.
                        var optimized = GisDmPulseConverter.RepackPulseBlock(isPack ? CompressionUtils.DecompressDeflateStream(data) : Copy(data));
                        result.Add(new DeviceMeasurement.Block { Data = optimized, IsArchived = false, Type = type });
                    }
                    catch
                    {
                        // If decompression or repacking fails, the block is kept exactly as
                        // received, with its original compression flag.
                        result.Add(new DeviceMeasurement.Block { Data = data, IsArchived = isPack, Type = type });
                    }
                }
                else
                {
                    result.Add(new DeviceMeasurement.Block
                    {
                        Data = data,
                        IsArchived = isPack,
                        Type = type
                    });
                }
            }

            return result;
        }
    }
}
