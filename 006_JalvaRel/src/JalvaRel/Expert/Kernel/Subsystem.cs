/*
 * Configuration and run-time handle for one expert subsystem. Every setter except Processor's
 * raises PropertyChanged, and setters of raw texts also announce their localized counterparts.
 * Title, GroupTitle and Description resolve Name, Group and Desc through Expressions, so a value
 * written as $key$ shows the text for the current culture. Members marked XmlIgnore stay out of
 * XML serialization: localized titles, setting overrides, the processor and UI flags. The
 * processor object is held apart from its ProcessorType and ProcessorSettings texts and is
 * released by Dispose.
 */
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    public sealed class Subsystem : INotifyPropertyChanged, IDisposable
    {
        private string _name;
        private SubsystemExecutionCase _executionCase;
        private TypeDescriptionCollection _typeDescriptions = new TypeDescriptionCollection();
        private GroupReportHeader _groupReportHeader = new GroupReportHeader();
        private ObservableCollection<GeneralEquipmentType> _equipmentTypes = new ObservableCollection<GeneralEquipmentType>();
        /// <summary>
        /// Readonly and exposed without a setter, so overrides go into this one list, which is
        /// never serialized.
        /// </summary>
        private readonly List<SubsystemSettingsOverride> _settingsOverride = new List<SubsystemSettingsOverride>();
        private uint _externalId;
        /// <summary>
        /// New subsystems start enabled, of type Common, and able to affect state.
        /// </summary>
        private bool _isEnabled = true;
        private string _group;
        private string _messageListExpression;
        private string _userActionExpression;
        private string _desc;
        private string _key;
        private SubsystemType _type = SubsystemType.Common;
        private bool _canAffectState = true;
        private int _reportOrder;
        /// <summary>
        /// Bindings, settings and expressions start as empty instances, so a new subsystem never
        /// has them null, though their setters accept null.
        /// </summary>
        private DataBindingSetCollection _bindings = new DataBindingSetCollection();
        private SubsystemSettings _settings = new SubsystemSettings();
        private ReportExpressionCollection _expressions = new ReportExpressionCollection();
        /// <summary>
        /// New subsystems start with the processor settings text from the DefaultSubsystemCode
        /// template.
        /// </summary>
        private string _processorSettings = DefaultSubsystemCode.GetCodeTemplate();
        private string _processorType;
        private ISubsystemProcessor _processor;

        public string Name
        {
            get
            {
                return _name;
            }
            // Title is derived from Name, so both are announced.
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                OnPropertyChanged("Title");
            }
        }
        public SubsystemExecutionCase ExecutionCase
        {
            get
            {
                return _executionCase;
            }
            set
            {
                _executionCase = value;
                OnPropertyChanged("ExecutionCase");
            }
        }
        public TypeDescriptionCollection TypeDescriptions
        {
            get
            {
                return _typeDescriptions;
            }
            set
            {
                _typeDescriptions = value;
                OnPropertyChanged("TypeDescriptions");
            }
        }
        public GroupReportHeader GroupReportHeader
        {
            get
            {
                return _groupReportHeader;
            }
            set
            {
                _groupReportHeader = value;
                OnPropertyChanged("GroupReportHeader");
            }
        }
        public ObservableCollection<GeneralEquipmentType> EquipmentTypes
        {
            get
            {
                return _equipmentTypes;
            }
            set
            {
                _equipmentTypes = value;
                OnPropertyChanged("EquipmentTypes");
            }
        }

        /// <summary>
        /// Resolves Name through Expressions: "$Pump$" gives the Pump text for the current culture,
        /// while plain text is returned as is.
        /// </summary>
        [XmlIgnore]
        public string Title => _expressions.ParseGet(_name);
        [XmlIgnore]
        public List<SubsystemSettingsOverride> SettingsOverride
        {
            get
            {
                return _settingsOverride;
            }
        }
        public uint ExternalId
        {
            get
            {
                return _externalId;
            }
            set
            {
                _externalId = value;
                OnPropertyChanged("ExternalId");
            }
        }
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        public string Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
                OnPropertyChanged("Group");
                // GroupTitle depends on Group, so it is announced as well.
                OnPropertyChanged("GroupTitle");
            }
        }

        [XmlIgnore]
        public string GroupTitle => _expressions.ParseGet(_group);

        public string MessageListExpression
        {
            get
            {
                return _messageListExpression;
            }
            set
            {
                _messageListExpression = value;
                OnPropertyChanged("MessageListExpression");
            }
        }
        public string UserActionExpression
        {
            get
            {
                return _userActionExpression;
            }
            set
            {
                _userActionExpression = value;
                OnPropertyChanged("UserActionExpression");
            }
        }
        public string Desc
        {
            get
            {
                return _desc;
            }
            set
            {
                _desc = value;
                OnPropertyChanged("Desc");
                // Description is derived from Desc, so bindings re-read it after each change.
                OnPropertyChanged("Description");
            }
        }

        [XmlIgnore]
        public string Description => _expressions.ParseGet(_desc);

        /// <summary>
        /// Returned by ToString and used by MOutput.ToString as the subsystem's label.
        /// </summary>
        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
                OnPropertyChanged("Key");
            }
        }
        public SubsystemType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }
        public bool CanAffectState
        {
            get
            {
                return _canAffectState;
            }
            set
            {
                _canAffectState = value;
                OnPropertyChanged("CanAffectState");
            }
        }
        public int ReportOrder
        {
            get
            {
                return _reportOrder;
            }
            set
            {
                _reportOrder = value;
                OnPropertyChanged("ReportOrder");
            }
        }
        public DataBindingSetCollection Bindings
        {
            get
            {
                return _bindings;
            }
            set
            {
                _bindings = value;
                OnPropertyChanged("Bindings");
            }
        }
        public SubsystemSettings Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
                OnPropertyChanged("Settings");
            }
        }
        public ReportExpressionCollection Expressions
        {
            get
            {
                return _expressions;
            }
            // Title, GroupTitle and Description read from this collection, but assigning a new one
            // announces only Expressions.
            set
            {
                _expressions = value;
                OnPropertyChanged("Expressions");
            }
        }

        public string ProcessorSettings
        {
            get
            {
                return _processorSettings;
            }
            set
            {
                _processorSettings = value;
                OnPropertyChanged("ProcessorSettings");
            }
        }

        public string ProcessorType
        {
            get
            {
                return _processorType;
            }
            set
            {
                _processorType = value;
                OnPropertyChanged("ProcessorType");
            }
        }

        /// <summary>
        /// Set at run time without change notification; Dispose disposes whatever instance it
        /// holds.
        /// </summary>
        [XmlIgnore]
        public ISubsystemProcessor Processor
        {
            get
            {
                return _processor;
            }
            set
            {
                _processor = value;
            }
        }

        /// <summary>
        /// Событие при изменении свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызов метода события
        /// </summary>
        /// <param name="propertyName">Имя свойства</param>
        private void OnPropertyChanged(string propertyName)
        {
            // Handlers run synchronously, before the setter returns.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #region Не сериализуемые
        /// <summary>
        /// UI state only; neither this flag nor IsVisibleEnabled is serialized.
        /// </summary>
        private bool _isChecked;
        [XmlIgnore]
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// The visible-enabled flag starts true.
        /// </summary>
        private bool _isVisibleEnabled = true;
        [XmlIgnore]
        public bool IsVisibleEnabled
        {
            get
            {
                return _isVisibleEnabled;
            }
            set
            {
                _isVisibleEnabled = value;
                OnPropertyChanged("IsVisibleEnabled");
            }
        }
        #endregion


        /// <summary>
        /// Semicolon-separated list that AllExclude splits into entries.
        /// </summary>
        private string _exclude;

        public string Exclude
        {
            get
            {
                return _exclude;
            }
            set
            {
                _exclude = value;
                OnPropertyChanged("Exclude");
            }
        }

        /// <summary>
        /// Yields the entries of Exclude lazily, reading the field when enumerated. With a
        /// semicolon, empty pieces are skipped and the rest trimmed: "a; b;;c" gives a, b, c. A
        /// piece of spaces only passes the empty test and comes out as an empty string. Without a
        /// semicolon the whole text is returned untrimmed. Null or empty text yields nothing.
        /// </summary>
        public IEnumerable<string> AllExclude()
        {
            if (!string.IsNullOrEmpty(_exclude))
            {
                if (_exclude.Contains(";"))
                {
                    var array = _exclude.Split(';');
                    foreach (var ex in array)
                    {
                        if (!string.IsNullOrEmpty(ex))
                        {
                            yield return ex.Trim();
                        }
                    }
                }
                else
                {
                    yield return _exclude;
                }
            }
        }


        /// <summary>
        /// Disposes the processor and drops the reference, so a second call does nothing more; if
        /// the processor's Dispose throws, the exception is swallowed and the reference is kept.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_processor != null)
                {
                    _processor.Dispose();
                }
                _processor = null;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Shows Key, which is null for a subsystem without one.
        /// </summary>
        public override string ToString()
        {
            return Key;
        }
    }
}
