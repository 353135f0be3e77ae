/*
 * Holds one angular sector of a polar chart as a centre angle and width in degrees, and keeps its
 * edges A0 and A1, wrapped into 0–360, in step with them. Setting Angle or Width, or using the
 * two-argument constructor, recomputes the edges through Set and GetAngle. IsFits then tests a
 * phase against those edges, including sectors that straddle 0°.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Сектор
    /// </summary>
    public class PolarPrpdSector : INotifyPropertyChanged
    {
        #region Поля
        private double _angle;
        /// <summary>
        /// Width defaults to 30. The parameterless constructor does not compute A0 and A1, so they
        /// stay 0 and IsFits rejects every phase until Angle or Width is set.
        /// </summary>
        private double _width = 30;
        private PolarPrpdAreaType _type=PolarPrpdAreaType.PD;
        #endregion Поля

        #region Конструкторы
        public PolarPrpdSector()
        { }
        #endregion Конструкторы

        #region Методы
        public bool IsFits(double phase)
        {
            // Both ends are open. A sector crossing 0° has A0 > A1 and is tested as two pieces:
            // angle 350 with width 30 gives A0 335 and A1 5, so 340 and 3 fit but 335, 0 and 5 do
            // not.
            if (A0 < A1)
                return phase > A0 && phase < A1;
            else
                return (phase > A0 && phase < 360) || (phase > 0 && phase < A1);
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="angle">Угол</param>
        /// <param name="width">Ширина</param>
        public PolarPrpdSector(double angle, double width) : this()
        {
            _angle = angle;
            _width = width;

            Set();
        }
        #endregion Методы

        #region Вспомогательные методы
        /// <summary>
        /// Возвращает угол от заданного со смещением
        /// </summary>
        /// <param name="baseAngle"></param>
        /// <param name="add"></param>
        /// <returns></returns>
        public static double GetAngle(double baseAngle, double add)
        {
            // C# % keeps the sign of the left operand, so negatives are shifted up: GetAngle(10,
            // -15) gives -5, then 355. GetAngle(350, 15) gives 5.
            var d = (baseAngle + add) % 360;
            if (d < 0) return 360 + d;
            return d;
        }
        #endregion Вспомогательные методы

        #region Свойства
        /// <summary>
        /// Угол
        /// </summary>
        public double Angle
        {
            get
            {
                return _angle;
            }
            set
            {
                _angle = value;
                OnPropertyChanged("Angle");
                Set();
            }
        }
        private void Set()
        {
            // A0 and A1 are XmlIgnore and are rebuilt here whenever Angle or Width is assigned, so
            // a deserialised sector gets them through those setters.
            A0 = GetAngle(Angle, -Width / 2);
            A1 = GetAngle(Angle, Width / 2);
        }
        /// <summary>
        /// Ширина
        /// </summary>
        public double Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
                OnPropertyChanged("Width");
                Set();
            }
        }

        /// <summary>
        /// Минимальный угол
        /// </summary>
        [XmlIgnore]
        public double A0
        {
            get;
            set;
        }
        /// <summary>
        /// Максимальный угол
        /// </summary>
        [XmlIgnore]
        public double A1
        {
            get;
            set;
        }
        public PolarPrpdAreaType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        #endregion Свойства

        #region Реализация INotifyPropertyChanged
        /// <summary>
        /// Событие изменения свойтв
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Изменить свойство
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Реализация INotifyPropertyChanged

        #region Переопределённые методы
        /// <summary>
        /// Перевести в строку
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Centre and width rounded to one decimal, for example 45+-30.
            return $"{Math.Round(_angle, 1)}+-{Math.Round(_width, 1)} ";
        }
        #endregion Переопределённые методы
    }
}
