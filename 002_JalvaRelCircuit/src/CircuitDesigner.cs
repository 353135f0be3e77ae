using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Canvas holding a schematic: its elements, their attachments and the attached files.
    /// </summary>
    public class CircuitDesigner : Canvas
    {
        public List<ICItem> Items { get; } = new List<ICItem>();

        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        public ObservableCollection<AttachedFile> Files { get; } = new ObservableCollection<AttachedFile>();
    }
}
