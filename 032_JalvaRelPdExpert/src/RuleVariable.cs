using System.Globalization;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// One side of a rule comparison: Factor × the figure Kind of zone Zone (0-3), or the constant Value.
    /// </summary>
    public class RuleVariable
    {
        public RuleVariableKind Kind { get; set; }

        public int Zone { get; set; }

        public double Value { get; set; }

        public double Factor { get; set; } = 1;

        public override string ToString()
        {
            if (Kind == RuleVariableKind.Constant)
                return Value.ToString(CultureInfo.CurrentCulture);
            var name = Kind == RuleVariableKind.TotalPower || Kind == RuleVariableKind.TotalCount ? Kind.ToString() : $"{ZoneName(Zone)}.{Kind}";
            return Factor == 1 ? name : $"{Factor.ToString(CultureInfo.CurrentCulture)}×{name}";
        }

        /// <summary>
        /// The names of zones 0-3 (ЗД1, ЗВД1, ЗД2, ЗВД2) in the UI culture, by zone.
        /// </summary>
        public static string[] ZoneNames => new[] { Properties.Resources.Z1, Properties.Resources.Z11, Properties.Resources.Z2, Properties.Resources.Z21 };

        /// <summary>
        /// The name of the zone; a zone outside 0-3 is named as zone 0.
        /// </summary>
        internal static string ZoneName(int zone) => ZoneNames[zone >= 1 && zone <= 3 ? zone : 0];
    }
}
