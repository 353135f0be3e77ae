/*
 * Collects report parts, each stamped with a save time and holding its elements, and reports the
 * newest save time as the report's time. Build wraps a set of elements in a single new part.
 * ResolveConditionText fills {name} or {name:format} placeholders in a string with matching
 * variable values through string.Format.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace JalvaRel.Reporting
{
    public class Report : IReport
    {
        private readonly List<ReportPart> _parts = new List<ReportPart>();
        [XmlIgnore]
        public List<ReportAlarmSignal> Alarms { get; } = new List<ReportAlarmSignal>();

        public List<ReportPart> Parts => _parts;

        public System.DateTime Time
        {
            get
            {
                // With no parts this returns the current local time, so the value changes between
                // reads. Otherwise it returns the latest SaveTime among the parts.
                if (_parts.Count > 0)
                {
                    return _parts.Select(r => r.SaveTime).Max();
                }
                else
                {
                    return System.DateTime.Now;
                }
            }
        }

        public bool HasContent => _parts.Any();

        /// <summary>
        /// Every element goes into one new part, in the order given, and that part's other fields
        /// keep their defaults.
        /// </summary>
        public static Report Build(IEnumerable<IVariable> variables, IEnumerable<ReportElement> elements)
        {
            var report = new Report();
            var part = new ReportPart();
            foreach (var e in elements)
            {
                part.Elements.Add(e);
            }
            report._parts.Add(part);

            return report;
        }

        /// <summary>
        /// The lazy match takes the shortest text between braces, so "{a} and {b}" yields two
        /// matches, a and b, instead of one spanning both.
        /// </summary>
        static readonly Regex regex = new Regex(@"\{(.*?)\}");


        public static string ResolveConditionText(string text, IEnumerable<IVariable> variableValues)
        {
            try
            {
                var retVal = text;
                foreach (Match m in regex.Matches(text))
                {
                    var variable = m.Groups[1].ToString();
                    if (string.IsNullOrEmpty(variable))
                    {
                        continue;
                    }

                    // The text before the first colon is the variable name, and anything after it
                    // is kept as the format specifier.
                    var split = variable.Split(':');
                    if (split.Length <= 0)
                    {
                        continue;
                    }
                    var v = variableValues.FirstOrDefault(x => x.Variable == split[0]);
                    if (v == null)
                    {
                        continue;
                    }
                    variable = "{" + variable + "}";
                    // For "{T:0.0}" with variable T valued 3.14159, the placeholder becomes
                    // "{0:0.0}" and formats to 3.1 under a dot-decimal culture. Every copy of that
                    // placeholder in the text is replaced. A bad format throws, and the catch then
                    // returns the original text with no substitutions; a null text is returned the
                    // same way.
                    retVal = retVal.Replace(variable, string.Format(variable.Replace(v.Variable, "0"), v.Value));
                }
                return retVal;
            }
            catch { return text; }
        }

        /// <summary>
        /// ReportPart does not override ToString, so each part prints as its type name, one per
        /// line.
        /// </summary>
        public override string ToString() => string.Join<ReportPart>(System.Environment.NewLine, Parts);
        public bool IsDynamic { get; set; }
    }
}
