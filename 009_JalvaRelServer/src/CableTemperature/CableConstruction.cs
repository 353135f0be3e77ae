namespace CableTemperature
{
    /// <summary>
    /// Byte-backed: Triangle = 0 and Plane = 1 by declaration order.
    /// </summary>
    public enum CableConstruction:byte
    {
        /// <summary>
        /// Треугольное расположение ТТ
        /// </summary>
        Triangle,

        /// <summary>
        /// Плоское расположение ТТ
        /// </summary>
        Plane
    }
}
