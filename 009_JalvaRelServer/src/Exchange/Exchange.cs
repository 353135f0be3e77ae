/*
 * Holds the settings for copying values between controllers. ExchangeFactory keeps, for each
 * source device, a list of register addresses paired with target IDs. On each poll, ProcessDevice
 * writes each target's last stored value into the matching diagnostic register over Modbus. The
 * one shared instance is reached through Factory and can be replaced, for example by one rebuilt
 * with FromByteArray from the bytes that ToByteArray produced. DeviceCommand is a separate
 * bindable description of a command sent to a device; its setters raise change events for their
 * own property and for the display properties that depend on it.
 */
using JalvaRel.Server.DB;
using Modbus.Device;
using netExtensionLib.Conversion;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Raises PropertyChanged from every setter, so a bound view refreshes on any edit. The
    /// computed properties Title and IsTextVisible are announced by the setters of the fields they
    /// read, not by setters of their own.
    /// </summary>
    public sealed class DeviceCommand : INotifyPropertyChanged
    {
        private bool _isFinally;
        /// <summary>
        /// Unlike the other flag, a new command starts as blocking.
        /// </summary>
        private bool _isBlocking = true;

        public bool IsFinally
        {
            get { return _isFinally; }
            set
            {
                _isFinally = value;
                OnPropertyChanged("IsFinally");
            }
        }

        public bool IsBlocking
        {
            get { return _isBlocking; }
            set
            {
                _isBlocking = value;
                OnPropertyChanged("IsBlocking");
            }
        }

        /// <summary>
        /// Size and Parameter both start at -1, and Retries and RetryInterval both start at 1,
        /// until they are set.
        /// </summary>
        private int _size = -1;
        public int Size
        {
            get { return _size; }
            set
            {
                _size = value;
                OnPropertyChanged("Size");
            }
        }

        private int _parameter = -1;
        public int Parameter
        {
            get { return _parameter; }
            set
            {
                _parameter = value;
                OnPropertyChanged("Parameter");
            }
        }

        private CommandType _type;
        public CommandType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
                // IsTextVisible depends only on the type, so it is announced here as well.
                OnPropertyChanged("IsTextVisible");
            }
        }

        private uint _deviceId;
        public uint DeviceId
        {
            get { return _deviceId; }
            set
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }

        private string _command;
        public string Command
        {
            get { return _command; }
            set
            {
                _command = value;
                OnPropertyChanged("Command");
                // Title is built from Command and Response, so both of their setters announce it.
                OnPropertyChanged("Title");
            }
        }

        private string _response;
        public string Response
        {
            get { return _response; }
            set
            {
                _response = value;
                OnPropertyChanged("Response");
                OnPropertyChanged("Title");
            }
        }

        private uint _retries = 1;
        public uint Retries
        {
            get { return _retries; }
            set
            {
                _retries = value;
                OnPropertyChanged("Retries");
            }
        }

        private uint _retryInterval = 1;
        public uint RetryInterval
        {
            get { return _retryInterval; }
            set
            {
                _retryInterval = value;
                OnPropertyChanged("RetryInterval");
            }
        }

        /// <summary>
        /// Only an F71 command with no text is refused; every other type can run with an empty
        /// Command.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                if (_type == CommandType.F71 && String.IsNullOrEmpty(_command))
                {
                    return false;
                }
                return true;
            }
        }

        [XmlIgnore]
        public bool IsTextVisible
        {
            get
            {
                // The text field is shown only for F71, the one type whose CanExecute depends on
                // the command text.
                if (_type == CommandType.F71) { return true; }
                return false;
            }
        }

        [XmlIgnore]
        public string DeviceName { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// With command "A" and response "B" this gives "A--&gt;B"; with no response it gives "A";
        /// with no command it gives "~", even when a response is set.
        /// </summary>
        [XmlIgnore]
        public string Title
        {
            get
            {
                if (!String.IsNullOrEmpty(_command))
                {
                    if (String.IsNullOrEmpty(_response)) { return _command; }
                    return String.Format("{0}-->{1}", _command, _response);
                }
                return "~";
            }
        }

        public override string ToString()
        {
            return Title;
        }
    }


    /// <summary>
    /// Работа в режиме взаимного обмена между контроллерами (в реальном времени)
    /// </summary>
    public sealed class ExchangeFactory
    {
        public const string DATA_KEY = "EXCHANGEFACTORY";

        /// <summary>
        /// Process-wide instance that callers reach through Factory; the setter swaps the whole
        /// configuration at once.
        /// </summary>
        private static ExchangeFactory factory = new ExchangeFactory();
        public static ExchangeFactory Factory { get { return factory; } set { factory = value; } }

        private List<ExchangeSource> _items = new List<ExchangeSource>();
        public List<ExchangeSource> Items { get { return _items; } set { _items = value; } }

        /// <summary>
        /// Выполнение обмена с устройствами
        /// </summary>
        public void ProcessDevice(ModbusMaster master, DeviceInfo device)
        {
            try
            {
                // A device with no configured source is left alone; if several sources share its
                // ID, only the first is used.
                var deviceSource = _items.FirstOrDefault(i => i.SourceId == device.Id);
                if (null == deviceSource) { return; }

                // Loads the device's diagnostic registers from the database, which are what the
                // join below matches by address.
                var devices = JalvaRel.Server.DB.SqlCommands.GetSingleDevice(device.Id, SqlCommands.RegisterQueryMode.DiagnosticOnly);

                // Pairs each diagnostic register with the exchange item that has the same address,
                // so an item whose address has no such register is skipped.
                var selfItems = from a in devices.Registers
                                join b in deviceSource.Items on a.Address equals b.SourceAddress
                                where a.GroupType == GroupType.Diagnostic
                                select new { st = b, source = a };

                foreach (var sItem in selfItems)
                {
                    try
                    {
                        JalvaRel.Server.ComplexSignals.ComplexValue cv = null;
                        // The target's latest stored value; TargetId is cast to int for the
                        // lookup.
                        cv = SqlCommands.GetLastValue((int)sItem.st.TargetId);

                        // A target with no stored value yet writes nothing, and the register keeps
                        // its previous content.
                        if (cv == null) { continue; }

                        // Writes to the device's Modbus address, using the register's own data
                        // type and its A and B parameters to encode the value. A failure here is
                        // caught per item, so the remaining registers are still written.
                        RegisterHelper.Write(master, device.Address, cv.Value, (ushort)sItem.source.Address, sItem.source.DataType, sItem.source.A, sItem.source.B);
                    }
                    catch
                    { }
                }
            }
            catch (Exception exc)
            {
                OutErrorMessage(exc);
            }
        }

        /// <summary>
        /// Проверяет, относится ли данный адрес к регистрам SCADA
        /// </summary>
        public bool IsExchangeRegister(uint address, Int32 deviceId)
        {
            // SourceId is unsigned, so a negative deviceId matches no source and the result is
            // false.
            return _items.Where(i => i.SourceId == deviceId)
                .SelectMany(d => d.Items)
                .Any(a => a.SourceAddress == address);
        }

        /// <summary>
        /// Сериализует факторку в массив байт
        /// </summary>
        public byte[] ToByteArray()
        {
            // Serializes the whole factory to an XML string, then encodes it as UTF-8;
            // FromByteArray reverses both steps.
            return new UTF8Encoding(true).GetBytes(this.StringSerializeAs<ExchangeFactory>());
        }

        public static ExchangeFactory FromByteArray(byte[] data)
        {
            var text = new UTF8Encoding(true).GetString(data);
            return text.StringDeserializeAs<ExchangeFactory>();
        }

        private void OutErrorMessage(Exception exc)
        {
        }
    }

    /// <summary>
    /// One device whose registers receive values; SourceId is compared with the device's Id.
    /// </summary>
    public class ExchangeSource
    {
        public uint SourceId { get; set; }

        private List<ExchangeItem> _items = new List<ExchangeItem>();
        public List<ExchangeItem> Items { get { return _items; } set { _items = value; } }
    }

    /// <summary>
    /// Maps a register address on the source device to the ID whose last value is written there.
    /// </summary>
    public class ExchangeItem
    {
        /// <summary>
        /// Адрес регистра в источнике данных
        /// </summary>
        public uint SourceAddress { get; set; }

        public uint TargetId { get; set; }

        private WriteType _type;
        public WriteType Type { get { return _type; } set { _type = value; } }
    }
}
