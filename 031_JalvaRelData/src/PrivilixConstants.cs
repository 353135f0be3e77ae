namespace JalvaRel.Data
{
    public static class PrivilixConstants
    {
        public static class Display
        {
            /// <summary>
            /// Show and export acoustic levels in mV instead of dBuV.
            /// </summary>
            public static bool LinearScaleForAcoustic { get; set; }
        }
    }
}
