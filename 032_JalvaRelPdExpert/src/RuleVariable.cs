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

        internal static string ZoneName(int zone)
        {
            switch (zone)
            {
                case 1: return Properties.Resources.Z11;
                case 2: return Properties.Resources.Z2;
                case 3: return Properties.Resources.Z21;
                default: return Properties.Resources.Z1;
            }
        }
    }
}
