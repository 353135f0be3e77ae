// Stand-in for PdfSharp.Xps.XpsModel.FixedDocument (PdfSharp.Xps, not served): the pages of one fixed document, in order.
using System.Collections.Generic;

namespace PdfSharp.Xps.XpsModel
{
    public class FixedDocument
    {
        public List<FixedPage> Pages { get; } = new List<FixedPage>();
    }
}
