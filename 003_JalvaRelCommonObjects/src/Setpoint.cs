using JalvaRel.Data;
using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Уставка
    /// </summary>
    public sealed class Setpoint : BaseDbObject
    {
        /// <summary>
        /// Идентификатор устройства, к кот. относится уставка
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

        private long _deviceId;

        /// <summary>
        /// Идентификатор сигнала, к кот. относится уставка
        /// </summary>
        public long SignalId
        {
            get { return _signalId; }
            set
            {
                _signalId = value;
                OnPropertyChanged("SignalId");
            }
        }

        private long _signalId;

        /// <summary>
        /// Определенна активность уставки
        /// </summary>
        public bool IsCurrentlyActive
        {
            get { return _isCurrentlyActive; }
            // Plain flag without a change notification; it defaults to true.
            set { _isCurrentlyActive = value; }
        }

        private bool _isCurrentlyActive = true;

        /// <summary>
        /// Время изменения
        /// </summary>
        public DateTime ChangeTime { get; set; }

        /// <summary>
        /// Сигнал аварии по превышению
        /// </summary>
        public int? ActivityAll
        {
            get { return _activityAll; }
            set
            {
                _activityAll = value;
                OnPropertyChanged("ActivityAll");
            }
        }

        private int? _activityAll;

        /// <summary>
        /// Сигнал аварии по биту
        /// </summary>
        public int? ActivityAllBit
        {
            get { return _activityAllBit; }
            set
            {
                _activityAllBit = value;
                OnPropertyChanged("ActivityAllBit");
            }
        }

        private int? _activityAllBit;


        /// <summary>
        /// Defaults to 1. MessageState.Setpoint matches it against the state code.
        /// </summary>
        private int _type = 1;

        /// <summary>
        /// Тип уставки
        /// </summary>
        public int Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        private int _mode = 1;

        /// <summary>
        /// Тип пересечения
        /// </summary>
        public int Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                OnPropertyChanged("Mode");
            }
        }

        private bool _isAddress;

        /// <summary>
        /// Уровень указан в адресе регистра
        /// </summary>
        public bool IsRegister
        {
            // Backed by the field _isAddress. When true, the level comes from Register instead of
            // Value.
            get { return _isAddress; }
            set
            {
                _isAddress = value;
                OnPropertyChanged("IsRegister");
            }
        }

        private uint? _register;

        /// <summary>
        /// Уровень указан в регистре
        /// </summary>
        public uint? Register
        {
            get { return _register; }
            set
            {
                _register = value;
                OnPropertyChanged("Register");
            }

        }

        /// <summary>
        /// Значение уровня
        /// </summary>
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
                // FormatedValue is derived from Value, so it is announced too.
                OnPropertyChanged("FormatedValue");
            }
        }

        private double _value;

        /// <summary>
        /// Отформатированное (SmartRound) значение уровня
        /// </summary>
        public double FormatedValue
        {
            get
            {
                // Recomputed on every read; the stored value is not rounded.
                return _value.SmartRound();
            }
        }

        private int? _activity;

        /// <summary>
        /// Сигнал аварии уставки по уровню
        /// </summary>
        public int? Activity
        {
            get { return _activity; }
            set
            {
                _activity = value;
                OnPropertyChanged("Activity");
            }
        }

        /// <summary>
        /// Возможность использования
        /// Для уставок, значение которых определяется по регистру, необходимо определить значение уровня
        /// </summary>
        public bool CanUse
        {
            get
            {
                // A fixed-level setpoint is always usable; a register setpoint only once
                // IsResolved is true. For example, IsRegister true with IsResolved false gives
                // false.
                return !IsRegister || IsRegister && IsResolved;
            }
        }

        private bool _isResolved;

        /// <summary>
        /// Разрешено значение уровня
        /// Уставка, значение которой указано в регистре - ставить false на момент получения/запроса уровня
        /// </summary>
        public bool IsResolved
        {
            get { return _isResolved; }
            // Set to false while the register level is being requested, and to true once it is
            // known.
            set
            {
                _isResolved = value;
                OnPropertyChanged("IsResolved");
            }
        }
    }
}
