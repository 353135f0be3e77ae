/*
 * Chooses, by device type name, an object that reshapes the measurement blocks of a device before
 * storage and can also pack them with BlockCompressor. The static constructor builds the lookup
 * from each supported device type to its optimizer once, and GetOptimizer is the only way to read
 * it. The one registered implementation repacks block number 1 with GisDmPulseConverter and passes
 * every other block through with its data and compression flag unchanged.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalvaRel.Server.PostProcessors
{
    interface IDatasetOptimizer
    {
        /// <summary>
        /// Поддерживаемые типы приборов
        /// </summary>
        string[] SupportedDevices { get; }
        /// <summary>
        /// Переупаковывает и разбивает блоки данных
        /// </summary>
        IEnumerable<DeviceMeasurement.Block> Optimize<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector);

        bool LZMAAllowed { get; }

        byte[] LZMA<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector);
    }

    static class DatasetOptimizer
    {
        static ConcurrentDictionary<string, IDatasetOptimizer> Optimizers { get; }
        
        static DatasetOptimizer()
        {
            try
            {
                // To add an optimizer, list it here; each device type it names becomes a key.
                IDatasetOptimizer[] opt = new IDatasetOptimizer[]{
                    new DatasetOptimizerGISDM()
                };

                Optimizers = new ConcurrentDictionary<string, IDatasetOptimizer>();
                foreach(var op in opt)
                {
                    foreach(var dev in op.SupportedDevices)
                    {
                        // When two optimizers claim the same device type, the one listed first
                        // keeps it.
                        if (!Optimizers.ContainsKey(dev))
                        {
                            Optimizers.TryAdd(dev, op);
                        }
                    }
                }
            }
            catch
            {
                // If building the map fails, an empty map is used, so every lookup reports that no
                // optimizer exists.
                Optimizers = new ConcurrentDictionary<string, IDatasetOptimizer>();
            }
        }

        /// <summary>
        /// Returns false with a null optimizer for any device type that was not registered.
        /// </summary>
        public static bool GetOptimizer(string deviceType, out IDatasetOptimizer optimizer)
        {
            if(Optimizers.TryGetValue(deviceType, out optimizer))
            {
                return true;
            }
            return false;
        }
    }

    class DatasetOptimizerGISDM : IDatasetOptimizer
    {
        public string[] SupportedDevices
        {
            get
            {
                return new string[] { "MDR", "CDR", "GIS-DM", "PDAnalyzer" };
            }
        }

        /// <summary>
        /// Hands the repacker its own copy instead of the caller's array.
        /// </summary>
        private static byte[] Copy(byte[] data)
        {
            byte[] ret = new byte[data.Length];
            data.CopyTo(ret, 0);
            return ret;
        }

        public bool LZMAAllowed => true;

        public byte[] LZMA<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector)
        {
            return BlockCompressor.Compress(blocks, dataSelector, numberSelector, compressedSelector);
        }

        public IEnumerable<DeviceMeasurement.Block> Optimize<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector)
        {
            var ret = new List<DeviceMeasurement.Block>();
            foreach (var b in blocks)
            {
                int num = numberSelector(b);
                byte[] data = dataSelector(b);
                bool compressed = compressedSelector(b);

                // Only block 1 with data is repacked; any other number, null data or empty data
                // passes through as it is.
                if (num == 1 && data != null && data.Length > 0) // есть расчет мощностей, его и разбиваем по каналам
                {
                    try
                    {
                        byte[] src = null;
                        if (compressed)
                        {
                            // A compressed block is inflated first, so the repacked result is
                            // stored uncompressed, which is why IsArchived is false below.
                            src = CompressionUtils.DecompressDeflateStream(data);
                        }
                        else
                        {
                            src = Copy(data);
                        }

                        var trg = GisDmPulseConverter.RepackPulseBlock(src);
                        ret.Add(new DeviceMeasurement.Block
                        {
                            Data = trg,
                            IsArchived = false,
                            Type = num
                        });
                    }
                    catch 
                    {
                        // If decompression or repacking throws, the original block is kept with
                        // its original compression flag.
                        ret.Add(new DeviceMeasurement.Block
                        {
                            Data = data,
                            IsArchived = compressed,
                            Type = num
                        });
                    }
                }
                else
                {
                    ret.Add(new DeviceMeasurement.Block
                    {
                        Data = data,
                        IsArchived = compressed,
                        Type = num
                    });
                }
            }
            return ret;
        }
    }
}
