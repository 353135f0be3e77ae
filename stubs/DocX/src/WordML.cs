// Part of the Novacode DocX stand-in: the WordprocessingML namespaces and the property elements (pPr, rPr, tcPr, tblPr, sectPr)
// that the stand-in sets, kept in the child order of the schema.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Novacode
{
    internal static class WordML
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>Twentieths of a point per pixel at 96 dpi: sizes are given in pixels, the file holds twips.</summary>
        public const int Twips = 15;

        private static readonly Dictionary<string, string[]> Order = new Dictionary<string, string[]>
        {
            { "pPr", new[] { "pStyle", "keepNext", "keepLines", "pageBreakBefore", "widowControl", "numPr", "spacing", "ind", "jc", "rPr", "sectPr" } },
            { "rPr", new[] { "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "strike", "color", "spacing", "sz", "szCs", "u", "lang" } },
            { "tcPr", new[] { "cnfStyle", "tcW", "gridSpan", "hMerge", "vMerge", "tcBorders", "shd", "noWrap", "tcMar", "textDirection", "vAlign" } },
            { "tblPr", new[] { "tblStyle", "tblpPr", "tblOverlap", "bidiVisual", "tblW", "jc", "tblCellSpacing", "tblInd", "tblBorders", "shd", "tblLayout", "tblCellMar", "tblLook" } },
            { "sectPr", new[] { "headerReference", "footerReference", "footnotePr", "endnotePr", "type", "pgSz", "pgMar", "paperSrc", "pgBorders", "lnNumType", "pgNumType", "cols" } },
        };

        /// <summary>The owner's property element (pPr of p, rPr of r, tcPr of tc, tblPr of tbl), made as its first child when missing.</summary>
        public static XElement First(XElement owner, string name)
        {
            var element = owner.Element(W + name);
            if (element == null)
            {
                element = new XElement(W + name);
                owner.AddFirst(element);
            }
            return element;
        }

        /// <summary>The child of a property element, made in its schema place when missing.</summary>
        public static XElement Child(XElement parent, string name)
        {
            return parent.Element(W + name) ?? Insert(parent, new XElement(W + name));
        }

        /// <summary>Replaces the child of the same name, or puts it in its schema place.</summary>
        public static void Set(XElement parent, XElement value)
        {
            parent.Elements(value.Name).Remove();
            Insert(parent, value);
        }

        public static XElement Val(string name, object value)
        {
            return new XElement(W + name, new XAttribute(W + "val", value));
        }

        /// <summary>A width element (tcW, tblW) of w in the unit type names: dxa (twips), pct (fiftieths of a percent) or auto.</summary>
        public static XElement Width(string name, int w, string type)
        {
            return new XElement(W + name, new XAttribute(W + "w", w), new XAttribute(W + "type", type));
        }

        private static XElement Insert(XElement parent, XElement child)
        {
            string[] order;
            XElement next = null;
            if (Order.TryGetValue(parent.Name.LocalName, out order))
            {
                var index = Array.IndexOf(order, child.Name.LocalName);
                next = parent.Elements().FirstOrDefault(e => Array.IndexOf(order, e.Name.LocalName) > index);
            }
            if (next != null)
                next.AddBeforeSelf(child);
            else
                parent.Add(child);
            return child;
        }
    }
}
