namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// The state a threshold of a test template sets on the charge value when exceeded (as an int: 0 norm,
    /// 1 warning, 2 alarm).
    /// </summary>
    public enum OnlineTestState
    {
        Norm = 0,
        MinorInspectProcessing = 1,
        FurtherInspectionRequired = 2
    }
}
