using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Отклонения вызвавшие генерацию квинтанции
    /// </summary>
    [Serializable]
    public sealed class MessageStateCondition : BaseDbObject
    {
        /// <summary>
        /// Состояние, к котроой привязано условие
        /// </summary>
        public MessageState Owner { get; set; }

        /// <summary>
        /// Первичный ключ состояния
        /// </summary>
        public long StateId { get; set; }

        /// <summary>
        /// Состояние, вызвавшее отклонение
        /// </summary>
        public int State
        {
            get { return _state; }
            set
            {
                // Only State raises a change notification; Owner, StateId and Caller are plain
                // properties.
                _state = value;
                OnPropertyChanged("State");
            }
        }
        private int _state;

        /// <summary>
        /// Вызвавший объект
        /// </summary>
        public string Caller { get; set; }
    }
}
