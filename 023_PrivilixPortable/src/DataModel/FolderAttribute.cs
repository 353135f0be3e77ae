/*
 * Defines a key/value attribute of a folder, string constants for known keys and for the
 * FOLDERTYPE codes, and a list-backed collection with dictionary-like access. Keys are compared
 * with ordinal, case-sensitive equality. Set keeps one entry per key, but Items is exposed and
 * settable, so entries placed there directly can repeat a key. Owner carries XmlIgnore, so XML
 * serialization leaves it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The parameterless constructor and settable properties let XmlSerializer build instances.
    /// </summary>
    public sealed class FolderAttribute
    {
        #region Constants

        /// <summary>
        /// Attribute keys used with FolderAttributeCollection. The FOLDERTYPE codes below are
        /// strings, so they compare as text, and their numbers do not run in the order listed: an
        /// equipment group is "5" while equipment is "3".
        /// </summary>
        public const string ID = "ID";
        public const string PDREPORTSETTINGS = "PDREPORTSETTINGS";
        public const string ROUTE = "ROUTE";
        public const string ROUTE_POINT = "ROUTE POINT";
        public const string ROUTE_POINT_PARAMS = "ROUTE POINT PARAMS";
        public const string JOIN = "FOLDERJOIN";
        public const string CHANNELNAME = "CHANNELNAME";
        public const string BASERFM = "BASERFM";
        public const string SHIFT = "CUSTOMPHASESHIFT";
        public const string CABLELOCATIONSETTINGS2C = "CABLELOCATIONSETTINGS2C";
        public const string ATTACHMENT = "ATTACHMENT";

        /// <summary>
        /// Имя атрибута папки
        /// </summary>
        public const string FOLDERTYPE = "FOLDERTYPE";

        /// <summary>
        /// Тип папки. Оборудование, контрольная точка, маршрут
        /// </summary>
        public const string EQType = "EQType";

        /// <summary>
        /// Атрибут хайлайта домера
        /// </summary>
        public const string HIGHLIGHT = "HL";

        /// <summary>
        /// тип папки "устройство"
        /// </summary>
        public const string FOLDERTYPE_DEVICE = "0";
        /// <summary>
        /// тип папки "Предприятие"
        /// </summary>
        public const string FOLDERTYPE_COMPANY = "1";
        /// <summary>
        /// тип папки "Подразделение предприятия"
        /// </summary>
        public const string FOLDERTYPE_SUBSTATION = "2";
        /// <summary>
        /// тип папки "Группа оборудования"
        /// </summary>
        public const string FOLDERTYPE_EQUIPMENT_GROUP = "5";
        /// <summary>
        /// тип папки "Оборудование"
        /// </summary>
        public const string FOLDERTYPE_EQUIPMENT = "3";
        /// <summary>
        /// тип папки "Точка события контроля"
        /// </summary>
        public const string FOLDERTYPE_POINT = "4";
        #endregion

        #region Constructors

        public FolderAttribute() { }

        public FolderAttribute(string key, string value)
        {
            Key = key;
            Value = value;
        }

        #endregion

        #region Properties

        public string Key { get; set; }

        public string Value { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// For example, Key "ID" and Value "42" give "ID: 42".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Key, Value);
        }

        #endregion
    }

    public sealed class FolderAttributeCollection
    {
        private List<FolderAttribute> _items = new List<FolderAttribute>();

        public List<FolderAttribute> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// Merges rather than replaces: each pair is added or overwritten through Set, and keys
        /// missing from other are kept. A null dictionary throws.
        /// </summary>
        public void SetRange(Dictionary<string, string> other)
        {
            foreach (var a in other)
            {
                Set(a.Key, a.Value);
            }
        }
        /// <summary>
        /// Both empty gives true; unequal counts give false; otherwise every stored key must exist
        /// in other with an equal value. With repeated keys, {A:1, A:1} against {A:1, B:2} passes
        /// the count check and both A lookups, so it returns true.
        /// </summary>
        public bool IsEquals(Dictionary<string, string> other)
        {
            if (_items.Count == 0 && other.Count == 0) { return true; }
            if (_items.Count != other.Count) { return false; }

            foreach (var a in _items)
            {
                if (!other.ContainsKey(a.Key) || other[a.Key] != a.Value) { return false; }
            }
            return true;
        }

        public void Set(string key, string value)
        {
            // Updates the first entry with this key, or appends a new one, so repeated Set calls
            // keep a single entry.
            var e = _items.FirstOrDefault(i => i.Key == key);
            if (e == null)
            {
                e = new FolderAttribute(key, value);
                _items.Add(e);
            }
            else
            {
                e.Value = value;
            }
        }

        public string Get(string key)
        {
            var e = Items.FirstOrDefault(i => i.Key == key);
            // Null means either a missing key or a stored null value; callers cannot tell which.
            if (e == null) { return null; }
            return e.Value;
        }

        public void Remove(string key)
        {
            // Removes only the first entry with this key.
            var e = Items.FirstOrDefault(i => i.Key == key);
            if (e != null)
            {
                Items.Remove(e);
            }
        }

        public bool IsNull(string key)
        {
            var e = _items.FirstOrDefault(i => i.Key == key);
            if (e == null) { return true; }
            // True for a missing key, a null value or an empty value.
            return string.IsNullOrEmpty(e.Value);
        }

        public bool ContainsKey(string key)
        {
            // True even when the value is empty, unlike IsNull.
            return _items.Any(i => i.Key == key);
        }

        /// <summary>
        /// A back-reference set only inside the assembly; XML deserialization leaves it null.
        /// </summary>
        [XmlIgnore]
        public DeviceFolder Owner { get; internal set; }
    }
}
