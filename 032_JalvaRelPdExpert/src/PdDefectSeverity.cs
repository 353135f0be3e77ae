namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Severity of a defect; a pattern mapping's Level is cast to it (0 not dangerous, 1 light,
    /// 2 dangerous).
    /// </summary>
    public enum PdDefectSeverity
    {
        NotDangerous = 0,
        Normal = 1,
        High = 2,
        Maybe = 3,
        Doubtful = 4,
        Dangerous = 5,
    }
}
