// Stand-in for Novacode.AutoFit (DocX 1.0): how a table's width follows its cells or the page.
namespace Novacode
{
    public enum AutoFit
    {
        Contents, Window
    }
}
