/*
 * Implements IExportDocument by passing each call to the static FlowDocumentTools helpers, with
 * the wrapped FlowDocument as the target. Content is only ever added to that document, except for
 * RemoveLastParagraph. The custom paginator given to the constructor goes to the data-table helper
 * along with each table.
 */
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.Data.SqlClient;
using System.Data;
using MySql.Data.MySqlClient;
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class FlowExportDocument : IExportDocument
    {
        /// <summary>
        /// Goes to FlowDocumentTools.AddDataTable with every table.
        /// </summary>
        public DocumentPaginator _customPaginator;
        System.Windows.Documents.FlowDocument _document;

        public FlowExportDocument(FlowDocument document, DocumentPaginator customPaginator)
        {
            _document = document;
            _customPaginator = customPaginator;
        }

        public void AddBreakingParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment)
        {
            FlowDocumentTools.AddBreakingParagraph(_document, text, fontSize, brush, weight, alignment);
        }

        public void AddParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment)
        {
            FlowDocumentTools.AddParagraph(_document, text, fontSize, brush, weight, alignment);
        }

        public void AddParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment, bool breakPageBefore)
        {
            FlowDocumentTools.AddParagraph(_document, text, fontSize, brush, weight, alignment, breakPageBefore);
        }

        public void RemoveLastParagraph()
        {
            try
            {
                // Removes the last block of any kind, not only paragraphs; an empty document is
                // left as it is.
                if (_document.Blocks.Count > 0)
                {
                    Block last = _document.Blocks.LastBlock;
                    if (last != null)
                        _document.Blocks.Remove(last);
                }
            }
            catch { }
        }


        public void AddOneDimentionalTable(params Paragraph[] paragraphs)
        {
            FlowDocumentTools.AddOneDimentionalTable(_document, paragraphs);
        }


        public void AddDataTable(DataTable sourceTable, bool canSplit)
        {
            // Same as the three-argument overload, with breakPageBefore passed as false; the other
            // fixed arguments match in both overloads.
            FlowDocumentTools.AddDataTable(_document, sourceTable, _customPaginator, false, true, false, 0, canSplit);
        }

        public void AddDataTable(DataTable sourceTable, bool canSplit, bool breakPageBefore)
        {
            FlowDocumentTools.AddDataTable(_document, sourceTable, _customPaginator, breakPageBefore, true, false, 0, canSplit);
        }

        public void AddUIElement(UIElement visual, TextAlignment alignment)
        {
            // The helper takes the alignment before the element, so the argument order differs
            // from this method's own.
            FlowDocumentTools.AddUIElement(_document, alignment, visual);
        }
    }
}
