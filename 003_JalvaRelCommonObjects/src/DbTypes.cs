using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    public enum SetpointOwner { All, Device, Signal, Group, }

    /// <summary>
    /// Plain int constants, not an enum, so any integer compiles where these are expected.
    /// </summary>
    public static class SetpointType
    {
        public const int MORE = 1;
        public const int LESS = 2;

        // The setpoint's alarm level (dat_item_setpoint.type, as the server's AlarmType), the names the threshold
        // report (021) reads.
        public const int Warning = 1;
        public const int Alarming = 2;
    }
}
