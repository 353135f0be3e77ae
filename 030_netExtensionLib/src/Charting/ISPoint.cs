namespace netExtensionLib.Charting
{
    /// <summary>
    /// Общий интерфейс трессируемой точки для PRPDGraphConstructor / Warp20GraphConstructor
    /// </summary>
    public interface ISPoint
    {
        /// <summary>
        /// Point coordinates used by the graph constructors.
        /// </summary>
        double X { get; }
        double Y { get; }
    }
}
