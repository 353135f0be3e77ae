namespace Privilix.Portable
{
    /// <summary>
    /// Константы.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Максимальное количество каналов на графике.
        /// </summary>
        public const int MAXCHANNELSPERSCREEN = 6;
    }
}
