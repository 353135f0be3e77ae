/*
 * Drives a measuring device over a communication port: it sends start, stop, query and console
 * commands, and turns the frames coming back into waveform events and phase-resolved amplitude
 * matrices. Incoming bytes go from the port's DataReceived event through the frame parser.
 * Waveform frames are converted sample by sample and raised at once. Data frames are split into
 * periods by ProcessPayload and queued, then grouped per channel by StartDequeueChannel, and each
 * group is built into a matrix by StartDequeue, which also feeds accumulators and audio and raises
 * NewData. The current phase shift, frame counter and divider are shared between these steps, and
 * Start, StopWithDelay and the heartbeat serialize their port writes through one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using JalvaRel.Data;
using Newtonsoft.Json;
using PDUnit.Communication;
using PDUnit.Communication.Controller;
using DALNORIO.Data.Common;
using DALNORIO.Data.Stack;

namespace DALNORIO.Data
{
        public class DALNORIOOnlineReader
    {
        /// <summary>
        /// Created once per instance and stamped on every waveform event, so a group handler that
        /// collects several readers can tell which reader each waveform came from.
        /// </summary>
        public Guid ReaderId { get; } = Guid.NewGuid();
        /// <summary>
        /// Reading interval (ms)
        /// </summary>
        private const int DEQUEUEINTERVAL = 200;
        private readonly ICommunicationInterface _port;
        private readonly ConcurrentQueue<Frame> _messageQueue = new ConcurrentQueue<Frame>(); //отправляемые сообщения
        private readonly ConcurrentQueue<Frame> _frameQueue = new ConcurrentQueue<Frame>(); //принимаемые пакеты
        /// <summary>
        /// Marshalled byte size of the device header. Both waveform and data payloads begin with
        /// this many bytes, which are read and deserialized first; every byte after them is sample
        /// data.
        /// </summary>
        private readonly int HEADERSIZE = Marshal.SizeOf(typeof (stHeader));
        /// <summary>
        /// Serializes the writes made by Start, StopWithDelay and the heartbeat query, so a query
        /// cannot be written between the bytes of a start or stop command.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Data-frame items waiting to be built into matrices. ProcessPayload fills it, and
        /// StartDequeueChannel empties it completely each time it runs.
        /// </summary>
        private readonly ConcurrentQueue<DALNORIOQueueItem> _queue = new ConcurrentQueue<DALNORIOQueueItem>();
        private readonly FrameProcessor _frameProcessor = new FrameProcessor();
        /// <summary>
        /// Receives the concatenated periods of each internally synchronized batch and returns the
        /// phase shift and a suggested device frequency through the ref arguments passed in
        /// StartDequeue.
        /// </summary>
        private readonly PhaseController<KeyValuePair<List<byte[]>, int>> _phaseController;
        /// <summary>
        /// Fires every 5000 ms by default and sends a Query command. Start restarts it,
        /// StopWithDelay stops it, and SetHeartbeatInterval changes its period.
        /// </summary>
        private readonly System.Timers.Timer _heartbeat = new System.Timers.Timer(5000);
        /// <summary>
        /// Gain multiplier taken from the most recent waveform or data batch. For acoustic types
        /// this is the header's aco_gain, not one of the enumerated multipliers.
        /// </summary>
        public float CurrentGain { get; private set; } = 1f;
        /// <summary>
        /// Started in the constructor and restarted after every data frame, so its elapsed time
        /// measures how long ago the last data frame arrived. Waveform frames do not restart it.
        /// </summary>
        public Stopwatch DataWatch { get; } = new Stopwatch();
        private const byte DIVIDER_V = 5;
        /// <summary>
        /// Recomputed from each payload's divider by GetDivider and starts at DIVIDER_V.
        /// ProcessPayload uses it to decide when to flush the queue, and StartDequeue uses it to
        /// estimate the period count.
        /// </summary>
        private byte DIVIDER = DIVIDER_V;
        public const int MAXRECOVERATTEMPT = 5;

        /// <summary>
        /// Last header deserialized from either a waveform frame or an accepted data frame.
        /// </summary>
        private stHeader _currentHeader;

        /// <summary>
        /// Incremented once per channel batch and stamped into the batch's main header. It wraps to
        /// 0 on reaching ushort.MaxValue, so the value 65535 is never stamped.
        /// </summary>
        private ushort _frameId;

        /// <summary>
        /// Current Shift (Degrees)
        /// </summary>
        private float _currentShift;
        /// <summary>
        /// Initial Sync frequency (Hz)
        /// </summary>
        public float StartFreq { get; set; } = 50;
        /// <summary>
        /// NaN until the phase controller supplies a value. After each internally synchronized
        /// batch in which it is not NaN, it is sent to the device as a FREQ console command.
        /// </summary>
        private float _settingsFreq = float.NaN;

        /// <summary>
        /// Latched once, from the first internally synchronized batch, as the header frequency
        /// rounded to one decimal (49.96 becomes 50.0). It is then passed to the phase controller
        /// on every later batch.
        /// </summary>
        private float _fixedFreq = float.NaN;
        /// <summary>
        /// RMIN and RMAX are the starting range for dB-scaled channels. The range only widens when
        /// a converted amplitude falls outside it.
        /// </summary>
        private const int RMIN = -100;
        private const int RMAX = 300;
        /// <summary>
        /// Number of batches a channel's accumulator skips before it starts counting pulses while
        /// the phase controller is enabled. Stop also passes it as its delay in milliseconds.
        /// </summary>
        private const int ACCCOUNTLIMIT = 50;
        /// <summary>
        /// Raw byte level above which a measured zone counts toward the reboot check in
        /// StartDequeue.
        /// </summary>
        public int RebootThreshold { get; set; } = 100;
        /// <summary>
        /// When false, curve converters are bypassed and the linear converter is used whenever K1
        /// and K2 are valid, even if the header reports a curve.
        /// </summary>
        public bool EnableCurve { get; set; } = true;

        private readonly ConcurrentQueue<byte> _gainBuffer = new ConcurrentQueue<byte>();

        /// <summary>
        /// Records the first measurement type seen on each channel. A later batch with a different
        /// type does not overwrite the entry.
        /// </summary>
        public ConcurrentDictionary<byte, enMeasurementType> ChannelDataTypes { get; } =
            new ConcurrentDictionary<byte, enMeasurementType>();

        /// <summary>
        /// Cleared by Start. Set as soon as any waveform frame or data payload is processed, which
        /// shows that the device answered the start command.
        /// </summary>
        private bool _isConfirmed;

        private bool _phaseControllerEnabled = true;
        /// <summary>
        /// Number of initial batches the accumulator ignores. The PhaseControllerEnabled setter
        /// switches it between ACCCOUNTLIMIT and 0.
        /// </summary>
        public ushort _accumulatorCountMin = ACCCOUNTLIMIT;

        /// <summary>
        /// Subscribes to the port's data event and starts the data stopwatch. The heartbeat stays
        /// idle until Start is called.
        /// </summary>
        public DALNORIOOnlineReader(ICommunicationInterface port)
        {
            _phaseController = new PhaseController<KeyValuePair<List<byte[]>, int>>
            (new DALNORIOPhaseControllerAdapter() {}, 0.5f, 5);
            _port = port;
            _port.DataReceived += _port_DataReceived;
            _heartbeat.Elapsed += _heartbeat_Elapsed;
            DataWatch.Start();
        }

        public bool IsWaveformMaster { get; set; }

        public string WaveformGroup { get; set; }

        /// <summary>
        /// Set Heartbeat messages interval (ms)
        /// </summary>
        public void SetHeartbeatInterval(double value)
        {
            // System.Timers.Timer rejects intervals that are zero or negative with an
            // ArgumentException. A new value takes effect on the running timer.
            _heartbeat.Interval = value;
        }

        public ICommunicationInterface Port => _port;

        public bool IsStreamReceiver { get; set; }

        /// <summary>
        /// Runs on a timer thread. Any exception from the write is swallowed, so a failed query
        /// never surfaces on that thread.
        /// </summary>
        private void _heartbeat_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stream receivers only listen, so they never send a query.
                if (IsStreamReceiver) return;
                lock (_lock)
                {
                    _port.Write(Frame.GetCommand(StackCommand.Query));
                }
            }
            catch
            {
            }
        }

        public event RawDataReceivedEventHandler RawDataReceived;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void OnRawDataReceived(byte[] rawData, StackCommand command)
        {
            RawDataReceived?.Invoke(this, rawData, command);
        }

        /// <summary>
        /// Raised with each converted waveform, after GroupWaveformHandler has received the same
        /// arguments.
        /// </summary>
        public event DALNORIOWaveformEventHandler Waveform;
        /// <summary>
        /// Holds the first half of a waveform that was split over two frames (divider 2, NumOfData
        /// 0) until the second half arrives. It is cleared once the two halves are joined.
        /// </summary>
        public byte[] PendingWaveform { get; private set; }

        /// <summary>
        /// Given each waveform before the Waveform event is raised, tagged with this reader's
        /// ReaderId.
        /// </summary>
        public WaveformGroupHandler GroupWaveformHandler { get; set; }


        public event EventHandler FrameReceived;
        protected virtual void OnFrameReceived()
        {
            FrameReceived?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Main dispatch for port data. Data frames fall through to the shared tail after the
        /// switch. Waveform frames are handled inline and continue to the next frame. Every other
        /// command is skipped. An exception flushes the parser and drops the rest of the frames
        /// from this chunk.
        /// </summary>
        private void _port_DataReceived(object sender, CommunicationInterfaceEventArgs e)
        {
            try
            {
                var frames = _frameProcessor.Parse(e.Data);
                // A null result means no complete frame is available yet, so nothing is processed.
                if (frames == null) return;
                foreach (var frame in frames)
                {
                    switch (frame.Command)
                    {
                        // Breaking out here, rather than continuing, is what sends data frames to
                        // the shift patch and ProcessPayload below.
                        case StackCommand.Data:
                            break;
                        case StackCommand.CmdWaveform:
                        {
                            _isConfirmed = true;
                            // The raw waveform payload goes to listeners unchanged. Unlike data
                            // frames, it gets no shift patched into it.
                            OnRawDataReceived(frame.Payload, frame.Command);
                            //Требуется передать Waveform через отдельный пакет 
                            var header = new byte[HEADERSIZE];
                            using (var strm = new MemoryStream(frame.Payload))
                            {
                                strm.Read(header, 0, header.Length);
                                var hdr = header.Deserialize<stHeader>();
                                _currentHeader = hdr;
                                var args = new DALNORIOWaveformEventArgs
                                {
                                    Timestamp = hdr.Timestamp,
                                    WaveformPhaseWindow = hdr.WaveformPhaseWindow,
                                    Id = hdr.IsNegative ? 1 : 0,
                                };
                                args.ADCZero = hdr.WaveformZeroLine;
                                args.FADC = hdr.FADC;
                                args.BADC = hdr.BADC;
                                args.DataType = hdr.MeasType;
                                // The converters choose their constants by this value. It stays at
                                // 8192 unless the header reports a nonzero FADC, in which case it
                                // becomes 2048 and a sample interval is derived from FADC.
                                var maxAdc = (ushort)8192;
                                if (hdr.FADC > 0)
                                {
                                    args.Dt = DALNORIOWaveformEventArgs.DTFromMhz(hdr.FADC);
                                    maxAdc = 2048;
                                }
                                else
                                {
                                    // When no sampling rate is reported, the event shows 60 and 14
                                    // by default, while maxAdc stays 8192 and Dt is left unset.
                                    hdr.FADC = 60; //Default 60 Mhz fadc
                                    hdr.BADC = 14; //Default 14 Bits
                                    args.FADC = hdr.FADC;
                                    args.BADC = hdr.BADC;
                                }

                                args.Channel = hdr.Channel;

                                // Each remaining byte is one sample. A 1000-byte sample area gives
                                // 1000 converted points.
                                var waveform = new byte[frame.Payload.Length - HEADERSIZE];
                                strm.Read(waveform, 0, waveform.Length);
                                //Буфер не пустой и есть необходимость его дополнить
                                if (hdr.Divider == 2 && hdr.NumOfData == 0)
                                {
                                    PendingWaveform = waveform;
                                    continue;
                                }

                                // Part 1 is appended to the stored part 0. Two 1000-byte halves
                                // become one 2000-sample waveform.
                                if (hdr.Divider == 2 && hdr.NumOfData == 1 && PendingWaveform != null)
                                {
                                    using (var mstrm = new MemoryStream())
                                    {
                                        mstrm.Write(PendingWaveform, 0, PendingWaveform.Length);
                                        mstrm.Write(waveform, 0, waveform.Length);
                                        PendingWaveform = null;
                                        waveform = mstrm.ToArray();
                                    }
                                }
                                else if (hdr.Divider == 2)
                                {
                                    //Ждем
                                    continue;
                                }
                                if (IsWaveformAutoStarted)
                                {
                                    // When waveform auto-start is on, the channel's accumulator
                                    // receives the joined raw bytes before they are converted.
                                    var accum = Accumulator[hdr.Channel];
                                    if (accum != null)
                                    {
                                        accum.WaveformData = waveform;
                                    }
                                }

                                var hasCurve = false;
                                var hasK = false;

                                // Every converter takes the raw byte, K1, K2, C1, C2, C3, the gain
                                // and maxAdc, so the branch below only has to pick which one to
                                // use. Types not listed in the switch keep this base UHF
                                // converter.
                                Func<byte, float, float, float, float, float, float, ushort, float> convert = AmpConverters.BaseUHFCallback;

                                float gain = 1;
                                // Maps the header's gain code to a multiplier. Any other code
                                // leaves the multiplier at 1.
                                switch (hdr.Gain)
                                {
                                    case enHFGain.Gain_x1:
                                        gain = 1;
                                        break;
                                    case enHFGain.Gain_x2:
                                        gain = 2;
                                        break;
                                    case enHFGain.Gain_x4:
                                        gain = 4;
                                        break;
                                    case enHFGain.Gain_x8:
                                        gain = 8;
                                        break;
                                }

                                // Linear coefficients count as valid only when both are nonzero
                                // and neither is NaN. Because the curve flag also requires them, a
                                // curve is never applied without valid linear coefficients.
                                hasK = hdr.K1 != 0 && hdr.K2 != 0 &&
                                       !float.IsNaN(hdr.K1) && !float.IsNaN(hdr.K2);
                                hasCurve = hdr.HasCurve() & hasK;
                                // In each branch the order is the same: Raw wins, then the curve
                                // (if EnableCurve allows it), then the linear coefficients, then
                                // the type's base converter.
                                switch (hdr.MeasType)
                                {
                                    //UHF
                                    case enMeasurementType.UHF:
                                    case enMeasurementType.UHF1:
                                    case enMeasurementType.UHF2:
                                        if (Raw)
                                        {
                                            convert = AmpConverters.ADCCallback;
                                        }
                                        else
                                        {
                                            if (hasCurve && EnableCurve)
                                            {
                                                convert = AmpConverters.CurveAmpCallback;
                                            }
                                            else if (hasK)
                                            {
                                                convert = AmpConverters.LineAmpCallback;
                                            }
                                            else
                                            {
                                                convert = AmpConverters.BaseUHFCallback;
                                            }
                                        }
                                        break;
                                    //HF
                                    case enMeasurementType.HF:
                                    case enMeasurementType.HF0:
                                        if (Raw)
                                        {
                                            convert = AmpConverters.ADCHfCallback;
                                        }
                                        else if (hasCurve && EnableCurve)
                                        {
                                            convert = AmpConverters.HfCallbackCurve;
                                        }
                                        else if (hasK)
                                        {
                                            // A unipolar converter ignores the sign bit, so every
                                            // HF sample comes out non-negative.
                                            if (ForceUnipolar)
                                            {
                                                convert = AmpConverters.HfCallbackLineUnipolar;
                                            }
                                            else
                                            {
                                                convert = AmpConverters.HfCallbackLine;
                                            }
                                        }
                                        else
                                        {
                                            convert = AmpConverters.BaseHfCallback;
                                        }

                                        break;
                                    case enMeasurementType.TEV1:
                                    case enMeasurementType.TEV2:
                                    case enMeasurementType.TEV3:
                                    case enMeasurementType.TEV0:
                                        if (Raw)
                                        {
                                            convert = AmpConverters.ADCCallback;
                                        }
                                        else if (hasCurve && EnableCurve)
                                        {
                                            convert = AmpConverters.LineAmpCallback;
                                        }
                                        else if (hasK)
                                        {
                                            convert = AmpConverters.LineAmpCallback;
                                        }
                                        else
                                        {
                                            convert = AmpConverters.BaseTEVCallback;
                                        }
                                        break;
                                    case enMeasurementType.AC:
                                        if (Raw)
                                        {
                                            convert = AmpConverters.ADCCallback;
                                        }
                                        else if (hasCurve && EnableCurve)
                                        {
                                            convert = AmpConverters.CurveAmpCallbackAA;
                                        }
                                        else if (hasK)
                                        {
                                            convert = AmpConverters.LineAmpCallback;
                                        }
                                        else
                                        {
                                            convert = AmpConverters.BaseACCallback;
                                        }

                                        // When FADC was reported, the AC sampling rate is divided
                                        // by 1000 in the event, so a reported 800 becomes 0.8.
                                        if (maxAdc == 2048)
                                            args.FADC = args.FADC /= 1000f;
                                        break;
                                    case enMeasurementType.AE:
                                    case enMeasurementType.AE1:
                                        // Acoustic waveforms always use the sample interval for
                                        // 0.8, whatever the header reports. Their gain comes from
                                        // aco_gain, which the AE converters subtract from the dB
                                        // value.
                                        args.Dt = DALNORIOWaveformEventArgs.DTFromMhz(0.8f);
                                        gain = hdr.aco_gain;
                                        if (Raw)
                                        {
                                            convert = AmpConverters.ADCCallback;
                                        }
                                        else if (hasCurve && EnableCurve)
                                        {
                                            convert = AmpConverters.LineAECallbackWaveform;
                                        }
                                        else if (hasK)
                                        {
                                            convert = AmpConverters.LineAECallbackWaveform;
                                        }
                                        else
                                        {
                                            convert = AmpConverters.BaseAECallbackWaveform;
                                        }

                                        if (maxAdc == 2048)
                                            args.FADC = args.FADC /= 1000f;
                                            
                                        break;
                                }

                                // The gain used here also updates CurrentGain, so waveform and
                                // data frames overwrite each other's value.
                                CurrentGain = gain;
                                // Every byte is converted independently with the same
                                // coefficients, so Source has exactly one point per waveform byte.
                                args.Source = new float[waveform.Length];
                                for (var i = 0; i < args.Source.Length; i++)
                                {
                                    args.Source[i] = convert(waveform[i], hdr.K1, hdr.K2,hdr.C1,hdr.C2,hdr.C3, gain,maxAdc);
                                }

                                args.ReaderId = ReaderId;
                                GroupWaveformHandler?.Append(this, args);

                                Waveform?.Invoke(this, args);
                                OnFrameReceived();
                                // Continuing here keeps waveform frames away from ProcessPayload
                                // and the DataWatch restart below.
                                continue; //Переходим к следующей итерации
                            }

                            break;
                        }
                        default:
                            continue;
                    }

                    // The shift is patched into the payload before ProcessPayload parses the same
                    // array. When a raw listener is attached, the parser therefore sees the
                    // patched bytes 44–47.
                    OnRawDataReceivedWithShift(frame.Payload, frame.Command);
                    ProcessPayload(frame.Payload);
                    DataWatch.Restart();
                    OnFrameReceived();
                }
            }
            catch (Exception)
            {
				// After an exception the parser's buffered bytes are discarded, so the next chunk
				// starts from a fresh parse state.
				_frameProcessor.Flush();
			}
        }

        /// <summary>
        /// Splits one data payload into per-period zone arrays, queues it, and flushes the queue
        /// when enough parts have arrived. It is public, so payloads from other sources can also be
        /// fed in directly.
        /// </summary>
        public void ProcessPayload(byte[] payload)
        {
            // Confirmation is set even when the packet is rejected below for a bad frequency.
            _isConfirmed = true;
            var header = new byte[HEADERSIZE];
            using (var strm = new MemoryStream(payload))
            {
                strm.Read(header, 0, header.Length);
                var hdr = header.Deserialize<stHeader>();
                //if frequency is invalid then ignore this packet
                if (hdr.SyncType == 1)
                {
                    if (double.IsNaN(hdr.Frequency) || Math.Abs(hdr.Frequency - 50) > 1)
                    {
                        return;
                    }
                }

                _currentHeader = hdr;
                var item = new DALNORIOQueueItem
                {
                    Header = hdr,
                    Data = new byte[hdr.PeriodsInPacket][],
                };
                // The body is PeriodsInPacket blocks of ZonesPerPeriod bytes each. If the payload
                // is short, MemoryStream.Read fills less, and the rest of the block stays zero,
                // which StartDequeue treats as unmeasured zones.
                for (var i = 0; i < hdr.PeriodsInPacket; i++)
                {
                    header = new byte[hdr.ZonesPerPeriod];
                    strm.Read(header, 0, header.Length);
                    var buf = new byte[hdr.ZonesPerPeriod];
                    Buffer.BlockCopy(header, 0, buf, 0, header.Length);
                    item.Data[i] = buf;
                }

                DIVIDER = GetDivider(item.Header.Divider, DIVIDER_V);
                // This is the number of queued items to allow before flushing: round(Divider /
                // DIVIDER) − 1, but never below 0. With divider 10, DIVIDER is 5, giving 2 − 1 =
                // 1, so a flush happens at 2 items. With divider 7, DIVIDER is 7, giving 0, so
                // every item flushes.
                var maxKeyCount = (int) Math.Max(
                    Math.Round((float) item.Header.Divider / DIVIDER) - 1, 0);
                _queue.Enqueue(item);
                // The queue is also flushed when this item is the last part of the divided
                // sequence, for example NumOfData 9 with divider 10.
                if (_queue.Count > maxKeyCount || item.Header.Divider - 1 == item.Header.NumOfData)
                {
                    StartDequeueChannel();
                }
            }
        }

        /// <summary>
        /// Writes the current shift as 4 float bytes into offsets 44–47 of the caller's array in
        /// place. This is done only when a raw-data listener is attached.
        /// </summary>
        private void OnRawDataReceivedWithShift(byte[] payload, StackCommand command)
        {
            if (RawDataReceived != null)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(_currentShift), 0, payload, 44, 4);
                OnRawDataReceived(payload, command);
            }
        }

        /// <summary>
        /// Maps a value linearly from one range to another. For example, Scale(90, 0, 360, 0, 128)
        /// gives 32.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static float Scale(float value, float min, float max, float minScale, float maxScale)
        {
            return minScale + (value - min)/(max - min)*(maxScale - minScale);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte GetDivider(byte device, byte app)
        {
            if (device < app)
            {
                return device;
            }


            var remainder = (byte) (device%app);

            if (remainder == 0)
            {
                return app;
            }

            return (byte) (app + remainder);
        }

        /// <summary>
        /// Maps A linearly from [min, max] onto 1..65535, which leaves 0 free to mean an unmeasured
        /// zone. With min −100 and max 300, A = 100 gives 1 + 0.5 × 65534 = 32768.
        /// </summary>
        public static ushort ConvertAmplitude(double A, double min, double max)
        {
            return (ushort) (1 + (A - min)/(max - min)*65534.0);
        }

        /// <summary>
        /// When the linear HF path is chosen, this forces the unipolar converter, which drops the
        /// sign bit.
        /// </summary>
        public bool ForceUnipolar { get; set; }
        /// <summary>
        /// Selects the identity converters, so matrices and waveforms carry raw ADC bytes (signed
        /// magnitude for HF).
        /// </summary>
        public bool Raw { get; set; }
        public float CalculatedShift => _currentShift;

        /// <summary>
        /// Allows StartDequeue to send RST when a batch looks stuck. See the check after the zone
        /// loop.
        /// </summary>
        public bool CanReboot { get; set; }
        /// <summary>
        /// Set the first time an HF batch is built. Nothing in this class resets it.
        /// </summary>
        public bool IsWaveFormEnabled { get; private set; }
        /// <summary>
        /// Receives audio chunks from AC and AE batches whenever the channel's accumulator is not
        /// collecting audio itself.
        /// </summary>
        public Action<AudioChunk> AudioCallback { get; set; }

        /// <summary>
        /// Drains the queue until it is empty, groups items by channel in arrival order, and builds
        /// each channel's batch in turn on the calling thread. Items enqueued while draining may be
        /// included in the same pass.
        /// </summary>
        private void StartDequeueChannel()
        {
            var dict = new Dictionary<byte, List<DALNORIOQueueItem>>();
            while (true)
            {
                DALNORIOQueueItem item;
                if (!_queue.TryDequeue(out item))
                {
                    break;
                }

                List<DALNORIOQueueItem> coll;
                if (!dict.TryGetValue(item.Header.Channel, out coll))
                {
                    coll = new List<DALNORIOQueueItem>();
                    dict.Add(item.Header.Channel, coll);
                }

                coll.Add(item);
            }
            foreach (var pair in dict)
            {
                StartDequeue(pair.Value, pair.Key);
            }

        }

        public bool IsWaveformAutoStarted { get; private set; }

        /// <summary>
        /// One converted amplitude together with its rotated zone row and its period column. These
        /// points are kept so every cell can be rewritten once the final Min and Max are known.
        /// </summary>
        internal struct DALNORIOPoint
        {
            public float Amp;
            public int Phase;
            public ushort Cycle;

            public DALNORIOPoint(float amp, int phase, ushort cycle)
            {
                Amp = amp;
                Phase = phase;
                Cycle = cycle;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void StartDequeue(List<DALNORIOQueueItem> items, byte channel)
        {
            try
            {
                var hasCurve = false;
                var hasK = false;

                Func<byte, float, float, float, float, float, float, ushort, float> convert = AmpConverters.BaseUHFCallback;
                var count = 0;
                var pulseCount = 0;
                var divider = DIVIDER_V;
                DALNORIOData result = null;
                var mainHeader = MainHeader.Create();
                mainHeader.ChannelNumber = channel;
                var channelHeader = ChannelHeader.Create();
                channelHeader.ChannelID = channel;
                var list = new List<byte[]>();
                var K1 = 0f;
                var K2 = 0f;
                var C1 = 0f;
                var C2 = 0f;
                var C3 = 0f;

                var gain = 1f;
                var isInternalSync = false;
                var isAc = false;
                // Starts from an all-default header. With an empty item list, result stays null,
                // the dereference below throws, and the catch means no event is raised.
                var header = DH;
                var isLinear = false;
                var isAudio = false;

                float fadc = 0;
                byte badc = 0;
                ushort maxAdc = 8192;

                // FADC, BADC and maxAdc are re-evaluated for every item, so the last item's rate
                // wins. However, maxAdc can only switch to 2048 and never back to 8192.
                foreach (var item in items)
                {
                    if (item.Header.FADC > 0 && item.Header.BADC > 0)
                    {
                        fadc = item.Header.FADC;
                        badc = item.Header.BADC;
                        maxAdc = 2048;
                    }
                    else
                    {
                        fadc = 60;
                        badc = 14;
                    }
                    // Everything inside this block comes from the first item only. Later items
                    // contribute nothing but their periods.
                    if (result == null)
                    {
                        result = new DALNORIOData();
                        header = item.Header;
                        var freq = item.Header.Frequency;
                        // The main header gets 50 in place of a NaN or infinite frequency. The
                        // phase controller and accumulator further down still read the header's
                        // original value.
                        if (float.IsNaN(freq) || float.IsInfinity(freq))
                            freq = 50;
                        // Ratio used only for the provisional period count. With DIVIDER 5 and
                        // divider 10 it is 0.5, which doubles PeriodsInPacket.
                        var s = DIVIDER/(double) item.Header.Divider;
                        // Pulses are taken from the first item only and multiplied by the divider
                        // at the end. For example, 20 pulses with divider 10 are reported as 200.
                        pulseCount += item.Header.PulsesPerPeriod;
                        divider = item.Header.Divider;
                        mainHeader.Frequency = freq;
                        mainHeader.FrameID = _frameId;
                        mainHeader.Temperature = item.Header.Temperature;
                        mainHeader.Humidity = item.Header.Humidity;
                        K1 = item.Header.K1;
                        K2 = item.Header.K2;
                        // Only internally synchronized batches (SyncType 0) are passed to the
                        // phase controller below.
                        isInternalSync = item.Header.SyncType == 0;
                        C1 = item.Header.C1;
                        C2 = item.Header.C2;
                        C3 = item.Header.C3;
                        switch (item.Header.Gain)
                        {
                            case enHFGain.Gain_x1:
                                gain = 1;
                                break;
                            case enHFGain.Gain_x2:
                                gain = 2;
                                break;
                            case enHFGain.Gain_x4:
                                gain = 4;
                                break;
                            case enHFGain.Gain_x8:
                                gain = 8;
                                break;
                        }

                        hasK = K1 != 0 && K2 != 0 &&
                               !float.IsNaN(K1) && !float.IsNaN(K2);
                        hasCurve = item.Header.HasCurve() & hasK;

                        mainHeader.NativeDataType = header.MeasType;
                        // Records the measurement type only if the channel has none yet.
                        if (!ChannelDataTypes.ContainsKey(channel))
                        {
                            ChannelDataTypes.TryAdd(channel, header.MeasType);
                        }

                        switch (header.MeasType)
                        {
                            //UHF
                            case enMeasurementType.UHF:
                            case enMeasurementType.UHF1:
                            case enMeasurementType.UHF2:
                                if (Raw)
                                {
                                    convert = AmpConverters.ADCCallback;
                                }
                                else
                                {
                                    if (hasCurve && EnableCurve)
                                    {
                                        convert = AmpConverters.CurveAmpCallback;
                                    }
                                    else if (hasK)
                                    {
                                        convert = AmpConverters.LineAmpCallback;
                                    }
                                    else
                                    {
                                        convert = AmpConverters.BaseUHFCallback;
                                    }
                                }
                                channelHeader.Min = RMIN;
                                channelHeader.Max = RMAX;
                                channelHeader.Units = UnitOfAmplitude.dBm;
                                break;
                            //HF
                            case enMeasurementType.HF:
                            case enMeasurementType.HF0:
                                IsWaveFormEnabled = true;
                                isLinear = true;
                                if (Raw)
                                {
                                    convert = AmpConverters.ADCHfCallback;
                                }
                                else if (hasCurve && EnableCurve)
                                {
                                    convert = AmpConverters.HfCallbackCurve;
                                }
                                else if (hasK)
                                {
                                    if (ForceUnipolar)
                                    {
                                        convert = AmpConverters.HfCallbackLineUnipolar;
                                    }
                                    else
                                    {
                                        convert = AmpConverters.HfCallbackLine;
                                    }
                                }
                                else
                                {
                                    convert = AmpConverters.BaseHfCallback;
                                }
                                // HF starts from an empty 0..0 range that grows with the data and
                                // is made symmetric after the zone loop. The phase adapter is
                                // switched to bipolar mode.
                                channelHeader.Min = 0;
                                channelHeader.Max = 0;
                                channelHeader.Units = UnitOfAmplitude.V;
                                _phaseController.Adapter.IsBipolar = true;
                                break;
                            //TEV 
                            case enMeasurementType.TEV1:
                            case enMeasurementType.TEV2:
                            case enMeasurementType.TEV3:
                            case enMeasurementType.TEV0:
                                if (Raw)
                                {
                                    convert = AmpConverters.ADCCallback;
                                }
                                else if (hasCurve && EnableCurve)
                                {
                                    convert = AmpConverters.LineAmpCallback;
                                }
                                else if (hasK)
                                {
                                    convert = AmpConverters.LineAmpCallback;
                                }
                                else
                                {
                                    convert = AmpConverters.BaseTEVCallback;
                                }
                                channelHeader.Min = RMIN;
                                channelHeader.Max = RMAX;
                                channelHeader.Units = UnitOfAmplitude.dBmV;
                                break;
                            //AC
                            case enMeasurementType.AC:
                                if (Raw)
                                {
                                    convert = AmpConverters.ADCCallback;
                                }
                                else if (hasCurve && EnableCurve)
                                {
                                    convert = AmpConverters.CurveAmpCallbackAA;
                                }
                                else if (hasK)
                                {
                                    convert = AmpConverters.LineAmpCallback;
                                }
                                else
                                {
                                    convert = AmpConverters.BaseACCallback;
                                }

                                // When the device reported FADC, the AC and AE sampling rate is
                                // divided by 1000 before it is passed to NewData.
                                if (header.FADC > 0)
                                    fadc /= 1000f;
                                channelHeader.Min = RMIN;
                                channelHeader.Max = RMAX;
                                channelHeader.Units = UnitOfAmplitude.dBuV;
                                isAc = true;
                                isAudio = true;
                                break;
                            case enMeasurementType.AE:
                            case enMeasurementType.AE1:
                                gain = item.Header.aco_gain;
                                if (Raw)
                                {
                                    convert = AmpConverters.ADCCallback;
                                }
                                else if (hasCurve && EnableCurve)
                                {
                                    convert = AmpConverters.LineAECallback;
                                }
                                else if (hasK)
                                {
                                    convert = AmpConverters.LineAECallback;
                                }
                                else
                                {
                                    convert = AmpConverters.BaseAECallback;
                                }

                                if (header.FADC > 0)
                                    fadc /= 1000f;
                                channelHeader.Min = RMIN;
                                channelHeader.Max = RMAX;
                                channelHeader.Units = UnitOfAmplitude.dBuV;
                                isAc = true;
                                isAudio = true;
                                break;
                        }

                        // Provisional value only. It is replaced by the real count of periods in
                        // the batch after the loop.
                        mainHeader.P = (ushort) (item.Header.PeriodsInPacket/s);
                        // The matrix has 128 rows. A period with more than 128 zones would index
                        // past them and throw, so the batch would be dropped by the catch.
                        mainHeader.M = 128;
                        _frameId++;
                        if (_frameId == ushort.MaxValue)
                        {
                            _frameId = 0;
                        }
                    }

                    // Periods from all items are concatenated in order, and each one becomes a
                    // column of the matrix.
                    for (var j = 0; j < item.Data.Length; j++)
                    {
                        var amp = item.Data[j];
                        list.Add(amp);
                    }

                    count++;
                }

                CurrentGain = gain;
                mainHeader.P = (ushort) list.Count;


                result.Channel.Payload = new ushort[mainHeader.M, mainHeader.P];
                if (isInternalSync && !IsStreamReceiver)
                {
                    if (PhaseControllerEnabled)
                    {
                        if (float.IsNaN(_fixedFreq))
                            _fixedFreq = (float) Math.Round(header.Frequency, 1);
                        // The phase controller gets the periods plus an offset of NumOfData ×
                        // PeriodsInPacket from the first header (part 2 of 10 periods gives 20).
                        // It updates the shift and the suggested frequency through the ref
                        // arguments.
                        PhaseControllerTools.CalculatePhase(_phaseController,
                            new KeyValuePair<List<byte[]>, int>(list,
                                header.NumOfData*header.PeriodsInPacket), mainHeader.Frequency,
                            _fixedFreq, ref _settingsFreq, ref _currentShift);
                        if (!float.IsNaN(_settingsFreq))
                        {
                            // The frequency is formatted with a '.' decimal separator whatever the
                            // current culture is. It is re-sent after every batch while the value
                            // is not NaN.
                            _port.Write(Frame.ConsoleCommand("FREQ " + _settingsFreq.ToString(nfi) + ";"));
                        }
                    }
                }
                else if (IsStreamReceiver)
                {
                    // Stream receivers take the shift the sender wrote into the header instead of
                    // computing one.
                    _currentShift = header.Shift;
                }

                var pulseCounting = false;
                PRPDAccumulator accum = null;
                if (Accumulator != null)
                {
                    accum = Accumulator[channel];
                }
                // The counter increases once per batch on this channel. On the first batch after
                // the accumulator was reset, the coefficients, frequency, type and gain are copied
                // into it.
                if (Accumulator != null && Accumulator[channel] != null)
                {
                    accum.Counter++;
                    if (accum.Unset)
                    {
                        accum.Unset = false;
                        accum.K1 = K1;
                        accum.K2 = K2;
                        accum.C1 = C1;
                        accum.C2 = C2;
                        accum.C3 = C3;
                        accum.Freq = header.Frequency;
                        accum.MeasType = (byte) header.MeasType;
                        accum.Gain = gain;
                    }

                    // Counting covers the batches whose counter is above the warm-up value and
                    // less than CounterLimit past it. With a warm-up of 50 and a limit of 1000,
                    // batches 51 through 1049 are counted.
                    pulseCounting = accum.Counter > _accumulatorCountMin &&
                                    accum.Counter - _accumulatorCountMin < accum.CounterLimit;
                    if (pulseCounting)
                    {
                        // The start time is recorded once, on the first counted batch.
                        if (accum.AccumulationStarted == DateTime.MinValue)
                            accum.AccumulationStarted = DateTime.Now;
                        accum.PulseCpunt += pulseCount;
                        accum.Mac = header.Mac;
                    }
                }

                // Converts the shift into a row offset. For example, 45° gives round(45 / 360 ×
                // 128) = 16, so zone j moves to (j + 16) modulo the period length.
                var phaseIndex =
                    (int) Math.Round(Scale(_currentShift%360, 0, 360, 0, 128));

                var additional = new List<DALNORIOPoint>();
                // The batch's pulses are added once per batch while the accumulator still wants
                // cycles. The periods themselves are stored one by one in the loop below.
                if (pulseCounting && accum.MaxCycle > 0 && accum.Cycles.Count < accum.MaxCycle)
                {
                    accum.CyclePulseCount += pulseCount;
                }

                // These track, over measured zones only, how many bytes exceed RebootThreshold,
                // the largest such byte, and the lowest and highest raw byte seen, for the reboot
                // check.
                var rebootMaxADC = 0;
                var rebootMinADC = 0;
                var currentMinADC = int.MaxValue;
                var currentmaxADC = int.MinValue;
                for (ushort i = 0; i < list.Count; i++)
                {
                    var period = list[i];
                    if (pulseCounting && accum.MaxCycle > 0 && accum.Cycles.Count < accum.MaxCycle)
                    {
                        accum.Cycles.Add(new CycleData()
                        {
                            Gain = gain,
                            Data = period,
                        });
                    }

                    for (ushort j = 0; j < period.Length; j++)
                    {
                        var k = (j + phaseIndex)%period.Length;
                        // A zero byte marks an unmeasured zone. It stays 0 in the matrix and is
                        // left out of the statistics, the range, the audio points and the
                        // accumulator.
                        if (period[j] == 0) //Не измеренное значение, которое мы отбрасываем
                        {
                            result.Channel.Payload[k, i] = 0;
                        }
                        else
                        {
                            if (period[j] > RebootThreshold)
                            {
                                rebootMinADC++;
                                rebootMaxADC = Math.Max(rebootMaxADC, period[j]);
                            }

                            if (period[j] < currentMinADC)
                            {
                                currentMinADC = period[j];
                            }

                            if (period[j] > currentmaxADC)
                            {
                                currentmaxADC = period[j];
                            }

                            var A = convert(period[j], K1, K2, C1, C2, C3, gain, maxAdc);
                            // The range widens to fit every converted amplitude, so
                            // ConvertAmplitude never receives a value outside [Min, Max].
                            if (A < channelHeader.Min)
                            {
                                channelHeader.Min = A;
                            }

                            if (A > channelHeader.Max)
                            {
                                channelHeader.Max = A;
                            }

                            additional.Add(new DALNORIOPoint(A, k, i));
                            // This cell uses the range known so far. The loop after the reboot
                            // check rewrites every measured cell with the final range.
                            result.Channel.Payload[k, i] = ConvertAmplitude(A, channelHeader.Min, channelHeader.Max);
                            if (pulseCounting)
                            {
                                // The accumulator receives the rotated phase bin and the raw byte,
                                // not the converted amplitude.
                                accum.AddOne(k, period[j]);
                                accum.Temperature = mainHeader.Temperature;
                                accum.Humidity = mainHeader.Humidity;
                            }
                        }
                    }
                }

                // While the accumulator still wants audio chunks, the chunk goes to it. Otherwise
                // it goes to AudioCallback, so a chunk is never delivered to both.
                if (isAudio && accum != null && accum.MaxAudioChunk > 0 && accum.Audio.Count < accum.MaxAudioChunk)
                {
                    var bytes = AudioConverter.Convert(additional, isAc,
                        header.Frequency, header.PeriodsInPacket, header.ZonesPerPeriod,
                        header.MeasType == enMeasurementType.AE);
                    if (bytes != null)
                        accum.Audio.Add(bytes);


                }
                else if (AudioCallback != null & isAudio)
                {
                    var bytes = AudioConverter.Convert(additional, isAc,
                        header.Frequency, header.PeriodsInPacket, header.ZonesPerPeriod,
                        header.MeasType == enMeasurementType.AE);
                    if (bytes != null) AudioCallback.Invoke(bytes);
                }



                // A reboot is triggered when there are more than 10 zones above the threshold and
                // every measured zone holds the same byte, for example all 255 with a threshold of
                // 100. The accumulator is marked corrupted, RST is sent, and no NewData is raised
                // for the batch.
                if (CanReboot && rebootMinADC > 10 && currentMinADC == currentmaxADC)
                {
                    try
                    {
                        if (accum != null) accum.IsCorrupted = true;
                        _port.Write(Frame.ConsoleCommand("RST;"));
                        Console.WriteLine(string.Format("Reboot device. Reason: max ADC value={0}", rebootMaxADC));
                    }
                    catch
                    {
                    }

                    return;
                }

                // HF data is bipolar, so the range is made symmetric around zero. For example, Min
                // −3 and Max 2 become −3 and 3.
                if (isLinear)
                {
                    //adjust Min Max to symmetric
                    channelHeader.Max = Math.Max(Math.Abs(channelHeader.Min), Math.Abs(channelHeader.Max));
                    channelHeader.Min = -channelHeader.Max;
                }

                // Rewrites every measured cell against the final range, so values scaled early in
                // the loop match the ones scaled late.
                for (var i = 0; i < additional.Count; i++)
                {
                    var pt = additional[i];
                    result.Channel.Payload[pt.Phase, pt.Cycle] =
                        ConvertAmplitude(pt.Amp, channelHeader.Min, channelHeader.Max);
                }

                mainHeader.Gain = (sbyte) gain;
                result.PulseCount = pulseCount*divider;
                result.Channel.Header = channelHeader;
                result.Header = mainHeader;
                // Time-of-flight processing runs for AC and AE batches that are being counted, or
                // for every batch when IsTimeOfFlightEnabled is set.
                if ((isAc && pulseCounting) || IsTimeOfFlightEnabled)
                {
                    AccumuateTimeOfFlight(result, pulseCounting, channel, accum);
                }

                OnNewData(result, fadc, badc);

                // Releases a Start call that is waiting for the first delivered batch. Nothing
                // happens when no Start call is waiting.
                StartAre?.Set();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops the device on the thread pool, waits 100 ms, then starts it again. It uses a fixed
        /// full-length waveform configuration when waveformEnabled is true, and a plain start
        /// otherwise. Because the method is async void, exceptions are swallowed here rather than
        /// reported to the caller.
        /// </summary>
        private async void RestartWaveform(bool waveformEnabled)
        {
            try
            {
                await Task.Run(() => { Stop(); });
                await Task.Delay(100);
                if (waveformEnabled)
                {
                    await Task.Run(() =>
                    {
                        return Start(new DALNORIOStartup
                        {
                            shift_pulse = 100,
                            IsVaweformEnabled = true,
                            lengthRFM = DALNORIOWfLen.L8192,
                            zone_cmpN = 0,
                            zone_cmpP = 8192,
                            zone_minus0 = 0,
                            zone_minus1 = 255,
                            zone_plus0 = 0,
                            zone_plus1 = 255,
                            cmpN = 0,
                            cmpP = 65535
                        });
                    });
                }
                else
                {
                    await Task.Run(() => { Start(); });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the moving-window filter on the batch before NewData is raised. Only for counted
        /// batches with an accumulator does it append the matrix, with its range and frequency, to
        /// a lazily created time-of-flight matrix. The HF flag is true only for the HF type, not
        /// HF0.
        /// </summary>
        private static void AccumuateTimeOfFlight(DALNORIOData result, bool canAccumulate, ushort channel,
            PRPDAccumulator accumulator)
        {
            try
            {
                ACTimeFiltering.ApplyMovingWindowFilter(result);
                if (canAccumulate && accumulator != null)
                {
                    if (accumulator.FlyTimeMatrix == null)
                    {
                        accumulator.FlyTimeMatrix = new FlyTimeMatrix();
                    }

                    accumulator.FlyTimeMatrix.Append(result.Channel.Payload, result.Channel.Header.Min,
                        result.Channel.Header.Max, result.Header.Frequency,
                        result.Header.NativeDataType == enMeasurementType.HF);
                }
            }
            catch
            {
            }
        }

        public bool IsTimeOfFlightEnabled { get; set; }

        public PRPDAccumulatorGroup Accumulator { get; set; }

        public bool PhaseControllerEnabled
        {
            get { return _phaseControllerEnabled; }
            // Enabling restores the 50-batch warm-up before accumulation. Disabling lets
            // accumulation start from the first batch.
            set
            {
                _phaseControllerEnabled = value;
                if (_phaseControllerEnabled)
                {
                    _accumulatorCountMin = ACCCOUNTLIMIT;
                }
                else
                {
                    _accumulatorCountMin = 0;
                }
            }
        }

        public ushort AccumulatorCountMin
        {
            get { return _accumulatorCountMin; }
        }

        /// <summary>
        /// Used when formatting the FREQ command, so the device always receives '.' as the decimal
        /// separator.
        /// </summary>
        private static readonly NumberFormatInfo nfi = new NumberFormatInfo()
        {
            NumberDecimalSeparator = "."
        };

        /// <summary>
        /// The start structure is deserialized from a zeroed buffer of this size, so any field not
        /// set from the startup options is sent as zero.
        /// </summary>
        private static readonly int STARTSIZE = Marshal.SizeOf(typeof (stStart));
        private static readonly stHeader DH = new stHeader();

        public event DALNORIODataEventHandler NewData;

        protected virtual void OnNewData(DALNORIOData data, float fadc, byte badc)
        {
            // The sampling rate and resolution travel beside the data, already adjusted for AC and
            // AE in StartDequeue.
            NewData?.Invoke(this, new DALNORIODataEventArgs(data)
            {
               FADC = fadc, BADC = badc
            });
        }

        /// <summary>
        /// Sample converters that share one signature, so they can be swapped through a single
        /// delegate. For the bipolar and acoustic waveform types, bit 7 of the byte is a sign and
        /// bits 0–6 are the magnitude.
        /// </summary>
        public class AmpConverters
        {
            private const float UHF_K1 = 0.34129694f;
            private const float UHF_K2 = 245;
            private const float UHF_K3 = 0f;

            private const float MINHF = 0.00015f;


            /// <summary>
            /// With maxadc 2048 the byte is offset and scaled (adc 10 gives 145 × 11 = 1595).
            /// Otherwise a fixed linear formula applies.
            /// </summary>
            public static float BaseTEVCallback(byte adc, float k1, float k2, float c1, float c2,float c3, float gain, ushort maxadc)
            {
                if (maxadc == 2048)
                {
                    return (adc + 135) * 11;
                }
                return adc * 0.3271557f + -7.699237f;
            }

            public static float BaseACCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return adc * 0.3448323f + 6.34179f;
            }

            /// <summary>
            /// Only the low 7 bits are used, and the gain is subtracted from the result in dB.
            /// </summary>
            public static float BaseAECallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return (adc & 127) * 0.6464932f + 31.168558f - gain;
            }

            /// <summary>
            /// Like the base AE converter, but the dB value is turned into a voltage and bit 7
            /// makes it negative.
            /// </summary>
            public static float BaseAECallbackWaveform(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                var bit = (adc & 128) > 0;
                var value = (adc & 127) * 0.6464932f +
                            31.168558f - gain;
                return (float) (bit ? -1 * StandardUnitConverter.ConvertDBuVToMv(value) : StandardUnitConverter.ConvertDBuVToMv(value));
            }

            /// <summary>
            /// Applies the header's linear coefficients to the 7-bit magnitude, then subtracts the
            /// gain.
            /// </summary>
            public static float LineAECallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return k1 + (adc & 127) * k2 - gain;
            }

            public static float LineAECallbackWaveform(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                var bit = (adc & 128) > 0;
                var value = k1 + (adc & 127) * k2 - gain;
                return (float) (bit ? -1 * StandardUnitConverter.ConvertDBuVToMv(value) : StandardUnitConverter.ConvertDBuVToMv(value));
            }
            

            /// <summary>
            /// Inverse of the logarithmic HF encoding, always using 32 as the divisor. For example,
            /// 5 V at gain 1 with maxAdc 8192 gives round(log10(8192) × 32) = 125.
            /// </summary>
            public static ushort HFVoltsToADC8(double volts, double gain, ushort maxAdc)
            {
                return (ushort) Math.Round(Math.Log10((volts*maxAdc*gain/5.0))*32);
            }

            /// <summary>
            /// Linear 16-bit scale where half of maxAdc equals 5 V divided by the gain. For
            /// example, 4096 with maxAdc 8192 at gain 1 gives 5 V.
            /// </summary>
            public static double HFADC16ToVolts(double adc, double gain, ushort maxAdc)
            {
                return adc*5/(maxAdc/2f)/gain;
            }

            /// <summary>
            /// Maps 0..5/gain volts onto 0..maxAdc/2. For example, 2.5 V at gain 1 with maxAdc 8192
            /// gives 2048.
            /// </summary>
            public static double HFVoltsToADC16(double volts, double gain, ushort maxAdc)
            {
                return Math.Round(Scale((float) volts, 0, 5/(float) gain, 0, maxAdc/2));
            }

            public static ushort TEVToADC16(double volts, double gain, ushort maxAdc)
            {
                return (ushort) volts;
            }

            /// <summary>
            /// Linear mapping from dBm to a 16-bit level. For example, 0 dBm gives (245 + 72) × 11
            /// = 3487.
            /// </summary>
            public static ushort UHFToADC16(double dBm, double gain, ushort maxAdc)
            {
                return (ushort) ((dBm/UHF_K1 + UHF_K2 + 72)*11);
            }


            /// <summary>
            /// The 7-bit magnitude is an exponent: 10^(m/lmc) / maxadc / gain × 5, with lmc 38 for
            /// maxadc 2048 and 32 otherwise. For example, m = 64 with maxadc 8192 at gain 1 gives
            /// 100 / 8192 × 5 ≈ 0.061, which becomes negative when bit 7 is set.
            /// </summary>
            public static float BaseHfCallback(byte adc, float k1, float k2, float c1, float c2,float c3, float gain, ushort maxadc)
            {
                float lmc = maxadc == 2048 ? 38 : 32;
                var bit = (adc & 128) > 0;
                var value = (float) Math.Pow(10, (adc & 127)/lmc)/maxadc/gain*5f;
                return bit ? value * -1 : value;
            }

            /// <summary>
            /// Returns the signed magnitude with no scaling. For example, 200 (bit 7 set, magnitude
            /// 72) gives −72.
            /// </summary>
            public static float ADCHfCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return (adc & 128) > 0 ? (adc & 127) * -1 : adc & 127;
            }

            /// <summary>
            /// Applies the linear coefficients to the decoded voltage, then clamps the magnitude to
            /// at least MINHF before the sign is applied.
            /// </summary>
            public static float HfCallbackLine(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                float lmc = maxadc == 2048 ? 38 : 32;
                var bit = (adc & 128) > 0;
                var value = (float) Math.Pow(10, (adc & 127)/lmc)/maxadc/gain*5f;
                value = k1 + value*k2;
                if (value < MINHF)
                {
                    value = MINHF;
                }
                return bit ? value*-1 : value;
            }

            /// <summary>
            /// Same decoding and linear step, but the sign bit and the MINHF clamp are both
            /// skipped.
            /// </summary>
            public static float HfCallbackLineUnipolar(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                float lmc = maxadc == 2048 ? 38 : 32; 
                var value = (float) Math.Pow(10, (adc & 127)/lmc)/maxadc/gain*5f;
                return k1 + value*k2;
            }

            /// <summary>
            /// After the linear step, magnitudes below 0.8/gain get the quadratic correction from
            /// C1–C3. The result is then clamped to MINHF and signed.
            /// </summary>
            public static float HfCallbackCurve(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                float lmc = maxadc == 2048 ? 38 : 32;
                var bit = (adc & 128) > 0;
                var value = (float) Math.Pow(10, (adc & 127)/lmc)/maxadc/gain*5f;
                value = k1 + value*k2;
                if (value < 0.8f/gain)
                {
                    value = c1 + value*c2 + value*value*c3;
                }

                if (value < MINHF)
                {
                    value = MINHF;
                }
                return bit ? value * -1 : value;
            }


            /// <summary>
            /// Fixed linear dBm scale centered on byte 245. For example, 245 gives 0 and 0 gives
            /// about −83.6.
            /// </summary>
            public static float BaseUHFCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return (adc - UHF_K2)*UHF_K1 + 0;
            }

            public static float ADCCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return adc;
            }

            /// <summary>
            /// Uses the full 8-bit byte, unlike the acoustic converters, which mask off bit 7.
            /// </summary>
            public static float LineAmpCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                return k1 + adc*k2;
            }

            /// <summary>
            /// Linear values above 25 are returned as they are. Below that, the quadratic
            /// correction is used, but never above the linear value and never below −10.
            /// </summary>
            public static float CurveAmpCallbackAA(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                var value = (k1 + adc*k2);
                if (value > 25)
                {
                    return value;
                }

                var value2 = (c1 + value*c2 + value*value*c3);
                if (value2 > value)
                {
                    return value;
                }
                if (value2 < -10)
                {
                    return -10;
                }
                return value2;
            }
            
            /// <summary>
            /// Linear values above −60 are returned as they are. Below that, the quadratic
            /// correction applies, floored at −80.
            /// </summary>
            public static float CurveAmpCallback(byte adc, float k1, float k2, float c1, float c2, float c3, float gain, ushort maxadc)
            {
                var value = (k1 + adc*k2);
                if (value > -60)
                {
                    return value;
                }
                var value2 = (c1 + value*c2 + value*value*c3); 
                if (value2 < -80) return -80;
                return value2;
            }

          
        }

        /// <summary>
        /// Drops the group handler and audio callback, then disposes the port and the heartbeat
        /// timer. Any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                GroupWaveformHandler = null;
                AudioCallback = null;
				((IDisposable)_port).Dispose();
                _heartbeat.Dispose();
            }
            catch
            {
            }
        }


        public bool IsConfirmed => _isConfirmed;

        /// <summary>
        /// Sends a start built entirely from zeroed fields and returns without waiting for data.
        /// </summary>
        public void Start()
        {
            Start(null, 0);
        }
        

        /// <summary>
        /// Exists only while a Start call is waiting for its first batch. StartDequeue sets it
        /// after raising NewData.
        /// </summary>
        AutoResetEvent StartAre { get; set; }

        /// <summary>
        /// Builds and writes the start command, restarts the heartbeat, and optionally waits for
        /// the first batch. It returns true only when a positive timeout is given and NewData fires
        /// within it. It returns false right away without a timeout, and false on any exception.
        /// The lock is held while waiting, so heartbeat queries and Stop calls block until the wait
        /// ends.
        /// </summary>
        public bool Start(DALNORIOStartup startup, int startMsTimeout = 0)
        {
            lock (_lock)
            {
                try
                {
                    _isConfirmed = false;
                    var start = new byte[STARTSIZE].Deserialize<stStart>();

                    if (startup != null)
                    {
                        startup.SetShift();
                        start.start_waveform = startup.IsVaweformEnabled
                            ? DALNORIOWfStartType.Default
                            : DALNORIOWfStartType.Disabled;
                        foreach (var waveformChannel in startup.WaveformChannels)
                        {
                            // Only channels 0, 1 and 2 can have their waveforms enabled. Entries
                            // for any other channel are ignored.
                            switch (waveformChannel.Channel)
                            {
                                case 0:
                                    start.IsChannel0WfEnabled = true;
                                    start.IsChannel0WfShort = waveformChannel.IsShort;
                                    break;
                                case 1:
                                    start.IsChannel1WfEnabled = true;
                                    start.IsChannel1WfShort = waveformChannel.IsShort;
                                    break;
                                case 2:
                                    start.IsChannel2WfEnabled = true;
                                    start.IsChannel2WfShort = waveformChannel.IsShort;
                                    break;
                            }
                        }

                       
                        // Comparator levels are clamped to 16383. For example, 65535 is sent as
                        // 16383, while 8192 passes through unchanged.
                        start.cmpP = (ushort) Math.Min(16383, (int)startup.cmpP);
                        start.cmpN = startup.cmpN;
                        start.zone_cmpP = (ushort) Math.Min(16383, (int)startup.zone_cmpP);
                        start.zone_cmpN = startup.zone_cmpN;
                        start.zone_plus0 = startup.zone_plus0;
                        start.zone_minus0 = startup.zone_minus0;
                        start.zone_plus1 = startup.zone_plus1;
                        start.zone_minus1 = startup.zone_minus1;
                        start.lengthRFM = startup.lengthRFM;
                        start.shift_pulse = startup.shift_pulse;
                        
                    }

                    var bts = Frame.Wrap(start.Serialize(), StackCommand.Start);
                    _port.Write(bts);
                    _heartbeat.Stop();
                    _heartbeat.Start();
                    if (startMsTimeout > 0)
                    {
                        using (var are = StartAre = new AutoResetEvent(false))
                        {
                            return StartAre.WaitOne(startMsTimeout);
                        }
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Cleared whether the wait succeeds, times out or throws, so a late batch
                    // never signals a disposed event.
                    StartAre = null;
                }
            }
        }

        /// <summary>
        /// Uses ACCCOUNTLIMIT (50) as the delay in milliseconds.
        /// </summary>
        public void Stop()
        {
            StopWithDelay(ACCCOUNTLIMIT);
        }

        /// <summary>
        /// The heartbeat is stopped first so no query follows the stop command. Sleeping inside the
        /// lock keeps any Start from reaching the port until the delay has passed.
        /// </summary>
        public void StopWithDelay(int delayMs = 50)
        {
            lock (_lock)
            {
                try
                {
                    _heartbeat.Stop();
                    _port.Write(Frame.GetCommand(StackCommand.Stop));
                    if (delayMs > 0)
                    {
                        Thread.Sleep(delayMs);
                    }
                }
                catch
                {
                }
            }
        }
        public static bool DisableCorrection { get; set; } = false;
    }
}
