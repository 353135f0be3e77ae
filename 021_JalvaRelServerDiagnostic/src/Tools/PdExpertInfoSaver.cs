/*
 * Writes PD Expert defect settings into Word .docx files through the DocX library, with Russian
 * headings and labels. Each of the two public extension methods creates a document at the given
 * path, adds a title, walks the defects of the settings writing one styled paragraph per item, and
 * saves before the using block disposes the document. Every paragraph goes through AddParagraph,
 * which inserts the text and passes it to SetupParagraph to turn WPF alignment, weight and brush
 * into DocX formatting in Times New Roman. Spacer adds an empty paragraph between blocks.
 */
using JalvaRel.PdExpert;
using Novacode;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public static class PdExpertInfoSaver
    {
        /// <summary>
        /// Short variant that writes only the name, ID and optional description of each defect.
        /// </summary>
        public static void ExportBasicInfoDoc(this PdExpertSettings settings, string path)
        {
            using (DocX doc = DocX.Create(path))
            {
                AddParagraph(doc, "Правила PD Expert", 16,
                    Brushes.DarkBlue, FontWeights.Bold,
                    TextAlignment.Center);
                doc.Spacer();

                // Sorting descending on a bool puts defects whose Inherit has a value (true)
                // before those without (false), and OrderByDescending is stable, so each group
                // keeps its stored order.
                foreach (var defect in settings.Defects.OrderByDescending(d => d.Inherit.HasValue))
                {
                    AddParagraph(doc, defect.Name, 14,
                        Brushes.DarkBlue, FontWeights.Bold,
                        TextAlignment.Center);
                    AddParagraph(doc, $"ID: {defect.Id}", 12,
                        Brushes.Black, FontWeights.Normal,
                        TextAlignment.Justify);
                    // A null or empty description is skipped, so no bare label line appears.
                    if (!string.IsNullOrEmpty(defect.Description))
                    {
                        AddParagraph(doc, $"\tОписание: {defect.Description}", 12,
                            Brushes.Black, FontWeights.Normal,
                            TextAlignment.Justify);
                    }
                    doc.Spacer();
                }

                // Save writes the document to path, and it sits inside the using block so that it
                // runs before the document is disposed.
                doc.Save();
            }
        }

        /// <summary>
        /// Full variant that writes each defect in stored order with its zones, its rule groups and
        /// their rules.
        /// </summary>
        public static void ExportInfoDoc(this PdExpertSettings settings, string path)
        {
            using (DocX doc = DocX.Create(path))
            {
                AddParagraph(doc, "Правила PD Expert", 16,
                    Brushes.DarkBlue, FontWeights.Bold,
                    TextAlignment.Center);
                doc.Spacer();

                foreach (var defect in settings.Defects)
                {
                    AddParagraph(doc, defect.Name, 14,
                        Brushes.DarkBlue, FontWeights.Bold,
                        TextAlignment.Center);
                    doc.Spacer();

                    foreach (var zone in defect.Zones)
                    {
                        string id = string.Empty;
                        string name = string.Empty;
                        // The "+/-" default stays for any polarity other than Negative or
                        // Positive.
                        string polarity = "+/-";
                        switch (zone.Polarity)
                        {
                            case Polarity.Negative:
                                polarity = "-";
                                break;
                            case Polarity.Positive:
                                polarity = "+";
                                break;
                        }

                        // Zone Ids 0 to 3 alternate between a defect zone and a possible-defect
                        // zone for pairs 1 and 2. Any other Id leaves id and name empty, so the
                        // line starts with " (полярность" and ends with "()".
                        switch (zone.Id)
                        {
                            case 0:
                                id = "ЗД1";
                                name = "Зона дефекта 1";
                                break;
                            case 1:
                                id = "ЗВД1";
                                name = "Зона возможного дефекта 1";
                                break;
                            case 2:
                                id = "ЗД2";
                                name = "Зона дефекта 2";
                                break;
                            case 3:
                                id = "ЗВД2";
                                name = "Зона возможного дефекта 2";
                                break;
                        }

                        // For example, Id 1 with Positive polarity and range 30 to 90 gives "ЗВД1
                        // (полярность для HF: "+"):\t30° - 90°\t(Зона возможного дефекта 1)".
                        AddParagraph(doc, $"{id} (полярность для HF: \"{polarity}\"):\t{zone.PhaseRange.From}° - {zone.PhaseRange.To}°\t({name})", 12,
                            Brushes.Black, FontWeights.Normal,
                            TextAlignment.Justify);
                    }
                    doc.Spacer();

                    foreach (var ruleGroup in defect.RuleGroups)
                    {
                        // Group and rule lines use whatever their ToString returns.
                        AddParagraph(doc, $"Группа правил: {ruleGroup.ToString()}", 12,
                            Brushes.Black, FontWeights.Bold,
                            TextAlignment.Left);
                        doc.Spacer();

                        foreach (var rule in ruleGroup.Rules)
                        {
                            AddParagraph(doc, rule.ToString(), 12,
                            Brushes.Black, FontWeights.Normal,
                            TextAlignment.Justify);
                        }
                        doc.Spacer();
                    }
                }

                doc.Save();
            }
        }

        /// <summary>
        /// Spacer uses size 12, and the colour has no visible effect because the paragraph has no
        /// text.
        /// </summary>
        private static void Spacer(this DocX doc)
        {
            AddParagraph(doc, string.Empty, 12,
                Brushes.DarkBlue, FontWeights.Normal,
                TextAlignment.Center);
        }

        private static void AddParagraph(this DocX doc, string text, int fontSize, Brush brush, FontWeight weight, TextAlignment alignment)
        {
            Paragraph pragraph = doc.InsertParagraph(text);
            SetupParagraph(fontSize, brush, weight, alignment, pragraph);
        }

        private static void SetupParagraph(int fontSize, Brush brush, FontWeight weight, TextAlignment alignment, Paragraph paragraph)
        {
            // Justify maps to DocX "both". Any TextAlignment not listed leaves the default
            // alignment of the paragraph.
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
            paragraph.Font(new Font("Times New Roman"));
            // Only an exact Bold makes the paragraph bold; semibold or heavier weights stay
            // normal.
            if (weight == FontWeights.Bold)
                paragraph.Bold();
            paragraph.FontSize(fontSize);
            // Only a SolidColorBrush yields a colour, and its alpha is dropped. Other brushes
            // leave the default text colour.
            SolidColorBrush b = brush as SolidColorBrush;
            if (b != null)
                paragraph.Color(System.Drawing.Color.FromArgb(b.Color.R, b.Color.G, b.Color.B));
        }
    }
}
