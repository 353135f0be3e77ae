using System.Collections.Generic;
using JalvaRel.PdExpert;
using Jalvarel.Expert.Kernel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Сводная информация для экспорта конфигурации подсистем.
    /// </summary>
    public class SubsystemConfigurationSummary
    {
        /// <summary>
        /// Every list and settings object starts non-null, so a new summary can be filled without
        /// null checks. The setters accept any value, including null, and replace the instance that
        /// was created here.
        /// </summary>
        private SubsystemCollection _subsystemCollection = new SubsystemCollection();
        private List<SubsystemConfigurationKey> _key = new List<SubsystemConfigurationKey>();
        private PdExpertSettings _pdExpertSettings = new PdExpertSettings();
        private List<SubsystemConfigurationUnit> _units = new List<SubsystemConfigurationUnit>();

        /// <summary>
        /// Коллекция подсистем.
        /// </summary>
        public SubsystemCollection SubsystemCollection
        {
            get { return _subsystemCollection; }
            set { _subsystemCollection = value; }
        }

        /// <summary>
        /// Ключ.
        /// </summary>
        public List<SubsystemConfigurationKey> Key
        {
            // Key entries and Units both carry ObjectId and DeviceKey. These are the only fields
            // the two lists share.
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Настройки PD-Expert.
        /// </summary>
        public PdExpertSettings PdExpertSettings
        {
            get { return _pdExpertSettings; }
            set { _pdExpertSettings = value; }
        }

        /// <summary>
        /// Коллекция настроек подсистем.
        /// </summary>
        public List<SubsystemConfigurationUnit> Units
        {
            get { return _units; }
            set { _units = value; }
        }
    }

    /// <summary>
    /// Конфигурация одной подсистемы.
    /// </summary>
    public class SubsystemConfigurationUnit
    {
        /// <summary>
        /// The numeric keys default to 0 until set. Settings starts as a new SubsystemSettings, not
        /// null.
        /// </summary>
        private long _objectId;
        private long _deviceKey;
        private long _subsystemExternalId;
        private SubsystemSettings _settings = new SubsystemSettings();

        /// <summary>
        /// Ключ объекта.
        /// </summary>
        public long ObjectId
        {
            get { return _objectId; }
            set { _objectId = value; }
        }

        /// <summary>
        /// Ключ устройства.
        /// </summary>
        public long DeviceKey
        {
            get { return _deviceKey; }
            set { _deviceKey = value; }
        }

        /// <summary>
        /// Внешний ключ подсистемы.
        /// </summary>
        public long SubsystemExternalId
        {
            get { return _subsystemExternalId; }
            set { _subsystemExternalId = value; }
        }

        /// <summary>
        /// Настройки подсистемы.
        /// </summary>
        public SubsystemSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }
    }

    /// <summary>
    /// Ключ устройства.
    /// </summary>
    public class SubsystemConfigurationKey
    {
        /// <summary>
        /// Тип оборудования.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Ключ устройства.
        /// </summary>
        public long DeviceKey { get; set; }

        /// <summary>
        /// Ключ объекта.
        /// </summary>
        public long ObjectId { get; set; }
    }
}
