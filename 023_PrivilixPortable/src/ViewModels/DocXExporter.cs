/*
 * Builds a Word document with the DocX library: the constructor loads a template or creates a new
 * file, the Add methods append paragraphs, images and tables in call order, and Save, SaveAsync or
 * SaveStream write the result. Text paragraphs are formatted through SetupParagraph with Arial,
 * weight, size, colour and alignment. AddDataTable lays out a DataTable whose columns carry
 * DataColumnExt settings for relative width, merging and alignment.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools;
using Novacode;

namespace Privilix.Portable.ViewModels
{
    public class DocXExporter : IDisposable
    {
        private const string DEFAULTFONT = "Arial";

        private readonly string _path;
        private DocX _doc;

        /// <summary>
        /// Copies margins and page size onto the document as floats; the table methods size cells
        /// from PageWidth, so call this first if widths should follow the new page.
        /// </summary>
        public void Setup(double left, double top, double right, double bottom, double width, double height)
        {
            _doc.MarginLeft = (float)left;
            _doc.MarginTop = (float)top;
            _doc.MarginRight = (float)right;
            _doc.MarginBottom = (float)bottom;
            _doc.PageWidth = (float)width;
            _doc.PageHeight = (float)height;
        }

        /// <summary>
        /// Multiplier applied to element width and height when pictures are placed; e.g. 0.5 turns
        /// a 200-wide element into a 100-wide picture.
        /// </summary>
        public double ImageScale { get; set; } = 1.0;

        /// <summary>
        /// Формат docx
        /// </summary>
        /// <param name="blank">Имя файла шаблона</param>
        /// <param name="path">Имя выходного файла</param>
        /// <param name="master">Массив шаблона, если null, то шаблон спозии из файла</param>
        public DocXExporter(string blank, string path, byte[] master)
        {
            _path = path;
            // With master null and blank given, the blank file is loaded if it exists, otherwise a
            // new document is created at path. Any other case reads master from memory; when
            // master is null there, the MemoryStream constructor throws and the catch creates a
            // new document at path. If path is empty in these fallbacks, _doc stays null.
            try
            {
                if (master == null && !string.IsNullOrEmpty(blank))
                {
                    if (File.Exists(blank))
                    {
                        _doc = DocX.Load(blank);
                    }
                    else if (!string.IsNullOrEmpty(path))
                    {
                        _doc = DocX.Create(path);
                    }
                }
                else
                {
                    using (var memory = new MemoryStream(master))
                    {
                        _doc = DocX.Load(memory);
                    }
                }
            }
            catch
            {
                // Any load failure, such as an unreadable template, falls back to a fresh document
                // at path.
                if (!string.IsNullOrEmpty(path))
                {
                    _doc = DocX.Create(path);
                }
            }
        }

        /// <summary>
        /// Exposes the underlying document for edits the Add methods do not cover; replacing it
        /// changes what Save writes.
        /// </summary>
        public DocX Doc
        {
            get { return _doc; }
            set { _doc = value; }
        }

        public async Task SaveAsync()
        {
            // Runs the synchronous save on a thread-pool thread so the caller is not blocked; it
            // writes to the path fixed in the constructor.
            await Task.Run(() => { Save(); });
        }

        public void Save()
        {
            _doc.SaveAs(_path);
        }

        public byte[] SaveStream()
        {
            // Serializes into memory and returns the bytes without touching the output path.
            using (var stream = new MemoryStream())
            {
                _doc.SaveAs(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Добавляет параграф, не отрываемый от следующего.
        /// </summary>
        /// <param name="text">Строка текста для добванения в параграф.</param>
        /// <param name="fontSize">Шрифт текста.</param>
        /// <param name="brush">Цвет текста</param>
        /// <param name="weight">Толщина текста</param>
        /// <param name="alignment">Выравнивание</param>
        public void AddBreakingParagraph(string text, int fontSize, Brush brush, FontWeight weight,
    TextAlignment alignment)
        {
            var paragraph = _doc.InsertParagraph(text);
            // KeepNext keeps this paragraph on the same page as the one inserted after it, e.g. a
            // heading and its table.
            paragraph.KeepNext();
            SetupParagraph(fontSize, brush, weight, alignment, paragraph);
        }

        /// <summary>
        /// Добавляет параграф.
        /// </summary>
        /// <param name="text">Строка текста для добванения в параграф.</param>
        /// <param name="fontSize">Шрифт текста.</param>
        /// <param name="brush">Цвет текста</param>
        /// <param name="weight">Толщина текста</param>
        /// <param name="alignment">Выравнивание</param>
        public void AddParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment)
        {
            var paragraph = _doc.InsertParagraph(text);
            SetupParagraph(fontSize, brush, weight, alignment, paragraph);
        }

        /// <summary>
        /// Добавляет пустой параграф.
        /// </summary>
        /// <param name="fontSize">Шрифт текста.</param>
        public void AddApace(int fontSize = 12)
        {
            // An empty centered paragraph, so fontSize sets the height of the gap it adds.
            AddParagraph(string.Empty, fontSize, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
        }

        /// <summary>
        /// Удаляет последний параграф.
        /// </summary>
        public void RemoveLastParagraph()
        {
            // Errors during removal are swallowed; an empty document is left unchanged.
            try
            {
                if (_doc.Paragraphs.Count > 0)
                {
                    _doc.RemoveParagraph(_doc.Paragraphs[_doc.Paragraphs.Count - 1]);
                }
            }
            catch
            {
                // ignored
            }
        }

        private static void SetupParagraph(int fontSize, Brush brush, FontWeight weight, TextAlignment alignment,
    Paragraph paragraph)
        {
            SetAlignment(alignment, paragraph);
            paragraph.Font(DEFAULTFONT);
            // Only FontWeights.Bold switches bold on; any other weight, SemiBold included, stays
            // normal.
            if (weight == FontWeights.Bold)
            {
                paragraph.Bold();
            }

            paragraph.FontSize(fontSize);
            // Colour is taken only from a SolidColorBrush and its alpha is dropped; any other
            // brush leaves the paragraph's colour as it is.
            var brush1 = brush as SolidColorBrush;
            if (brush1 != null)
            {
                paragraph.Color(System.Drawing.Color.FromArgb(brush1.Color.R, brush1.Color.G, brush1.Color.B));
            }
        }

        private static void SetAlignment(TextAlignment alignment, Paragraph paragraph)
        {
            switch (alignment)
            {
                case TextAlignment.Center:
                    paragraph.Alignment = Alignment.center;
                    break;
                case TextAlignment.Justify:
                    paragraph.Alignment = Alignment.both;
                    break;
                case TextAlignment.Left:
                    paragraph.Alignment = Alignment.left;
                    break;
                case TextAlignment.Right:
                    paragraph.Alignment = Alignment.right;
                    break;
            }
        }

        /// <summary>
        /// Lays the given flow-document paragraphs side by side in one borderless row, copying each
        /// one's plain text and its font size, foreground, weight and alignment.
        /// </summary>
        public void AddOneDimentionalTable(params System.Windows.Documents.Paragraph[] paragraphs)
        {
            var table = _doc.InsertTable(1, paragraphs.Length);
            table.AutoFit = AutoFit.Contents;
            table.Design = TableDesign.None;
            table.Alignment = Alignment.left;

            float maxWidth = _doc.PageWidth;

            for (var i = 0; i < paragraphs.Length; i++)
            {
                var paragraph = paragraphs[i];
                var range = new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd);

                // Cells share the page width evenly; e.g. PageWidth 600 and four paragraphs give
                // 150 each.
                table.Rows[0].Cells[i].Width = (int)Math.Round((maxWidth / paragraphs.Length), 0);
                table.Rows[0].Cells[i].Paragraphs[0].Append(range.Text);

                SetupParagraph((int)paragraph.FontSize.PixelsToints(), paragraph.Foreground,
            paragraph.FontWeight, paragraph.TextAlignment, table.Rows[0].Cells[i].Paragraphs[0]);
            }
        }

        /// <summary>
        /// Inserts a grid table with one header row plus one row per data row; each column is
        /// expected to be a DataColumnExt, since later loops use the cast result directly.
        /// </summary>
        public void AddDataTable(DataTable sourceTable, bool canSplit)
        {
            var table = _doc.InsertTable(sourceTable.Rows.Count + 1, sourceTable.Columns.Count); //Количество строк и столбцов
            for (int i = 0; i < sourceTable.Columns.Count; i++)
            {
                var column = sourceTable.Columns[i] as DataColumnExt;

                // IsGroup columns are merged vertically with MergeCellsInColumn before any text is
                // written; the body loop then fills them once.
                if (column != null && column.IsGroup)
                {
                    table.MergeCellsInColumn(i, 1);
                }
            }
            table.SetRepeatingHeaderRow();
            table.AutoFit = AutoFit.Window; //Авторастягивание size
            table.Design = TableDesign.TableGrid; //Стиль таблицы.
            table.Alignment = Alignment.both; //Выравнивание.

            float maxWidth = _doc.PageWidth;
            // Only DataColumnExt widths are summed, so Width acts as a relative weight rather than
            // an absolute size.
            var totalWidth =
    sourceTable.Columns.OfType<DataColumnExt>().Select(c => c.Width).Sum();

            for (var j = 0; j < sourceTable.Columns.Count; j++)
            {
                var cell = sourceTable.Columns[j] as DataColumnExt;
                table.Rows[0].Cells[j].VerticalAlignment = Novacode.VerticalAlignment.Center;
                // Headers of InHeaderGroup columns are cleared so the merge below can fold them
                // into a neighbouring cell.
                if (!cell.InHeaderGroup)
                {
                    table.Rows[0].Cells[j].Paragraphs[0].Append(cell.ColumnName);


                    SetupParagraph(12, Brushes.Black, FontWeights.Normal, TextAlignment.Center,
                table.Rows[0].Cells[j].Paragraphs[0]);
                }
                else
                {
                    table.Rows[0].Cells[j].Clear();
                }

                // Width is scaled to the page; e.g. PageWidth 600 and column widths 1, 2 and 3
                // give 100, 200 and 300.
                table.Rows[0].Cells[j].Width = (int)Math.Round(maxWidth / totalWidth * cell.Width);
            }

            // Merges each run of InHeaderGroup header cells into the preceding plain column.
            // counter counts plain columns seen, which equals their cell index once earlier runs
            // are merged away; lastIndex marks the end of the last run so its later members are
            // skipped. Trace for A, B*, C*, D with * marking InHeaderGroup: A sets counter 1; at B
            // the inner loop starts at B itself, so span reaches 3 and MergeCells(0, 2) folds A, B
            // and C into A's cell; D sets counter 2.
            int span = 0;
            int counter = 0;
            int lastIndex = 0; //End column of merged elements in the first header row;
            for (var l = 0; l < sourceTable.Columns.Count; l++)
            {
                var current = sourceTable.Columns[l] as DataColumnExt;
                if (current == null)
                {
                    continue;
                }

                if (current.InHeaderGroup && lastIndex < l)
                {
                    span = 0;
                    lastIndex = l;
                    span++;
                    for (int j = l; j < sourceTable.Columns.Count; j++)
                    {
                        var next = sourceTable.Columns[j] as DataColumnExt;
                        if (next == null || !next.InHeaderGroup)
                        {
                            break;
                        }

                        span++;
                        lastIndex = j;
                    }

                    table.Rows[0].MergeCells(counter - 1, counter - 1 + span - 1);
                }
                else if (!current.InHeaderGroup)
                {
                    counter++;
                }
            }

            for (var k = 0; k < sourceTable.Rows.Count; k++)
            {
                for (var i = 0; i < sourceTable.Columns.Count; i++)
                {
                    var column = sourceTable.Columns[i] as DataColumnExt;
                    // Group columns write only the first data row's value, as IsGroupAdded is set
                    // after it; the flag stays on the column object, so reusing those columns in
                    // another table skips their group cells unless it is reset.
                    if (!column.IsGroup || column.IsGroup && !column.IsGroupAdded)
                    {
                        table.Rows[k + 1].Cells[i].VerticalAlignment = Novacode.VerticalAlignment.Center;
                        table.Rows[k + 1].Cells[i].Width = (int)Math.Round(maxWidth / totalWidth * column.Width);

                        var par = table.Rows[k + 1].Cells[i].Paragraphs[table.Rows[k + 1].Cells[i].Paragraphs.Count - 1];

                        if (column.IsUiElement)
                        {
                            // In a UI column, values that are not UIElements are written as text;
                            // elements are turned into an image with GetPngImage and placed
                            // centered at their explicit size, or their actual size when Width or
                            // Height is NaN, times ImageScale.
                            var element = sourceTable.Rows[k].ItemArray[i] as UIElement;
                            if (element == null)
                            {
                                par.Append(sourceTable.Rows[k].ItemArray[i].ToString());
                            }
                            else
                            {
                                using (var memory = new MemoryStream(element.GetPngImage()))
                                {
                                    var image = _doc.AddImage(memory, "image/jpeg");
                                    var picture = image.CreatePicture();

                                    var vis = element as FrameworkElement;
                                    if (vis != null)
                                    {
                                        picture.Width = (int)((double.IsNaN(vis.Width) ? vis.ActualWidth : vis.Width) * ImageScale);
                                        picture.Height = (int)((double.IsNaN(vis.Height) ? vis.ActualHeight : vis.Height) * ImageScale);
                                    }


                                    SetAlignment(TextAlignment.Center, par);
                                    par.AppendPicture(picture);
                                }
                            }
                        }
                        else
                        {
                            par.Append(sourceTable.Rows[k].ItemArray[i].ToString());
                        }

                        // Text formatting applies only to non-UI columns, using size 12, black,
                        // normal weight and the column's own Alignment.
                        if (!column.IsUiElement)
                        {
                            var weight = FontWeights.Normal;
                            SetupParagraph(12, Brushes.Black, weight, column.Alignment,
                        table.Rows[k + 1].Cells[i].Paragraphs[table.Rows[k + 1].Cells[i].Paragraphs.Count - 1]);
                        }
                        column.IsGroupAdded = true;
                    }
                }
            }
        }

        public void Dispose()
        {
            _doc?.Dispose();
        }

        public void AddUIElement(UIElement visual, TextAlignment alignment)
        {
            // Adds the element as an image in a new paragraph of its own, sized as in
            // AddDataTable; elements that are not FrameworkElements keep the picture's default
            // size.
            using (var memory = new MemoryStream(visual.GetPngImage()))
            {
                var image = _doc.AddImage(memory, "image/jpeg");
                var par = _doc.InsertParagraph(string.Empty);
                SetAlignment(alignment, par);
                var p = image.CreatePicture();

                var vis = visual as FrameworkElement;
                if (vis != null)
                {
                    p.Width = (int)((double.IsNaN(vis.Width) ? vis.ActualWidth : vis.Width) * ImageScale);
                    p.Height = (int)((double.IsNaN(vis.Height) ? vis.ActualHeight : vis.Height) * ImageScale);
                }

                par.AppendPicture(p);
            }
        }
    }

    /// <summary>
    /// Table column carrying the layout settings AddDataTable reads: relative Width, text Alignment
    /// (Center unless set), whether cells hold UIElements, vertical grouping through IsGroup and
    /// IsGroupAdded, and header grouping through InHeaderGroup.
    /// </summary>
    public class DataColumnExt : DataColumn
    {
        private bool _isUiElement;
        private TextAlignment _alignment = TextAlignment.Center;

        /// <summary>
        /// Copies the name and layout settings; other DataColumn properties such as DataType stay
        /// at the base constructor's defaults.
        /// </summary>
        public DataColumnExt(DataColumnExt source) : base(source.ColumnName)
        {
            Width = source.Width;
            Alignment = source.Alignment;
            IsGroup = source.IsGroup;
            IsGroupAdded = source.IsGroupAdded;
            InHeaderGroup = source.InHeaderGroup;
            _isUiElement = source.IsUiElement;
        }

        public DataColumnExt(string name, double width)
     : base(name)
        {
            Width = width;
        }

        public bool IsUiElement
        {
            get { return _isUiElement; }
            set { _isUiElement = value; }
        }

        public TextAlignment Alignment
        {
            get { return _alignment; }
            set { _alignment = value; }
        }

        public double Width { get; set; }

        public bool IsGroup { get; set; }

        public bool IsGroupAdded { get; set; }

        public bool InHeaderGroup { get; set; }
    }
}
