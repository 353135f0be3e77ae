/*
 * Holds the key, name and check mark shared by data-source objects. Each setter stores its value
 * and then raises PropertyChanged. GetValues asks the adapter in DataSourceAdapter.Current for
 * values by Id, and subclasses override it to query by device or group instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Base of every object read from the data source: key, name, check mark and change
    /// notification.
    /// </summary>
    [Serializable]
    public abstract class BaseDbObject : IDbObject
    {
        private long _id;
        private string _name;
        private bool _isChecked;

        public long Id
        {
            get { return _id; }
            set
            {
                _id = value;
                // Raised on every assignment, even when the value is unchanged.
                OnPropertyChanged("Id");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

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
        /// Keeps subscribers out of binary serialization, so a deserialized object starts with no
        /// handlers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Current values of this item from the data source.
        /// </summary>
        public virtual IEnumerable<ExtendedValue> GetValues()
        {
            // The adapter is read at call time, so the result comes from whichever adapter is
            // installed then.
            return DataSourceAdapter.Current.GetValues(Id, QueryOption.ByItem);
        }
    }
}
