namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// The colour a data set (a measurement or a folder) is marked with: A, R, G, B packed into one int in machine
    /// byte order.
    /// </summary>
    public class DataSetHighlight
    {
        public int Color { get; set; }
    }
}
