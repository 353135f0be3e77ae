// Stand-in for Novacode.Cell (DocX 1.0): a w:tc element; its paragraphs, width and vertical alignment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public class Cell : DocXElement
    {
        internal Cell(XElement xml) : base(xml)
        {
        }

        public List<Paragraph> Paragraphs
        {
            get { return Xml.Elements(W + "p").Select(p => new Paragraph(p)).ToList(); }
        }

        /// <summary>The width in pixels; a cell of one grid column sets that column's width too.</summary>
        public double Width
        {
            // This stub only sets the width, while DocX's Cell.Width can also be read back.
            set
            {
                var twips = (int)Math.Round(value * WordML.Twips);
                Set(First(Xml, "tcPr"), WordML.Width("tcW", twips, "dxa"));
                var column = Xml.ElementsBeforeSelf(W + "tc").Sum(c => new Cell(c).Span);
                var gridColumn = Xml.Parent?.Parent?.Element(W + "tblGrid")?.Elements(W + "gridCol").ElementAtOrDefault(column);
                if (Span == 1 && gridColumn != null)
                    gridColumn.SetAttributeValue(W + "w", twips);
            }
        }

        public VerticalAlignment VerticalAlignment
        {
            set { Set(First(Xml, "tcPr"), Val("vAlign", value.ToString().ToLowerInvariant())); }
        }

        internal int Span
        {
            get { return (int?)Xml.Element(W + "tcPr")?.Element(W + "gridSpan")?.Attribute(W + "val") ?? 1; }
        }

        internal int Twips
        {
            get { return (int?)Xml.Element(W + "tcPr")?.Element(W + "tcW")?.Attribute(W + "w") ?? 0; }
        }
    }
}
