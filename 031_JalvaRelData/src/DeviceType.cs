namespace JalvaRel.Data
{
    /// <summary>
    /// Device type names (dat_device.s_type) the code tells apart.
    /// </summary>
    public static class DeviceType
    {
        public const string DALNORIO = "DALNORIO";
    }
}
