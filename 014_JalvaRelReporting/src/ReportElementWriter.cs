/*
 * Turns a flat collection of report elements, sorted by Order, into calls on an
 * IExportDocumentAbstract. Elements with both Row and Column set are grouped by Order into tables,
 * and AddTable builds each one. The rest go through AddCommonElement, which maps each type to a
 * paragraph, image or spacer. These common elements are placed around the tables by Order.
 * PreviousElement keeps the last common type between calls, so a VOID spacer after a heading is
 * written differently.
 */
using System.Data;

namespace JalvaRel.Reporting
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text.RegularExpressions;

  public class ReportElementWriter
  {
    #region Fields

    public IReportConverter Converter { get; }

    public IExportDocumentAbstract Doc { get; }

    /// <summary>
    /// Starts as VOID and is changed only by AddCommonElement, so tables leave it unchanged;
    /// AddSpace reads it to choose the spacer kind.
    /// </summary>
    public ReportElementType PreviousElement { get; private set; } = ReportElementType.VOID;

    #endregion

    #region Constructors

    public ReportElementWriter(IReportConverter converter, IExportDocumentAbstract doc)
    {
      this.Converter = converter;
      this.Doc = doc;
    }

    #endregion Constructors

    #region Public functions

    /// <summary>
    /// Integral-text elements are dropped first. With no table cells, common elements are simply
    /// written in Order. Example: tables at Order 5 and 10 and common elements at 3, 5, 7, 10 and
    /// 12 come out as 3, 5, table 5, 7, 10, table 10, 12.
    /// </summary>
    public void AddRange(IEnumerable<IReportElement> reportElements)
    {
      var elements = reportElements
        .OrderBy(e => e.Order)
        .Where(i => i.Type != ReportElementType.INTAGRAL_TEXT);

      var commonEleemnts = elements.Where(e => !e.Row.HasValue || !e.Column.HasValue).ToList();
      var tabledElements = elements.Where(e => e.Row.HasValue && e.Column.HasValue).ToList();

      if (tabledElements.Count > 0)
      {
        var groups = tabledElements.GroupBy(e => e.Order).ToArray();
        if (groups.Length != 0)
        {
          var previousOrder = int.MinValue;
          var nextOrder = int.MaxValue;
          for (int i = 0; i < groups.Length; i++)
          {
            var currentOrder = groups[i].Key;
            // The last table's upper bound is int.MaxValue, so every remaining common element
            // below that value follows it.
            if (i < groups.Length - 1) nextOrder = groups[i + 1].Key; else nextOrder = int.MaxValue;
            var current = groups[i];

            // Common elements with an Order above the previous table's and up to this one's are
            // written before it. An element whose Order equals a table's Order is written just
            // before that table.
            foreach (var elinedSpaceElement in commonEleemnts
              .Where(c => c.Order > previousOrder && c.Order <= currentOrder)
              .ToArray())
            {
              this.AddCommonElement(Doc, elinedSpaceElement);
              commonEleemnts.Remove(elinedSpaceElement);
            }

            // If building or adding the table throws, that group is skipped and the common
            // elements around it are still written.
            try
            {
              AddTable(Doc, current);
            }
            catch (Exception ex)
            {
            }

            foreach (var element in commonEleemnts
              .Where(c => c.Order > currentOrder && c.Order < nextOrder)
              .ToArray())
            {
              AddCommonElement(Doc, element);
              // Removal matters here: the next group's leading range (currentOrder, nextOrder]
              // covers these same Orders again.
              commonEleemnts.Remove(element);
            }

            previousOrder = currentOrder;
          }
        }
      }
      else
      {
        foreach (var commonEleemnt in commonEleemnts)
        {
          this.AddCommonElement(Doc, commonEleemnt);
        }
      }
    }

    #endregion

    #region Private functions

    /// <summary>
    /// Header cells become columns in Column order, and every other cell goes into rows grouped by
    /// Row. Width is WidthIndex when positive, else 1, and a negative WidthIndex marks the column
    /// as a group.
    /// </summary>
    private static void AddTable(IExportDocumentAbstract doc, IGrouping<int, IReportElement> orderGroup)
    {
      var table = new DataTable();

      foreach (IReportElement header in orderGroup
        .Where(e => e.Type == ReportElementType.HEADER)
        .OrderBy(e => e.Column))
      {
        var colEx = new DataColumnExt(header.Text, header.WidthIndex > 0 ? header.WidthIndex : 1)
        {
          IsGroup = header.WidthIndex < 0,
        };

        // DataTable rejects duplicate column names, so a header repeating an earlier text is added
        // unnamed and marked InHeaderGroup.
        if (table.Columns.OfType<DataColumnExt>().Any(c => c.ColumnName == colEx.ColumnName))
        {
          colEx.ColumnName = string.Empty;
          colEx.InHeaderGroup = true;
        }

        table.Columns.Add(colEx);
      }

      foreach (IGrouping<int?, IReportElement> rowGroup in orderGroup
        .Where(e => e.Type != ReportElementType.HEADER)
        .OrderBy(e => e.Row)
        .GroupBy(e => e.Row))
      {
        // Cells fill the row by their rank within it, not by their Column number: Columns 1, 3 and
        // 4 land in positions 0, 1 and 2.
        var cells = rowGroup.OrderBy(i => i.Column).ToList();
        var row = cells.Select(i => (object)i.Text).ToList();

        var defaultRow = table.Rows.Add(row.ToArray());

        for (int i = 0; i < cells.Count; i++)
        {
          if (table.Columns[i] is DataColumnExt column)
          {
            var cellText = defaultRow[i] as string;
            // Each column keeps the first element seen for a given cell text; later cells with the
            // same text in that column are not recorded.
            if (!column.ElementTypes.ContainsKey(cellText))
            {
              column.ElementTypes.Add(cellText, cells[i]);
            }
          }
        }
      }

      doc.AddDataTable(table, true);
    }

    /// <summary>
    /// A blank 12-point line, added as a breaking paragraph after a heading-like element and as a
    /// plain paragraph otherwise.
    /// </summary>
    private void AddSpace(IExportDocumentAbstract doc)
    {
      switch (PreviousElement)
      {
        case ReportElementType.HEADER:
        case ReportElementType.INTERNAL_HEADER:
        case ReportElementType.TABLE_HEADER:
        case ReportElementType.BOLD_TABLE_HEADER:
        case ReportElementType.BOLD_INTERNAL_HEADER:
          doc.AddBreakingParagraph(string.Empty, 12, ColorEd.Black, FontWeightEd.Normal, TextAlignmentEd.Center);
          break;
        default:
          doc.AddParagraph(string.Empty, 12, ColorEd.Black, FontWeightEd.Normal, TextAlignmentEd.Center);
          break;
      }
    }

    private void AddCommonElement(IExportDocumentAbstract doc, IReportElement e)
    {
      // Text is split on Environment.NewLine with empty lines dropped, and each line is written as
      // its own clone: A, a blank line, then B gives two elements. With one non-empty line the
      // element keeps its original Text.
      var parts = Regex.Split(e.Text, Environment.NewLine).Where(i => !string.IsNullOrEmpty(i)).ToArray();
      if (parts.Length > 1)
      {
        for (int i = 0; i < parts.Length; i++)
        {
          var element = e.Clone();
          element.Text = parts[i];
          this.AddCommonElement(doc, element);
        }
        return;
      }

      // The colour is converted even for types that never use it, such as VOID and Separator.
      var color = Converter.ConvertColor(e.FontColor);
      switch (e.Type)
      {
        // An image whose conversion or insertion throws is left out of the document.
        case ReportElementType.Base64Image:
          try
          {
            var visual = Converter.Base64StringToBitmap(e.Text);
            doc.AddUIElement(visual, TextAlignmentEd.Center);
          }
          catch
          {

          }
          break;

        case ReportElementType.HEADER:
          doc.AddBreakingParagraph(e.Text, e.FontSize, color, FontWeightEd.Bold, TextAlignmentEd.Center);
          break;

        case ReportElementType.COMMENT:
          doc.AddParagraph("\t" + e.Text, e.FontSize, color, FontWeightEd.Normal, TextAlignmentEd.Justify);
          break;

        case ReportElementType.TABLE_HEADER:
          doc.AddBreakingParagraph(e.Text, e.FontSize, color, FontWeightEd.Normal, TextAlignmentEd.Center);
          break;

        case ReportElementType.INTERNAL_HEADER:
          doc.AddBreakingParagraph(e.Text, e.FontSize, color, FontWeightEd.Normal, TextAlignmentEd.Justify);
          break;

        case ReportElementType.BOLD_TABLE_HEADER:
          doc.AddBreakingParagraph(e.Text, e.FontSize, color, FontWeightEd.Bold, TextAlignmentEd.Center);
          break;

        case ReportElementType.BOLD_INTERNAL_HEADER:
          doc.AddBreakingParagraph(e.Text, e.FontSize, color, FontWeightEd.Bold, TextAlignmentEd.Justify);
          break;

        case ReportElementType.BOLD_TEXT:
          doc.AddParagraph("\t" + e.Text, e.FontSize, color, FontWeightEd.Bold, TextAlignmentEd.Justify);
          break;

        case ReportElementType.VOID: AddSpace(doc); break;

        // Writes nothing, but still becomes PreviousElement below.
        case ReportElementType.Separator:
          break;

        default:
          doc.AddParagraph("\t" + e.Text, e.FontSize, color, FontWeightEd.Normal, TextAlignmentEd.Justify);
          break;
      }

      // Set after every type, so two VOIDs after a heading give one breaking spacer and then one
      // plain one.
      PreviousElement = e.Type;
    }

    #endregion Private functions
  }
}
