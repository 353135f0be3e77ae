// Stand-in for Novacode.VerticalAlignment (DocX 1.0): a cell's vertical alignment (w:vAlign).
namespace Novacode
{
    public enum VerticalAlignment
    {
        Center
    }
}
