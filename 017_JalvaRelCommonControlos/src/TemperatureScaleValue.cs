/*
 * One profile reading: a temperature Value measured at a position Distance along the scale.
 */
namespace JalvaRel.CommonControlos
{
    public class TemperatureScaleValue
    {
        public override string ToString()
        {
            return string.Format("{0}; {1}", Distance, Value);
        }
        public double Distance { get; set; }
        public double Value { get; set; }
    }
}
