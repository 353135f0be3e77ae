namespace JalvaRel.Data
{
    /// <summary>
    /// The pulse frequency range a frequency-table view selects; Save asks for it to be kept.
    /// </summary>
    public class FrequencyFilter
    {
        public bool Save { get; set; }
    }
}
