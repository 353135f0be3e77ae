using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The base contract for device plugins; the other browser interfaces extend it.
    /// </summary>
    public interface IDeviceMeasureBrowser
    {
        /// <summary>
        /// Возвращает тип устройства.
        /// </summary>
        string DeviceType { get; }

        /// <summary>
        /// Проверяет поддержку данного устройства действий. 
        /// </summary>
        bool SupportsAction(DeviceAction action);

        /// <summary>
        /// Просматривает измерение. Возвращает флаг, предоставляет ли этот модуль какую-либо информацию.
        /// </summary>
        bool Show(ContentControl parent, DeviceMeasurement measurement, DeviceFolder callerFolder);

        /// <summary>
        /// Возвращает поля заголовка измерения.
        /// </summary>
        MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time);

        /// <summary>
        /// Возвращает информацию об измерении. Это может быть SeriesInfo или PDMeasurementMemory.
        /// </summary>
        T GetData<T>(DeviceMeasurement measurement);

        /// <summary>
        /// Вовзращает значение, может ли новое измерение заменить старое.
        /// </summary>
        bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content);

        /// <summary>
        /// Возвращает значение, является ли данное измерение пустым.
        /// </summary>
        bool IsEmpty(DeviceMeasurement measurement);

        /// <summary>
        /// Возвращает значение GetProgressInfo из данного устройства.
        /// </summary>
        IDeviceSingleProgress GetSingleProgressHandler();

        /// <summary>
        /// Возвращает, можно ли объединить типы измерений в режиме трендов.
        /// </summary>
        bool MeasureTypesTrendCompatible(MeasureType x, MeasureType y);

        /// <summary>
        /// Возвращает параметры ЧР или РИ.
        /// </summary>
        List<NamedParameterGroup> GetNamedParameterGroups();

        /// <summary>
        /// Возвращает включённые каналы.
        /// </summary>
        List<uint> GetActualEnabledChannels(MeasureInfo measurement);
    }
}
