namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Which of the device's datasets a command-4 read fetches.
    /// </summary>
    public enum ReadSignalCase
    {
        /// <summary>Every dataset newer than From, oldest first.</summary>
        Conventional,
        /// <summary>As Conventional (archive datasets).</summary>
        ArchiveOnly,
        /// <summary>As Conventional.</summary>
        From,
        /// <summary>Every dataset newer than From that the reader has not got yet (From: the newest it holds).</summary>
        AllLost,
        /// <summary>Only the newest dataset, if newer than From.</summary>
        LastMeasure,
        /// <summary>As Conventional.</summary>
        UndistributedMeasurements
    }
}
