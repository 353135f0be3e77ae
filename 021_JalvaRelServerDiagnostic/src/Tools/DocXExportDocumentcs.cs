/*
 * Builds a Word .docx report with the Novacode DocX library and implements IExportDocument. The
 * constructor loads a template from bytes or from a file, or creates a new document at the target
 * path. Callers then set page geometry with Setup and add paragraphs, tables and rendered WPF
 * elements in the order they call. Every insertion goes into the single DocX held in _doc.
 * SetupParagraph and SetAlignment map WPF font weight, brush and alignment onto each inserted
 * paragraph. Data tables get a repeating header row, merged group columns and cell widths
 * proportional to each column's Width. Save writes the result to the stored path, SaveStream
 * returns it as bytes, and Dispose releases the DocX.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using JalvaRel.Reporting;
using Novacode;
using Color = System.Drawing.Color;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Обертка для Novacode
    /// </summary>
    public class DocXExportDocumentcs : IExportDocument, IDisposable
    {
        /// <summary>
        /// Target file for Save, and the file DocX.Create is given when no template is loaded.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Stays null when the constructor neither loads nor creates a document, for example when
        /// the blank file is missing and path is empty; only Dispose checks for that.
        /// </summary>
        private DocX _doc;

        /// <summary>
        /// Values are cast to float and stored on the document. AddOneDimentionalTable and
        /// AddDataTable read PageWidth afterwards to size cells, so call this before adding tables.
        /// </summary>
        public void Setup(double left, double top, double right, double bottom, double width, double height)
        {
            _doc.MarginLeft = (float) left;
            _doc.MarginTop = (float) top;
            _doc.MarginRight = (float) right;
            _doc.MarginBottom = (float) bottom;
            _doc.PageWidth = (float) width;
            _doc.PageHeight = (float) height;
        }

        /// <summary>
        /// Without master bytes and with a non-empty blank, the blank file is loaded if it exists,
        /// otherwise a new document is created at path. Any non-null master is loaded from memory.
        /// With a null master and an empty blank, the else branch passes null to the MemoryStream
        /// constructor, which throws, so the catch block creates the document at path.
        /// </summary>
        public DocXExportDocumentcs(string blank, string path, byte[] master)
        {
            _path = path;
            try
            {
                if (master == null && !string.IsNullOrEmpty(blank))
                {
                    // If the blank file is missing and path is empty, nothing is created and _doc
                    // stays null without any exception.
                    if (File.Exists(blank))
                        _doc = DocX.Load(blank);
                    else if (!string.IsNullOrEmpty(path))
                        _doc = DocX.Create(path);
                }
                else
                    using (var ms = new MemoryStream(master))
                        _doc = DocX.Load(ms);

            }
            catch
            {
                // Any load failure falls back to a new empty document at path; with an empty path
                // _doc remains null.
                if (!string.IsNullOrEmpty(path))
                    _doc = DocX.Create(path);
            }
        }
        /// <summary>
        /// Текущий документ
        /// </summary>
        public DocX Doc
        {
            get
            {
                return _doc;
            }

            set
            {
                _doc = value;
            }
        }
        /// <summary>
        /// Сохраняест документ по указаному пути
        /// </summary>
        public void Save()
        {
            // Writes to _path, which can differ from the blank file the document was loaded from.
            _doc.SaveAs(_path);
        }
        /// <summary>
        /// Сохраняет документ в потоке
        /// </summary>
        /// <returns>массив байтов содержащий документ</returns>
        public  byte[] SaveStream()
        {
            using (var ms = new MemoryStream())
            {
                _doc.SaveAs(ms);
                // ToArray is taken inside the using block, before the stream is disposed.
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Добавляет новый фрагмент текста, который начинается с новой страницы
        /// </summary>
        public void AddBreakingParagraph(string text, int fontSize, System.Windows.Media.Brush brush, FontWeight weight, System.Windows.TextAlignment alignment)
        {
            var paragraph = _doc.InsertParagraph(text);
            // KeepNext marks the paragraph to stay on one page with the block that follows, such
            // as a heading and its table; it adds nothing if the paragraph has no pPr element.
            paragraph.KeepNext();
            SetupParagraph(fontSize, brush, weight, alignment, paragraph);
        }
        /// <summary>
        /// Добавляет новый фрагмент текста
        /// </summary>
        public void AddParagraph(string text, int fontSize, System.Windows.Media.Brush brush, FontWeight weight, System.Windows.TextAlignment alignment)
        {
            var paragraph = _doc.InsertParagraph(text);
            SetupParagraph(fontSize, brush, weight, alignment, paragraph);
        }
        /// <summary>
        /// Добавляет новый фрагмент текста
        /// </summary>
        public void AddParagraph(string text, int fontSize, System.Windows.Media.Brush brush, FontWeight weight, System.Windows.TextAlignment alignment, bool breakPageBefore)
        {
            var paragraph = _doc.InsertParagraph(text);
            // The break is placed before the paragraph that was just inserted, so the paragraph
            // starts a new page.
            if (breakPageBefore)
                paragraph.InsertPageBreakBeforeSelf();
            SetupParagraph(fontSize, brush, weight, alignment, paragraph);
        }
        /// <summary>
        /// Удаляет фрагмент
        /// </summary>
        public void RemoveLastParagraph()
        {
            // Any exception raised while removing is ignored.
            try
            {
                // The count check makes the call do nothing on a document without paragraphs.
                if (_doc.Paragraphs.Count > 0)
                    _doc.RemoveParagraph(_doc.Paragraphs[_doc.Paragraphs.Count - 1]);
            }
            catch { }
        }
        /// <summary>
        /// Задает свойство абзаца
        /// </summary>
        private static void SetupParagraph(int fontSize, System.Windows.Media.Brush brush, FontWeight weight, System.Windows.TextAlignment alignment,
                                          Novacode.Paragraph paragraph)
        {
            // Formatting covers the whole paragraph. The font is always Times New Roman, and bold
            // is set only for exactly FontWeights.Bold, so SemiBold or ExtraBold stay normal.
            SetAlignment(alignment, paragraph);
            paragraph.Font(new Novacode.Font("Times New Roman"));
            if (weight == System.Windows.FontWeights.Bold)
            {
                paragraph.Bold();
            }
            paragraph.FontSize(fontSize);
            // Only a SolidColorBrush sets the text colour, and its alpha is dropped. Other brushes
            // or null leave the colour as it is.
            var b = brush as SolidColorBrush;
            if (b != null)
            {
                paragraph.Color(Color.FromArgb(b.Color.R, b.Color.G, b.Color.B));
            }
        }
        /// <summary>
        /// Задает выравнивание для абзаца
        /// </summary>
        private static void SetAlignment(System.Windows.TextAlignment alignment, Novacode.Paragraph paragraph)
        {
            switch (alignment)
            {
                case System.Windows.TextAlignment.Center:
                    paragraph.Alignment = Novacode.Alignment.center;
                    break;
                case System.Windows.TextAlignment.Justify:
                    // Justify maps to Novacode's both, the WordprocessingML name for justified
                    // text.
                    paragraph.Alignment = Novacode.Alignment.both;
                    break;
                case System.Windows.TextAlignment.Left:
                    paragraph.Alignment = Novacode.Alignment.left;
                    break;
                case System.Windows.TextAlignment.Right:
                    paragraph.Alignment = Novacode.Alignment.right;
                    break;
            }
        }
        /// <summary>
        /// Добавляет одномерную таблицу
        /// </summary>
        public void AddOneDimentionalTable(params System.Windows.Documents.Paragraph[] paragraphs)
        {
            // Builds one row with one cell per paragraph, each cell getting an equal share of the
            // page width. For example, a width of 600 and three paragraphs gives 200 per cell.
            var t = _doc.InsertTable(1, paragraphs.Length);
            t.AutoFit = Novacode.AutoFit.Contents;
            t.Design = Novacode.TableDesign.None;
            t.Alignment = Alignment.left;
            var pageWidth = _doc.PageWidth;
            for (var i = 0; i < paragraphs.Length; i++)
            {
                var p = paragraphs[i];
                // TextRange flattens the WPF paragraph's inlines to plain text, so run-level
                // formatting is lost and the paragraph's own properties are applied instead.
                var range = new TextRange(p.ContentStart, p.ContentEnd);
                t.Rows[0].Cells[i].Width = (int)Math.Round(pageWidth / paragraphs.Length);
                t.Rows[0].Cells[i].Paragraphs[0].Append(range.Text);
                // The paragraph's WPF FontSize goes through PixelsToints and is then truncated,
                // not rounded, to int.
                SetupParagraph((int)p.FontSize.PixelsToints(), p.Foreground, p.FontWeight, p.TextAlignment, t.Rows[0].Cells[i].Paragraphs[0]);
            }
        }
        /// <summary>
        /// Добавляет таблицу данных
        /// </summary>
        /// <param name="sourceTable">Объект, содержащий параметры таблицы и ее элементы</param>
        public void AddDataTable(DataTable sourceTable, bool canSplit)
        {
            // Delegates to the overload below without a page break.
            AddDataTable(sourceTable, canSplit, false);
        }
        /// <summary>
        /// Добавляет таблицу данных
        /// </summary>
        /// <param name="sourceTable">Объект, содержащий параметры таблицы и ее элементы</param>
        public void AddDataTable(DataTable sourceTable, bool canSplit,bool breakPageBefore)
        {
            // Row 0 is the header and rows 1 to N mirror sourceTable.Rows, so 5 data rows and 4
            // columns give a 6 by 4 Word table.
            var t = _doc.InsertTable(sourceTable.Rows.Count + 1, sourceTable.Columns.Count);
            if (breakPageBefore)
                t.InsertPageBreakBeforeSelf();
            for (var i = 0; i < sourceTable.Columns.Count; i++)
            {
                // Every column must be a DataColumnExt, because the as-cast result is used
                // directly. IsGroup columns are merged vertically from row 1 down, so the group
                // value shows as one tall cell.
                if ((sourceTable.Columns[i] as DataColumnExt).IsGroup)  //объединение ячеек в заголовке, если есть сгруппированные колонки
                {
                    t.MergeCellsInColumn(i, 1);
                }
            }
            // Marks the header row so it repeats on each page the table spans.
            t.SetRepeatingHeaderRow();
            t.AutoFit = Novacode.AutoFit.Window;
            t.Design = Novacode.TableDesign.TableGrid;
            t.Alignment = Alignment.both;
            var pageWidth = _doc.PageWidth;
            // Widths are shares of the sum of all column widths. A page width of 600 with column
            // widths 1, 2 and 3 gives cells of 100, 200 and 300.
            var sumSize = sourceTable.Columns.OfType<DataColumnExt>().Select(c => c.Width).Sum();
            for (var i = 0; i < sourceTable.Columns.Count; i++)
            {
                var col = sourceTable.Columns[i] as DataColumnExt;
                t.Rows[0].Cells[i].VerticalAlignment = Novacode.VerticalAlignment.Center;

                // Columns inside a header group lose their header paragraph; the merge below folds
                // their cells into the caption cell before them.
                if (!col.InHeaderGroup)
                {

                    t.Rows[0].Cells[i].Paragraphs[0].Append(col.ColumnName.ToString());
                    SetupParagraph(12, System.Windows.Media.Brushes.Black, System.Windows.FontWeights.Normal,
                        System.Windows.TextAlignment.Center, t.Rows[0].Cells[i].Paragraphs[0]);
                }
                else
                {
                    t.Rows[0].Cells[i].Clear();
                }
                t.Rows[0].Cells[i].Width = (int)Math.Round((pageWidth / sumSize) * col.Width);
            }

            // Merges each run of InHeaderGroup columns with the non-group column just before it in
            // the header row. count is the number of non-group columns seen so far, which is that
            // column's cell index after earlier merges shortened the row; start skips columns an
            // earlier run already took. Example: with columns A, B, C, D and B, C grouped,
            // addedCount is 1 at B and the inner loop adds B and C for 3. MergeCells(0, 2) then
            // joins A, B and C, and D later raises count to 2.
            int count = 0, start = 0, addedCount = 0;
            //группировка колонок
            for (var i = 0; i < sourceTable.Columns.Count; i++)
            {
                var col = sourceTable.Columns[i] as DataColumnExt;
                if (col != null)
                    if (col.InHeaderGroup && start < i)
                    {
                        addedCount = 0;
                        start = i;
                        addedCount++;
                        for (int j = i; j < sourceTable.Columns.Count; j++)
                        {
                            var col1 = sourceTable.Columns[j] as DataColumnExt;
                            if (col1 != null && col1.InHeaderGroup)
                            {
                                addedCount++;
                                start = j;
                            }
                            else break;
                        }
                        t.Rows[0].MergeCells(count - 1, count - 1 + addedCount - 1);
                    }
                    else
                        if (!col.InHeaderGroup)
                            count++;
            }

            // A group column's cell is filled only while IsGroupAdded is false. IsGroupAdded is
            // set after each cell, so later rows skip that column and the merged cell keeps the
            // first value. The flag stays set on the column object after this call, so a column
            // already flagged before the call stays empty.
            for (var j = 0; j < sourceTable.Rows.Count; j++)
                for (var i = 0; i < sourceTable.Columns.Count; i++)
                {
                    var col = sourceTable.Columns[i] as DataColumnExt;
                    if (col.IsGroup && col.IsGroupAdded)
                        continue;
                    t.Rows[j + 1].Cells[i].VerticalAlignment = Novacode.VerticalAlignment.Center;
                    t.Rows[j + 1].Cells[i].Width = (int)Math.Round((pageWidth / sumSize) * col.Width);
                    // Text and pictures go into the cell's last paragraph.
                    var cell = t.Rows[j + 1].Cells[i].Paragraphs[t.Rows[j + 1].Cells[i].Paragraphs.Count - 1];
                    if (col.IsUiElement)
                    {
                        // A null value or a value that is not a UIElement leaves the cell empty;
                        // otherwise the element is rendered to PNG and centred as a picture.
                        var uiElement = sourceTable.Rows[j].ItemArray[i] as System.Windows.UIElement;
                        if (uiElement == null)
                            cell.Append(string.Empty);
                        else
                        {
                            using (var stream = new MemoryStream(UIElementRender.GetPngImage(uiElement)))
                            {
                                var pic = _doc.AddImage(stream).CreatePicture();
                                SetAlignment(System.Windows.TextAlignment.Center, cell);
                                cell.AppendPicture(pic);
                            }
                        }
                    }
                    else
                    {

                        // A DBNull value gives an empty string here.
                        cell.Append(sourceTable.Rows[j].ItemArray[i].ToString());

                    }

                    if (!col.IsUiElement)
                    {
                        var fontWeight = System.Windows.FontWeights.Normal;
                        IReportElement element;
                        // Looked up by the cell's text, as the on-screen report does: an empty cell
                        // (DBNull) gives an empty key.
                        var element_type_cell = sourceTable.Rows[j][i].ToString();
                        // Only a matching element of type TableHeader makes the cell bold; without
                        // a match the weight stays normal.
                        if (col.ElementTypes.TryGetValue(element_type_cell, out element))
                        {
                            if (element.Type == ReportElementType.TableHeader)
                                fontWeight = System.Windows.FontWeights.Bold;
                        }
                        // The column's own alignment, converted by ToWpf, is applied to the same
                        // last paragraph the text went into.
                        SetupParagraph(12, System.Windows.Media.Brushes.Black, fontWeight,
                                       col.Alignment.ToWpf(),
                                       t.Rows[j + 1].Cells[i].Paragraphs[t.Rows[j + 1].Cells[i].Paragraphs.Count - 1]);
                    }
                    col.IsGroupAdded = true;
                }
        }
        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            // The null check covers a constructor that produced no document.
            if (_doc != null)
                _doc.Dispose();
        }
        /// <summary>
        /// Конвертирует и помещает элемент в документ с заданным выравниванием
        /// </summary>
        /// <param name="alignment">Выравнивание</param>
        /// <param name="visual">Окно</param>
        public void AddUIElement(System.Windows.UIElement visual, System.Windows.TextAlignment alignment)
        {
            // Renders the element to PNG bytes and registers them as an image. The picture is
            // appended to a new empty paragraph with the requested alignment, all before the
            // stream is disposed.
            using (var stream = new MemoryStream(UIElementRender.GetPngImage(visual)))
            {
                var image = _doc.AddImage(stream);
                var picture = _doc.InsertParagraph(string.Empty);
                SetAlignment(alignment, picture);
                var pic = image.CreatePicture();
                picture.AppendPicture(pic);
            }
        }
    }
}
