namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Result of a 3-D discharge location in a machine.
    /// </summary>
    public class MotorLocationResult
    {
    }
}
