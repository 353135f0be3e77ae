using JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.PostProcessors
{
    /// <summary>
    /// Оптимизатор данных
    /// </summary>
    internal interface IDatasetOptimizer
    {
        /// <summary>
        /// Поддерживаемые устройства
        /// </summary>
        string[] SupportedDevices { get; }
        /// <summary>
        /// Применить оптимизацию
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="blocks">Данные от одного устройства</param>
        /// <param name="dataSelector">Селектор (выбор)данных</param>
        /// <param name="numberSelector">Селектор (выбор) номера блока</param>
        /// <param name="compressedSelector">Селектор (выбор) того, сжаты ли данные</param>
        /// <returns></returns>
        IEnumerable<Block> Optimize<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector);
        /// <summary>
        /// Сжать с применением LZMA
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="blocks">Данные от устройства</param>
        /// <param name="dataSelector">Селектор данных</param>
        /// <param name="numberSelector">Селектор номера блока</param>
        /// <param name="compressedSelector">Селектор сжатые ли данные</param>
        /// <returns></returns>
        byte[] LZMA<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector);
        /// <summary>
        /// Использование LZMA
        /// </summary>
        bool LZMAAllowed { get; }
    }
}
