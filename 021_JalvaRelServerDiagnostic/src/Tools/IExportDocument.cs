/*
 * Builds an export document step by step from WPF content. It accepts styled paragraphs,
 * optionally preceded by a page break, a one-dimensional table of paragraphs, DataTable contents
 * with a split flag, and aligned UIElements. RemoveLastParagraph removes the most recently added
 * paragraph. IReportProvider.Write renders its output into this document.
 */
using System.Data;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IExportDocument
	{
		void AddParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment);
		
		void RemoveLastParagraph();

		void AddParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment, bool breakPageBefore);

		void AddBreakingParagraph(string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment);

		void AddOneDimentionalTable(params Paragraph[] paragraphs);

		void AddDataTable(DataTable sourceTable, bool canSplit);
		void AddUIElement(UIElement visual, TextAlignment alignment);

		void AddDataTable(DataTable sourceTable, bool canSplit, bool breakPageBefore);
	}
}
