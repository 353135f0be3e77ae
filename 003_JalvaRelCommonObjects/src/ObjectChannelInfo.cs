namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Информация о канале объекта в дереве
    /// </summary>
    public sealed class ObjectChannelInfo
    {
        /// <summary>
        /// Первичный ключ объекта дерева.
        /// Уникально для объекта (устройство(Device) или сигнал(Signal), пока что два вида)
        /// </summary>
        public long DeviceId { get; set; }
        /// <summary>
        /// Упрощенный тип объекта в дереве
        /// </summary>
        public long ObjectId { get; set; }
        /// <summary>
        /// Канал объекта в дереве
        /// </summary>
        public uint Channel { get; set; }
    }

}
