namespace JalvaRel.Data.Common.Tools
{
    /// <summary>
    /// A message in one language (Culture, two-letter name such as "en").
    /// </summary>
    public class DeviceConditionText
    {
        public string Culture { get; set; }

        public string Text { get; set; }
    }
}
