/*
 * Writes device measurements and configurations as serialized DeviceMeasurement files under the
 * configured storage folder. The layout is a month folder, then a folder for the device's
 * UniqueId, then one file named after the time's ticks. SaveConfig and SaveBlocks build the
 * measurement and log any failure instead of throwing it. Both end in SaveFile, which does all
 * disk work under FileLock and, no more than about once an hour, runs Cleanup to delete month
 * folders older than the configured lifespan.
 */
using JalvaRel.Data.BlockHeaders;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.IO.F73;
using netExtensionLib.Xml;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace JalvaRel.Server.PostProcessors
{
    internal static class MsFileTools
    {
        /// <summary>
        /// Public so other code can hold the same lock while it touches the storage folder.
        /// </summary>
        public static object FileLock { get; } = new object();
        /// <summary>
        /// Measures the time between cleanups; it starts with the first saved file, not at startup.
        /// </summary>
        static Stopwatch CleanupWatch { get; } = new Stopwatch();
        public static void SaveConfig(Function73Result result,
            Server.DB.DeviceInfo device)
        {
            try
            {
                // A result without a config writes nothing.
                if (null != result.Config)
                {
                    SaveFile(new DeviceMeasurement
                    {
                        DeviceType = device.Type,
                        Time = DateTime.Now,
                        Blocks = {
                            new DeviceMeasurement.Block
                            {
                                // The config CRC is stored as the block's type; the file is
                                // stamped with the current time, not the device time.
                                Data = result.Config,
                                Type = result.ConfigCrc,
                                IsArchived = false
                            }
                        }
                    }, device);
                }
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write("MS file msaver, config: " + exc.Message, ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        public static void SaveBlocks(Function73ResultBlocks blocks,
            Server.DB.DeviceInfo device, DateTime time)
        {
            try
            {
                var ret = new DeviceMeasurement
                {
                    DeviceType = device.Type,
                    Time = time
                };
                foreach (var block in blocks.Blocks)
                {
                    int arch = block.IsArchived ? 1 : 0;
                    // Repack may change both the data and the archived flag, which is passed by
                    // reference as 0 or 1 and read back as greater than zero.
                    var data = Server.DB.SqlCommands.Repack(block.Data, ref arch);

                    ret.Blocks.Add(new DeviceMeasurement.Block
                    {
                        Data = data,
                        Type = block.Type,
                        IsArchived = arch > 0
                    });
                }
                SaveFile(ret, device);
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write("MS file msaver, dataset: " + exc.Message, ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        /// <summary>
        /// A month folder is measured from the first day of the following month. With a 60-day
        /// lifespan, a folder goes once 60 days have passed since the end of its month, so every
        /// file in it is kept at least 60 days.
        /// </summary>
        static void Cleanup()
        {
            TimeSpan life = TimeSpan.FromDays(Server.DB.ServerVariables.Factory.MsFileStorageLiftespanDays);

            var dirs = Directory.EnumerateDirectories(Server.DB.ServerVariables.Factory.MsFileStorage);
            foreach (var dir in dirs)
            {
                try
                {
                    // A folder whose name is not in yyyy-MM form throws here and is left in place.
                    DateTime date = DateTime.ParseExact(new DirectoryInfo(dir).Name, "yyyy-MM", CultureInfo.InvariantCulture);
                    // Adding one month gives the first day of the next month, so the age is
                    // counted from the end of the folder's month.
                    if (DateTime.Now - date.AddMonths(1) > life)
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch { }
            }
        }

        static void SaveFile(DeviceMeasurement ms, Server.DB.DeviceInfo device)
        {
            lock (FileLock)
            {
                if (!Directory.Exists(Server.DB.ServerVariables.Factory.MsFileStorage))
                {
                    Directory.CreateDirectory(Server.DB.ServerVariables.Factory.MsFileStorage);
                }

                string fileName = Path.Combine(Server.DB.ServerVariables.Factory.MsFileStorage, ms.Time.ToString("yyyy-MM", CultureInfo.InvariantCulture));
                if (!Directory.Exists(fileName))
                {
                    Directory.CreateDirectory(fileName);
                }
                fileName = Path.Combine(fileName, device.UniqueId.ToString());
                if (!Directory.Exists(fileName))
                {
                    Directory.CreateDirectory(fileName);
                }

                // Two measurements of one device with equal timestamps map to one file, and the
                // later one replaces the earlier.
                fileName = Path.Combine(fileName, String.Format("{0}.ms", ms.Time.Ticks));
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                ms.FileSerializeAs(fileName);

                if (!CleanupWatch.IsRunning) { CleanupWatch.Start(); }
                // Cleanup runs inside the lock, on a save that comes more than an hour after the
                // last cleanup or after the first save.
                if(CleanupWatch.Elapsed.TotalHours > 1)
                {
                    Cleanup();
                    CleanupWatch.Restart();
                }
            }
        }
    }
}
