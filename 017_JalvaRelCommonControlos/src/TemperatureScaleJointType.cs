namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Kind of a cable joint: an ordinary joint, or the start or end sealing of the cable.
    /// </summary>
    public enum TemperatureScaleJointType
    {
        Joint,
        Start,
        End
    }
}
