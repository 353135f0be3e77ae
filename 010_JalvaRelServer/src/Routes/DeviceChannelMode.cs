namespace JalvaRel.Server.Routes
{
    /// <summary>
    /// Режимы каналов устройства 2.x
    /// </summary>
    enum DeviceChannelMode : byte
    {
        /// <summary>
        /// Только вводы переменного тока
        /// </summary>
        MODE_ACi = 1,

        /// <summary>
        /// Только ввод высокочастотного тока
        /// </summary>
        MODE_TEVi = 2,

        /// <summary>
        /// Вводы переменного тока и опорного напряжения
        /// </summary>
        MODE_ACi_ACe = 3,

        /// <summary>
        /// Вводы высокочастотного тока и опорного напряжения
        /// </summary>
        MODE_TEVi_TEVe = 4,

        /// <summary>
        /// Датчик высокочастотных токов
        /// </summary>
        MODE_HFCT = 5,

        /// <summary>
        /// Values run from 1 to 7 and are stored in a byte. A zero byte matches no member, and
        /// channels are switched off only with MODE_EMPTY, which is 7.
        /// </summary>
        MODE_PRPD = 6,

        /// <summary>
        /// Отключить каналы
        /// </summary>
        MODE_EMPTY = 7
    }
}
