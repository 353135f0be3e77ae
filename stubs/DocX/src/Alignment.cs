// Stand-in for Novacode.Alignment (DocX 1.0): a paragraph's or table's horizontal alignment (the w:jc values).
namespace Novacode
{
    public enum Alignment
    {
        left, center, right, both
    }
}
