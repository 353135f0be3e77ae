/*
 * Shared enums and interfaces of the reporting layer. They cover element types and tags, font
 * weight, alignment and severity, plus the contracts for report elements, converters, reports and
 * variables used by ReportElementWriter and SeverityTools.
 */
namespace JalvaRel.Reporting
{
  using System;

  #region Enums

  public enum FontWeightEd
  {
    Bold,
    Normal
  }

  public enum ReportElementTag : byte
  {
    Trensparent = 0,
    NULL = 255
  }

  /// <summary>
  /// Numbering starts at 1, so the default value 0 is no named member. Aliases share values with
  /// the originals, so a switch cannot list both as separate cases.
  /// </summary>
  public enum ReportElementType
  {
    TEXT = 1,
    HEADER,
    SOURCE_DATA,
    COMMENT,
    INTAGRAL_TEXT,
    INTERNAL_HEADER,
    BOLD_TEXT,
    VOID,
    TABLE_HEADER,

    BOLD_INTERNAL_HEADER,

    BOLD_TABLE_HEADER,

    Base64Image,
    Separator,

    // The names the diagnostic report writer (021) gives the same elements, as it draws them (ReportElementWriter's
    // cases): paragraphs and headings, tables' cells, spacer, line, picture and the dropped integral text.
    HeaderParagraph = HEADER,
    Paragraph = INTERNAL_HEADER,
    MiddleParagraph = TABLE_HEADER,
    HeaderTableName = BOLD_TABLE_HEADER,
    TableName = BOLD_INTERNAL_HEADER,
    RedLineTableName = COMMENT,
    BoldParagraph = BOLD_TEXT,
    Break = VOID,
    RedLine = Separator,
    Image = Base64Image,
    Informal = INTAGRAL_TEXT,
    Simple = TEXT,
    Bold = BOLD_TEXT,
    TableHeader = TABLE_HEADER,
  }

  /// <summary>
  /// Тип результата
  /// </summary>
  public enum ResultKind
  {
    Value,
    Text
  }

  /// <summary>
  /// Уровень тревоги
  /// </summary>
  public enum Severity
  {
    /// <summary>
    /// Info is numerically below Normal; SeverityTools.Max relies on this order, and IsOK accepts
    /// only Info and Normal.
    /// </summary>
    Info = -255,
    Normal = 0,
    Warning = 0x1,
    Alarm = 0x2,
  }

  public enum TextAlignmentEd
  {
    Left,
    Right,
    Center,
    Justify
  }

  #endregion

  #region Interfaces

  public interface IReport
  {
    bool HasContent { get; }

    bool IsDynamic { get; }
    DateTime Time { get; }
  }

  public interface IReportConverter
  {
    /// <summary>
    /// ReportElementWriter passes FontColor and image text to these unchanged.
    /// </summary>
    ColorEd ConvertColor(string color);
    DrawableElement Base64StringToBitmap(string base64String);
  }


  /// <summary>
  /// With both Row and Column set, an element is a table cell grouped by Order, and HEADER cells
  /// define columns. Clone lets multi-line text be split into one element per line.
  /// </summary>
  public interface IReportElement
  {
    #region Properties

    int? Column { get; set; }
    string FontColor { get; set; }
    int FontSize { get; set; }
    string Group { get; set; }
    string InsertAfterTag { get; set; }
    string InsertTag { get; set; }
    int Order { get; set; }
    long ResultId { get; set; }
    int? Row { get; set; }
    ReportElementTag Tag { get; set; }
    string Text { get; set; }
    ReportElementType Type { get; set; }
    float WidthIndex { get; set; }

    #endregion

    #region Public functions

    IReportElement Clone();

    bool IsVoid();

    string ToString();

    #endregion
  }

  public interface IVariable
  {
    #region Properties

    string Description { get; }
    string Text { get; set; }
    double Value { get; set; }
    string Variable { get; }

    #endregion
  }

  #endregion
}
