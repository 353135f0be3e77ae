namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Типы данных элементарных данных
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Целое со знаком размером 1 байт
        /// </summary>
        INT8=1,

        /// <summary>
        /// Целое со знаком размером 2 байта
        /// </summary>
        INT16=2,

        /// <summary>
        /// Целое со знаком размером 4 байта
        /// </summary>
        INT32=3,

        /// <summary>
        /// Целое со знаком размером 8 байтов
        /// </summary>
        INT64=4,

        /// <summary>
        /// Целое без знака размером 1 байт
        /// </summary>
        UINT8=5,

        /// <summary>
        /// Целое без знака размером 2 байта
        /// </summary>
        UINT16=6,

        /// <summary>
        /// Целое без знака размером 4 байта
        /// </summary>
        UINT32=7,

        /// <summary>
        /// Целое без знака размером 8 байтов
        /// </summary>
        UINT64=8,

        /// <summary>
        /// Вещественное число размером 4 байта (одинарная точность)
        /// </summary>
        FLOAT32=9,

        /// <summary>
        /// Members from 10 to 30 have no description. Their numbers are explicit and continue after
        /// FLOAT32 = 9, so reordering members keeps the values.
        /// </summary>
        F4INT8=10,
        F4INT16=11,
        F4INT32=12,
        F4INT64=13,
        F4UINT8=14,
        F4UINT16=15,
        F4UINT32=16,
        F4UINT64=17,
        F4FLOAT32=18,
        F1=19,
        F2=20,
        UINT32I=21,
        INT32I=22,
        FLOAT0123=23,
        FLOAT1032=24,
        FLOAT2301=25,
        FLOAT3210=26,
        F4FLOAT0123=27,
        F4FLOAT1032=28,
        F4FLOAT2301=29,
        F4FLOAT3210=30
    }
}
