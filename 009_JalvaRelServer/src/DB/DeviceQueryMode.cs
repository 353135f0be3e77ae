namespace JalvaRel.Server.DB
{
    /// <summary>
    /// 
    /// </summary>
    public enum DeviceQueryMode
    {
        /// <summary>
        /// Чтение регистров происходит по ТКП jalvarel или modbus TCP 
        /// </summary>
        RegularJalvarelAndModbus,

        /// <summary>
        /// Чтення регистров происходит по протоколу IEC 60870-5-104
        /// </summary>
        Iec608705104,

        /// <summary>
        /// Чтение регистров происходит по протоколу IEC 61850
        /// </summary>
        Iec61850
    }
}
