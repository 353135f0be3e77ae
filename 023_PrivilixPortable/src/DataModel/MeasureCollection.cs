/*
 * Observable list of measure infos that re-sorts itself after each add, replace or move, and drops
 * change notices while paused. The sort raises change events of its own; _canSort blocks re-entry
 * so those do not start another sort, and the finally block restores it even if sorting throws.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System;
using System.Windows.Threading;
using netExtensionLib.Collections;

namespace Privilix.Portable.DataModel {
    public class MeasureCollection : ObservableCollection<MeasureInfo> {
        private bool _canSort = true;

        public bool IsPaused { get; set; }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e) {
            // Notices dropped while paused are not raised again later.
            if(IsPaused) {
                return;
            }
            base.OnCollectionChanged(e);
            if(!_canSort) {
                return;
            }
            switch(e.Action) {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move: {
                    try {
                        _canSort = false;
                        this.SortCollection();
                    } finally {
                        _canSort = true;
                    }
                    break;
                }
            }
        }
    }
}
