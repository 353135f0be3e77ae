// Stand-in for PdfSharp.Xps.XpsConverter (PdfSharp.Xps, not served): makes a PDF page of the size of each XPS page. The
// page content is not drawn (a plain renderer stand-in), so the PDF has the report's pages, blank.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public class XpsConverter
    {
        private readonly PdfDocument pdfDocument;
        private readonly FixedDocument fixedDocument;

        public XpsConverter(PdfDocument pdfDocument, XpsDocument xpsDocument)
        {
            this.pdfDocument = pdfDocument;
            this.fixedDocument = xpsDocument.GetDocument();
        }

        /// <summary>
        /// Adds a PDF page of the size of the XPS page at that index (1/96 inch to points).
        /// </summary>
        public PdfPage CreatePage(int xpsPageIndex)
        {
            var fixedPage = this.fixedDocument.Pages[xpsPageIndex];
            var page = this.pdfDocument.AddPage();
            page.Width = XUnit.FromPoint(fixedPage.Width * 72 / 96);
            page.Height = XUnit.FromPoint(fixedPage.Height * 72 / 96);
            return page;
        }

        public void RenderPage(PdfPage page, int xpsPageIndex)
        {
        }
    }
}
