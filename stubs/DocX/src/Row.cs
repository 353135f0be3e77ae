// Stand-in for Novacode.Row (DocX 1.0): a w:tr element; its cells and the merging of neighbouring cells.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public class Row : DocXElement
    {
        internal Row(XElement xml) : base(xml)
        {
        }

        public List<Cell> Cells
        {
            get { return Xml.Elements(W + "tc").Select(c => new Cell(c)).ToList(); }
        }

        /// <summary>
        /// Joins the cells startIndex to endIndex into the first of them: it spans their grid columns and widths and takes their
        /// paragraphs; the others leave the row, so the cells after them move down by the number joined.
        /// </summary>
        public void MergeCells(int startIndex, int endIndex)
        {
            var cells = Xml.Elements(W + "tc").ToList();
            var first = new Cell(cells[startIndex]);
            int span = first.Span, width = first.Twips;
            for (var i = startIndex + 1; i <= endIndex; i++)
            {
                var cell = new Cell(cells[i]);
                span += cell.Span;
                width += cell.Twips;
                first.Xml.Add(cells[i].Elements(W + "p"));
                cells[i].Remove();
            }
            var tcPr = First(first.Xml, "tcPr");
            Set(tcPr, Width("tcW", width, "dxa"));
            Set(tcPr, Val("gridSpan", span));
        }
    }
}
