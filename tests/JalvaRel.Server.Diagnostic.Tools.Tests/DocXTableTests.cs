using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Novacode;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// The Word export of reports: the table and paragraph marks that DocXExportDocumentcs adds through
    /// XocXExtensions (a group column merged down its data rows, the header row repeated on each page, a heading
    /// kept with the next paragraph) are in the saved .docx. The rest of the export takes WPF brushes.
    /// </summary>
    public class DocXTableTests
    {
        [Fact]
        public void GroupColumnMergesDownTheDataRowsAndTheHeaderRowRepeats()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            try
            {
                using (var doc = DocX.Create(path))
                {
                    // As AddDataTable: a header row and three data rows, column 0 a group column.
                    var table = doc.InsertTable(4, 2);
                    table.MergeCellsInColumn(0, 1);
                    table.SetRepeatingHeaderRow();
                    doc.InsertParagraph("Heading").KeepNext();
                    doc.Save();
                }

                using (var word = WordprocessingDocument.Open(path, false))
                {
                    Assert.Empty(new OpenXmlValidator().Validate(word));
                    var body = word.MainDocumentPart.Document.Body;
                    var rows = body.Descendants<W.TableRow>().ToList();
                    Assert.Equal(new[] { 1, 0, 0, 0 }, rows.Select(r => r.Descendants<W.TableHeader>().Count()));
                    var merges = rows.Select(r => r.Elements<W.TableCell>().First().TableCellProperties.GetFirstChild<W.VerticalMerge>()).ToList();
                    Assert.Null(merges[0]);
                    Assert.Equal(W.MergedCellValues.Restart, merges[1].Val.Value);
                    Assert.All(merges.Skip(2), m => Assert.Null(m.Val));
                    Assert.Empty(rows.Select(r => r.Elements<W.TableCell>().Last()).SelectMany(c => c.Descendants<W.VerticalMerge>()));
                    Assert.NotNull(body.Elements<W.Paragraph>().Last().ParagraphProperties.KeepNext);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
