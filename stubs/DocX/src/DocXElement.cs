// Stand-in for the base of Novacode's paragraphs, tables, rows and cells (DocX 1.0): the WordprocessingML element behind each.
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public abstract class DocXElement
    {
        protected DocXElement(XElement xml)
        {
            Xml = xml;
        }

        /// <summary>The element in the document's XML: what is changed here is saved with the document.</summary>
        public XElement Xml { get; }

        /// <summary>Puts a paragraph that holds only a page break before this element.</summary>
        public void InsertPageBreakBeforeSelf()
        {
            Xml.AddBeforeSelf(new XElement(W + "p", new XElement(W + "r", new XElement(W + "br", new XAttribute(W + "type", "page")))));
        }
    }
}
