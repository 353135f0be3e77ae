using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Attachment visuals of a designer, looked up by the element they are fitted to.
    /// </summary>
    public class AttachmentCollection : Collection<IAttachmentVisual>
    {
        public IEnumerable<IAttachmentVisual> this[Guid parentId] => this.Where(a => a.Attachment.ParentId == parentId);
    }
}
