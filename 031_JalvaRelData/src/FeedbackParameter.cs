namespace JalvaRel.Data
{
    /// <summary>
    /// One value of FeedbackParameters.
    /// </summary>
    public class FeedbackParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
