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
    /// Live reader of the CDM-6/15/30/45 (and devices that speak the same): the frames as DefaultMonitoringDataReader
    /// reads them, and each new TDR read (layouts: MonitorFrameCodec).
    /// <para>Holding registers besides the default reader's: 7001 TDR counter (the device steps it when resource 41
    /// holds a new read), 7002 selected channel, 7003 TDR recording (1 on), 7004 selected group, 7005 forced TDR length
    /// in samples (0: the device's), 7010-7011 TDR sample period ns (float, high word first); in VLF mode 9960 the test
    /// voltage (0.1 kV), read with each frame. The reader writes 7002-7005.</para>
    /// <para>Function-73 resources (command, param1, param2): (41, 0, 0) TDR read; (42, 0, 0)
    /// channel groups: selected group (16), group count (16), per group id (16), channel count (16), per channel
    /// number (16) and flags (16: 1 filter channel); (43, channel, 0) FIR filter: F1 Hz (32), F2 Hz (32), kind (16),
    /// DC gain exponent (16), 7 taps (16 each); (44, 0, 0) TDR trigger areas, positive then negative: minimum and
    /// maximum amplitude V, minimum and maximum phase (floats), flags (16: 1 any phase); (45, channel, 0)
    /// calibration factor (float, none: 1); (46, 0, 0) cables: count (16), per cable channel (16), VOP and length m
    /// (floats). Numbers high byte first. (1, 0, 0) is the device setup, CDMv2.stSetup as laid out there (read at Start).</para>
    /// </summary>
    public class Cdm6153045OnlineReader : DefaultMonitoringDataReader, IMonitoringDataReaderCalibration, IMonitoringDataReaderDigitalFilter, IMonitoringDataReaderGroup
    {
        public const ushort TdrCounterRegister = 7001, ChannelRegister = 7002, TdrOnRegister = 7003,
            GroupRegister = 7004, TdrSizeRegister = 7005, TdrDtRegister = 7010, VlfVoltageRegister = 9960;
        public const ushort TdrResource = 41, GroupResource = 42, FirResource = 43, AreaResource = 44,
            CalibrationResource = 45, CableResource = 46, SetupResource = 1;

        private int? _channelSent;
        private bool? _tdrSent;
        private ushort? _sizeSent;
        private int? _tdrs;

        public Cdm6153045OnlineReader()
        {
            TdrControl.ReadTdrSupported = true;
        }

        public DataReaderGroupCollection CurrentGroupSettings { get; private set; }

        /// <summary>
        /// Whether the device is asked for its pulse frequency table (the layout above has none: FrequencyTable stays
        /// null either way).
        /// </summary>
        public bool FrequencyTableAvailable { get; set; } = true;

        public override FrequencyTable FrequencyTable => FrequencyTableAvailable ? base.FrequencyTable : null;

        /// <summary>
        /// The device runs a VLF test: the test voltage register comes with each frame.
        /// </summary>
        public bool IsVLF { get; set; }

        protected override IEnumerable<ushort> MapRegisters => IsVLF ? new[] { VlfVoltageRegister } : base.MapRegisters;

        /// <summary>
        /// The device setup read at Start; null when the device gives none of that size.
        /// </summary>
        public JalvaRel.Data.CDMv2.stSetup? Setup { get; private set; }

        protected override void OnStart()
        {
            _channelSent = null;
            _tdrSent = null;
            _sizeSent = null;
            _tdrs = null;
            var setup = ReadResource(SetupResource, 0);
            Setup = setup != null && setup.Length >= System.Runtime.InteropServices.Marshal.SizeOf(typeof(JalvaRel.Data.CDMv2.stSetup))
                ? setup.Deserialize<JalvaRel.Data.CDMv2.stSetup>()
                : null;
            ReadSettings();
        }

        public void Calibrate(double factor, int channel)
        {
            lock (ModbusLock)
            {
                var stored = ReadResource(CalibrationResource, (ushort)channel);
                double current = stored.Length >= 4 ? new MonitorFrameCodec.Reader(stored).Float() : 1;
                WriteResource(CalibrationResource, (ushort)channel, Bytes(w => w.Float(current * factor)));
            }
        }

        public DigitalFilterSettings LoadFilter(int channel)
        {
            byte[] data;
            lock (ModbusLock)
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
            lock (ModbusLock)
                WriteResource(FirResource, settings.Channel, data);
            return true;
        }

        public void SetGroupId(int id)
        {
            lock (ModbusLock)
            {
                Master.WriteSingleRegister(SlaveAddress, GroupRegister, (ushort)id);
                if (CurrentGroupSettings != null)
                    CurrentGroupSettings.SelectedGroupId = id;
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

        protected override Action PollMore()
        {
            var counter = Master.ReadHoldingRegisters(SlaveAddress, TdrCounterRegister, 1)[0];
            byte[] tdrData = null;
            if (_tdrs != counter)
            {
                tdrData = _tdrs.HasValue && TdrControl.ReadTdr ? ReadResource(TdrResource, 0) : null;
                _tdrs = counter;
            }
            if (tdrData == null || tdrData.Length == 0)
                return null;
            return () => OnNewTdr(new MonitorDataObtainedEventArgs(new JalvaRel.Data.IXVANOR.MonitorDataDescriptor { Time = DateTime.Now, Tdr = MonitorFrameCodec.DecodeTdr(tdrData, UpsampleTdr) }));
        }

        protected override void WriteChanges()
        {
            base.WriteChanges();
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
    }
}
