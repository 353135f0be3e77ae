// Stand-in for Novacode.Paragraph (DocX 1.0): a w:p element; text, pictures, alignment and text formatting.
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public class Paragraph : DocXElement
    {
        internal Paragraph(XElement xml) : base(xml)
        {
        }

        /// <summary>A new paragraph with its (empty) properties, so that properties can be added to it at once.</summary>
        internal static XElement Create(string text)
        {
            var p = new XElement(W + "p", new XElement(W + "pPr"));
            AddText(p, text);
            return p;
        }

        public Alignment Alignment
        {
            set { Set(First(Xml, "pPr"), Val("jc", value)); }
        }

        public Paragraph Append(string text)
        {
            AddText(Xml, text);
            return this;
        }

        public Paragraph AppendPicture(Picture picture)
        {
            Xml.Add(new XElement(W + "r", picture.Drawing()));
            return this;
        }

        public Paragraph Bold()
        {
            return Format(new XElement(W + "b"));
        }

        /// <summary>The size in points (the file holds half-points).</summary>
        public Paragraph FontSize(double fontSize)
        {
            var halfPoints = (int)Math.Round(fontSize * 2);
            return Format(Val("sz", halfPoints), Val("szCs", halfPoints));
        }

        public Paragraph Font(Font font)
        {
            return Format(new XElement(W + "rFonts", new XAttribute(W + "ascii", font.Name), new XAttribute(W + "hAnsi", font.Name),
                new XAttribute(W + "cs", font.Name)));
        }

        public Paragraph Font(string fontName)
        {
            return Font(new Font(fontName));
        }

        public Paragraph Color(System.Drawing.Color color)
        {
            return Format(Val("color", $"{color.R:X2}{color.G:X2}{color.B:X2}"));
        }

        /// <summary>
        /// Formats the text of the paragraph: each of its runs and its paragraph mark, so an empty paragraph
        /// keeps the line height of its font size.
        /// </summary>
        private Paragraph Format(params XElement[] properties)
        {
            var targets = Xml.Elements(W + "r").Select(r => First(r, "rPr")).ToList();
            targets.Add(Child(First(Xml, "pPr"), "rPr"));
            foreach (var rPr in targets)
                foreach (var property in properties)
                    Set(rPr, new XElement(property));
            return this;
        }

        /// <summary>One run: tabs become w:tab, line feeds w:br, the rest w:t.</summary>
        private static void AddText(XElement p, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var run = new XElement(W + "r");
            var part = new StringBuilder();
            foreach (var c in text + "\0")
            {
                if (c != '\t' && c != '\n' && c != '\r' && c != '\0')
                {
                    part.Append(c);
                    continue;
                }
                if (part.Length > 0)
                    run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), part.ToString()));
                part.Clear();
                if (c == '\t')
                    run.Add(new XElement(W + "tab"));
                else if (c == '\n')
                    run.Add(new XElement(W + "br"));
            }
            p.Add(run);
        }
    }
}
