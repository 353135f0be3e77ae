namespace JalvaRel.Processing
{
    /// <summary>
    /// One process-wide tracker shared by every caller; it stays null until some code assigns it,
    /// so readers must check.
    /// </summary>
    public class ChangeTracker
    {
        /// <summary>
        /// Получает или задает текущий интерфейс отслеживания изменений.
        /// </summary>
        public static IChangeTracker Current { get; set; }
    }
}
