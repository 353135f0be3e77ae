using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.IO;
using JalvaRel.IO.JS;
using Jalvarel.Expert.Kernel;
using Device = JalvaRel.CommonObjects.Device;
using Visibility = System.Windows.Visibility;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Правило для заполнения дерева.
    /// </summary>
    internal class SubRule : INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsChecked raises PropertyChanged. The other settable properties do not announce
        /// their changes to bindings.
        /// </summary>
        private bool _isChecked;
        private Subsystem _sub;
        private string _description;

        /// <summary>
        /// Событие изменения значения свойств.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызывает событие PropertyChanged.
        /// </summary>
        /// <param name="propertyName">Имя свойства.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when nothing is subscribed, which avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Настройки подсистемы включены.
        /// </summary>
        public bool SettingsEnabled { get; set; }

        /// <summary>
        /// Подсказка к правилу.
        /// </summary>
        public string Hint { get; set; }

        /// <summary>
        /// Видимость подсказки к правилу.
        /// </summary>
        public Visibility HintVisible
        {
            // Collapsed, not Hidden, so a rule without a hint takes no room in the layout.
            get
            {
                if (!String.IsNullOrEmpty(Hint))
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Ключ.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Внешний ключ.
        /// </summary>
        public long ExternalId { get; set; }

        /// <summary>
        /// Доступно ли правило.
        /// </summary>
        private bool _isEnabled = true;

        /// <summary>
        /// Заголовок правила.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Указывает, отмечен ли элемент.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Доступен ли элемент.
        /// </summary>
        public bool IsEnabled
        {
            // The flag starts true, so a new rule is enabled, drawn at full opacity and has a gray
            // description until this is set to false.
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// Цвет описания.
        /// </summary>
        public Brush DescriptionColor
        {
            get
            {
                // A disabled rule shows its description in dark red and an enabled one in gray.
                // Opacity is derived from the same flag.
                if (!_isEnabled)
                    return Brushes.DarkRed;
                return Brushes.Gray;
            }
        }

        /// <summary>
        /// Непрозрачность элемента в соответствии
        /// с доступностью правила.
        /// </summary>
        public double Opacity
        {
            get
            {
                // A disabled rule is drawn at half opacity.
                if (!_isEnabled)
                    return 0.5;
                return 1.0;
            }
        }

        /// <summary>
        /// Подсистема.
        /// </summary>
        public Subsystem Sub
        {
            get { return _sub; }
            set { _sub = value; }
        }

        /// <summary>
        /// Описание правила.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Возвращает строковое представление объекта.
        /// </summary>
        /// <returns>Заголовок правила.</returns>
        public override string ToString()
        {
            // Item controls without a template show this text, so a rule with no Title shows an
            // empty entry.
            return Title;
        }
    }
}
