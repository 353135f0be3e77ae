using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using JalvaRel.Data;
using Jalvarel.Expert.Kernel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Элемент окна настройки диагностики оборудования.
    /// </summary>
    public class SubObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays GeneralEquipmentType.None until a caller assigns a type.
        /// </summary>
        private GeneralEquipmentType _equipmentType = GeneralEquipmentType.None;
        /// <summary>
        /// Both child collections are readonly and created once. Callers change their contents, and
        /// bindings to Objects and Devices stay attached to the same instances.
        /// </summary>
        private readonly ObservableCollection<SubObject> _objects
            = new ObservableCollection<SubObject>();
        private readonly ObservableCollection<SubDevice> _devices
            = new ObservableCollection<SubDevice>();
        private bool _isExpanded;

        /// <summary>
        /// Перечисляет все объекты, включая дочерние.
        /// </summary>
        /// <returns>Все объекты, включая дочерние.</returns>
        public IEnumerable<SubDevice> EnumerateDevices()
        {
            // Depth-first and lazy. This node's own devices come first, then the devices of each
            // child object in order, recursively. Changing either collection while enumerating
            // throws InvalidOperationException.
            foreach (SubDevice device in _devices)
                yield return device;
            foreach (SubDevice device in _objects.SelectMany(o => o.EnumerateDevices()))
                yield return device;
        }

        /// <summary>
        /// Тип объекта.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Ключ объекта.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя объекта.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Указывает, развернут ли объект.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                // Raises PropertyChanged so a tree item bound to this property follows an
                // expansion set from code.
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Тип узла.
        /// </summary>
        public GeneralEquipmentType EquipmentType
        {
            get { return _equipmentType; }
            set { _equipmentType = value; }
        }

        /// <summary>
        /// Дочерние подобъекты.
        /// </summary>
        public ObservableCollection<SubObject> Objects
        {
            get { return _objects; }
        }

        /// <summary>
        /// Дочерние устройства.
        /// </summary>
        public ObservableCollection<SubDevice> Devices
        {
            get { return _devices; }
        }

        /// <summary>
        /// Дочерние объекты.
        /// </summary>
        public IEnumerable Children
        {
            get
            {
                // A node shows either its sub-objects or its devices, never both. Once any
                // sub-object exists, the node's own devices are left out of the tree, although
                // EnumerateDevices still returns them.
                if (_objects.Any())
                    return Objects;
                return _devices;
            }
        }

        /// <summary>
        /// Возвращает строковое представление объекта.
        /// </summary>
        /// <returns>Имя объекта.</returns>
        public override string ToString()
        {
            // Returns null when Name was never set.
            return Name;
        }

        /// <summary>
        /// Событие изменения свойств объекта.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызывает событие изменения значения свойства.
        /// </summary>
        /// <param name="propertyName">Имя свойства.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
