/*
 * Describes one command in a group: the target DeviceId, a CommandType, retry and blocking
 * settings, and type-specific data. For F71 that data is the Command text and expected Response;
 * for ReadWith73 it is the block Parameter and Size. CommandInterface.ExecuteOne reads all of
 * these. Setters raise PropertyChanged, including for Title and IsTextVisible, which are computed
 * and excluded from XML.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Представляет команду для устройства
    /// </summary>
    public sealed class DeviceCommand : INotifyPropertyChanged
    {
        /// <summary>
        /// Пользовательская функция
        /// Бежит в самом конце
        /// </summary>
        public bool IsFinally
        {
            get { return _isFinally; }
            set 
            {
                _isFinally = value;
                OnPropertyChanged("IsFinally");
            }
        }

        /// <summary>
        /// Команда является блокирующей
        /// Если стоит, следующие команды не исполняются
        /// </summary>
        public bool IsBlocking 
        { 
            // ExecuteOne honours this only for F71 commands whose last attempt ended with result
            // true; the default is true.
            get{return _isBlocking;} 
            set
            {
                _isBlocking = value;
                OnPropertyChanged("IsBlocking");
            } 
        }

        
        private bool _isBlocking = true;
        
        /// <summary>
        /// Размер данных 73 блока
        /// </summary>
        public int Size
        {
            // Passed to the reader only when greater than zero; the default of -1 keeps the
            // reader's own size.
            get { return _size; }
            set 
            {
                _size = value;
                OnPropertyChanged("Size");
            }
        }

        private int _size = -1;

        
        /// <summary>
        /// Тип 73 блока
        /// </summary>
        public int Parameter
        {
            // A ReadWith73 command runs only when this is zero or more; the default of -1 skips
            // it.
            get { return _parameter; }
            set 
            {
                _parameter = value;
                OnPropertyChanged("Parameter");
            }
        }

        private int _parameter = -1;

        public CommandType Type
        {
            get { return _type; }
            // IsTextVisible depends on the type, so its change is raised as well.
            set 
            {
                _type = value;
                OnPropertyChanged("Type");
                OnPropertyChanged("IsTextVisible");
            }
        }

        /// <summary>
        /// Количество попыток выполнения
        /// </summary>
        public uint Retries
        {
            // Number of F71 send attempts; 0 means nothing is sent.
            get { return _retries; }
            set 
            {
                _retries = value;
                OnPropertyChanged("Retries");
            }
        }

        private uint _retries = 1;

        /// <summary>
        /// Количество секунд между попытками
        /// </summary>
        public uint RetryInterval
        {
            // Seconds slept after each F71 attempt whose reply does not match or that throws. The
            // value is multiplied by 1000 after a cast to int.
            get { return _retryInterval; }
            set 
            {
                _retryInterval = value;
                OnPropertyChanged("RetryInterval");
            }
        }

        private uint _retryInterval = 1;

        public bool CanExecute
        {
            // An F71 command needs non-empty Command text; every other type can always run.
            get { return _type != CommandType.F71 || !string.IsNullOrEmpty(_command); }
        }

        [XmlIgnore]
        public bool IsTextVisible
        {
            get
            {
                switch (_type)
                {
                    case CommandType.F71:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Not serialized, so it is null after the command set is loaded from bytes.
        /// </summary>
        [XmlIgnore]
        public string DeviceName { get; set; }

        [XmlIgnore]
        public string Title
        {
            // Example: Command "RST" with Response "OK" gives "RST-->OK", and with no Response
            // just "RST". With no Command the title is "~", whatever Response holds.
            get
            {
                if (!string.IsNullOrEmpty(_command))
                {
                    if (string.IsNullOrEmpty(_response))
                    {
                        return _command;
                    }
                    else
                    {
                        return string.Format("{0}-->{1}", _command, _response);
                    }
                }
                else
                {
                    return "~";
                }
            }
        }

        private CommandType _type = CommandType.F71;

        /// <summary>
        /// Уникальный идентификатор устройства
        /// </summary>
        public long DeviceId
        {
            get { return _deviceId; }
            set 
            {
                _deviceId = value;
                OnPropertyChanged("DeviceId");
            }
        }

        private long _deviceId = 0;

        public string Command
        {
            get { return _command; }
            set 
            {
                // Title is built from this text, so its change is raised too.
                _command = value;
                OnPropertyChanged("Command");
                OnPropertyChanged("Title");
            }
        }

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


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override string ToString()
        {
            return this.Title;
        }
        #endregion

        private string _command;

        private string _response;

        private bool _isFinally = false;
    }
}
