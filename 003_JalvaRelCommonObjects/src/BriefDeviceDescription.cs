namespace JalvaRel.CommonObjects
{
    public class BriefDeviceDescription : BaseDbObject
    {
        /// <summary>
        /// Active and type changes raise property notifications so bound views refresh.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Получает или задает значение, определяющее, опрошено или нет данное устройство.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                OnPropertyChanged("IsActive");
            }
        }
        private string _type;
        /// <summary>
        /// Получает или задает тип устройства.
        /// </summary>
        public string Type
        {
            get => _type;
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        private int _address;
        /// <summary>
        /// Получает или задает адрес устройства.
        /// </summary>
        public int Address
        {
            get => _address;
            // No change notification is raised here, so bound views do not see a new address until
            // another property changes.
            set => _address = value;
        }
    }
}
