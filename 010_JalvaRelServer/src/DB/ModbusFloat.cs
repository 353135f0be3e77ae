/*
 * Converts between a float and its two 16-bit Modbus registers for four byte and word orders. Fwd
 * assembles four bytes from the two words in the order the type chooses and reads them as a float.
 * Back splits a float's bytes into two words using the mirrored placement, so Back followed by Fwd
 * with the same type returns the same bits. Each _invalid type shares the layout of its plain
 * counterpart, and neither direction applies any scaling.
 */
using System;
using JalvaRel.Data;

namespace JalvaRel.Server.DB
{
    class ModbusFloat
    {
         public static float Fwd(ushort f,ushort s,DataTypeModbus type)
         {
             byte[] t1 = BitConverter.GetBytes(f);
             byte[]  t2 = BitConverter.GetBytes(s);
             byte[]  val = new byte[4];
             // A type outside these cases leaves all four bytes zero, so the result is 0.
             switch (type)
             {
                 case DataTypeModbus.modbus_float_msb_msw:
                 case DataTypeModbus.modbus_float_msb_msw_invalid:
                 {
                     // GetBytes gives each word's bytes in host order, so t1[1] is f's high byte
                     // on a little-endian host.
                     val[0] = t1[1];
                     val[1] = t1[0];
                     val[2] = t2[1];
                     val[3] = t2[0];
                     break;
                 }
                 case DataTypeModbus.modbus_float_msb_lsw:
                 case DataTypeModbus.modbus_float_msb_lsw_invalid:
                 {
                     val[0] = t1[0];
                     val[1] = t1[1];
                     val[2] = t2[0];
                     val[3] = t2[1];
                     break;
                 }
                 case DataTypeModbus.modbus_float_lsb_msw:
                 case DataTypeModbus.modbus_float_lsb_msw_invalid:
                 {
                     val[0] = t2[1];
                     val[1] = t2[0];
                     val[2] = t1[1];
                     val[3] = t1[0];
                     break;
                 }   
                 case DataTypeModbus.modbus_float_lsb_lsw:
                 case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                 {
                     val[0] = t2[0];
                     val[1] = t2[1];
                     val[2] = t1[0];
                     val[3] = t1[1];
                     break;
                 }
             }
             return BitConverter.ToSingle(val,0);
         }

         public static void Back(float v,DataTypeModbus type,out ushort f,out ushort s)
         {
             byte[]  values = BitConverter.GetBytes(v);
             byte[] t1 = new byte[2];
             byte[]  t2 = new byte[2];
             // A type outside these cases leaves both words 0.
             switch (type)
             {
                 // On a little-endian host, the float 1.0 (bits 0x3F800000) gives f=0x0000 and
                 // s=0x803F in this order.
                 case DataTypeModbus.modbus_float_msb_msw:
                 case DataTypeModbus.modbus_float_msb_msw_invalid:
                 {
                     t1[1] = values[0];
                     t1[0] = values[1];
                     t2[1] = values[2];
                     t2[0] = values[3];
                     break;
                 }
                 case DataTypeModbus.modbus_float_msb_lsw:
                 case DataTypeModbus.modbus_float_msb_lsw_invalid:
                 {
                     t1[0] = values[0];
                     t1[1] = values[1];
                     t2[0] = values[2];
                     t2[1] = values[3];
                     break;
                 }
                 case DataTypeModbus.modbus_float_lsb_msw:
                 case DataTypeModbus.modbus_float_lsb_msw_invalid:
                 {
                     t2[1] = values[0];
                     t2[0] = values[1];
                     t1[1] = values[2];
                     t1[0] = values[3];
                     break;
                 }   
                 // On a little-endian host, the float 1.0 (bits 0x3F800000) splits here into
                 // f=0x3F80 and s=0x0000, the high word first.
                 case DataTypeModbus.modbus_float_lsb_lsw:
                 case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                 {
                     t2[0] = values[0];
                     t2[1] = values[1];
                     t1[0] = values[2];
                     t1[1] = values[3];
                     break;
                 }
             }
             f = BitConverter.ToUInt16(t1, 0);
             s = BitConverter.ToUInt16(t2, 0);
         }
    }

}
