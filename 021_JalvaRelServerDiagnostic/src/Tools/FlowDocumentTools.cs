/*
 * Builds, converts, prints and saves WPF flow documents for reports. Text enters through the
 * paragraph helpers, which all rely on GetParagraph and its Times New Roman point-to-pixel sizing.
 * Data tables enter through AddDataTable, which builds a header row and styled cells with GetCell,
 * measures pages with a paginator, and recursively moves rows that overflow into a new table on
 * the next page. PrepareDocument then copies a finished document onto an A4 page, turning hosted
 * UI elements into bitmaps with ToImageSource and rescaling top-level tables with CloneTable,
 * before it is printed or saved as RTF.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using JalvaRel.IO;
using JalvaRel.Reporting;

namespace JalvaRel.Server.Diagnostic.Tools {
    public static class FlowDocumentTools {
        #region Convert

        /// <summary>
        /// Maps the report's alignment values onto WPF ones; any value not listed falls back to
        /// Left.
        /// </summary>
        public static TextAlignment ToWpf(this TextAlignmentEd source) {
            switch (source) {
                case TextAlignmentEd.Left:
                    return TextAlignment.Left;
                case TextAlignmentEd.Right:
                    return TextAlignment.Right;
                case TextAlignmentEd.Center:
                    return TextAlignment.Center;
                case TextAlignmentEd.Justify:
                    return TextAlignment.Justify;
                default:
                    return TextAlignment.Left;
            }
        }

        #endregion

        #region DataGrid

        //DataGridCell
        private static TableCell GetCell(object content, bool header, Thickness borderThickness, TextAlignmentEd alignment, int? columnSpan, ReportElementType cellType, DataColumnExt extColumn, Color textColor) {
            // Builds one bordered table cell. A UIElement is hosted as is only when the column is
            // marked IsUiElement; anything else, including null, becomes a 12 pt text paragraph
            // whose centering is then replaced by the requested alignment. Text is bold for
            // headers or for the Bold element type; hosted elements are never made bold.
            Block paragraph = null;
            if (extColumn.IsUiElement) {
                var contentElement = content as UIElement;
                if (contentElement == null) {
                    paragraph = GetParagraph(content == null ? string.Empty : content.ToString(),
                    12, Brushes.Black
                    , FontWeights.Normal,
                    TextAlignment.Center);
                } else {
                    paragraph = new BlockUIContainer(contentElement);
                }
            } else {
                paragraph = GetParagraph(content == null ? string.Empty : content.ToString(),
                    12, Brushes.Black
                    , FontWeights.Normal,
                    TextAlignment.Center);
                if (header) {
                    paragraph.FontWeight = FontWeights.Bold;
                } else {
                    if (cellType == ReportElementType.Bold) {
                        paragraph.FontWeight = FontWeights.Bold;
                    }
                }
            }
            // Applied to every cell, so the black brush from GetParagraph is always replaced by
            // the colour chosen in AddDataTable.
            paragraph.Foreground = new SolidColorBrush(textColor);
            var cell = new TableCell(paragraph);
            paragraph.TextAlignment = alignment.ToWpf();
            // A null span leaves the default of one column; header cells use a span to cover
            // grouped columns.
            if (columnSpan != null)
                cell.ColumnSpan = (int)columnSpan;
            cell.TextAlignment = alignment.ToWpf();
            cell.BorderThickness = borderThickness;
            cell.Padding = new Thickness(2.5, 0, 2.5, 0);
            cell.BorderBrush = Brushes.Black;
            return cell;
        }

        /// <summary>
        /// Appends a single-row table with one column per paragraph, each paragraph in its own cell
        /// in the given order. With no paragraphs the table has no columns and an empty row. The
        /// table is returned so the caller can set widths or borders.
        /// </summary>
        public static Table AddOneDimentionalTable(this FlowDocument doc, params Paragraph[] paragraphs) {
            Table table = new Table()
            {
                CellSpacing = 0,
                Margin = new Thickness(0)
            };
            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);
            foreach (var p in paragraphs) {
                table.Columns.Add(new TableColumn());
            }
            var row = new TableRow();
            rowGroup.Rows.Add(row);
            foreach (var p in paragraphs) {
                row.Cells.Add(new TableCell(p));
            }
            doc.Blocks.Add(table);
            return table;
        }

        /// <summary>
        /// Copies a table for a page of fixed width. When the first row group has rows, column
        /// widths are rescaled proportionally to fill maxWidth: widths 1 and 3 with maxWidth 400
        /// become 100 and 300. Width values are read without regard to their unit type, and only
        /// the first row group's rows are copied, each cloned through XAML. A table with no rows is
        /// cloned whole instead.
        /// </summary>
        public static Table CloneTable(Table sourceTable, double maxWidth) {
            Table saveTable = new Table
            {
                CellSpacing = 0,
                TextAlignment = TextAlignment.Justify
            };
            saveTable.Margin = new Thickness(0);
            var rowGroup = new TableRowGroup();
            saveTable.RowGroups.Add(rowGroup);
            var sourceRowGroup = sourceTable.RowGroups.FirstOrDefault();
            if (sourceRowGroup != null && sourceRowGroup.Rows.Count > 0) {
                double sum = sourceTable.Columns.Select(c => c.Width.Value).Sum();
                foreach (var column in sourceTable.Columns) {
                    GridLength length = new GridLength(maxWidth / sum * column.Width.Value);
                    saveTable.Columns.Add(new TableColumn() { Width = length });
                }
                for (int i = 0; i < sourceRowGroup.Rows.Count; i++) {
                    rowGroup.Rows.Add(sourceRowGroup.Rows[i].Clone());
                }
                return saveTable;
            }
            return sourceTable.Clone();
        }

        /// <summary>
        /// Appends a DataTable as a bordered table, wrapped in a Floater inside a zero-margin
        /// paragraph, and splits it across pages when it overflows. Page counts come from
        /// customPaginator or, if that is null, from the document's own paginator. readdedTable
        /// makes the table start on a new page. keepPrevious together with blockRemoved marks a
        /// whole table moved to a new page, whose preceding KeepWithNext paragraphs are pulled
        /// along with it.
        /// </summary>
        public static void AddDataTable(this FlowDocument doc,
            DataTable sourceTable,
            DocumentPaginator customPaginator,
            bool readdedTable,
            bool keepPrevious,
            bool blockRemoved,
            int depth,
            bool canSplit = true) {
            // Each recursive call passes the incremented depth, so a table that never fits stops
            // being re-added once depth exceeds 16.
            if (depth > 16)
                return;
            ++depth;
            // Border width of one cell side. Cells draw only their left and bottom edges (plus top
            // for headers), so shared edges are drawn once, and the last column adds the right
            // edge.
            double halfPadding = 1;
            bool pageBreakBefore = readdedTable;
            var paginator = customPaginator;
            if (paginator == null) {
                paginator = (doc as IDocumentPaginatorSource)?.DocumentPaginator;
            }
            Table table = new Table()
            {
                CellSpacing = 0,
                TextAlignment = TextAlignment.Justify
            };
            table.Margin = new Thickness(0);
            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);
            TableRow currentRow = new TableRow();
            rowGroup.Rows.Add(currentRow);
            //Настройка ширины колонок
            for (int c = 0; c < sourceTable.Columns.Count; c++) {
                // Only DataColumnExt columns get a TableColumn, each sized as a star share of its
                // Width.
                var sc = sourceTable.Columns[c] as DataColumnExt;
                if (sc != null) {
                    table.Columns.Add(new TableColumn() { Width = new GridLength(sc.Width, GridUnitType.Star) });
                }
            }
            for (int c = 0; c < sourceTable.Columns.Count; c++) {
                var column = sourceTable.Columns[c] as DataColumnExt;
                int? groupSize = null;
                // Header cells are emitted only for columns outside a header group. A column
                // followed by grouped columns spans itself plus the run of grouped ones: for
                // columns A, B, C, D with B and C in the group, A's cell spans 3 and D's stands
                // alone, while B and C get no header cell of their own.
                if (column != null && !column.InHeaderGroup) {
                    //Если текущая колонка не часть заголовка, а следующая является частью
                    if (c != sourceTable.Columns.Count - 1) {
                        var nextColumn = sourceTable.Columns[c + 1] as DataColumnExt;
                        if (nextColumn != null && nextColumn.InHeaderGroup) {//Включить в объедененные колонки текущую колонку
                            groupSize = 1;
                            //Объединить автоматом колонки в составной заголовок
                            for (int i = c + 1; i < sourceTable.Columns.Count; i++) {
                                var nextColumn2 = sourceTable.Columns[i] as DataColumnExt;
                                if (nextColumn2 == null || !nextColumn2.InHeaderGroup)
                                    break;
                                groupSize++;
                            }
                        }
                    }
                    //Сформировать границы заголовка
                    var headerThickness = new Thickness(halfPadding, halfPadding, 0, halfPadding);
                    if (c == sourceTable.Columns.Count - 1)
                        headerThickness = new Thickness(halfPadding, halfPadding, halfPadding, halfPadding);
                    // The column name is the header text, drawn black with the Simple type, so it
                    // is not bold.
                    currentRow.Cells.Add(GetCell(column.ColumnName, false, headerThickness, TextAlignmentEd.Center, groupSize, ReportElementType.Simple, column, Colors.Black));
                }
            }
            //Игнорируемое количество строк для построения групп
            int ignoredLogic = 0;
            // With more than two rows, a group column shows its value only in the middle row, at
            // index Count / 2, so 7 rows give row 3. With one or two rows, the value shows in the
            // first row reached.
            if (sourceTable.Rows.Count > 2)
                ignoredLogic = sourceTable.Rows.Count / 2;
            //Вывод строк
            for (int r = 0; r < sourceTable.Rows.Count; r++) {
                var sourceRow = sourceTable.Rows[r];
                TableRow row = new TableRow();
                rowGroup.Rows.Add(row);
                for (int c = 0; c < sourceTable.Columns.Count; c++) {
                    Thickness cellThickness = new Thickness(halfPadding, 0, 0, halfPadding);
                    if (c == sourceTable.Columns.Count - 1)
                        cellThickness = new Thickness(halfPadding, 0, halfPadding, halfPadding);
                    var column = sourceTable.Columns[c] as DataColumnExt;

                    //Определяем тип и цвет ячейки
                    var type = ReportElementType.Simple;
                    Color color = Colors.Black;
                    IReportElement description;
                    // The cell's text is looked up in the column's ElementTypes to choose the
                    // element type and font colour; a colour name that cannot be parsed falls back
                    // to black.
                    if (column.ElementTypes.TryGetValue(sourceRow[column].ToString(), out description)) {
                        type = description.Type;
                        if (!string.IsNullOrEmpty(description.FontColor)
                            && description.FontColor != "Black") {
                            try {
                                color = (Color)ColorConverter.ConvertFromString(description.FontColor);
                            } catch {
                                color = Colors.Black;
                            }
                        }
                    }
                    // A group column prints its value once and leaves the other rows blank,
                    // dropping bottom borders on all but the last row so the column reads as one
                    // merged cell. IsGroupAdded lives on the column object, so it persists across
                    // calls until it is reset.
                    if (column.IsGroup) {
                        if (!column.IsGroupAdded && (ignoredLogic < 1 || (ignoredLogic >= 1 && r == ignoredLogic))) {
                            column.IsGroupAdded = true;
                            cellThickness.Bottom = 0;
                            row.Cells.Add(GetCell(sourceRow[column], false, cellThickness, column.Alignment, null, type, column, color));
                            continue;
                        }
                        if (r < sourceTable.Rows.Count - 1)
                            cellThickness.Bottom = 0;
                        row.Cells.Add(GetCell(string.Empty, false, cellThickness, column.Alignment, null, ReportElementType.Simple, column, color));
                        continue;
                    }
                    row.Cells.Add(GetCell(sourceRow[column], false, cellThickness, column.Alignment, null, type, column, color));
                }
            }
            // The page count is taken before the table is added, so growth can be detected
            // afterwards.
            paginator.ComputePageCount();
            int pageCount = paginator.PageCount;
            // Tag keeps the source data on the table.
            table.Tag = sourceTable;
            var floaterParagraf = new Paragraph(new Floater(table) {
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            });
            floaterParagraf.Margin = new Thickness(0);
            var paragraph = floaterParagraf;
            // A re-added table starts on a new page.
            paragraph.BreakPageBefore = pageBreakBefore;
            doc.Blocks.Add(paragraph);
            paginator.ComputePageCount();
            if (canSplit) {
                // Splitting is skipped for 100 rows or more, because each removed row costs a full
                // repagination.
                if (sourceTable.Rows.Count < 100)//Если таблица очень большая - не делииться, это слишком долго
                {
                    // The table overflowed if the count changed; a re-added table is expected to
                    // add exactly one page, because of its page break.
                    if ((!readdedTable && pageCount != paginator.PageCount) || (readdedTable && pageCount + 1 != paginator.PageCount)) {
                        bool deleted = false;
                        // Collects the rows cut from the end, with its columns copied as
                        // DataColumnExt, so they can be added later as a table of their own.
                        DataTable delTable = new DataTable();
                        foreach (DataColumnExt c in sourceTable.Columns) {
                            delTable.Columns.Add(new DataColumnExt(c));
                        }
                        int index = sourceTable.Rows.Count - 1;
                        while ((!readdedTable && pageCount != paginator.PageCount) || (readdedTable && pageCount + 1 != paginator.PageCount)) {
                            // More than two rows means the header plus at least two data rows
                            // remain. The last displayed row is removed, and its source row
                            // (tracked by index) is inserted at the front of delTable, which keeps
                            // the original order.
                            if (rowGroup.Rows.Count > 2) {
                                if (index >= 0) {
                                    var delRow = delTable.NewRow();
                                    delRow.ItemArray = sourceTable.Rows[index].ItemArray;
                                    delTable.Rows.InsertAt(delRow, 0);
                                }
                                rowGroup.Rows.RemoveAt(rowGroup.Rows.Count - 1);
                                paginator.ComputePageCount();
                                deleted = true;
                                index--;
                                continue;
                            }
                            // When only the header and one data row are left and the table still
                            // does not fit, it is removed and rebuilt from all source rows on a
                            // new page. Rows already collected in delTable are dropped, since the
                            // full table is re-added. Group flags are reset so the group values
                            // are shown again.
                            doc.Blocks.Remove(paragraph);
                            paragraph = null;
                            deleted = false;
                            foreach (DataColumnExt c in sourceTable.Columns) {
                                c.IsGroupAdded = false;
                            }
                            doc.AddDataTable(sourceTable, customPaginator, true, true, true, depth);
                            break;
                        }
                        if (deleted) {
                            // The cut rows become a new table that starts on the next page.
                            doc.AddDataTable(delTable, customPaginator, true, false, false, depth);
                        }
                    }
                }
            }
            //Если таблица была раздвоена
            if (blockRemoved && keepPrevious && paragraph != null) {
                // For a table moved whole to a new page, the page break moves to the first of the
                // KeepWithNext paragraphs directly before it, such as those from
                // AddBreakingParagraph, so headings travel with the table. If there are none, the
                // table itself keeps the break.
                bool prevBreak = true;
                Paragraph latestBreakParagraph = null;
                // Walks back from the block before the last, clearing the break on each later
                // paragraph so only the earliest one keeps it.
                for (int i = doc.Blocks.Count - 2; i >= 0; i--) {
                    var prevParagraph = doc.Blocks.ElementAt(i) as Paragraph;
                    if (prevParagraph == null || !prevParagraph.KeepWithNext)
                        break;
                    if (latestBreakParagraph != null) {
                        latestBreakParagraph.BreakPageBefore = false;
                    }
                    prevParagraph.BreakPageBefore = true;
                    prevBreak = false;
                    latestBreakParagraph = prevParagraph;
                }
                paragraph.BreakPageBefore = prevBreak;
            }
        }

        #endregion

        #region Paragraph

        /// <summary>
        /// Converts pixels at 96 per inch to points: 16 pixels give 12 points.
        /// </summary>
        public static double PixelsToints(this double pixels) {
            return pixels / (96d / 72d);
        }

        /// <summary>
        /// 12 points give 16 pixels; font sizes in this file are given in points and converted
        /// here.
        /// </summary>
        public static double PointsToPixels(this double points) {
            return points * (96d / 72d);
        }

        public static Paragraph AddParagraph(this FlowDocument doc, string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment) {
            var saveParagraph = GetParagraph(text, fontSize, brush, weight, alignment);
            doc.Blocks.Add(saveParagraph);
            return saveParagraph;
        }

        public static Paragraph AddParagraph(this FlowDocument doc, string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment, bool breakPageBefore) {
            var saveParagraph = GetParagraph(text, fontSize, brush, weight, alignment);
            saveParagraph.BreakPageBefore = breakPageBefore;
            doc.Blocks.Add(saveParagraph);
            return saveParagraph;
        }

        /// <summary>
        /// KeepWithNext keeps this paragraph on the same page as the following block; AddDataTable
        /// also moves such paragraphs onto a new page together with a table moved there.
        /// </summary>
        public static Paragraph AddBreakingParagraph(this FlowDocument doc, string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment) {
            var saveParagraph = GetParagraph(text, fontSize, brush, weight, alignment);
            saveParagraph.KeepWithNext = true;
            doc.Blocks.Add(saveParagraph);
            return saveParagraph;
        }

        /// <summary>
        /// Each line becomes its own run followed by a newline run, so the text ends with a
        /// newline. Unlike GetParagraph, this keeps the default paragraph margin.
        /// </summary>
        public static void AddParagraph(this FlowDocument doc, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment, params string[] lines) {
            var saveParagraph = new Paragraph
            {
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = PointsToPixels(fontSize),
                Foreground = brush,
                TextAlignment = alignment,
                FontWeight = weight
            };
            foreach (var line in lines) {
                saveParagraph.Inlines.Add(new Run(line));
                saveParagraph.Inlines.Add(new Run(Environment.NewLine));
            }
            doc.Blocks.Add(saveParagraph);
        }

        /// <summary>
        /// Hosts a visual directly; PrepareDocument later replaces such containers with bitmaps.
        /// </summary>
        public static void AddUIElement(this FlowDocument doc, TextAlignment alignment, UIElement visual) {
            var blockUIContainer = new BlockUIContainer
            {
                FontFamily = new FontFamily("Times New Roman"),
                TextAlignment = alignment,
                Child = visual
            };
            doc.Blocks.Add(blockUIContainer);
        }

        /// <summary>
        /// Builds a zero-margin Times New Roman paragraph, with fontSize given in points and
        /// converted to pixels.
        /// </summary>
        public static Paragraph GetParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment) {
            return new Paragraph(new Run(text))
            {
                Margin = new Thickness(0),
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = PointsToPixels(fontSize),
                Foreground = brush,
                TextAlignment = alignment,
                FontWeight = weight
            };
        }

        #endregion

        #region Print

        /// <summary>
        /// Shows the print dialog and, if it is confirmed, fits the document to the printer's
        /// printable area before printing it under the job name Report. Height is reduced by 50,
        /// padding is 100 on each side, and the column width equals the page width so text flows in
        /// a single column. These page settings stay on the document afterwards; a cancelled dialog
        /// changes nothing.
        /// </summary>
        public static void Print(this FlowDocument document) {
            using (var ms = new MemoryStream()) {
                System.Windows.Controls.PrintDialog dialog = new System.Windows.Controls.PrintDialog {
                    PageRangeSelection = PageRangeSelection.AllPages,
                    UserPageRangeEnabled = true
                };
                if (dialog.ShowDialog() == true) {
                    PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
                    document.PageHeight = dialog.PrintableAreaHeight - 50;
                    document.PageWidth = dialog.PrintableAreaWidth;
                    document.PagePadding = new Thickness(100);
                    document.ColumnGap = 0;
                    document.ColumnWidth = dialog.PrintableAreaWidth;
                    dialog.PrintDocument((document as IDocumentPaginatorSource).DocumentPaginator, "Report");
                }
            }
        }
        #endregion

        #region Prepare

        /// <summary>
        /// Builds a new A4 document from copies of the source blocks. tableSize is the usable width
        /// between the side paddings. UI containers with a FrameworkElement child become bitmaps no
        /// wider than tableSize, at the element's current height; containers with any other child
        /// are dropped. Top-level tables are rescaled by CloneTable, and other blocks are XAML
        /// clones. With rtf set, an empty spacer paragraph follows each copied block, except tables
        /// without a Tag.
        /// </summary>
        public static FlowDocument PrepareDocument(this FlowDocument doc, bool rtf) {
            FlowDocument saveDoc = new FlowDocument()
            {
                PageWidth = PrintLayout.A4.Size.Width,
                PageHeight = PrintLayout.A4.Size.Height,
                PagePadding = PrintLayout.A4.Margin,
                ColumnWidth = PrintLayout.A4.ColumnWidth
            };
            double tableSize = saveDoc.ColumnWidth - saveDoc.PagePadding.Left - saveDoc.PagePadding.Right;
            foreach (var block in doc.Blocks) {
                var blockContainer = block as BlockUIContainer;
                if (blockContainer != null) {
                    var element = blockContainer.Child as FrameworkElement;
                    if (element != null) {
                        var container = new BlockUIContainer(new Image
                        {
                            Source = element.ToImageSource(Math.Min(tableSize, element.ActualWidth), element.ActualHeight)
                        })
                        {
                            TextAlignment = block.TextAlignment
                        };
                        saveDoc.Blocks.Add(container);
                        if (rtf)
                            AddSpacer(saveDoc);
                    }
                } else {
                    var table = block as Table;
                    bool clear = true;
                    if (table != null) {
                        // Only tables carrying a Tag get a spacer after them; tables from
                        // AddOneDimentionalTable have none.
                        clear = table.Tag != null;
                        saveDoc.Blocks.Add(CloneTable(table, tableSize));
                    } else {
                        saveDoc.Blocks.Add(block.Clone());
                    }
                    if (rtf && clear) {
                        AddSpacer(saveDoc);
                    }
                }

            }
            return saveDoc;
        }

        /// <summary>
        /// An empty paragraph that separates blocks in RTF output.
        /// </summary>
        private static void AddSpacer(FlowDocument saveDoc) {
            var spacer = new Paragraph();
            spacer.Inlines.Add(string.Empty);
            saveDoc.Blocks.Add(spacer);
        }

        /// <summary>
        /// Deep-copies an element by writing it to XAML and reading it back, so the copy holds only
        /// what XamlWriter serializes and has no parent.
        /// </summary>
        public static T Clone<T>(this T element) where T : FrameworkContentElement {
            MemoryStream ms = new MemoryStream();
            System.Windows.Markup.XamlWriter.Save(element, ms);
            ms.Position = 0;
            return (T)System.Windows.Markup.XamlReader.Load(ms);
        }

        /// <summary>
        /// The same XAML round trip, for data templates.
        /// </summary>
        public static T CloneItem<T>(this T element) where T : DataTemplate {
            MemoryStream ms = new MemoryStream();
            System.Windows.Markup.XamlWriter.Save(element, ms);
            ms.Position = 0;
            return (T)System.Windows.Markup.XamlReader.Load(ms);
        }

        /// <summary>
        /// Copies a block's content as XAML through a text range and inserts it at the end of the
        /// target document; a null block is ignored.
        /// </summary>
        public static void AddBlock(Block from, FlowDocument to) {
            if (from != null) {
                TextRange tr = new TextRange(from.ContentStart, from.ContentEnd);
                using (MemoryStream ms = new MemoryStream()) {
                    tr.Save(ms, DataFormats.Xaml);
                    ms.Position = 0;
                    TextRange dest = new TextRange(to.ContentEnd, to.ContentEnd);
                    dest.Load(ms, DataFormats.Xaml);
                }
            }
        }

        #endregion

        #region IO

        /// <summary>
        /// Writes the whole document as RTF, creating or overwriting the file; nothing is written
        /// when the range reports it cannot save.
        /// </summary>
        public static void SaveDocument(this FlowDocument document, string path) {
            TextRange range = new TextRange(document.ContentStart, document.ContentEnd);
            if (range.CanSave(DataFormats.Text)) {
                using
                    (FileStream fstream = new FileStream(path, FileMode.Create)) {
                    range.Save(fstream, DataFormats.Rtf);
                }
            }
        }

        /// <summary>
        /// Replaces the document's entire content with the RTF read from the file.
        /// </summary>
        public static void LoadDocument(this FlowDocument document, string path) {
            TextRange range = new TextRange(document.ContentStart,
                document.ContentEnd);
            if (range.CanLoad(DataFormats.Rtf)) {
                using (Stream stream = File.OpenRead(path)) {
                    range.Load(stream, DataFormats.Rtf);
                }
            }
        }

        #endregion

        #region Scroll

        /// <summary>
        /// Finds the ScrollViewer inside the viewer's template by taking the first child, then that
        /// child's first child as a Decorator, then the decorator's child. Returns null when the
        /// template has not been applied yet or has a different shape.
        /// </summary>
        public static ScrollViewer FindScrollViewer(this FlowDocumentScrollViewer flowDocumentScrollViewer) {
            if (VisualTreeHelper.GetChildrenCount(flowDocumentScrollViewer) == 0)
                return null;

            // Border is the first child of first child of a ScrolldocumentViewer
            DependencyObject firstChild = VisualTreeHelper.GetChild(flowDocumentScrollViewer, 0);
            if (firstChild == null)
                return null;

            Decorator border = VisualTreeHelper.GetChild(firstChild, 0) as Decorator;
            if (border == null)
                return null;

            return border.Child as ScrollViewer;
        }

        /// <summary>
        /// Renders an element into a 96 dpi bitmap of the given size, truncated to whole pixels. At
        /// that resolution one device-independent unit is one pixel. The layout transform and
        /// margin are changed only while drawing and restored before returning.
        /// </summary>
        public static RenderTargetBitmap ToImageSource(this FrameworkElement obj, double width, double height) {
            //Сохраняем текущие трансформации
            Transform transform = obj.LayoutTransform;
            //Сбрасываем текущие трансформации
            obj.LayoutTransform = null;
            Thickness taggetThickness = obj.Margin;
            // The left and top margins are removed and subtracted from the right and bottom, so
            // the element is drawn from the origin: a margin of 10,5,10,5 becomes 0,0,0,0.
            obj.Margin = new Thickness(0, 0, taggetThickness.Right - taggetThickness.Left, taggetThickness.Bottom - taggetThickness.Top);
            Size taggetSize = new Size(width, height);
            obj.Measure(taggetSize);
            obj.Arrange(new Rect(taggetSize));
            //Рисуем
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)taggetSize.Width, (int)taggetSize.Height, 96d, 96d, PixelFormats.Pbgra32);
            bmp.Render(obj);
            //Возвращаем трансформации
            obj.LayoutTransform = transform;
            obj.Margin = taggetThickness;
            return bmp;
        }

        #endregion
    }
}
