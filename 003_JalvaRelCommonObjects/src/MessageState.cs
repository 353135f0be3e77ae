/*
 * Models one receipt state of a message: its time, level, value, user confirmation and the
 * conditions that produced it. Several values depend on the owning Message. Details can be fetched
 * on demand through a callback for informational owners. Setpoint is looked up among the owner's
 * setpoints, which is why changing Owner also announces Setpoint. CompareTo orders states by Time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Квитанция
    /// </summary>
    [Serializable]
    public sealed class MessageState : BaseDbObject, IComparable
    {
        public MessageState(Message owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Вызывается для получения подробностей квитанции
        /// Если БД зависимо от отображения информации - то перехватите это событие
        /// </summary>
        public Action<MessageState> DetailsRequestCallback { get; set; }

        /// <summary>
        /// Расширенная информация о квитанции
        /// </summary>
        public object Details
        {
            get
            {
                // The lookup runs only while nothing is stored, and the callback runs only for
                // owners of type 3. It receives this state, so a callback that assigns Details on
                // it supplies the value returned by this same read. Without a callback, or for
                // other owner types, null is returned until Details is set.
                if (_details == null)
                {
                    if (Owner != null && Owner.OwnerType == 3)
                    {
                        if (DetailsRequestCallback != null)
                        {
                            DetailsRequestCallback(this);
                        }
                    }
                }
                return _details;
            }
            set
            {
                _details = value;
                OnPropertyChanged("Details");
            }
        }
        private object _details;

        public string GetConditionalMessage()
        {
            // Condition names are joined one per line; with no conditions the result is an empty
            // string.
            return string.Join(Environment.NewLine, from c in _conditions
                                                    select c.Name);
        }

        /// <summary>
        /// Коллекция отклонений
        /// </summary>
        public ObservableCollection<MessageStateCondition> Conditions
        {
            get { return _conditions; }
        }

        private readonly ObservableCollection<MessageStateCondition> _conditions =
          new ObservableCollection<MessageStateCondition>();

        /// <summary>
        /// Информация о квитанциях
        /// </summary>
        public string Condition
        {
            get
            {
                return GetConditionalMessage();
            }
        }

        /// <summary>
        /// Владелец квитанции
        /// </summary>
        public Message Owner
        {
            get
            {
                return _owner;
            }
            internal set
            {
                _owner = value;
                OnPropertyChanged("Owner");
                // Setpoint depends on Owner, so its binding is refreshed as well.
                OnPropertyChanged("Setpoint");
            }
        }
        private Message _owner;

        /// <summary>
        /// Время
        /// </summary>
        public DateTime Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
                OnPropertyChanged("Time");
                // TimeString is derived from Time and is refreshed with it.
                OnPropertyChanged("TimeString");
            }
        }
        /// <summary>
        /// A state is stamped with its construction time unless Time is set.
        /// </summary>
        private DateTime _time = DateTime.Now;


        public string TimeString
        {
            get
            {
                // Formatted with the current culture's default date and time pattern.
                return _time.ToString();
            }
        }

        /// <summary>
        /// Состояние
        /// </summary>
        public int State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnPropertyChanged("State");
            }
        }
        private int _state;

        /// <summary>
        /// Просмотренный сигнал
        /// свойство появилось для того, что бы заменить класс-обертку
        /// с характеристиками состояния
        /// </summary>
        public bool IsShown
        {
            get { return _isShown; }
            set
            {
                _isShown = value;
                OnPropertyChanged("IsShown");
            }
        }
        private bool _isShown;

        /// <summary>
        /// Уставка, к к-рой относится данная квитанция.
        /// Привязать связь вида:
        /// Owner.Setpoints.FirstOrDefault(s => s.Canuse &amp;&amp;
        /// s.Type == State &amp;&amp; s.SignalId == Owner.OwnerId);
        /// </summary>
        public Setpoint Setpoint
        {
            get
            {
                // Only owner type 2 gets a setpoint; for any other type, a missing owner or null
                // Setpoints, the result is null. Example: State 2 with OwnerId 15 selects the
                // first usable setpoint of Type 2 for signal 15.
                if (Owner != null && Owner.Setpoints != null &&
                  Owner.OwnerType == 2)
                {
                    return Owner.Setpoints.FirstOrDefault(s =>
                      s.CanUse && s.Type == State && s.SignalId == Owner.OwnerId);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Значение сигнала, вызвавшего событие
        /// </summary>
        public double? Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }
        private double? _value;

        /// <summary>
        /// Время подтверждения о просмотре сообщения
        /// </summary>
        public DateTime? UserReact
        {
            get { return _userReact; }
            set
            {
                _userReact = value;
                OnPropertyChanged("UserReact");
            }
        }
        private DateTime? _userReact;

        public int CompareTo(object obj)
        {
            // Any other object, including null, compares as -1, placing this state before it;
            // sorting a list of states therefore orders them by ascending Time.
            var state = obj as MessageState;
            if (state != null)
            {
                return Time.CompareTo(state.Time);
            }
            return -1;
        }
    }
}
