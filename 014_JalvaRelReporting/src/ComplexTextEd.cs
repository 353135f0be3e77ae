/*
 * Models text as a list of runs, each with its own alignment and font weight. It also defines a
 * From/To integer pair that DataColumnExt keeps in its Merge list.
 */
using System.Collections.Generic;

namespace JalvaRel.Reporting
{
    public class ComplexTextEd
    {
        /// <summary>
        /// Wraps one string in a single run. Alignment ends up Left by default even though TextEd's
        /// property initializer says Center, because the TextEd constructor always assigns the
        /// value passed in.
        /// </summary>
        public static ComplexTextEd Single(string text, TextAlignmentEd alignment = TextAlignmentEd.Left, FontWeightEd fontWeigth = FontWeightEd.Normal) =>
            new ComplexTextEd
            {
                Items = new List<TextEd>
                {
                    new TextEd(text, alignment, fontWeigth)
                }
            };
        public List<TextEd> Items { get; private set; } = new List<TextEd>();
    }

    public class TextEd
    {
        public TextAlignmentEd Alignment { get; } = TextAlignmentEd.Center;
        public FontWeightEd FontWeigth { get; set; } = FontWeightEd.Normal;
        /// <summary>
        /// Each run gets a fresh GUID string here, so two runs share a list group only if a caller
        /// sets the same value on both.
        /// </summary>
        public string ListGroup { get; set; } = System.Guid.NewGuid().ToString();
        public TextEd(string text, TextAlignmentEd alignment = TextAlignmentEd.Left, FontWeightEd fontWeigth = FontWeightEd.Normal)
        {
            this.Text = text;
            this.Alignment = alignment;
            FontWeigth = fontWeigth;
        }

        public string Text { get; set; }
    }

    public class DataColumnExtMerge
    {
        public int From { get; set; }
        public int To { get; set; }
    }
}
