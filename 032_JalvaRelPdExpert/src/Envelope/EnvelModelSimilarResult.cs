namespace JalvaRel.PdExpert
{
    /// <summary>
    /// How many pattern pairs matched across the sensors and on how many sensors.
    /// </summary>
    public class EnvelModelSimilarResult
    {
        public EnvelModelSimilarResult(EnvelModelResult result, int matches, int sensors)
        {
            Result = result;
            Matches = matches;
            Sensors = sensors;
        }

        public EnvelModelResult Result { get; }
        public int Matches { get; }
        public int Sensors { get; }

        public override string ToString() => $"Similar patterns: {Matches}, sensors: {Sensors}";
    }
}
