// Stand-in for PdfSharp.Xps.XpsModel.XpsDocument (PdfSharp.Xps, not served): an XPS package opened from a stream; its
// fixed document is read from the package's fixed representation (sequence -> document -> pages).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    public class XpsDocument : IDisposable
    {
        private const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";

        private readonly Package package;

        private XpsDocument(Package package)
        {
            this.package = package;
        }

        public static XpsDocument Open(Stream stream)
        {
            return new XpsDocument(Package.Open(stream, FileMode.Open, FileAccess.Read));
        }

        /// <summary>
        /// The first fixed document of the package's document sequence, its pages in order.
        /// </summary>
        public FixedDocument GetDocument()
        {
            var root = this.package.GetRelationshipsByType(FixedRepresentation).First();
            var sequenceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), root.TargetUri);
            var documentUri = this.Reference(sequenceUri, "DocumentReference").First();
            var document = new FixedDocument();
            foreach (var pageUri in this.Reference(documentUri, "PageContent"))
            {
                var page = this.Read(pageUri).Root;
                document.Pages.Add(new FixedPage { Width = (double)page.Attribute("Width"), Height = (double)page.Attribute("Height") });
            }

            return document;
        }

        public void Dispose()
        {
            this.package.Close();
        }

        private XDocument Read(Uri partUri)
        {
            using (var stream = this.package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
                return XDocument.Load(stream);
        }

        // The parts that the elements of the given name in a part point at (their Source), resolved against that part.
        private IEnumerable<Uri> Reference(Uri partUri, string element)
        {
            return this.Read(partUri).Root.Elements().Where(e => e.Name.LocalName == element)
                .Select(e => PackUriHelper.ResolvePartUri(partUri, new Uri((string)e.Attribute("Source"), UriKind.Relative))).ToList();
        }
    }
}
