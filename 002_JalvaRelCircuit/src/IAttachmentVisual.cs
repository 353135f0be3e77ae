using System.Windows;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Draws an attachment on the designer.
    /// </summary>
    public interface IAttachmentVisual
    {
        Attachment Attachment { get; set; }

        UIElement GetContent();
    }
}
