namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The members have implicit numbers, so inserting a member shifts every later value.
    /// </summary>
    public enum ChannelSelectionMode
    {
        /// <summary>
        /// Выделить следующий канал.
        /// Упорядоченный набор без разрывов.
        /// </summary>
        UpOne,
        /// <summary>
        /// Moves the selection down by one channel.
        /// </summary>
        DownOne,
        /// <summary>
        /// Moves several channels up, keeping the set ordered and without gaps.
        /// </summary>
        UpMultiple,
        DownMultiple,

        /// <summary>
        /// Выбрать отдельные каналы.
        /// </summary>
        Selection,
        /// <summary>
        /// Выбрать канал с максимальной ЧР.
        /// </summary>
        MaxAmplitude,

        /// <summary>
        /// The name is kept as written; its meaning is not given here.
        /// </summary>
        PD50100
    }
}
