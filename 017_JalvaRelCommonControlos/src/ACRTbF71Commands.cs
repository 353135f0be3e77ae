namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Completion hints for a function-71 (text command) console: the commands the applications send
    /// to the devices.
    /// </summary>
    public static class ACRTbF71Commands
    {
        public static readonly string[] Items =
        {
            "VER ?;",
            "SERIAL ?;",
            "DEVICETYPE ?;",
            "BUSY ?;",
            "SINGLE;",
            "CLEAR;",
            "PAUSE 0;",
            "PDCALIBRATION ",
            "VLFSYNC ?;",
            "TIME ?;"
        };
    }
}
