namespace JalvaRel.Circuit
{
    /// <summary>
    /// A text placed on the schematic at point C.
    /// </summary>
    public class CircuitLabel
    {
        public string Text { get; set; }

        public CircuitPoint C { get; set; } = new CircuitPoint();
    }
}
