namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A cable joint shown under the scale at Distance along the cable.
    /// </summary>
    public class TemperatureScaleJoint
    {
        public string Name { get; set; }
        public double Distance { get; set; }
        public TemperatureScaleJointType Type { get; set; }
    }
}
