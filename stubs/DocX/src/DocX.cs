// Stand-in for Novacode.DocX (DocX 1.0): a Word document (.docx) made new or loaded from a file or stream, its page setup, the
// paragraphs, tables and images added to its body, saved through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using static Novacode.WordML;

namespace Novacode
{
    public class DocX : IDisposable
    {
        /// <summary>The package as made or loaded; each save writes the body and the added images into a copy of it.</summary>
        private readonly byte[] _package;
        private readonly XDocument _document;
        private readonly string _path;
        private readonly List<Tuple<string, string, byte[]>> _images = new List<Tuple<string, string, byte[]>>();

        private DocX(byte[] package, string path)
        {
            _package = package;
            _path = path;
            using (var document = WordprocessingDocument.Open(new MemoryStream(package), false))
            using (var stream = document.MainDocumentPart.GetStream())
                _document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }

        /// <summary>A new empty document (A4, margins 3 cm left, 1.5 cm right, 2 cm top and bottom) that Save writes to path.</summary>
        public static DocX Create(string path)
        {
            var stream = new MemoryStream();
            using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new Document(new Body(new SectionProperties(
                    new PageSize { Width = 11906, Height = 16838 },
                    new PageMargin { Top = 1134, Right = 850, Bottom = 1134, Left = 1701, Header = 708, Footer = 708, Gutter = 0 })));
            }
            return new DocX(stream.ToArray(), path);
        }

        public static DocX Load(string filename)
        {
            return new DocX(File.ReadAllBytes(filename), filename);
        }

        public static DocX Load(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return new DocX(copy.ToArray(), null);
        }

        private XElement Body
        {
            get { return _document.Root.Element(W + "body"); }
        }

        /// <summary>The body's last section properties (page size and margins), made when the document has none.</summary>
        private XElement Section
        {
            get
            {
                var section = Body.Elements(W + "sectPr").LastOrDefault();
                if (section == null)
                    Body.Add(section = new XElement(W + "sectPr"));
                return section;
            }
        }

        // Page sizes and margins are in pixels (96 dpi), as WPF gives them.
        public float PageWidth { get { return Get("pgSz", "w"); } set { Put("pgSz", "w", value); } }

        public float PageHeight { get { return Get("pgSz", "h"); } set { Put("pgSz", "h", value); } }

        public float MarginLeft { get { return Get("pgMar", "left"); } set { Put("pgMar", "left", value); } }

        public float MarginRight { get { return Get("pgMar", "right"); } set { Put("pgMar", "right", value); } }

        public float MarginTop { get { return Get("pgMar", "top"); } set { Put("pgMar", "top", value); } }

        public float MarginBottom { get { return Get("pgMar", "bottom"); } set { Put("pgMar", "bottom", value); } }

        private float Get(string element, string attribute)
        {
            var value = (int?)Body.Elements(W + "sectPr").LastOrDefault()?.Element(W + element)?.Attribute(W + attribute);
            return (value ?? 0) / (float)WordML.Twips;
        }

        private void Put(string element, string attribute, float value)
        {
            Child(Section, element).SetAttributeValue(W + attribute, (int)Math.Round(value * WordML.Twips));
        }

        /// <summary>The paragraphs of the body (those in table cells are the cells').</summary>
        public List<Paragraph> Paragraphs
        {
            get { return Body.Elements(W + "p").Select(p => new Paragraph(p)).ToList(); }
        }

        public Paragraph InsertParagraph(string text)
        {
            return new Paragraph(Add(Paragraph.Create(text)));
        }

        public void RemoveParagraph(Paragraph paragraph)
        {
            paragraph.Xml.Remove();
        }

        /// <summary>A table at the end of the body; its columns share the text width (page less margins).</summary>
        public Table InsertTable(int rowCount, int columnCount)
        {
            var width = (int)Math.Round((PageWidth - MarginLeft - MarginRight) * WordML.Twips);
            var table = Table.Create(rowCount, columnCount, width);
            Add(table.Xml);
            return table;
        }

        /// <summary>Adds the picture file; its type is the one its decoder names.</summary>
        public Image AddImage(Stream stream)
        {
            return AddImage(stream, null);
        }

        public Image AddImage(Stream stream, string contentType)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            int width, height;
            using (var bitmap = System.Drawing.Image.FromStream(new MemoryStream(data.ToArray())))
            {
                width = bitmap.Width;
                height = bitmap.Height;
                if (contentType == null)
                    contentType = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == bitmap.RawFormat.Guid).MimeType;
            }
            // The drawing namespaces are declared once on the document rather than on each picture.
            foreach (var ns in new[] { Tuple.Create("r", R), Tuple.Create("wp", WP), Tuple.Create("a", A), Tuple.Create("pic", PIC) })
                if (_document.Root.GetPrefixOfNamespace(ns.Item2) == null && _document.Root.Attribute(XNamespace.Xmlns + ns.Item1) == null)
                    _document.Root.SetAttributeValue(XNamespace.Xmlns + ns.Item1, ns.Item2.NamespaceName);
            var id = "DocXImage" + (_images.Count + 1);
            _images.Add(Tuple.Create(id, contentType, data.ToArray()));
            return new Image(this, id, width, height);
        }

        /// <summary>A drawing id that no other drawing of the document has.</summary>
        internal int NextDrawingId()
        {
            return _document.Descendants(WP + "docPr").Select(d => (int?)d.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
        }

        private XElement Add(XElement element)
        {
            // The section properties stay the last child of the body.
            var section = Body.Elements(W + "sectPr").LastOrDefault();
            if (section != null)
                section.AddBeforeSelf(element);
            else
                Body.Add(element);
            return element;
        }

        /// <summary>Saves to the path given to Create or Load.</summary>
        public void Save()
        {
            SaveAs(_path);
        }

        public void SaveAs(string filename)
        {
            using (var file = File.Create(filename))
                SaveAs(file);
        }

        public void SaveAs(Stream stream)
        {
            // Row properties added after the cells (as a caller may add them) go before them, where Word reads them.
            foreach (var trPr in Body.Descendants(W + "trPr").Where(p => p.ElementsBeforeSelf(W + "tc").Any()).ToList())
            {
                var row = trPr.Parent;
                trPr.Remove();
                var exceptions = row.Element(W + "tblPrEx");
                if (exceptions != null)
                    exceptions.AddAfterSelf(trPr);
                else
                    row.AddFirst(trPr);
            }
            var package = new MemoryStream();
            package.Write(_package, 0, _package.Length);
            using (var document = WordprocessingDocument.Open(package, true))
            {
                var main = document.MainDocumentPart;
                foreach (var image in _images)
                {
                    // A known type (image/png, image/jpeg, ...) gets its own file extension in the package.
                    ImagePartType type;
                    var part = Enum.TryParse(image.Item2.Substring(image.Item2.IndexOf('/') + 1), true, out type)
                        ? main.AddImagePart(type, image.Item1) : main.AddImagePart(image.Item2, image.Item1);
                    part.FeedData(new MemoryStream(image.Item3));
                }
                using (var part = main.GetStream(FileMode.Create))
                    _document.Save(part, SaveOptions.DisableFormatting);
            }
            package.Position = 0;
            package.CopyTo(stream);
        }

        /// <summary>Nothing stays open between saves.</summary>
        public void Dispose()
        {
        }
    }
}
