using System.Collections.Generic;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Интерфейс, описывающий объект, способный предоставить дополнительную информацию об устройстве по измерению терминала.
    /// </summary>
    public interface IAdditionalMeasureInfoParser : IDeviceMeasureBrowser
    {
        /// <summary>
        /// Возвращает дополнительную текстовую информацию по измерению терминала. Информация предоставляется построчно.
        /// Вторая табуляция строки отделяется от первых двух и является описанием параметра.
        /// </summary>
        IEnumerable<string> GetHintLines(DeviceMeasurement measurement);

        /// <summary>
        /// Получение папки для сохранения типа измерения.
        /// </summary>
        /// <param name="rootFolder">Корневая папка.</param>
        /// <param name="measurement">Измерение.</param>
        DeviceFolder GetFolderToSave(DeviceFolder rootFolder, DeviceMeasurement measurement);
    }
}
