using System;
using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.Calibration
{
    /// <summary>
    /// Интерфейс, описывающий методы калибровки шумов и всплесков терминала.
    /// </summary>
    public interface IDevicePDCalibration: IDisposable
    {
        /// <summary>
        /// Типы корректных устройств.
        /// </summary>
        string[] DeviceType { get; }

        /// <summary>
        /// Запуск калибровки с предопределенными параметрами из калибровки.
        /// </summary>
        void Start(IDeviceConnection device, CalibrationStartInfo info);

        /// <summary>
        /// Остановка калибровки.
        /// </summary>
        void Stop();

        /// <summary>
        /// Подписка на изменения в калибровке.
        /// </summary>
        void Update(IDeviceConnection device, DevicePDCalibrationInfo calibration);

        /// <summary>
        /// Поиск базового шума.
        /// </summary>
        RfmResult BaseRfm(RfmSettings settings, IDeviceConnection device);

        /// <summary>
        /// Вовзращат настройки для окна.
        /// </summary>
        CalibrationSettigs Settings { get; }

        /// <summary>
        /// Данные пришли с устройства.
        /// </summary>
        event DeviceCalibrationRecievedEventHandler DeviceCalibrationRecieved;

        /// <summary>
        /// Загрузка 
        /// </summary>
        DevicePDCalibrationInfo LoadConfiguration(ModbusMaster master, IDeviceConnection connection);
    }
}
