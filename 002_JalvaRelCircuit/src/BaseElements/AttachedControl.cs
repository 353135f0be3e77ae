/*
 * Provides the visual for an attachment: each GetContent call builds a new SensorBase that shares
 * this object's Attachment instance.
 */
using System.Windows;

namespace JalvaRel.Circuit.BaseElements
{
    public class AttachedControl : IAttachmentVisual
    {
        Attachment _attachment = new Attachment();
        public Attachment Attachment { get => _attachment; set => _attachment = value; }

        public virtual UIElement GetContent()
        {
            return new SensorBase()
            {
                Attachment = this.Attachment
            };
        }
    }
}
