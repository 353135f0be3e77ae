namespace JalvaRel.Server.Exchange
{
    public enum CommandType : byte
    {
        /// <summary>
        /// F71 is 0, not Read, so a zeroed value means F71.
        /// </summary>
        F71 = 0,

        /// <summary>
        /// Обычное чтение
        /// </summary>
        Read = 1,

        /// <summary>
        /// Чтение с последующей записью dword,  43200 (0xA8C0) число секунд после 01.01.2010 в сторону устройства
        /// </summary>
        ReadWith73 = 2
    }
}
