using System;
using JalvaRel.Data;
using JalvaRel.IO.Core;
using Modbus.Device;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Reads the live frames of a monitoring device over Modbus once started: NewDataObtained for each frame, NewTdr
    /// for each TDR read (while TdrControl.ReadTdr is on). The connection comes from Callback, made anew at each Start.
    /// </summary>
    public interface IMonitoringDataReader : IDisposable
    {
        event MonitorDataObtainedEventHandler NewDataObtained;

        event MonitorDataObtainedEventHandler NewTdr;

        event ReaderErrorEventHandler DeviceError;

        event EventHandler Started;

        Func<ModbusMaster> Callback { get; set; }

        ModbusMaster Master { get; }

        byte SlaveAddress { get; set; }

        /// <summary>
        /// The channel the device sends TDR pulses of; -1 before one is chosen.
        /// </summary>
        int SelectedChannel { get; set; }

        /// <summary>
        /// Whether the device filters the pulses it sends; null leaves the device as it is.
        /// </summary>
        bool? IsFiltered { get; set; }

        /// <summary>
        /// The pulse frequency table of the device; null when it gives none.
        /// </summary>
        FrequencyTable FrequencyTable { get; }

        OnlineTdrControl TdrControl { get; }

        /// <summary>
        /// TDR pulses are handed on with this many samples per device sample (1: as read).
        /// </summary>
        int UpsampleTdr { get; set; }

        /// <summary>
        /// Connects through Callback and starts reading; false when it cannot.
        /// </summary>
        bool Start();

        /// <summary>
        /// Reads the device's battery and GPS state on the reader's master; its result goes with the frames.
        /// </summary>
        Func<ModbusMaster, object> BatteryCallback { get; set; }

        /// <summary>
        /// The holding register with the device's error bits, numbered from 1 (DeviceError tells its value); null: none.
        /// </summary>
        ushort? ErrorRegister { get; set; }

        PDGain GetGain();

        /// <summary>
        /// Sets the device's gain; returns the gain it has then.
        /// </summary>
        PDGain SetGain(PDGain gain);
    }
}
