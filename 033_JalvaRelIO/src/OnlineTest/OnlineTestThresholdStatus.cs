namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// Where a test stage (a threshold's voltage step) stands.
    /// </summary>
    public enum OnlineTestThresholdStatus
    {
        /// <summary>The voltage has not reached the step yet.</summary>
        Waiting,
        /// <summary>The voltage is in the step.</summary>
        InProgress,
        /// <summary>The step is over and the charge stayed within the threshold.</summary>
        Ok,
        /// <summary>The charge exceeded the threshold in the step.</summary>
        Error
    }
}
