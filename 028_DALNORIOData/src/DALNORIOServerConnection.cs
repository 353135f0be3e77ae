/*
 * Connects to a DALNORIO server over an IPort, sends framed requests and waits for the matching
 * reply, and turns reader waveform events into grouped pulses. DALNORIOServerConnection runs each
 * stream request or query under one lock: it writes a framed command, then blocks on a shared
 * event that Client_ReadData signals after each parsed frame sets Message, StreamConfirmed or
 * Error. DALNORIOServerConnectionChannel lets that connection run over a virtual-server channel by
 * forwarding bytes in both directions. DalnorioWaveformController listens to a
 * DALNORIOOnlineReader and records per-channel ADC settings from each event. It then either sorts
 * pulses into groups keyed by channel and id, or buffers events before switching the reader back
 * to regular mode. StartWaveform derives the reader's trigger thresholds and phase zones from the
 * amplitude and phase windows and those ADC settings.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using netExtensionLib.Xml;
using PDUnit.Communication;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TCPChannel;
using TCPChannel.Adapter;
using TCPChannel.IO;
using TCPChannel.Standard;

namespace DALNORIO.Data
{
    /// <summary>
    /// Request/response client over an IPort. Only one request runs at a time, and its reply
    /// reaches the waiting caller from the read handler through the Message, StreamConfirmed and
    /// Error properties.
    /// </summary>
    public class DALNORIOServerConnection : IDisposable
    {
        private static Encoding Encoding { get; } = Encoding.UTF8;
        /// <summary>
        /// Held for the whole of StreamRequest and Query, so one caller's reset, write and wait
        /// never overlap another's, and the reply flags belong to a single request.
        /// </summary>
        private readonly object _lock = new object();
        private readonly FrameProcessor _frameProcessor = new FrameProcessor();
        /// <summary>
        /// Signalled by Client_ChangeActive when the port becomes active and by Client_ReadData
        /// after every frame. Each waiter passes the condition it needs, and the callers check the
        /// flags again themselves once the wait returns.
        /// </summary>
        private ConditionalAutoResetEvent ConnectionAre { get; } = new ConditionalAutoResetEvent();

        /// <summary>
        /// Builds its own ClientSocket for host:port; the socket is not opened here but on the
        /// first Connect.
        /// </summary>
        public DALNORIOServerConnection(string host = "127.0.0.1", int port = 2777)
        {
            Client = new ClientSocket
            {
                IP = new HostPortPair(host, port),
            };
            Client.ReadData += Client_ReadData;
            Client.ChangeActive += Client_ChangeActive;
        }

        /// <summary>
        /// Uses an existing port instead, such as DALNORIOServerConnectionChannel; Dispose still
        /// deactivates and disposes it.
        /// </summary>
        public DALNORIOServerConnection(IPort port)
        {
            Client = port;
            Client.ReadData += Client_ReadData;
            Client.ChangeActive += Client_ChangeActive;
        }

        /// <summary>
        /// Any IDisposable stored here is disposed together with the connection.
        /// </summary>
        public object Tag { get; set; }
        /// <summary>
        /// Static, so it applies to every connection; only QueryAsync(TransportMessage, ...) reads
        /// it, and that method splits its timeout over this many attempts.
        /// </summary>
        public static int QueryAttempt { get; set; } = 1;

        /// <summary>
        /// Runs the blocking StreamRequest on the thread pool; its exceptions surface when the task
        /// is awaited.
        /// </summary>
        public async Task StreamRequestAsync(string id, int msTimeout = 10000)
        {
            await Task.Run(() => { StreamRequest(id, msTimeout); });
        }

        /// <summary>
        /// Asks the server to start streaming for id and blocks until it confirms, reports an error
        /// or msTimeout passes; the streamed data then arrives through the Flow and WaveformFlow
        /// events. After Dispose, Client is null and this returns silently.
        /// </summary>
        public void StreamRequest(string id, int msTimeout = 10000)
        {
            lock (_lock)
            {
                if (Client == null) return;

                // Flags are reset before the write so that a confirmation or error left over from
                // an earlier request is not taken as this one's answer. ErrorMessage is not reset
                // and not used here.
                StreamConfirmed = false;
                Error = false;
                if (!Connect(msTimeout))
                    throw new TimeoutException();

                // The write runs on another task while this thread waits. Client_ReadData records
                // any reply in the flags, so the condition still holds if the reply arrives before
                // the wait begins.
                Task.Run(() => { Client.WriteData(Frame.Wrap(Encoding.UTF8.GetBytes(id), StackCommand.StreamRequest)); });
                ConnectionAre.Wait(() => StreamConfirmed || Error, msTimeout);

                // If neither flag is set, the wait ended on the timeout.
                if (StreamConfirmed)
                    return;
                if (Error)
                    throw new Exception("Server sent error code!");
                throw new TimeoutException();
            }
        }

        public async Task<TransportMessage> QueryAsync(string id, DateTime time, int msTimeout = 20000)
        {
            return await Task.Run(() => Query(id, time, msTimeout));
        }

        /// <summary>
        /// Builds a waveform request for id at time and sends it through the blocking Query.
        /// </summary>
        public TransportMessage Query(string id, DateTime time, int msTimeout = 20000)
        {
            var request = new TransportMessage
            {
                IsRequest = true,
                Id = id,
                Time = time,
                Option = TransportMessageOption.Waveform,
            };
            return Query(request, msTimeout);
        }

        /// <summary>
        /// With QueryAttempt above 1, the timeout is shared out by integer division, e.g. 20000 ms
        /// over 3 attempts gives 6666 ms each. The first attempt that returns wins, and only the
        /// last attempt's exception is passed on.
        /// </summary>
        public async Task<TransportMessage> QueryAsync(TransportMessage request, int msTimeout = 20000, bool waitForResponse = true)
        {
            if (QueryAttempt <= 1)
                return await Task.Run(() => Query(request, msTimeout, waitForResponse));

            TransportMessage result = null;
            var timeout = msTimeout / QueryAttempt;
            for (int i = 0; i < QueryAttempt; i++)
            {
                try
                {
                    result = await Task.Run(() => Query(request, timeout, waitForResponse));
                    break;
                }
                catch (Exception e)
                {
                    if (i == QueryAttempt - 1)
                        throw e;
                }
            }

            return result;
        }

        /// <summary>
        /// Wakes a Connect wait when the port reports that it became active; deactivation raises no
        /// signal.
        /// </summary>
        private void Client_ChangeActive(IPort sender)
        {
            if (Client.Active)
                ConnectionAre.Set();
        }

        /// <summary>
        /// Returns true at once if the port is already active; otherwise it switches the port on
        /// and waits up to the timeout for it to report active. Any exception, including one from a
        /// null Client after Dispose, yields false, which callers turn into a TimeoutException.
        /// </summary>
        public bool Connect(int msTimeouut)
        {
            try
            {
                if (Client.Active)
                    return true;
                Client.Active = true;
                ConnectionAre.Wait(() => Client.Active, msTimeouut);
                return Client.Active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the serialized request as a Query frame and returns the server's deserialized
        /// reply. Throws with the server's text on an error frame, and throws TimeoutException if
        /// neither a reply nor an error arrives in time.
        /// </summary>
        public TransportMessage Query(TransportMessage request, int msTimeout = 20000, bool waitForResponse = true)
        {
            lock (_lock)
            {
                // All three reply fields are cleared, so only frames that arrive for this request
                // can end the wait.
                ErrorMessage = null;
                Message = null;
                Error = false;

                if (!Connect(msTimeout))
                    throw new TimeoutException();

                Task.Run(() => { Client.WriteData(Frame.Wrap(Encoding.GetBytes(request.StringSerializeAs()), StackCommand.Query)); });
                ConnectionAre.Wait(() => Message != null || Error, msTimeout);

                // A reply takes precedence over the error flag if both were set by the time the
                // wait returned.
                if (Message != null)
                {
                    Message.CheckDecompress();
                    return Message;
                }

                // The server's text is used when the error frame carried one; an empty payload
                // gives the generic message.
                if (Error)
                    if (!string.IsNullOrEmpty(ErrorMessage))
                        throw new Exception(ErrorMessage);
                    else
                        throw new Exception("Server sent error code!");
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Reply fields are written by Client_ReadData on the port's thread and read by the waiting
        /// caller; each request clears the fields it checks.
        /// </summary>
        public TransportMessage Message { get; private set; }
        public Boolean Error { get; private set; }
        private String ErrorMessage { get; set; }
        public Boolean StreamConfirmed { get; private set; }

        /// <summary>
        /// Parses the bytes that arrived into frames and dispatches each one by command. Flow
        /// frames go straight to the events, while StreamRequest, Query and Error frames set the
        /// fields a waiting request checks.
        /// </summary>
        private void Client_ReadData(IPort sender, byte[] buffer)
        {
            // Exceptions from parsing are swallowed, so a bad buffer is dropped and any waiter
            // runs into its timeout.
            try
            {
                IEnumerable<Frame> frames = _frameProcessor.Parse(buffer);
                foreach (var frame in frames)
                {
                    // A failure in one frame, such as a reply that does not deserialize, skips
                    // only that frame.
                    try
                    {
                        switch (frame.Command)
                        {
                            case StackCommand.WaveformFlow:
                                OnWaveformFlow(frame.Payload);
                                break;
                            case StackCommand.Flow:
                                OnFlow(frame.Payload);
                                break;
                            case StackCommand.StreamRequest:
                                StreamConfirmed = true;
                                break;
                            case StackCommand.Query:
                                Message = Encoding.GetString(frame.Payload).StringDeserializeAs<TransportMessage>();
                                break;
                            case StackCommand.Error:
                                Error = true;
                                // An error frame without a payload leaves ErrorMessage as the last
                                // Query reset it.
                                if (frame.Payload != null && frame.Payload.Length > 0)
                                    ErrorMessage = Encoding.UTF8.GetString(frame.Payload);
                                break;
                            default:
                                break;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        // Signals after every frame, whether it was handled, ignored or failed, so
                        // a waiting request wakes and checks its condition again.
                        ConnectionAre.Set();
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Raised on the port's read thread with the raw payload of each WaveformFlow frame.
        /// </summary>
        public event DALNORIOServerConnectionFlow WaveformFlow;

        protected virtual void OnWaveformFlow(byte[] rawData)
        {
            WaveformFlow?.Invoke(this, rawData);
        }

        /// <summary>
        /// Raised on the port's read thread with the raw payload of each Flow frame.
        /// </summary>
        public event DALNORIOServerConnectionFlow Flow;

        protected virtual void OnFlow(byte[] rawData)
        {
            Flow?.Invoke(this, rawData);
        }

        private IPort Client { get; set; }

        /// <summary>
        /// False after Dispose, since Client is then null.
        /// </summary>
        public Boolean ClientActive
        {
            get { return Client != null && Client.Active; }
        }

        /// <summary>
        /// Tears down in order: the event, then Tag, then the port's handlers, its active state and
        /// the port itself. A failure skips the remaining steps silently, but Client is always
        /// cleared; afterwards StreamRequest returns at once and Query throws TimeoutException.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ConnectionAre.Dispose();
                (Tag as IDisposable)?.Dispose();
                if (Client != null)
                {
                    // Handlers are removed before the port is switched off, so late data or state
                    // changes no longer reach the disposed event.
                    Client.ReadData -= Client_ReadData;
                    Client.ChangeActive -= Client_ChangeActive;
                    Client.Active = false;
                    ((IDisposable)Client).Dispose();
                }
            }
            catch { }
            finally
            {
                Client = null;
            }
        }
    }

    /// <summary>
    /// Adapts a virtual-server channel to IPort so an DALNORIOServerConnection can run over it. The
    /// wrapped connection is built in the constructor and shares this channel's lifetime.
    /// </summary>
    public class DALNORIOServerConnectionChannel : IPort, IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();

        public DALNORIOServerConnectionChannel(ulong channel, string host = "127.0.0.1", int port = 2777)
        {
            // Each channel number gets its own adapter over a new Connection to host:port; data
            // arriving from it is re-raised as this port's ReadData.
            VirtualServer = new VirtualServerAdapter(new Connection(host, port), channel);
            VirtualServer.NewData += VirtualServer_NewData;
            // Passing this object makes the connection read and write through the virtual channel.
            ActualConnection = new DALNORIOServerConnection(this);
        }

        public void Start()
        {
            VirtualServer.Start();
        }

        /// <summary>
        /// Exceptions raised while stopping are swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                VirtualServer.Stop();
            }
            catch
            { }
        }

        private void VirtualServer_NewData(object sender, DataEventArgs e)
        {
            ReadData?.Invoke(this, e.Data);
        }

        public DALNORIOServerConnection ActualConnection { get; }
        public VirtualServerAdapter VirtualServer { get; }

        public object PortObj { get; set; }

        /// <summary>
        /// Reads and writes the link's state directly; the connection's Connect sets it to true to
        /// open the channel.
        /// </summary>
        public bool Active
        {
            get { return VirtualServer.Link.Active; }
            set { VirtualServer.Link.Active = value; }
        }

        public object Tag { get; set; }

        public event ChangeActive ChangeActive;

        protected virtual void OnChangeActive(IPort port)
        {
            ChangeActive?.Invoke(port);
        }

        public event Error Error;

        protected virtual void OnError(IPort port, Exception e)
        {
            Error?.Invoke(port, e);
        }

        public event ReadData ReadData;

        public void Dispose()
        {
            try
            {
                VirtualServer?.Dispose();
            }
            catch
            { }
        }

        public void WriteData(byte[] buffer)
        {
            // Outgoing frames from ActualConnection are passed to the virtual server.
            VirtualServer.WtiteData(buffer);
        }
    }

    /// <summary>
    /// Drives waveform capture on a DALNORIOOnlineReader and keeps the received pulses grouped by
    /// channel and id for polling.
    /// </summary>
    public class DalnorioWaveformController : IWaveformController, IDisposable
    {
        public Boolean CanAccumulate { get; set; } = true;
        /// <summary>
        /// Maps channel, then pulse id, to the divider that sorts that id's pulses into groups;
        /// ProcessOneWaveform fills it, and Poll and PollMany read it.
        /// </summary>
        public ConcurrentDictionary<byte, ConcurrentDictionary<Int32, FixedPulseGroupDivider>> PulseGroups { get; } = new ConcurrentDictionary<byte, ConcurrentDictionary<Int32, FixedPulseGroupDivider>>();
        public Boolean GroupPulses { get; set; } = true;
        /// <summary>
        /// Evaluates to 16383, the largest 14-bit value.
        /// </summary>
        private readonly static UInt16 DEFAULTMAXADC = GetMaxAdcValue(14);
        /// <summary>
        /// Initial capture settings. WaveformLenPoints updates lengthRFM, and StartWaveform
        /// overwrites the phase zones and the channel list, plus the thresholds when a full-length
        /// channel is configured.
        /// </summary>
        public DALNORIOStartup Startup { get; } = new DALNORIOStartup
        {
            IsVaweformEnabled = true,
            zone_plus0 = 0,
            zone_plus1 = 255,
            zone_minus0 = 0,
            zone_minus1 = 255,
            zone_cmpP = 16383,
            zone_cmpN = 0,
            cmpN = 8161,
            cmpP = 8221,
            lengthRFM = Common.DALNORIOWfLen.L1024,
        };

        /// <summary>
        /// The Min of each amplitude window becomes the reader's trigger threshold in
        /// StartWaveform.
        /// </summary>
        public WaveformWindow AmpP { get; set; } = new WaveformWindow { Min = 0.03, Max = 5.0, MaxAvailable = 5.0 };
        public WaveformWindow AmpN { get; set; } = new WaveformWindow { Min = 0.03, Max = 5.0, MaxAvailable = 5.0 };
        public WaveformWindow PhaseP { get; set; } = new WaveformWindow { Min = 0, Max = 360, MaxAvailable = 360 };
        public WaveformWindow PhaseN { get; set; } = new WaveformWindow { Min = 0, Max = 360, MaxAvailable = 360 };

        /// <summary>
        /// StartRegular uses these for retries; when positive, the delay is also the pause before
        /// starting in both start methods.
        /// </summary>
        public Int32 StartAttempts { get; set; } = 3;
        public Int32 StartAttemptDelay { get; set; } = 1000;

        private Int32 _waveformLenPoints = 1024;

        public Boolean CheckChannels { get; set; } = true;
        /// <summary>
        /// Holds events received while CanAccumulate is false, up to NonAccumulatableBufferSize of
        /// them.
        /// </summary>
        public List<DALNORIOWaveformEventArgs> NotAcculatableBuffer { get; } = new List<DALNORIOWaveformEventArgs>();
        public List<WaveformChannelInfo> WaveformChannels { get; } = new List<WaveformChannelInfo>();
        /// <summary>
        /// Per-channel ADC parameters learnt from waveform events; channels missing here use the
        /// defaults in GetChannelAdcSettings.
        /// </summary>
        public ConcurrentDictionary<Byte, ChannelAdcSettings> AdcSettings { get; } = new ConcurrentDictionary<Byte, ChannelAdcSettings>();

        /// <summary>
        /// Subscribes to the reader's Waveform event immediately; Dispose removes the handler.
        /// </summary>
        public DalnorioWaveformController(DALNORIOOnlineReader reader)
        {
            Reader = reader;
            Reader.Waveform += Reader_Waveform;
        }

        public Int32 NonAccumulatableBufferSize { get; set; }

        public void Clear()
        {
            PulseGroups.Clear();
        }

        /// <summary>
        /// Reports channel 0 only.
        /// </summary>
        public List<int> GetEnabledChannels() => new List<int> { 0 };

        public Double TriggerAmp { get; set; } = 0;
        public double ActualPhaseMin { get; set; }
        public double ActualPhaseMax { get; set; }

        /// <summary>
        /// Converts the positive amplitude threshold to ADC counts. UHF types and TEV0 use their
        /// own converters; other types add the converted voltage to the zero line and floor the
        /// result at 0. Returns 1 once the reader is gone.
        /// </summary>
        private UInt16 AmpPToAdc(double value, UInt16 maxAdcValue, UInt16 zero, Common.enMeasurementType dataType)
        {
            if (Reader == null) return 1;

            switch (dataType)
            {
                case Common.enMeasurementType.UHF:
                case Common.enMeasurementType.UHF50:
                case Common.enMeasurementType.UHFEmulator:
                    return DALNORIOOnlineReader.AmpConverters.UHFToADC16(value, Reader.CurrentGain, maxAdcValue);
                case Common.enMeasurementType.TEV0:
                    return DALNORIOOnlineReader.AmpConverters.TEVToADC16(value, Reader.CurrentGain, maxAdcValue);
                default:
                    return (UInt16)Math.Max(DALNORIOOnlineReader.AmpConverters.HFVoltsToADC16(value, Reader.CurrentGain, maxAdcValue) + zero, 0d);
            }
        }

        /// <summary>
        /// The negative threshold lies below the zero line: zero minus the converted voltage,
        /// floored at 0 so it cannot wrap, e.g. zero 8192 minus 500 gives 7692. TEV0 and a missing
        /// reader give 0.
        /// </summary>
        private UInt16 AmpNToAdc(double value, UInt16 maxAdcValue, UInt16 zero, Common.enMeasurementType dataType)
        {
            if (dataType == Common.enMeasurementType.TEV0) return 0;
            if (Reader != null)
                return (UInt16)Math.Max(0d, zero - DALNORIOOnlineReader.AmpConverters.HFVoltsToADC16(value, Reader.CurrentGain, maxAdcValue));

            return 0;
        }

        /// <summary>
        /// Stops the reader and restarts it in regular mode. StopWithDelay receives 50 when
        /// StartAttemptDelay is zero and 0 otherwise. Attempts end on the first success only when
        /// the delay is positive; with no delay, all StartAttempts calls are made.
        /// </summary>
        public virtual async Task StartRegular()
        {
            if (Reader == null) return;
            await Task.Run(() => Reader.StopWithDelay(StartAttemptDelay == 0 ? 50 : 0));
            if (StartAttemptDelay > 0)
                await Task.Delay(StartAttemptDelay);
            for (var i = 0; i < StartAttempts; i++)
            {
                // Dispose can clear Reader between attempts.
                if (Reader == null) return;
                var res = await Task.Run(() => Reader.Start(null, StartAttemptDelay));
                if (StartAttemptDelay <= 0 || !res) continue;
                break;
            }
        }

        /// <summary>
        /// Maps a point count to the reader's length enum; any unsupported count, e.g. 1000, falls
        /// back to L1024.
        /// </summary>
        public static Common.DALNORIOWfLen GetWavegormLen(int value)
        {
            switch (value)
            {
                case 64: return Common.DALNORIOWfLen.L64;
                case 128: return Common.DALNORIOWfLen.L128;
                case 256: return Common.DALNORIOWfLen.L256;
                case 512: return Common.DALNORIOWfLen.L512;
                case 1024: return Common.DALNORIOWfLen.L1024;
                case 2048: return Common.DALNORIOWfLen.L2048;
                case 4096: return Common.DALNORIOWfLen.L4096;
                case 8192: return Common.DALNORIOWfLen.L8192;
                case 16384: return Common.DALNORIOWfLen.L16384;
                default: return Common.DALNORIOWfLen.L1024;
            }
        }

        /// <summary>
        /// Setting stores the raw value but writes the mapped length into Startup. An unsupported
        /// count such as 1000 is therefore kept here while the reader is set to 1024 points.
        /// </summary>
        public Int32 WaveformLenPoints
        {
            get { return _waveformLenPoints; }
            set
            {
                _waveformLenPoints = value;
                Startup.lengthRFM = GetWavegormLen(value);
            }
        }

        /// <summary>
        /// Builds the Startup settings from the channel list, ADC settings and windows, then starts
        /// the reader with them after the optional delay.
        /// </summary>
        public virtual async Task StartWaveform()
        {
            ClearNotAcculatableBuffer();

            // Инициализировать канал CH0, если список каналов для запуска пуст
            if (CheckChannels && WaveformChannels.Count == 0)
            {
                if (Reader.ChannelDataTypes.TryGetValue(0, out var data))
                    WaveformChannels.Add(new WaveformChannelInfo((int)data));
            }

            // Startup holds a single pair of thresholds, so with several full-length channels the
            // last one processed sets them; short-waveform channels set none.
            foreach (var ch in WaveformChannels)
            {
                if (ch.IsShortWaveform) continue;

                GetChannelAdcSettings(ch.Channel, out var fadc, out var maxAdcValue, out var zero, out var dt);
                Startup.cmpP = AmpPToAdc(AmpP.Min, maxAdcValue, zero, (Common.enMeasurementType)ch.DataType);
                Startup.cmpN = AmpNToAdc(AmpN.Min, maxAdcValue, zero, (Common.enMeasurementType)ch.DataType);
                Startup.zone_cmpP = maxAdcValue;
                Startup.zone_cmpN = 0;
                // UHF types drop the negative threshold; TEV0 already received 0 from AmpNToAdc.
                switch ((Common.enMeasurementType)ch.DataType)
                {
                    case Common.enMeasurementType.UHF:
                    case Common.enMeasurementType.UHF50:
                    case Common.enMeasurementType.UHFEmulator:
                        Startup.cmpN = 0;
                        Startup.zone_cmpP = maxAdcValue;
                        Startup.zone_cmpN = 0;
                        break;
                    case Common.enMeasurementType.TEV0:
                        Startup.zone_cmpP = maxAdcValue;
                        break;
                }
            }

            // Phase windows are mapped onto 0–255 and cast to bytes.
            Startup.zone_plus0 = (Byte)WaveformWindow.PhaseTo(PhaseP.Min, 255);
            Startup.zone_plus1 = (Byte)WaveformWindow.PhaseTo(PhaseP.Max, 255);
            Startup.zone_minus0 = (Byte)WaveformWindow.PhaseTo(PhaseN.Min, 255);
            Startup.zone_minus1 = (Byte)WaveformWindow.PhaseTo(PhaseN.Max, 255);
            Startup.WaveformChannels = WaveformChannels.Select(c => new DALNORIOStartupChannelInfo { Channel = c.Channel, IsShort = c.IsShortWaveform }).ToList();
            Startup.SetShift();
            if (StartAttemptDelay > 0)
                await Task.Delay(StartAttemptDelay);
            // Dispose may have cleared Reader during the delay; the null-conditional call then
            // skips the start.
            await Task.Run(() => Reader?.Start(Startup, 0));
        }

        private Boolean _isUpsampleEnabled;

        /// <summary>
        /// Changing upsampling empties all groups, so groups built at the other sample spacing
        /// (GetActualDt halves it when upsampling is on) do not mix with new pulses.
        /// </summary>
        public Boolean IsUpsampleEnabled
        {
            get { return _isUpsampleEnabled; }
            set
            {
                _isUpsampleEnabled = value;
                Clear();
            }
        }

        public Int32 CurrentId { get; private set; }

        /// <summary>
        /// Optionally doubles the pulse's sample rate, finds or creates the divider for its channel
        /// and id, and adds the pulse with the current sample spacing. Any failure drops the pulse
        /// silently.
        /// </summary>
        private void ProcessOneWaveform(DALNORIOWaveformEventArgs e)
        {
            try
            {
                var pulse = e.Source;

                if (IsUpsampleEnabled)
                    pulse = VirtualUpSample.DoubleSample(pulse);

                if (!PulseGroups.TryGetValue(e.Channel, out var dividers))
                {
                    dividers = new ConcurrentDictionary<Int32, FixedPulseGroupDivider>();
                    PulseGroups.TryAdd(e.Channel, dividers);
                }

                if (!dividers.TryGetValue(e.Id, out var divider))
                {
                    divider = new FixedPulseGroupDivider { Id = e.Id };
                    dividers.TryAdd(e.Id, divider);
                }

                divider.AddPulse(pulse, GroupPulses, GetActualDt(e.Channel), 0.5, 32);
                // Counts the pulses added, not distinct ids.
                CurrentId++;
            }
            catch { }
        }

        /// <summary>
        /// Returns the largest group for the channel: the given id's group if that id has a
        /// divider, otherwise the largest across all ids on the channel, with DetectorId left
        /// unset. Among equal counts, the first group enumerated wins. Returns null when the
        /// channel has no entry or no groups.
        /// </summary>
        public WaveformControllerEventArgs Poll(Int32? id, Int32 channel)
        {
            if (PulseGroups.TryGetValue((Byte)channel, out var dividers))
            {
                if (id.HasValue && dividers.TryGetValue(id.Value, out FixedPulseGroupDivider divider))
                {
                    var biggestGroup = divider.Groups.OrderByDescending(i => i.Count).FirstOrDefault();
                    if (biggestGroup != null)
                        return new WaveformControllerEventArgs
                        {
                            Count = biggestGroup.Count,
                            DetectorId = id.Value,
                            GroupId = biggestGroup.Id,
                            Dt = GetActualDt((Byte)channel),
                            Id = id.Value,
                            Source = biggestGroup.Back(),
                            Channel = (Byte)channel,
                        };
                }
                else
                {
                    var biggestGroup = dividers
                        .SelectMany(i => i.Value.Groups)
                        .OrderByDescending(i => i.Count)
                        .FirstOrDefault();
                    if (biggestGroup != null)
                        return new WaveformControllerEventArgs
                        {
                            Count = biggestGroup.Count,
                            GroupId = biggestGroup.Id,
                            Dt = GetActualDt((Byte)channel),
                            Id = biggestGroup.Parent.Id,
                            Source = biggestGroup.Back(),
                            Channel = (Byte)channel,
                        };
                }
            }
            return null;
        }

        /// <summary>
        /// Collects groups channel by channel, each channel's sorted by size, and stops as soon as
        /// countLimit entries are gathered, so the order is per channel rather than global. A limit
        /// of 0 or less still returns one entry if any group exists. Errors give an empty list.
        /// </summary>
        private List<WaveformControllerEventArgs> PollMany(Int32 countLimit)
        {
            try
            {
                var result = new List<WaveformControllerEventArgs>();
                foreach (var channel in PulseGroups)
                {
                    foreach (var group in channel.Value.SelectMany(i => i.Value.Groups).OrderByDescending(i => i.Count))
                    {
                        result.Add(new WaveformControllerEventArgs
                        {
                            DetectorId = group.Parent.Id,
                            GroupId = group.Id,
                            Dt = GetActualDt(channel.Key),
                            Id = group.Parent.Id,
                            Source = group.Back(),
                            Count = group.Count,
                            Channel = channel.Key,
                        });
                        if (result.Count >= countLimit)
                            return result;
                    }
                }

                return result;
            }
            catch
            { return new List<WaveformControllerEventArgs>(); }
        }

        public async Task<List<WaveformControllerEventArgs>> PollManyAsync(Int32 countLimit)
        {
            return await Task.Run(() => PollMany(countLimit));
        }

        public async Task<WaveformControllerEventArgs> PollAsync(Int32? id, Int32 channel)
        {
            return await Task.Run(() => Poll(id, channel));
        }

        /// <summary>
        /// When set while accumulation is off, the next waveform event is used to restart waveform
        /// capture instead of being kept.
        /// </summary>
        public Boolean PendingZeroLine { get; set; }

        public void ClearNotAcculatableBuffer()
        {
            lock (NotAcculatableBuffer) { }
        }

        /// <summary>
        /// Every event first refreshes its channel's ADC settings. In accumulating mode the pulse
        /// is grouped on the thread pool; otherwise a pending restart takes priority over
        /// buffering. Exceptions are swallowed because the handler is async void.
        /// </summary>
        private async void Reader_Waveform(object sender, DALNORIOWaveformEventArgs e)
        {
            try
            {
                SetAdcSettings(e.Channel, e.FADC, e.BADC, e.ADCZero, e.Dt);

                if (CanAccumulate)
                {
                    await Task.Run(() => ProcessOneWaveform(e));
                    return;
                }

                if (PendingZeroLine)
                {
                    PendingZeroLine = false;
                    await StartWaveform();
                    return;
                }

                if (NonAccumulatableBufferSize > 0 && NotAcculatableBuffer.Count < NonAccumulatableBufferSize)
                {
                    // Count is checked again under the lock so concurrent events cannot push the
                    // buffer past its size.
                    lock (NotAcculatableBuffer)
                        if (NotAcculatableBuffer.Count < NonAccumulatableBufferSize)
                            NotAcculatableBuffer.Add(e);

                    // Once the buffer is full, the reader goes back to regular mode and this
                    // controller detaches, so no further events arrive.
                    if (NotAcculatableBuffer.Count >= NonAccumulatableBufferSize)
                    {
                        await StartRegular();
                        Dispose();
                    }
                }
            }
            catch { }
        }

        public DALNORIOOnlineReader Reader { get; private set; }

        /// <summary>
        /// Sets the lowest bits bits and reads them as a UInt16, giving 2^bits − 1 on little-endian
        /// machines: 14 gives bytes FF 3F, which is 16383. More than 16 bits do not fit the
        /// two-byte buffer, and CopyTo throws.
        /// </summary>
        public static UInt16 GetMaxAdcValue(Byte bits)
        {
            var arr = new BitArray(bits);
            for (int i = 0; i < arr.Count; i++)
                arr[i] = true;
            var bytes = new byte[2];
            arr.CopyTo(bytes, 0);
            return BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// The first event for a channel creates its entry, with MaxAdc taken from the bit count
        /// and a half-scale zero when the event reports 0, e.g. 14 bits gives 16383 and zero 8191.
        /// Later events update only Zero and DT; Fadc, Badc and MaxAdc keep their first values.
        /// </summary>
        public void SetAdcSettings(Byte channel, Single fadc, Byte badc, UInt16 zero, Double dt)
        {
            if (!AdcSettings.TryGetValue(channel, out var adcInfo))
            {
                var maxAdcValue = GetMaxAdcValue(badc);
                if (zero == 0)
                    zero = (UInt16)(maxAdcValue / 2);
                adcInfo = new ChannelAdcSettings
                {
                    MaxAdc = maxAdcValue,
                    Badc = badc,
                    Fadc = fadc,
                    Zero = zero,
                    DT = dt,
                    Channel = channel,
                };

                AdcSettings.TryAdd(channel, adcInfo);
            }

            adcInfo.Zero = zero == 0 ? (UInt16)(adcInfo.MaxAdc / 2) : zero;
            adcInfo.DT = dt;
        }

        /// <summary>
        /// Defaults are filled first, so a channel with no recorded settings still yields usable
        /// values.
        /// </summary>
        public void GetChannelAdcSettings(Byte channel, out Single fadc, out UInt16 maxAdcValue, out UInt16 zero, out Double dt)
        {
            fadc = 60f;
            maxAdcValue = 16383;
            zero = 8192;
            dt = 16.66666603088379;

            if (AdcSettings.TryGetValue(channel, out var adcInfo))
            {
                fadc = adcInfo.Fadc;
                maxAdcValue = adcInfo.MaxAdc;
                zero = adcInfo.Zero;
                dt = adcInfo.DT;
            }
        }

        /// <summary>
        /// Sample spacing for the channel, halved when upsampling is on, e.g. 16.67 becomes 8.33.
        /// </summary>
        public Double GetActualDt(Byte channel)
        {
            GetChannelAdcSettings(channel, out _, out _, out _, out Double dt);
            return IsUpsampleEnabled ? dt / 2.0 : dt;
        }

        private Boolean _isShortWaveform;

        public Boolean IsShortWaveform
        {
            get => _isShortWaveform;
            set => _isShortWaveform = value;
        }

        /// <summary>
        /// Detaches from the reader and clears Reader, which the start and conversion methods check
        /// before use; the pulse groups are kept.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Reader != null)
                {
                    Reader.Waveform -= Reader_Waveform;
                    Reader = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// The default does nothing, and GetFirFilterParameters returns null; both are virtual and
        /// can be overridden.
        /// </summary>
        public virtual Task SetFirFilterParameters(byte? filterType, float f1, float f2, bool waveformEnabled)
        {
            return Task.CompletedTask;
        }

        public virtual Task<FirFilterParameters> GetFirFilterParameters()
        {
            return Task.FromResult<FirFilterParameters>(null);
        }

    }

    /// <summary>
    /// Per-channel record kept by SetAdcSettings; MaxAdc is 2^Badc − 1, and Zero is the zero line
    /// that the thresholds are measured from.
    /// </summary>
    public class ChannelAdcSettings
    {
        public Byte Channel { get; set; }
        public Double DT { get; set; }
        public UInt16 Zero { get; set; }
        public Single Fadc { get; set; }
        public Byte Badc { get; set; }
        public UInt16 MaxAdc { get; set; }
    }
}
