/*
 * Describes one named setting whose value is kept as a string in Val and read or written as a
 * typed object through Value, converting with the Type code under the en culture. Of the value
 * itself, only the Val string is serialized; Value, BoolValue and the other XmlIgnore properties
 * are recomputed from Val, Type and GroupType each time they are read. Most setters raise
 * PropertyChanged for their own name, and some also for the properties derived from them. Types,
 * BindingGroupTypes and Modes expose every member of their enums.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    public sealed class SettingsItem : INotifyPropertyChanged
    {
        string _key;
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

        [XmlIgnore]
        public string Title { get; set; }

        string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// A fixed English culture makes numbers parse and print with a dot as decimal separator
        /// and a comma as group separator, whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo culture = new CultureInfo("en");

        /// <summary>
        /// Raw stored text; assigning it skips all conversion, so a value that does not fit Type is
        /// kept and only fails when Value is read.
        /// </summary>
        public string Val
        {
            get
            {
                return _val;
            }
            set
            {
                _val = value;
                OnPropertyChanged("Val");
                OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Starts as "0", which reads back as 0.0 under the default Double Type.
        /// </summary>
        private string _val = "0";

        /// <summary>
        /// Converts any string to the current Type with the en culture; Convert.ChangeType throws
        /// on text that does not parse, such as "abc" for Double.
        /// </summary>
        public object GetValue(string value)
        {
            return Convert.ChangeType(value, _type, culture);
        }

        bool _isBindingList;
        /// <summary>
        /// Stored as the XML attribute bndlst; the setter also notifies IsRegular because that
        /// property is its negation.
        /// </summary>
        [XmlAttribute("bndlst")]
        public bool IsBindingList
        {
            get
            {
                return _isBindingList;
            }
            set
            {
                _isBindingList = value;
                OnPropertyChanged("IsBindingList");
                OnPropertyChanged("IsRegular");
            }
        }

        [XmlIgnore]
        public bool IsRegular
        {
            get
            {
                return !IsBindingList;
            }
        }

        [XmlIgnore]
        public object Value
        {
            get
            {
                // Parses Val anew on every read, so a change of Type takes effect here without
                // touching Val.
                return GetValue(_val);
            }
            set
            {
                try
                {
                    var o = value;
                    // Commas become dots before parsing unless Type is String. Otherwise, under the
                    // en culture, "1,5" would be read with the comma as a group separator and give
                    // 15 instead of 1.5.
                    if (_type != TypeCode.String && o is string s && s.Contains(","))
                    {
                        o = s.Replace(',', '.');
                    }
                    // Round-trips through the target type and back to a string, so Val holds the
                    // en form: with Type Double, "1,5" becomes "1.5", then 1.5, then "1.5"; with
                    // Type Boolean, "true" is stored as "True".
                    var o1 = Convert.ChangeType(o, _type, culture);
                    _val = Convert.ChangeType(o1, TypeCode.String, culture) as string;
                    OnPropertyChanged("Val");
                    OnPropertyChanged("Value");
                    // BoolValue is derived from Val, so it is renotified when the Type is Boolean.
                    if (BoolFieldNeeded)
                    {
                        OnPropertyChanged("BoolValue");
                    }
                }
                catch
                {
                    // On failure Val keeps its old text and only Value is renotified, so a bound
                    // view reads the previous value back; with Type Int32, "3,0" turns into "3.0",
                    // which Int32 parsing rejects.
                    OnPropertyChanged("Value");
                }
            }
        }

        [XmlIgnore]
        public bool BoolFieldNeeded
        {
            get
            {
                return _type == TypeCode.Boolean;
            }
        }

        [XmlIgnore]
        public bool TextFieldNeeded
        {
            get
            {
                return !BoolFieldNeeded;
            }
        }

        [XmlIgnore]
        public bool BoolValue
        {
            get
            {
                // Returns the parsed bool only for a Boolean Type; every other Type reads as
                // false, and an unparsable Val throws from Value.
                if (BoolFieldNeeded)
                {
                    if (Value is bool o)
                    {
                        return o;
                    }
                }
                return false;
            }
            set
            {
                if (BoolFieldNeeded)
                {
                    Value = value;
                }
                // Raised even when the Type is not Boolean and nothing was stored, so the view
                // reverts to the false the getter reports.
                OnPropertyChanged("BoolValue");
            }
        }

        public TypeCode Type
        {
            get
            {
                return _type;
            }
            set
            {
                // Only Type is notified; Val is not reconverted, so the same text is reread under
                // the new type, for example "1.5" stays valid as Double or String but throws from
                // Value under Int32.
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        [XmlIgnore]
        public Array Types
        {
            get
            {
                // Enum.GetValues builds a new array of all TypeCode members on each read.
                return Enum.GetValues(typeof(TypeCode));
            }
        }

        TypeCode _type = TypeCode.Double;

        string _bindingGroup;
        public string BindingGroup
        {
            get
            {
                return _bindingGroup;
            }
            set
            {
                _bindingGroup = value;
                OnPropertyChanged("BindingGroup");
            }
        }

        /// <summary>
        /// Byte form of BindingGroupType and the one that is serialized; setting it directly raises
        /// no notification.
        /// </summary>
        public byte GroupType { get; set; }

        [XmlIgnore]
        public BindingGroupType BindingGroupType
        {
            get
            {
                return (BindingGroupType)GroupType;
            }
            set
            {
                GroupType = (byte)value;
                OnPropertyChanged("BindingGroupType");
                OnPropertyChanged("GroupType");
            }
        }

        [XmlIgnore]
        public bool CanSelectBinding
        {
            get
            {
                // True for the four DeviceKey and TagAddress kinds, mandatory or not; computed
                // from GroupType on each read and never notified.
                return BindingGroupType == BindingGroupType.DeviceKey ||
                    BindingGroupType == BindingGroupType.DeviceKeyMandatory ||
                    BindingGroupType == BindingGroupType.TagAddress ||
                    BindingGroupType == BindingGroupType.TagAddressMandatory;
            }
        }

        [XmlIgnore]
        public bool HasMondatoryBindings
        {
            get
            {
                // Subset of CanSelectBinding: only the two mandatory kinds.
                return BindingGroupType == BindingGroupType.DeviceKeyMandatory ||
                    BindingGroupType == BindingGroupType.TagAddressMandatory;
            }
        }

        [XmlIgnore]
        public Array BindingGroupTypes
        {
            get
            {
                return Enum.GetValues(typeof(BindingGroupType));
            }
        }

        SettingMode _mode;
        public SettingMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
                OnPropertyChanged("Mode");
            }
        }

        [XmlIgnore]
        public Array Modes
        {
            get
            {
                return Enum.GetValues(typeof(SettingMode));
            }
        }

        /// <summary>
        /// Defaults to true and is neither serialized nor notified on change.
        /// </summary>
        private bool _isEnabled = true;
        [XmlIgnore]
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
            }
        }

        bool _isOverriden;
        [XmlIgnore]
        public bool IsOverriden
        {
            get
            {
                return _isOverriden;
            }
            set
            {
                _isOverriden = value;
                OnPropertyChanged("IsOverriden");
            }
        }

        [XmlIgnore]
        public string DefaultValue { get; set; }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
