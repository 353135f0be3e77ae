/*
 * Adds table and paragraph formatting by editing the WordprocessingML XML behind Novacode objects
 * directly. Each method builds element names in the main WordprocessingML namespace and adds or
 * removes children of the object's Xml. DocXExportDocumentcs uses these methods to empty group
 * header cells, tie a paragraph to the block after it, repeat header rows and merge group columns.
 */
using System.Linq;
using System.Xml.Linq;
using Novacode;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Класс расширений
    /// </summary> 
    public static class XocXExtensions
    {
        /// <summary>
        /// Очистка ячейки
        /// </summary>
        /// <param name="cell">Ячейка</param>
        public static void Clear(this Cell cell)
        {
            var w = XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            // Only the first w:p child is removed; any later paragraphs and the cell's tcPr
            // remain.
            var paragraph = cell.Xml.Elements(w + "p").FirstOrDefault();
            if (paragraph != null) paragraph.Remove();
        }

        /// <summary>
        /// способ связать строки заголовков - чтобы при подвале -объекте - не прерывало
        /// </summary>
        /// <param name="paragraph"></param>
        public static void KeepNext(this Paragraph paragraph)
        {
            var w = XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");


            // Nothing is added if the paragraph has no pPr yet; each further call appends another
            // keepNext.
            var pPr = paragraph.Xml.Elements(w + "pPr").FirstOrDefault();
            if (pPr != null)
            {
                pPr.Add(
                    new XElement(w + "keepNext")
                    );
            }
        }

        public static void SetRepeatingHeaderRow(this Table table)
        {
            var firstRow = table.Rows.FirstOrDefault();
            // An empty table is left untouched; otherwise the tblHeader flag goes in a new trPr
            // element added to the first row.
            if (firstRow == null) return;

            var w = XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            firstRow.Xml.Add(
                            new XElement(w + "trPr",
                                        new XElement(w + "tblHeader")
                                        )
                                );
        }
        public static void MergeCellsInColumn(this Table table, int col, int @from)
        {
            bool first = true;
            for (int row = @from; row < table.Rows.Count; row++)
            {
                var w = XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                var cell = table.Rows[row].Cells[col];
                var vMerge = cell.Xml;
                var vMergeEle = new XElement(w + "vMerge");

                if (first)
                {
                    vMergeEle.Add(new XAttribute(w + "val", "restart"));
                    first = false;
                }

                // An existing tcPr is reused so the vMerge sits with the cell's other properties
                // instead of in a second tcPr.
                var tcPr = vMerge.Elements(w + "tcPr").FirstOrDefault();
                if (tcPr == null)
                {
                    vMerge.Add(new XElement(w + "tcPr", vMergeEle));
                }
                else
                {
                    tcPr.Add(vMergeEle);
                }
            }
        }

    }
}
