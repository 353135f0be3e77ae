/*
 * Row of the rule list: a rule's name, its evaluated expression and whether it passed.
 */
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
    internal class ResultRule
    {
        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public bool Passed
        {
            get;
            set;
        }

        /// <summary>
        /// Passed rows get a light green brush and failed rows pink, recomputed on each read.
        /// </summary>
        public Brush Color
        {
            get
            {
                if (Passed)
                {
                    return Brushes.LightGreen;
                }
                else
                {
                    return Brushes.Pink;
                }
            }
        }
    }
}
