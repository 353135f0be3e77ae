/*
 * Writes measurement and configuration snapshots to a folder tree of storage root, then yyyy-MM
 * month, then device UniqueId, with one Ticks.ms file per save. It also prunes month folders that
 * have aged out. SaveConfig and SaveBlocks each build a DeviceMeasurement and pass it to SaveFile,
 * and both log and swallow their own errors. SaveFile serializes under FileLock and, about once an
 * hour, runs Cleanup inside the same lock. Writes and deletions therefore never overlap within
 * this process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using netExtensionLib.Xml;

namespace JalvaRel.Server.PostProcessors
{
    /// <summary>
    /// Инструменты работы с хранилищем файлов
    /// </summary>
    internal static class MsFileTools
    {
        /// <summary>
        /// Every write and every cleanup goes through this one lock.
        /// </summary>
        public static object FileLock { get; } = new object();

        /// <summary>
        /// Started by the first save, so the first cleanup runs only after an hour of saving, not
        /// at startup.
        /// </summary>
        private static Stopwatch CleanupWatch { get; } = new Stopwatch();

        /// <summary>
        /// Сохранение конфигурации
        /// </summary>
        /// <param name="result">Результат</param>
        /// <param name="device">Устройство</param>
        public static void SaveConfig(Function73Result result, DeviceInfo device)
        {
            try
            {
                if (result.Config != null)
                {
                    SaveFile(new DeviceMeasurement
                             {
                                 DeviceType = device.Type,
                                 Time = DateTime.Now,
                                 Blocks =
                                 {
                                     new DeviceMeasurement.Block
                                     {
                                         // The configuration CRC is stored in the block's Type.
                                         // The current time sets both the month folder and the
                                         // file name.
                                         Data = result.Config,
                                         Type = result.ConfigCrc,
                                         IsArchived = false
                                     }
                                 }
                             },
                             device
                            );
                }
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write($"MS file msaver, config: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        /// <summary>
        /// Сохранение блоков измерения
        /// </summary>
        /// <param name="blocks"></param>
        /// <param name="device"></param>
        /// <param name="time"></param>
        public static void SaveBlocks(Function73ResultBlocks blocks, DeviceInfo device, DateTime time)
        {
            try
            {
                var ms = new DeviceMeasurement
                         {
                             DeviceType = device.Type,
                             Time = time
                         };

                foreach (var block in blocks.Blocks)
                {
                    // Repack may change the archived flag through the ref parameter, and the
                    // stored flag follows the updated value.
                    var archived = block.IsArchived ? 1 : 0;

                    var data   = ServerUtils.Repack(block.Data, ref archived);
                    ms.Blocks.Add(new DeviceMeasurement.Block
                    {
                        Data       = data,
                        Type       = block.Type,
                        IsArchived = archived > 0
                    });
                }

                SaveFile(ms, device);
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write($"MS file msaver, dataset: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        /// <summary>
        /// Очистка устаревших данных
        /// </summary>
        private static void Cleanup()
        {
            // Ages are measured from the end of each month folder, so a month is removed
            // only after the lifespan has passed since its last day.
            var lifespan = TimeSpan.FromDays(ServerVariables.Factory.MsFileStorageLiftespanDays);

            // Cleanup is called only from SaveFile, after the storage root has been created.
            // Folder names that do not parse as yyyy-MM, and folders that cannot be deleted, are
            // skipped by the empty catch.
            var folders = Directory.EnumerateDirectories(ServerVariables.Factory.MsFileStorage);
            foreach (var folder in folders)
            {
                try
                {
                    var name = new DirectoryInfo(folder).Name;
                    var month = DateTime.ParseExact(name, "yyyy-MM", CultureInfo.InvariantCulture);
                    // For example, with a 30-day lifespan, a month folder is deleted once more
                    // than 30 days have passed since the first moment of the following month.
                    if (DateTime.Now - month.AddMonths(1) > lifespan)
                        Directory.Delete(folder, true);
                }
                catch { }
            }
        }

        private static void SaveFile(DeviceMeasurement ms, DeviceInfo device)
        {
            lock(FileLock)
            {
                if (!Directory.Exists(ServerVariables.Factory.MsFileStorage))
                    Directory.CreateDirectory(ServerVariables.Factory.MsFileStorage);

                // The month folder comes from the measurement time, not the clock, so SaveBlocks
                // files go under the month of the record time.
                var path = Path.Combine(ServerVariables.Factory.MsFileStorage, ms.Time.ToString("yyyy-MM", CultureInfo.InvariantCulture));
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                path = Path.Combine(path, device.UniqueId.ToString());
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Two saves for the same device with the same time share one file name, and the
                // later one replaces the earlier.
                path = Path.Combine(path, $"{ms.Time.Ticks}.ms");
                if (File.Exists(path))
                    File.Delete(path);

                ms.FileSerializeAs(path);

                if (!CleanupWatch.IsRunning)
                    CleanupWatch.Start();

                // Cleanup runs while the lock is held, so concurrent saves wait until old folders
                // are removed.
                if (CleanupWatch.Elapsed.TotalHours > 1)
                {
                    Cleanup();
                    CleanupWatch.Restart();
                }
            }
        }
    }
}
