// Stand-in for Novacode.Table (DocX 1.0): a w:tbl element; its rows, width rule, borders and alignment.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public class Table : DocXElement
    {
        internal Table(XElement xml) : base(xml)
        {
        }

        /// <summary>A table of empty cells (one empty paragraph each), the columns sharing the width (in twips) equally.</summary>
        internal static Table Create(int rowCount, int columnCount, int width)
        {
            var column = width / columnCount;
            var table = new Table(new XElement(W + "tbl",
                new XElement(W + "tblPr", Width("tblW", 0, "auto")),
                new XElement(W + "tblGrid", Enumerable.Range(0, columnCount).Select(c => new XElement(W + "gridCol", new XAttribute(W + "w", column)))),
                Enumerable.Range(0, rowCount).Select(r => new XElement(W + "tr", Enumerable.Range(0, columnCount).Select(c => new XElement(W + "tc",
                    new XElement(W + "tcPr", Width("tcW", column, "dxa")),
                    Paragraph.Create(null)))))));
            table.Design = TableDesign.TableGrid;
            return table;
        }

        public List<Row> Rows
        {
            get { return Xml.Elements(W + "tr").Select(r => new Row(r)).ToList(); }
        }

        /// <summary>Contents: the table is as wide as its cells; Window: it spans the text width.</summary>
        public AutoFit AutoFit
        {
            set
            {
                var tblPr = First(Xml, "tblPr");
                Set(tblPr, value == AutoFit.Window ? Width("tblW", 5000, "pct") : Width("tblW", 0, "auto"));
                Set(tblPr, new XElement(W + "tblLayout", new XAttribute(W + "type", "autofit")));
            }
        }

        /// <summary>TableGrid: single lines around and between all cells; None: no lines.</summary>
        public TableDesign Design
        {
            set
            {
                var line = value == TableDesign.TableGrid ? "single" : "nil";
                Set(First(Xml, "tblPr"), new XElement(W + "tblBorders",
                    new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(side => new XElement(W + side,
                        new XAttribute(W + "val", line), new XAttribute(W + "sz", 4), new XAttribute(W + "space", 0), new XAttribute(W + "color", "auto")))));
            }
        }

        /// <summary>A table has no justified alignment in WordprocessingML: both leaves it at its default place (left).</summary>
        public Alignment Alignment
        {
            set
            {
                var tblPr = First(Xml, "tblPr");
                if (value == Alignment.both)
                    tblPr.Elements(W + "jc").Remove();
                else
                    Set(tblPr, Val("jc", value));
            }
        }
    }
}
