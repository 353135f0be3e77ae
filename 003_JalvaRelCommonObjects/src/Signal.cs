/*
 * Describes one measured signal within a device group, with display settings, scaling and limits,
 * and exposes lazily loaded setpoints and its recorded values. The owning device and object are
 * reached through the ownership chain of group, then device, then object, via the virtual
 * GetDevice and GetObject. KeySignal overrides these to use its ParentDevice. Device,
 * DeviceUniqueNumber and setpoint loading all go through GetDevice.
 */
using JalvaRel.CommonInterfaces;
using JalvaRel.Data;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Сигнал
    /// </summary>
    public class Signal : BaseDbObject,
      ISignalIdentifier, IDeviceIdentifier
    {
        public Signal(DeviceGroup owner)
        {
            Owner = owner;
        }

        public bool CreateMessage { get { return _createMessage; } set { _createMessage = value; } }

        /// <summary>
        /// New signals default to true.
        /// </summary>
        private bool _createMessage = true;

        /// <summary>
        /// Идентификатор визуального представления
        /// Null означает, что сигнал не может быть отображен ни на каком отображении
        /// </summary>
        public string TrendGroup { get; set; }

        public bool HasTrendGroups => !string.IsNullOrEmpty(TrendGroup);

        public int? Channel { get; set; }

        /// <summary>
        /// Адрес регистра.
        /// </summary>
        public int Address { get; set; }

        /// <summary>
        /// Устройство сигнала
        /// </summary>
        public DeviceGroup Owner { get; set; }

        /// <summary>
        /// Цвет
        /// </summary>
        public string Color { get; set; }

        public double LineWidth
        {
            get { return _lineWidth; }
            set
            {
                _lineWidth = value;
                OnPropertyChanged("LineWidth");
            }
        }

        private double _lineWidth = 1.0;

        /// <summary>
        /// Единица измерения сигнала
        /// </summary>
        public string Units
        {
            get { return _units; }
            set
            {
                _units = value;
                OnPropertyChanged("Units");
            }
        }

        private string _units;

        public bool IsSetpointsLoaded
        {
            get
            {
                // Also true after a failed load, because the fallback stores an empty array.
                return _setpoints != null;
            }
        }

        /// <summary>
        /// Уставки сигнала
        /// </summary>
        public IEnumerable<Setpoint> Setpoints
        {
            get
            {
                // A load is attempted only when neither the device nor this signal has setpoints
                // yet; afterwards the getter returns whatever _setpoints then holds. If the load
                // throws, an empty array is cached so later reads do not try again. When the
                // device already reports its setpoints loaded, no load happens and the field is
                // returned as it is.
                if (!Device.IsSetpointsLoaded && _setpoints == null)
                {
                    try
                    {
                        Device.LoadSetpoints();
                    }
                    catch
                    {
                        _setpoints = new Setpoint[0];
                    }
                }
                return _setpoints;
            }
            set
            {
                // The sequence is copied into an array; a null value makes ToArray throw.
                _setpoints = value.ToArray();
                OnPropertyChanged("Setpoints");
            }
        }

        private Setpoint[] _setpoints;

        public double ScaleA
        {
            get { return _scaleA; }
            set
            {
                _scaleA = value;
                OnPropertyChanged("ScaleA");
            }
        }

        private double _scaleA;

        public double ScaleB
        {
            get { return _scaleB; }
            set
            {
                _scaleB = value;
                OnPropertyChanged("ScaleB");
            }
        }

        private double _scaleB;

        public double Min
        {
            get { return _min; }
            set
            {
                _min = value;
                OnPropertyChanged("Min");
            }
        }

        private double _min;

        public double Max
        {
            get { return _max; }
            set
            {
                _max = value;
                OnPropertyChanged("Max");
            }
        }

        private double _max;

        /// <see cref="object.ToString"/>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Объект визуализации
        /// Делегат и элемент коллекции(нет)
        /// </summary>
        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
                OnPropertyChanged("Tag");
            }
        }

        private object _tag;

        /// <summary>
        /// Получить устройство сигнала
        /// </summary>
        public virtual Device GetDevice()
        {
            // The signal's group belongs to a device, so the device is the group's Owner and the
            // object is that device's Owner.
            return Owner.Owner;
        }

        public Device Device => GetDevice();

        /// <summary>
        /// Получить объект сигнала
        /// </summary>
        public virtual GeoObject GetObject()
        {
            return Owner.Owner.Owner;
        }

        public override IEnumerable<ExtendedValue> GetValues()
        {
            // All values of the owning group are queried by group, and only those at this signal's
            // register address are kept. For example, group values at addresses 10, 11 and 10 give
            // this signal, with Address 10, two values.
            return from i in DataSourceAdapter.Current.GetValues(Owner.Id, QueryOption.ByGroup)
                   where i.Address == Address
                   select i;
        }

        /// <summary>
        /// Видимость на визуализации
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Unlike the other setters, this one raises a notification only when the value
                // actually changes.
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }
        private bool _isVisible = true;

        public long DeviceUniqueNumber => Device.DeviceUniqueNumber;
    }
}
