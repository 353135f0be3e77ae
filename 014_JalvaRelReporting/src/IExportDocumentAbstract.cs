/*
 * Declares the sink a report is written into. It takes styled paragraphs, removal of the last
 * paragraph, tables built from paragraphs or a DataTable, and drawable visuals.
 */
using System.Data;

namespace JalvaRel.Reporting
{
  public interface IExportDocumentAbstract
  {
    #region Public functions

    void AddParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment);

    void RemoveLastParagraph();

    void AddBreakingParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment);

    void AddOneDimentionalTable(params ParagraphEd[] paragraphs);

    /// <summary>
    /// ReportElementWriter calls this overload with canSplit true for every table it builds.
    /// </summary>
    void AddDataTable(DataTable sourceTable, bool canSplit);
    void AddUIElement(DrawableElement visual, TextAlignmentEd alignment);
    void AddDataTable(DataTable sourceTable, bool canSplit, bool breakPageBefore);
    void AddParagraph(string text, int fontSize, ColorEd brush, FontWeightEd weight, TextAlignmentEd alignment, bool breakPageBefore);

    #endregion
  }
}
