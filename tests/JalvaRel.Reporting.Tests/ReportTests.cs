/*
 * Drives Report.Build and ReportElementWriter with stub collaborators. Converter maps only "Red"
 * to a colour and rejects every image. Document records each call as one text line, so output
 * order and styling are compared as plain strings. The tests show how elements are grouped by
 * Order into paragraphs and tables, how cells sharing an Order become one table laid out by Row
 * and Column, and how condition text fills placeholders from IVariable values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using JalvaRel.Reporting;
using Xunit;

namespace JalvaRel.Reporting.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// A member cannot share its class's name, so the value lives in Variable_ and reaches the
        /// interface through an explicit implementation of IVariable.Variable.
        /// </summary>
        class Variable : IVariable
        {
            public string Description => Variable_;
            public string Text { get; set; }
            public double Value { get; set; }
            public string Variable_ { get; set; }
            string IVariable.Variable => Variable_;
        }

        class Converter : IReportConverter
        {
            /// <summary>
            /// Red gives R = 255, which shows in the P lines; every other colour is black, so R =
            /// 0.
            /// </summary>
            public ColorEd ConvertColor(string color) => color == "Red" ? new ColorEd(255, 255, 0, 0) : ColorEd.Black;
            /// <summary>
            /// Every image fails to decode. The Base64Image element in the first test leaves no
            /// line and the build does not throw.
            /// </summary>
            public DrawableElement Base64StringToBitmap(string base64String) => throw new FormatException();
        }

        /// <summary>Records what the writer emits, one line per call.</summary>
        class Document : IExportDocumentAbstract
        {
            /// <summary>
            /// Line formats: "P|text|red|weight|alignment" for a paragraph,
            /// "B|text|weight|alignment" for a breaking paragraph, "T|columns|rows" with rows
            /// joined by ";".
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            public void AddParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment)
                => Lines.Add($"P|{text}|{brush.R}|{weight}|{alignment}");
            /// <summary>
            /// Drops the last recorded line, whatever kind it is.
            /// </summary>
            public void RemoveLastParagraph() => Lines.RemoveAt(Lines.Count - 1);
            public void AddBreakingParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment)
                => Lines.Add($"B|{text}|{weight}|{alignment}");
            public void AddOneDimentionalTable(params ParagraphEd[] paragraphs) => Lines.Add("1D");
            public void AddDataTable(DataTable t, bool canSplit)
                => Lines.Add("T|" + string.Join(",", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) + "|"
                   + string.Join(";", t.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray))));
            public void AddUIElement(DrawableElement visual, TextAlignmentEd alignment) => Lines.Add("UI");
            /// <summary>
            /// The page-break overloads forward to the plain ones, so page breaks never show in
            /// Lines.
            /// </summary>
            public void AddDataTable(DataTable t, bool canSplit, bool breakPageBefore) => AddDataTable(t, canSplit);
            public void AddParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment, bool breakPageBefore)
                => AddParagraph(text, fontSize, brush, weight, alignment);
        }

        /// <summary>
        /// One table cell; cells with the same order go into the same table.
        /// </summary>
        static ReportElement Cell(string text, ReportElementType type, int order, int row, int column)
            => new ReportElement(text, type) { Order = order, Row = row, Column = column };

        [Fact]
        public void ReportBuiltFromElementsIsWrittenAsParagraphsAndTables()
        {
            var elements = new List<ReportElement>
            {
                new ReportElement("Transformer T1", ReportElementType.HEADER) { Order = 0 },
                new ReportElement("", ReportElementType.VOID) { Order = 1 },
                Cell("Signal", ReportElementType.HEADER, 2, 0, 0),
                Cell("Value", ReportElementType.HEADER, 2, 0, 1),
                Cell("PD", ReportElementType.TEXT, 2, 1, 0),
                Cell("12", ReportElementType.TEXT, 2, 1, 1),
                new ReportElement("Line one" + Environment.NewLine + Environment.NewLine + "Line two", ReportElementType.COMMENT) { Order = 3, FontColor = "Red" },
                new ReportElement("hidden", ReportElementType.INTAGRAL_TEXT) { Order = 4 },
                new ReportElement("bad image", ReportElementType.Base64Image) { Order = 5 },
            };
            // No variables, so only the elements decide the content.
            var report = Report.Build(Enumerable.Empty<IVariable>(), elements);
            Assert.True(report.HasContent);

            var doc = new Document();
            new ReportElementWriter(new Converter(), doc).AddRange(report.Parts.Single().Elements);

            // The header becomes a bold centred breaking paragraph and the VOID after it an empty
            // breaking one. The four cells form one table. The comment splits at the blank line
            // into two tab-indented, justified red paragraphs. The INTAGRAL_TEXT and image
            // elements leave no line.
            Assert.Equal(new[]
            {
                "B|Transformer T1|Bold|Center",
                "B||Normal|Center",
                "T|Signal,Value|PD,12",
                "P|\tLine one|255|Normal|Justify",
                "P|\tLine two|255|Normal|Justify",
            }, doc.Lines);
        }

        [Fact]
        public void ABlankLineAfterTextIsAPlainParagraphAndARowTooLongForItsTableIsDropped()
        {
            var doc = new Document();
            new ReportElementWriter(new Converter(), doc).AddRange(new IReportElement[]
            {
                new ReportElement("text", ReportElementType.TEXT) { Order = 0 },
                new ReportElement("", ReportElementType.VOID) { Order = 1 },
                Cell("A", ReportElementType.HEADER, 2, 0, 0),
                Cell("1", ReportElementType.TEXT, 2, 1, 0),
                Cell("2", ReportElementType.TEXT, 2, 1, 1),
                new ReportElement("after", ReportElementType.BOLD_TEXT) { Order = 3 },
            });
            // After plain text, the VOID is a plain centred paragraph rather than a breaking one.
            // Row 1 has a cell in column 1 but the table has only one header column, so the row is
            // dropped. With no data rows left, the table writes nothing.
            Assert.Equal(new[] { "P|\ttext|0|Normal|Justify", "P||0|Normal|Center", "P|\tafter|0|Bold|Justify" }, doc.Lines);
        }

        [Fact]
        public void AParagraphSharingItsOrderWithATableIsWrittenBeforeIt()
        {
            var doc = new Document();
            new ReportElementWriter(new Converter(), doc).AddRange(new IReportElement[]
            {
                new ReportElement("title", ReportElementType.BOLD_TEXT) { Order = 0 },
                Cell("A", ReportElementType.HEADER, 0, 0, 0),
                Cell("1", ReportElementType.TEXT, 0, 1, 0),
            });
            // Both share order 0, and the paragraph still comes out before the table.
            Assert.Equal(new[] { "P|\ttitle|0|Bold|Justify", "T|A|1" }, doc.Lines);
        }

        [Fact]
        public void ConditionTextFillsKnownVariablesWithTheirFormat()
        {
            // Invariant culture makes F1 write "." as the decimal separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var vars = new[] { new Variable { Variable_ = "Temp", Value = 21.456 }, new Variable { Variable_ = "H2", Value = 7 } };
            // Each occurrence is replaced and the format applied (21.456 with F1 gives 21.5). No
            // format gives the plain value 7. Unknown names and empty braces stay as written.
            Assert.Equal("T=21.5, T=21.5, H2=7, {Unknown}, {}",
                Report.ResolveConditionText("T={Temp:F1}, T={Temp:F1}, H2={H2}, {Unknown}, {}", vars));
        }
    }
}
