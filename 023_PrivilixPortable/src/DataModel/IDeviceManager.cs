using System.Windows.Threading;
using JalvaRel.IO;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Интерфейс, описывающией модеуль устройства, который способный получать с устройства информацию о группах измерений, 
    /// конфигурации устройства для последующего сохранения в БД, а также умеющий проводить вычисления, складирует
    /// их в папки, пост обрабатывать.
    /// </summary>
    public interface IDeviceManager : IDeviceMeasureBrowser
    {
        /// <summary>
        /// Синхронизирует структуру папок с устройством.
        /// </summary>
        void SyncFolderStructure(IDeviceConnection connection, bool remove, Dispatcher dispatcher);

        /// <summary>
        /// Проводит корректировку памяти терминала, имеющих ошибки.
        /// </summary>
        void PostProcessMeasurementBlocks(DeviceMeasurement measurement);

        /// <summary>
        /// Call this before using an optional function of the manager.
        /// </summary>
        bool SupportsDeviceManagerFunction(DeviceManagerFunction function);
    }
}
