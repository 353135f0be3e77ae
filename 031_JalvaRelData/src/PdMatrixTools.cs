namespace JalvaRel.Data
{
    public static class PdMatrixTools
    {
        /// <summary>
        /// The phase-frequency table the device sent with the matrix; null when it sent none.
        /// </summary>
        public static FrequencyTable GetFrequencyTable(IPdMatrix matrix)
        {
            return (matrix as DevicePdMatrix)?.FrequencyTable;
        }
    }
}
