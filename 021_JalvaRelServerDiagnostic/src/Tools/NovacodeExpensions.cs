/*
 * Extension helpers for Novacode DocX documents and for converting points to pixels.
 */
using Novacode;
using System.Windows.Documents;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public static class NovacodeExpensions
    {
        /// <summary>
        /// Converts to WPF's 96-per-inch units; 12 points give 16 pixels.
        /// </summary>
        public static double ToPixels(this double points)
        {
            return points * (96.0 / 72.0);
        }
        /// <summary>
        /// Copies the page height, and the page width as column width, into a new FlowDocument.
        /// </summary>
        public static FlowDocument ToFlowDocument(this DocX doc)
        {
            return new FlowDocument()
            {
                PageHeight = doc.PageHeight,
                ColumnWidth = doc.PageWidth,
            };
        }
    }
}
