using System;

namespace JalvaRel.Data
{
    public static class StandardUnitConverter
    {
        /// <summary>
        /// dBµV to mV: 60 dBµV = 1000 µV = 1 mV.
        /// </summary>
        public static double ConvertDBuVToMv(double dBuV)
        {
            return Math.Pow(10, dBuV / 20.0) / 1000.0;
        }
    }
}
