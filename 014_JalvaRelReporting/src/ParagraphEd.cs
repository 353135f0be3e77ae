/*
 * Describes a paragraph by its text, color, font size, alignment and weight, with no behavior of
 * its own.
 */
namespace JalvaRel.Reporting
{
    public class ParagraphEd
    {
        public ColorEd Foreground { get; set; }

        public double FontSize { get; set; }

        public string Text { get; set; }

        public TextAlignmentEd TextAlignment { get; set; }
        public FontWeightEd FontWeight { get; set; }
    }
}
