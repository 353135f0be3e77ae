// Stand-in for PdfSharp.Xps.XpsModel.FixedPage (PdfSharp.Xps, not served): one page's size in XPS units (1/96 inch).
namespace PdfSharp.Xps.XpsModel
{
    public class FixedPage
    {
        public double Width { get; set; }

        public double Height { get; set; }
    }
}
