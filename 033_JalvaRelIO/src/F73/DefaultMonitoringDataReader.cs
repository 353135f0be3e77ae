using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.IO.Core;
using Modbus.Custom;
using Modbus.Device;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Live reader of the device types that have no reader of their own (the GIS-DM family and others): polls the
    /// device every PollInterval and hands on each new frame (layout: MonitorFrameCodec) with the registers of
    /// MapRegisters and, at most every BatteryInterval, what BatteryCallback read. The register ErrorRegister names is
    /// read at each poll: DeviceError tells its value when it changes. A read that fails goes to DeviceError too.
    /// <para>Holding registers: 7000 frame counter (the device steps it when resource 40 holds a new frame), 7006 device
    /// pulse filter (1 on, 0 off; the reader writes it). Function-73 resource (40, 0, 0): the live frame. The devices
    /// have no gain the reader can read or set.</para>
    /// </summary>
    public class DefaultMonitoringDataReader : IMonitoringDataReader
    {
        public const ushort FrameCounterRegister = 7000, FilterRegister = 7006;
        public const ushort FrameResource = 40;

        public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(200);

        public static TimeSpan BatteryInterval { get; set; } = TimeSpan.FromSeconds(30);

        protected readonly object ModbusLock = new object();
        private Thread _thread;
        private volatile bool _stop;
        private bool? _filterSent;
        private ushort? _errors;
        private object _battery;
        private DateTime _batteryRead;

        public event MonitorDataObtainedEventHandler NewDataObtained;

        public event MonitorDataObtainedEventHandler NewTdr;

        public event ReaderErrorEventHandler DeviceError;

        public event EventHandler Started;

        public Func<ModbusMaster> Callback { get; set; }

        public ModbusMaster Master { get; private set; }

        public byte SlaveAddress { get; set; } = 1;

        public int SelectedChannel { get; set; } = -1;

        public bool? IsFiltered { get; set; }

        public virtual FrequencyTable FrequencyTable => null;

        public OnlineTdrControl TdrControl { get; } = new OnlineTdrControl();

        public int UpsampleTdr { get; set; } = 1;

        /// <summary>
        /// Reads the device's battery and GPS state on the reader's master; its result goes with the frames.
        /// </summary>
        public Func<ModbusMaster, object> BatteryCallback { get; set; }

        /// <summary>
        /// The holding register with the device's error bits, numbered from 1 as deviceerrormessages.xml gives it (read at
        /// ErrorRegister - 1, as the program's DeviceErrorManager reads it); null: none is read.
        /// </summary>
        public ushort? ErrorRegister { get; set; }

        public bool Start()
        {
            Dispose();
            var master = Callback?.Invoke();
            if (master == null)
                return false;
            lock (ModbusLock)
            {
                Master = master;
                _filterSent = null;
                _errors = null;
                _battery = null;
                _batteryRead = DateTime.MinValue;
                OnStart();
            }
            _stop = false;
            _thread = new Thread(Poll) { IsBackground = true, Name = "Live data" };
            _thread.Start();
            Started?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Stops reading; the connection stays until Dispose.
        /// </summary>
        public void Stop()
        {
            _stop = true;
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
            _thread = null;
        }

        /// <summary>
        /// Stops reading and closes the connection; Start may be called again.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lock (ModbusLock)
            {
                Master?.Dispose();
                Master = null;
            }
        }

        /// <summary>
        /// count holding registers from address; null when they cannot be read.
        /// </summary>
        public ushort[] ReadRange(ushort address, ushort count)
        {
            try
            {
                lock (ModbusLock)
                    return Master?.ReadHoldingRegisters(SlaveAddress, address, count);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public PDGain GetGain()
        {
            return PDGain._NotSupported;
        }

        public PDGain SetGain(PDGain gain)
        {
            return PDGain._NotSupported;
        }

        /// <summary>
        /// The registers read with each frame (MonitorDataObtainedEventArgs.Map).
        /// </summary>
        protected virtual IEnumerable<ushort> MapRegisters => Enumerable.Empty<ushort>();

        /// <summary>
        /// Reads what the device holds besides frames, on a new connection (Master set, ModbusLock held).
        /// </summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// Reads more at each poll (ModbusLock held); returns what to raise once it is released, or null.
        /// </summary>
        protected virtual Action PollMore()
        {
            return null;
        }

        /// <summary>
        /// Sends the settings changed since the last poll (ModbusLock held).
        /// </summary>
        protected virtual void WriteChanges()
        {
            if (IsFiltered.HasValue && _filterSent != IsFiltered)
            {
                Master.WriteSingleRegister(SlaveAddress, FilterRegister, (ushort)(IsFiltered.Value ? 1 : 0));
                _filterSent = IsFiltered;
            }
        }

        protected void OnNewTdr(MonitorDataObtainedEventArgs e)
        {
            NewTdr?.Invoke(this, e);
        }

        private void Poll()
        {
            int? frames = null;
            while (!_stop)
            {
                try
                {
                    byte[] frameData = null;
                    List<Register> map = null;
                    Action more;
                    ushort? errors = null;
                    lock (ModbusLock)
                    {
                        if (Master == null)
                            return;
                        WriteChanges();
                        var counter = Master.ReadHoldingRegisters(SlaveAddress, FrameCounterRegister, 1)[0];
                        if (frames != counter)
                        {
                            frameData = frames.HasValue || counter != 0 ? ReadResource(FrameResource, 0) : null;
                            frames = counter;
                        }
                        more = PollMore();
                        if (frameData != null && frameData.Length > 0)
                        {
                            map = MapRegisters.Select(a => new Register(a, ModbusDefaultFunction.ReadHoldingRegisters) { Value = Master.ReadHoldingRegisters(SlaveAddress, a, 1)[0] }).ToList();
                            if (BatteryCallback != null && DateTime.Now - _batteryRead >= BatteryInterval)
                            {
                                _battery = BatteryCallback(Master);
                                _batteryRead = DateTime.Now;
                            }
                        }
                        if (ErrorRegister.HasValue)
                            errors = Master.ReadHoldingRegisters(SlaveAddress, (ushort)(ErrorRegister.Value - 1), 1)[0];
                    }
                    if (errors.HasValue && errors != _errors)
                    {
                        _errors = errors;
                        DeviceError?.Invoke(this, new ReaderErrorEventArgs(errors));
                    }
                    if (map != null)
                        NewDataObtained?.Invoke(this, new MonitorDataObtainedEventArgs(MonitorFrameCodec.DecodeFrame(frameData)) { Map = map, BatteryInfo = _battery });
                    more?.Invoke();
                }
                catch (Exception ex)
                {
                    if (_stop)
                        return;
                    DeviceError?.Invoke(this, new ReaderErrorEventArgs(ex));
                    Thread.Sleep(1000);
                }
                Thread.Sleep(PollInterval);
            }
        }

        protected byte[] ReadResource(ushort command, ushort param1)
        {
            return Function73Reader.ReadComplexConfig(SlaveAddress, Master, new F73Data(command, param1, 0, 0), null);
        }

        protected void WriteResource(ushort command, ushort param1, byte[] data)
        {
            Function73Reader.WriteResource(SlaveAddress, Master, command, param1, 0, data);
        }

        private protected static byte[] Bytes(Action<MonitorFrameCodec.Writer> write)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                write(new MonitorFrameCodec.Writer(stream));
                return stream.ToArray();
            }
        }
    }
}
