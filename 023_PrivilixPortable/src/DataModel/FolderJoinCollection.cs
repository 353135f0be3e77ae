/*
 * Holds folder-join entries in an ObservableCollection so additions and removals notify bindings;
 * replacing Items through the setter raises no notification.
 */
using System.Collections.ObjectModel;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Хранит список объединения папок
    /// </summary>
    public sealed class FolderJoinCollection
    {
        private ObservableCollection<FolderJoin> _items = new ObservableCollection<FolderJoin>();

        public ObservableCollection<FolderJoin> Items
        {
            get { return _items; }
            set { _items = value; }
        }
    }
}
