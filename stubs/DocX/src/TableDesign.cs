// Stand-in for Novacode.TableDesign (DocX 1.0): a table's look (TableGrid: single lines around all cells).
namespace Novacode
{
    public enum TableDesign
    {
        None, TableGrid
    }
}
