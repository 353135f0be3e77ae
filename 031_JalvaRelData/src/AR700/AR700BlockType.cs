namespace JalvaRel.Data.AR700
{
    /// <summary>
    /// Block types of an AR700 dataset: the configuration header (stParameters), the HF pulse blocks, the HF
    /// calibration (the source block of the signal handler), the location project (the 3-D sensor places, three
    /// shorts in cm each) and the acoustic channels' samples from StartA on, one block each (A to D).
    /// </summary>
    public enum AR700BlockType
    {
        Config = 0,
        Signal = 1,
        Calibration = 2,
        PrjSave = 3,
        StartA = 4
    }
}
