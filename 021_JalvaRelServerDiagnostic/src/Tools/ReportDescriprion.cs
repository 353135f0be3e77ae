/*
 * Holds a report's selection: filter entries for monitoring objects, the chosen device keys and an
 * optional time at which to generate the report. GetObjectFilter turns the enabled filter entries
 * into object keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class ReportDescriprion
    {
        //Деревья объектов мониторинга
        private readonly ObservableCollection<ReportFilter> _objectFilter = new ObservableCollection<ReportFilter>();
        private readonly List<long> _deviceKeys = new List<long>();

        public ObservableCollection<ReportFilter> ObjectFilter {
            get { return _objectFilter; }
        }

        public List<long> DeviceKeys
        {
            get { return _deviceKeys; }
        }

        /// <summary>
        /// Replaces the keys in place, so the list returned by DeviceKeys stays the same instance.
        /// </summary>
        public void SetDeviceKeys(IEnumerable<long> deviceKeys) {
            _deviceKeys.Clear();
            _deviceKeys.AddRange(deviceKeys);
        }

        //Время выгрузки отчета
        public DateTime? TimeToGenerate { get; set; }

        /// <summary>
        /// Collects IdParent of each enabled filter in collection order. Duplicates are kept, and
        /// an empty list is returned when no filter is enabled.
        /// </summary>
        public List<long> GetObjectFilter() {
            List<long> objKey = new List<long>();
            foreach (var filter in _objectFilter.Where(f=>f.IsEnabled)) {
                objKey.Add(filter.IdParent);
            }
            return objKey;
        }
    }
}
