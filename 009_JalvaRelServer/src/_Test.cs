/*
 * Collects server helpers that run independently of each other. DefaultHandlersExtended adds an
 * extra PD handler through its static constructor, which runs when Check is first used.
 * SystemEnviroment caches a system-information snapshot from a replaceable source for about one
 * second. TablePRPD builds phase/amplitude pulse-count matrices for each enabled channel, either
 * from device-supplied matrices or by binning pulses, and converts them to and from a
 * header-plus-UInt32 byte layout. TimeoutExecution runs a callback on a background thread and
 * waits up to a limit. ServerLog forwards messages to its event only while enabled, and
 * ServerStatistics writes and reads device exchange counters as "##"-separated text.
 */
using Modbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace JalvaRel.Server
{
    public static class DefaultHandlersExtended
    {
        static DefaultHandlersExtended()
        {
            // Runs once, before the first use of any static member, so the first call to Check
            // performs the registration.
            Data.DefaultHandlers.AddHandler(new ExtendedPDHandlers.ElmerixDatPdHandler());
        }


        public static Boolean Check()
        {
            // True when at least one registered handler is an ElmerixDatPdHandler.
            return Data.DefaultHandlers.Items.Values.OfType<ExtendedPDHandlers.ElmerixDatPdHandler>().Any();
        }
    }
    #region Системная информация

    /// <summary>
    /// Системная информация.
    /// </summary>
    public class SystemInformation
    {
        /// <summary>
        /// Set at construction; SystemEnviroment compares it with the clock to decide when the
        /// cached snapshot is stale.
        /// </summary>
        public DateTime Time { get; } = DateTime.Now;
        public Int32 BatteryStatus { get; set; }
        /// <summary>
        /// NaN means the charge is unknown; the placeholder source leaves it that way.
        /// </summary>
        public double BatteryCharge { get; set; } = double.NaN;
        public override string ToString()
        {
            return $"Charge: {BatteryCharge}%; status={BatteryStatus}";
        }
    }

    /// <summary>
    /// Default source used until Info is replaced; it returns a snapshot with NaN charge and status
    /// 0.
    /// </summary>
    internal class SystemInformationPlaceholder : ISystemInformation
    {
        public SystemInformation GetSystemInformation()
        {
            return new SystemInformation();
        }

    }

    public static class SystemEnviroment
    {
        public static SystemInformation CurrentSystemInformation { get; private set; }

        public static SystemInformation GetSystemInformation()
        {
            // The lock serialises refreshes, so concurrent callers within the same second get one
            // shared snapshot.
            lock (Lock)
            {
                // Refreshes when there is no snapshot or it is more than one second old. Math.Abs
                // also forces a refresh when the clock has moved back more than a second.
                if (CurrentSystemInformation == null || Math.Abs((DateTime.Now - CurrentSystemInformation.Time).TotalSeconds) > 1)
                    CurrentSystemInformation = Info.GetSystemInformation();


                return CurrentSystemInformation;
            }
        }

        static object Lock { get; } = new object();

        /// <summary>
        /// Replacing Info takes effect on the next refresh, at most about a second later.
        /// </summary>
        public static ISystemInformation Info { get; set; } = new SystemInformationPlaceholder();
    }

    #endregion

    #region Таблица частичных разрядов.

    public class TablePRPD
    {
        /// <summary>
        /// Заголовок таблицы PRPD.
        /// </summary>
        public Data.TablePRPDHeader Header;

        /// <summary>
        /// Данные таблицы PRPD.
        /// </summary>
        public UInt32[,] PRPD { get; set; }

        /// <summary>
        /// Масштабирование значения.
        /// </summary>
        private static Double Scale(Double value, Double min, Double max, Double minScale, Double maxScale)
        {
            // Linear mapping from [min, max] to [minScale, maxScale]. For example, value 90 in
            // 0..360 mapped to 0..256 gives 64.
            Double result = minScale + (value - min) / (max - min) * (maxScale - minScale);

            // When min equals max the division yields NaN or infinity, and the result falls back
            // to minScale. For example, pulses that all share one amplitude land in row 0.
            if (Double.IsNaN(result) || Double.IsInfinity(result))
                return minScale;

            // Values outside the input range are clamped to the ends of the output range.
            if (result < minScale)
                return minScale;
            else if (result > maxScale)
                return maxScale;
            return result;
        }

        /// <summary>
        /// Конвертировать в массив байт.
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The layout is the serialized header followed directly by the raw matrix bytes.
                var header = Data.Extensions.Serialize(this.Header);
                stream.Write(header, 0, header.Length);

                // PRPD.                
                var data = new Byte[this.Header.Mx * this.Header.My * 4];
                // BlockCopy copies the UInt32 array in memory order, x outer and y inner. PRPD
                // must therefore hold at least Header.Mx × Header.My elements; a 256 × 96 table
                // gives 98,304 bytes.
                Buffer.BlockCopy(PRPD, 0, data, 0, data.Length);
                stream.Write(data, 0, data.Length);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Десериализовать объект из массива байт.
        /// </summary>
        private static T BytesToStructure<T>(byte[] data)
        {
            // Pinning keeps the array fixed while Marshal reads the structure from its address.
            // Free in finally releases it even if marshalling throws.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Разбор данных из блока.
        /// </summary>
        public static TablePRPD Parse(byte[] data)
        {
            TablePRPD result = new TablePRPD();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
            {
                stream.Position = 0;


                // Header.
                var head = new byte[Marshal.SizeOf(typeof(Data.TablePRPDHeader))];
                // The number of bytes read isn't checked, so input shorter than the header leaves
                // the rest of the buffer zero.
                stream.Read(head, 0, head.Length);
                // The header length is whatever Marshal.SizeOf reports for the header type.
                result.Header = BytesToStructure<Data.TablePRPDHeader>(head);

                // PRPD.                
                var prpd = new byte[result.Header.Mx * result.Header.My * 4];
                stream.Read(prpd, 0, prpd.Length);
                // Dimensions come from the parsed header, and BlockCopy fills the matrix in the
                // same x-major order that ToByteArray writes.
                result.PRPD = new UInt32[result.Header.Mx, result.Header.My];
                Buffer.BlockCopy(prpd, 0, result.PRPD, 0, prpd.Length);
            }

            return result;
        }

        /// <summary>
        /// Создать PRPD.
        /// </summary>
        public static List<TablePRPD> Create(Data.PdChannelCollection<Data.IComplexPulse> device)
        {
            List<TablePRPD> result = new List<TablePRPD>();

            foreach (var channel in device)
            {
                // Disabled channels produce no table, so the result holds at most one table per
                // enabled channel.
                if (channel.IsEnabled)
                {
                    // An exception while converting a channel skips only that channel; the others
                    // are still returned.
                    try
                    {
                        // Попытаться конвертировать с учетом матрицы.
                        TablePRPD p = new TablePRPD();
                        p.Header.Channel = channel.Number;

                        // Matrix may be null. In that case, or when no matrix has this channel
                        // number, the pulse-binning branch below is used.
                        var matrix = device.Matrix?.FirstOrDefault(m => m.Channel == channel.Number);
                        if (matrix != null)
                        {
                            p.Header.Mx = matrix.Mx;
                            p.Header.My = matrix.My;
                            p.PRPD = new UInt32[p.Header.Mx, p.Header.My];
                            p.Header.Min = (Single)matrix.MinAmp;
                            p.Header.Max = (Single)matrix.MaxAmp;
                            p.Header.AmplitudeQ02 = (Single)matrix.Amplitude;

                            // Frequency is read from the matrix collection rather than the
                            // individual matrix.
                            p.Header.Frequency = (Single)(device.Matrix.Frequency);
                            p.Header.AccumulatedFor = (Int32)matrix.MeasurementLenght;
                            p.Header.Sensitivity = (Single)matrix.Sens;
                            p.Header.Units = matrix.IsHf ? Data.TablePRPDHeaderUnits.mV : Data.TablePRPDHeaderUnits.pC;
                            // Each item is a cell with X, Y and Count. X is turned into degrees,
                            // shifted, and mapped back to a column, while Y is used as the row.
                            foreach (var pulse in matrix.Items)
                            {
                                // ◦	Сдвиги как работают: из индексов величин получаем позицию.
                                // ◦	Сдвиг счетчиков(основной и дополнительный) от канала.
                                // ◦	Сдвиг канала(собственный и от основного) фаз относительно начала.
                                // ◦	Округление получившегося.
                                Double phase = Data.ComplexPulseTools.ShiftPhase(
                                    Scale(pulse.X, 0, p.Header.Mx, 0, 360), matrix.ChannelShift);
                                if (matrix.AdditionalShift != null)
                                    phase = Data.ComplexPulseTools.ShiftPhase(
                                        phase, matrix.AdditionalShift.Value);

                                // The user phase shift is applied last, and only when it differs
                                // from the channel's own phase.
                                if (matrix.ChannelPhaseUser != matrix.ChannelPhase)
                                {
                                    // Впоследнюю очередь пользоватеьский сдвиг.
                                    phase = Data.ComplexPulseTools.ShiftPhase(
                                        phase, matrix.ChannelPhase, matrix.ChannelPhaseUser);
                                }


                                // Нормализация значения.
                                int xIndex = (int)Math.Round(Scale(phase, 0, 360, 0, p.Header.Mx)) % p.Header.Mx;


                                // pulse.Y must lie in 0..My-1. Otherwise the index throws and the
                                // catch drops the whole channel.
                                p.PRPD[xIndex, pulse.Y] += (UInt32)pulse.Count;
                            }
                        }
                        else
                        {
                            // Without a matrix, a fixed grid of 256 phase columns by 96 amplitude
                            // rows is used.
                            p.Header.Mx = 256;
                            p.Header.My = 96;
                            p.PRPD = new UInt32[p.Header.Mx, p.Header.My];
                            p.Header.Min = Single.NaN;
                            p.Header.Max = Single.NaN;
                            p.Header.AmplitudeQ02 = Single.NaN;
                            // Frequency is the reciprocal of device.Period.
                            p.Header.Frequency = (Single)(1 / device.Period);
                            p.Header.AccumulatedFor = (Single)channel.MeasureLength;
                            p.Header.Sensitivity = channel.Sens;
                            p.Header.Units = channel.IsHF ? Data.TablePRPDHeaderUnits.mV : Data.TablePRPDHeaderUnits.pC;

                            // Заливка импульсов в матрицу PRPD.
                            var pulses = channel.Where(j => Data.ComplexPulseTools.CanUsePulse(j)).ToArray();
                            // When no pulse passes CanUsePulse, the matrix stays all zero and Min,
                            // Max and AmplitudeQ02 stay NaN.
                            if (pulses.Length > 0)
                            {
                                // Амплитуда мин/макс.
                                var min = pulses.Min(f => f.ActualAmplitude);
                                var max = pulses.Max(f => f.ActualAmplitude);
                                p.Header.Min = (Single)min;
                                p.Header.Max = (Single)max;
                                p.Header.AmplitudeQ02 = (Single)PdExpert.PdExpertExtensions.GetQ02(pulses);

                                // Заливка матрицы.
                                for (int j = 0; j < pulses.Length; j++)
                                {
                                    // Scales to Mx-1 and truncates, so 0..360° maps to columns
                                    // 0..255. For example, 180° gives 127.5, which becomes 127.
                                    int x = (int)Scale(pulses[j].Phase, 0, 360, 0, p.Header.Mx - 1);
                                    // Amplitudes are scaled between this channel's own minimum and
                                    // maximum, so the minimum lands in row 0 and the maximum in
                                    // row 95.
                                    int y = (int)Scale(pulses[j].ActualAmplitude, min, max, 0, p.Header.My - 1);
                                    p.PRPD[x, y]++;
                                }
                            }
                        }

                        // Добавить в результат.
                        result.Add(p);
                    }
                    catch
                    {

                    }

                }
            }

            return result;
        }

    }
    #endregion


    /// <summary>
    /// Таймер активности.
    /// </summary>
    public class TimeoutExecution : IDisposable
    {
        /// <summary>
        /// Creates an executor, runs it and disposes it. Any exception, including one from
        /// disposal, yields false.
        /// </summary>
        public static bool Run(WaitCallback callback, object state, TimeSpan maxruntime)
        {
            try
            {
                using (TimeoutExecution executor = new TimeoutExecution(callback))
                    return executor.Run(state, maxruntime);
            }
            catch
            {
                return false;
            }

        }

        readonly AutoResetEvent _handle = new AutoResetEvent(false);
        readonly object _lock = new object();
        WaitCallback _callback = null;
        bool _isDisposed = false;

        public TimeoutExecution(WaitCallback callback)
        {
            this._callback = callback;
        }

        public bool Run(object state, TimeSpan maxruntime)
        {
            try
            {
                // A background thread does not keep the process alive if the callback hangs.
                var thread = new Thread(Run) { IsBackground = true };
                thread.Start(state);

                // True only when the callback finished within maxruntime. Because the signal is
                // set in a finally, that includes a callback that threw.
                bool result = _handle.WaitOne(maxruntime);
                // On timeout, the worker is interrupted and then aborted; exceptions from either
                // call are ignored.
                if (thread.IsAlive)
                    TryAbotr(thread);

                return result;
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
                return false;
            }
        }

        static void TryAbotr(Thread thread)
        {
            try
            {
                thread?.Interrupt();
                thread?.Abort();
            }
            catch
            { }
        }

        void Run(object state)
        {
            try
            {
                // Callback exceptions are logged and not rethrown to the waiting caller.
                _callback.Invoke(state);
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
            finally
            {
                // The wait handle is signalled even after a failure, so Run stops waiting as soon
                // as the callback ends.
                SetHandle();
            }
        }
        void SetHandle()
        {
            try
            {
                // Sharing the lock with Dispose means a callback that ends after disposal doesn't
                // touch the disposed handle.
                lock (_lock)
                {
                    if (!_isDisposed)
                        _handle.Set();
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }
        void OutDebugMessage(Exception exc)
        {
            JalvaRel.Server.ServerLog.Instance?.Write("Timeout execution: " + exc.ToString(), JalvaRel.Server.ServerLogType.DataRead, JalvaRel.Server.ServerLogGroup.Error);
        }
        public void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    _callback = null;
                    _handle.Dispose();
                }

                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
                finally
                {
                    // Set in finally, so the handle is never signalled afterwards even if
                    // disposing it failed.
                    _isDisposed = true;
                }
            }
        }
    }

    public sealed class ServerLog
    {
        /// <summary>
        /// Created eagerly once per process; every caller shares this instance.
        /// </summary>
        static readonly ServerLog instance = new ServerLog();
        public static ServerLog Instance
        {
            get { return instance; }
        }

        bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public void Write(string message, ServerLogType type, ServerLogGroup group = ServerLogGroup.Message, uint? device = null)
        {
            // IsEnabled defaults to false, so Write does nothing until it is turned on.
            if (IsEnabled)
                OnMessage(message, type, group, DateTime.Now, device);
        }

        public event ServerLogEventHandler Message;

        void OnMessage(string message, ServerLogType type, ServerLogGroup group, DateTime time, uint? device)
        {
            if (IsEnabled)
                Message?.Invoke(this, new ServerLogEventArgs(message, type, group, time, device));
        }

        #region Работа со статистикой обмена
        Dictionary<uint, ServerStatistics> _statistics = new Dictionary<uint, ServerStatistics>();
        readonly object _lock = new object();

        public void PushStatistics(uint deviceId)
        {
        }
        public void AppendStatistics(uint deviceId, IOStatistics item)
        {
        }
        public bool CanCommit { get; set; }

        public void CommitStatistics(uint deviceId)
        {
        }
        #endregion
    }

    public class ServerLogEventArgs : EventArgs
    {
        public ServerLogEventArgs(string message, ServerLogType type, ServerLogGroup group, DateTime time, uint? device)
        {
            this.Message = message;
            this.Type = type;
            this.Group = group;
            this.Time = time;
            this.Device = device;
        }

        public uint? Device { get; }
        public DateTime Time { get; }

        public string Message { get; }
        public ServerLogType Type { get; }
        public ServerLogGroup Group { get; }

    }

    public class ServerStatistics
    {
        /// <summary>
        /// Fourteen digits (day, month, year, hour, minute, second), shared by ToText and Parse.
        /// </summary>
        const string TIMEFORMAT = "ddMMyyyyHHmmss";

        public ServerStatistics(uint deviceId)
        {
            this.DeviceId = deviceId;
            // Started is the construction time; Parse overwrites it when the text carries a start
            // field.
            this.Started = DateTime.Now;
        }

        public uint DeviceId { get; set; }
        /// <summary>
        /// Статистика от зарлзла Modbus.
        /// </summary>
        public IOStatistics Modbus { get; set; }
        public DateTime Started { get; set; }
        public string TimeString { get { return Started.ToLongTimeString(); } }
        /// <summary>
        /// Converts milliseconds to seconds; for example, 1500 ms becomes 1.5 before rounding.
        /// </summary>
        public double Duration { get { return Data.DoubleTools.SmartRound(this.ReplyMs / 1000.0); } }

        /// <summary>
        /// Время обмена (мс).
        /// </summary>
        public int ReplyMs { get; set; }

        /// <summary>
        /// Текстовое представление.
        /// </summary>
        public string ToText()
        {
            // The first three fields are device id, start time and reply time. Without Modbus data
            // the text ends after a trailing "##"; for example, device 7 with 250 ms gives
            // "7##<start>##250##".
            string result = $"{this.DeviceId}##{Started.ToString(TIMEFORMAT)}##{ReplyMs}##";
            if (Modbus == null)
                return result;

            return $"{result}{Modbus.Sent}##{Modbus.Received}##{Modbus.CommonExceprionCount}##{Modbus.MasterBusyExceprionCount}##{Modbus.SlaveBusyExceprionCount}##{Modbus.CommonExceprionCount}##{Modbus.MaxReact}##{Modbus.MinReact}";
        }

        static Boolean Get(string[] lines, int index, out String text)
        {
            text = null;
            try
            {
                // A missing index or a blank field returns false, so Parse simply leaves that
                // value unset.
                if (index >= lines.Length)
                    return false;
                text = lines[index].Trim();
                if (String.IsNullOrEmpty(text))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Отправлено.
        /// </summary>
        public double S
        {
            get
            {
                if (Modbus != null)
                    return Data.DoubleTools.SmartRound(Modbus.Sent / 1024.0);
                return 0;
            }
        }

        /// <summary>
        /// Принято.
        /// </summary>

        public double R
        {
            get
            {
                if (Modbus != null)
                    return Data.DoubleTools.SmartRound(Modbus.Received / 1024.0);
                return 0;
            }
        }
        /// <summary>
        /// Принято.
        /// </summary>
        public int Received { get; set; }

        /// <summary>
        /// Скорость отправки.
        /// </summary>
        public double? SpeedS
        {
            get
            {
                if (Modbus == null)
                    return null;
                // Kilobytes per second; for example, Sent 10240 with ReplyMs 2000 gives 10 / 2 =
                // 5.
                return Data.DoubleTools.SmartRound(Modbus.Sent / 1024.0 / (ReplyMs / 1000.0));
            }
        }

        /// <summary>
        /// Скорость приема.
        /// </summary>
        public double? SpeedR
        {
            get
            {
                if (Modbus == null)
                    return null;
                return Data.DoubleTools.SmartRound(Modbus.Received / 1024.0 / (ReplyMs / 1000.0));
            }
        }

        /// <summary>
        /// Распарсить данные.
        /// </summary>
        public static ServerStatistics Parse(string text)
        {
            // "#" is not a regex metacharacter, so this splits on the literal "##".
            string[] parts = System.Text.RegularExpressions.Regex.Split(text, "##");
            string piece;

            // A missing or blank first field gives null. A non-numeric field throws from Convert
            // and is not caught here.
            if (Get(parts, 0, out piece))
            {
                var result = new ServerStatistics(Convert.ToUInt32(piece));
                if (Get(parts, 1, out piece))
                {
                    result.Started = DateTime.ParseExact(piece, TIMEFORMAT, System.Globalization.CultureInfo.InvariantCulture);
                }
                if (Get(parts, 2, out piece))
                {
                    result.ReplyMs = Convert.ToInt32(piece);
                }

                // The Modbus object is created only when field 3 is present. Each later counter is
                // then optional on its own.
                if (Get(parts, 3, out piece))
                {
                    result.Modbus = new IOStatistics();
                    result.Modbus.Sent = Convert.ToInt32(piece);
                    if (Get(parts, 4, out piece))
                        result.Modbus.Received = Convert.ToInt32(piece);
                    if (Get(parts, 5, out piece))
                        result.Modbus.CommonExceprionCount = Convert.ToInt32(piece);
                    if (Get(parts, 6, out piece))
                        result.Modbus.MasterBusyExceprionCount = Convert.ToInt32(piece);
                    if (Get(parts, 7, out piece))
                        result.Modbus.SlaveBusyExceprionCount = Convert.ToInt32(piece);
                    if (Get(parts, 8, out piece))
                        result.Modbus.CommonExceprionCount = Convert.ToInt32(piece);
                    if (Get(parts, 9, out piece))
                        result.Modbus.MaxReact = Convert.ToInt32(piece);
                    if (Get(parts, 10, out piece))
                        result.Modbus.MinReact = Convert.ToInt32(piece);
                }

                return result;
            }

            return null;

        }
    }


}
