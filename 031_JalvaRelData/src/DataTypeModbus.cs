namespace JalvaRel.Data
{
    /// <summary>
    /// Register layout of a signal (dat_item.s_datatype, numbered as the column's enum). The "_invalid" layouts are
    /// read with function 4 (input registers); d_i1 are coils (function 1), d_i discrete inputs (function 2); the
    /// float layouts name the byte (msb/lsb) and word (msw/lsw) order.
    /// </summary>
    public enum DataTypeModbus
    {
        i_8 = 1,
        i_16 = 2,
        i_32 = 3,
        i_64 = 4,
        u_i8 = 5,
        u_i16 = 6,
        u_i32 = 7,
        u_i64 = 8,
        f = 9,
        i_8_invalid = 10,
        i_16_invalid = 11,
        i_32_invalid = 12,
        i_64_invalid = 13,
        u_i8_invalid = 14,
        u_i16_invalid = 15,
        u_i32_invalid = 16,
        u_i64_invalid = 17,
        f_invalid = 18,
        d_i1 = 19,
        d_i = 20,
        u_i32i = 21,
        i_32i = 22,
        modbus_float_msb_msw = 23,
        modbus_float_msb_lsw = 24,
        modbus_float_lsb_msw = 25,
        modbus_float_lsb_lsw = 26,
        modbus_float_msb_msw_invalid = 27,
        modbus_float_msb_lsw_invalid = 28,
        modbus_float_lsb_msw_invalid = 29,
        modbus_float_lsb_lsw_invalid = 30
    }
}
