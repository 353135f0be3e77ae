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
    /// Live reader of the CDM-6/15/30/45 (and devices that speak the same): polls the device every PollInterval and
    /// hands on each new frame and TDR read (layouts: MonitorFrameCodec).
    /// <para>Holding registers: 7000 frame counter (the device steps it when resource 40 holds a new frame), 7001 TDR
    /// counter (the same for resource 41), 7002 selected channel, 7003 TDR recording (1 on), 7004 selected group,
    /// 7005 forced TDR length in samples (0: the device's), 7006 device pulse filter (1 on, 0 off), 7010-7011 TDR
    /// sample period ns (float, high word first). The reader writes 7002-7006.</para>
    /// <para>Function-73 resources (command, param1, param2): (40, 0, 0) live frame; (41, 0, 0) TDR read; (42, 0, 0)
    /// channel groups: selected group (16), group count (16), per group id (16), channel count (16), per channel
    /// number (16) and flags (16: 1 filter channel); (43, channel, 0) FIR filter: F1 Hz (32), F2 Hz (32), kind (16),
    /// DC gain exponent (16), 7 taps (16 each); (44, 0, 0) TDR trigger areas, positive then negative: minimum and
    /// maximum amplitude V, minimum and maximum phase (floats), flags (16: 1 any phase); (45, channel, 0)
    /// calibration factor (float, none: 1); (46, 0, 0) cables: count (16), per cable channel (16), VOP and length m
    /// (floats). Numbers high byte first.</para>
    /// </summary>
    public class Cdm6153045OnlineReader : IMonitoringDataReader, IMonitoringDataReaderCalibration, IMonitoringDataReaderDigitalFilter, IMonitoringDataReaderGroup
    {
        public const ushort FrameCounterRegister = 7000, TdrCounterRegister = 7001, ChannelRegister = 7002, TdrOnRegister = 7003,
            GroupRegister = 7004, TdrSizeRegister = 7005, FilterRegister = 7006, TdrDtRegister = 7010;
        public const ushort FrameResource = 40, TdrResource = 41, GroupResource = 42, FirResource = 43, AreaResource = 44,
            CalibrationResource = 45, CableResource = 46;
        private const int BlockSize = 230;

        public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(200);

        private readonly object _modbus = new object();
        private Thread _thread;
        private volatile bool _stop;
        private int? _channelSent;
        private bool? _tdrSent, _filterSent;
        private ushort? _sizeSent;

        public event MonitorDataObtainedEventHandler NewDataObtained;

        public event MonitorDataObtainedEventHandler NewTdr;

        public event ReaderErrorEventHandler DeviceError;

        public event EventHandler Started;

        public Func<ModbusMaster> Callback { get; set; }

        public ModbusMaster Master { get; private set; }

        public byte SlaveAddress { get; set; } = 1;

        public int SelectedChannel { get; set; } = -1;

        public bool? IsFiltered { get; set; }

        public FrequencyTable FrequencyTable => null;

        public OnlineTdrControl TdrControl { get; } = new OnlineTdrControl { ReadTdrSupported = true };

        public int UpsampleTdr { get; set; } = 1;

        public DataReaderGroupCollection CurrentGroupSettings { get; private set; }

        public bool Start()
        {
            Dispose();
            var master = Callback?.Invoke();
            if (master == null)
                return false;
            lock (_modbus)
            {
                Master = master;
                _channelSent = null;
                _tdrSent = _filterSent = null;
                _sizeSent = null;
                ReadSettings();
            }
            _stop = false;
            _thread = new Thread(Poll) { IsBackground = true, Name = "Live data" };
            _thread.Start();
            Started?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Calibrate(double factor, int channel)
        {
            lock (_modbus)
            {
                var stored = ReadResource(CalibrationResource, (ushort)channel);
                double current = stored.Length >= 4 ? new MonitorFrameCodec.Reader(stored).Float() : 1;
                WriteResource(CalibrationResource, (ushort)channel, Bytes(w => w.Float(current * factor)));
            }
        }

        public DigitalFilterSettings LoadFilter(int channel)
        {
            byte[] data;
            lock (_modbus)
                data = ReadResource(FirResource, (ushort)channel);
            if (data.Length == 0)
                return null;
            var r = new MonitorFrameCodec.Reader(data);
            var settings = new DigitalFilterSettings { Channel = (ushort)channel, F1 = r.UInt32(), F2 = r.UInt32(), FilterType = (JalvaRel.Data.FirFilterType)r.UInt16(), DCGain = (ushort)r.UInt16() };
            settings.Taps = Enumerable.Range(0, 7).Select(i => (ushort)r.UInt16()).ToArray();
            return settings;
        }

        public bool ApplyFilter(DigitalFilterSettings settings)
        {
            var data = Bytes(w =>
            {
                w.UInt32((uint)settings.F1);
                w.UInt32((uint)settings.F2);
                w.UInt16((int)settings.FilterType);
                w.UInt16(settings.DCGain);
                for (int i = 0; i < 7; i++)
                    w.UInt16(settings.Taps != null && i < settings.Taps.Length ? settings.Taps[i] : 0);
            });
            lock (_modbus)
                WriteResource(FirResource, settings.Channel, data);
            return true;
        }

        public void SetGroupId(int id)
        {
            lock (_modbus)
            {
                Master.WriteSingleRegister(SlaveAddress, GroupRegister, (ushort)id);
                if (CurrentGroupSettings != null)
                    CurrentGroupSettings.SelectedGroupId = id;
            }
        }

        /// <summary>
        /// Stops reading and closes the connection; Start may be called again.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
            _thread = null;
            lock (_modbus)
            {
                Master?.Dispose();
                Master = null;
            }
        }

        /// <summary>
        /// What the device holds besides frames: the TDR sample period, trigger areas, cables and channel groups.
        /// </summary>
        private void ReadSettings()
        {
            var dt = Master.ReadHoldingRegisters(SlaveAddress, TdrDtRegister, 2);
            TdrControl.Dt = new MonitorFrameCodec.Reader(new[] { (byte)(dt[0] >> 8), (byte)dt[0], (byte)(dt[1] >> 8), (byte)dt[1] }).Float();
            var areas = ReadResource(AreaResource, 0);
            if (areas.Length >= 36)
            {
                var r = new MonitorFrameCodec.Reader(areas);
                foreach (var area in TdrControl.Areas)
                {
                    area.MinAmp = r.Float();
                    area.MaxAmp = r.Float();
                    area.MinPhase = r.Float();
                    area.MaxPhase = r.Float();
                    area.IgnorePhase = (r.UInt16() & 1) != 0;
                }
            }
            TdrControl.CableInfo.Clear();
            var cables = ReadResource(CableResource, 0);
            if (cables.Length >= 2)
            {
                var r = new MonitorFrameCodec.Reader(cables);
                int count = r.UInt16();
                for (int i = 0; i < count; i++)
                    TdrControl.CableInfo.Add(new TdrCableInfo { Channel = (uint)r.UInt16(), Vop = r.Float(), Length = r.Float() });
            }
            CurrentGroupSettings = null;
            var groups = ReadResource(GroupResource, 0);
            if (groups.Length >= 4)
            {
                var r = new MonitorFrameCodec.Reader(groups);
                var collection = new DataReaderGroupCollection { SelectedGroupId = r.UInt16() };
                int count = r.UInt16();
                for (int g = 0; g < count; g++)
                {
                    var group = new DataReaderGroup { Id = (ushort)r.UInt16() };
                    int channels = r.UInt16();
                    for (int c = 0; c < channels; c++)
                    {
                        var channel = new DataReaderGroupChannel { Channel = (uint)r.UInt16(), IsFilterChannel = (r.UInt16() & 1) != 0 };
                        group.Channels[channel.Channel] = channel;
                    }
                    collection.Groups[group.Id] = group;
                }
                CurrentGroupSettings = collection;
            }
        }

        private void Poll()
        {
            int? frames = null, tdrs = null;
            while (!_stop)
            {
                try
                {
                    byte[] frameData = null, tdrData = null;
                    lock (_modbus)
                    {
                        if (Master == null)
                            return;
                        WriteChanges();
                        var counters = Master.ReadHoldingRegisters(SlaveAddress, FrameCounterRegister, 2);
                        if (frames != counters[0])
                        {
                            frameData = frames.HasValue || counters[0] != 0 ? ReadResource(FrameResource, 0) : null;
                            frames = counters[0];
                        }
                        if (tdrs != counters[1])
                        {
                            tdrData = tdrs.HasValue && TdrControl.ReadTdr ? ReadResource(TdrResource, 0) : null;
                            tdrs = counters[1];
                        }
                    }
                    if (frameData != null && frameData.Length > 0)
                        NewDataObtained?.Invoke(this, new MonitorDataObtainedEventArgs(MonitorFrameCodec.DecodeFrame(frameData)));
                    if (tdrData != null && tdrData.Length > 0)
                    {
                        var descriptor = new JalvaRel.Data.IXVANOR.MonitorDataDescriptor { Time = DateTime.Now, Tdr = MonitorFrameCodec.DecodeTdr(tdrData, UpsampleTdr) };
                        NewTdr?.Invoke(this, new MonitorDataObtainedEventArgs(descriptor));
                    }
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

        /// <summary>
        /// Sends the settings changed since the last poll.
        /// </summary>
        private void WriteChanges()
        {
            if (SelectedChannel >= 0 && _channelSent != SelectedChannel)
            {
                Master.WriteSingleRegister(SlaveAddress, ChannelRegister, (ushort)SelectedChannel);
                _channelSent = SelectedChannel;
            }
            if (_tdrSent != TdrControl.ReadTdr)
            {
                Master.WriteSingleRegister(SlaveAddress, TdrOnRegister, (ushort)(TdrControl.ReadTdr ? 1 : 0));
                _tdrSent = TdrControl.ReadTdr;
            }
            if (_sizeSent != TdrControl.ForceSize)
            {
                Master.WriteSingleRegister(SlaveAddress, TdrSizeRegister, TdrControl.ForceSize);
                _sizeSent = TdrControl.ForceSize;
            }
            if (IsFiltered.HasValue && _filterSent != IsFiltered)
            {
                Master.WriteSingleRegister(SlaveAddress, FilterRegister, (ushort)(IsFiltered.Value ? 1 : 0));
                _filterSent = IsFiltered;
            }
            if (TdrControl.HasChanges)
            {
                TdrControl.HasChanges = false;
                WriteResource(AreaResource, 0, Bytes(w =>
                {
                    foreach (var area in TdrControl.Areas)
                    {
                        w.Float(area.MinAmp);
                        w.Float(area.MaxAmp);
                        w.Float(area.MinPhase);
                        w.Float(area.MaxPhase);
                        w.UInt16(area.IgnorePhase ? 1 : 0);
                    }
                }));
            }
        }

        private byte[] ReadResource(ushort command, ushort param1)
        {
            return Function73Reader.ReadComplexConfig(SlaveAddress, Master, new F73Data(command, param1, 0, 0), null);
        }

        private void WriteResource(ushort command, ushort param1, byte[] data)
        {
            for (int done = 0; done < data.Length; done += BlockSize)
            {
                var part = data.Skip(done).Take(BlockSize).ToArray();
                Master.F73FunctionCode(SlaveAddress, new F73Data(command, param1, 0, (uint)done, part));
            }
        }

        private static byte[] Bytes(Action<MonitorFrameCodec.Writer> write)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                write(new MonitorFrameCodec.Writer(stream));
                return stream.ToArray();
            }
        }
    }
}
