namespace JalvaRel.Data
{
    /// <summary>
    /// One ADC sample of a pulse form; Y is the level (dBm for UHF forms).
    /// </summary>
    public struct ADCPoint
    {
        public float Y;
    }
}
